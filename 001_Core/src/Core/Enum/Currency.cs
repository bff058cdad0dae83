/*
 * Currency codes in alphabetical order, so AUD is 0 and ZAR is 9.
 */
namespace Core
{
    public enum Currency { AUD, EUR, GBP, HKD, JPY, NTD, NZD, RMB, USD, ZAR }
}

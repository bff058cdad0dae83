/*
 * Product categories: five are named in Chinese and take 0 to 4, then Unknow is 5 and ETF is 6.
 */
namespace Core
{
    public enum ProductType { 股票, 期貨, 選擇權, 海期, 海選, Unknow, ETF }
}

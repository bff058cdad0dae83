/*
 * Order kinds Ordinary, PreOrder and PreBenefitOrder, numbered 0 to 2.
 */
namespace Core
{
    public enum OrderMotive { Ordinary, PreOrder, PreBenefitOrder }
}

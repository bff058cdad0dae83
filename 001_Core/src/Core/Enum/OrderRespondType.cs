/*
 * Order reply kinds Accept, Sold, Cancel, Error and PremiumDone, numbered 0 to 4.
 */
namespace Core
{
    public enum OrderRespondType { Accept, Sold, Cancel, Error, PremiumDone }
}

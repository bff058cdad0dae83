/*
 * Runs every order, cancel and position query through the inherited simulation unchanged.
 */
namespace Core
{
    public class OrderServiceYuanta : OrderServiceSimulation
    {
        public OrderServiceYuanta(AuthInformation aAccountInformation)
            : base(aAccountInformation)
        { 
        }
    }
}

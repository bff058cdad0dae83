/*
 * Brokers the code can target, with Simulation and Unknow as extra choices.
 */
namespace Core
{
    public enum Broker { Capital, KGI, Sino, Simulation, Yuanta, JSun, Trader999, Unknow }
}

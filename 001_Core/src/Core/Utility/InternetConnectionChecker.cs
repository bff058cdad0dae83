/*
 * Blocks the calling thread, polling every aCheckInterval milliseconds, until a network interface
 * reports availability; it then returns true and never returns false.
 */
using System.Net.NetworkInformation;
using System.Threading;

namespace Core
{
    /// <summary>
    /// 網路中斷時，等候網路回復
    /// </summary>
    public static class InternetConnectionChecker
    {
        public static bool WaitUntilInternetConnected(int aCheckInterval)
        {
            while (!NetworkInterface.GetIsNetworkAvailable())
            {
                Thread.Sleep(aCheckInterval);
            }
            return true;
        }
    }
}

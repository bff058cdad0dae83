/*
 * Feature flags parsed by UtilityFeature; All makes every feature check succeed.
 */
namespace Core
{
    public enum AppFeature { None, All, Best5, MtUsr, Tick2File, SingalR, ZeroMQ }
}

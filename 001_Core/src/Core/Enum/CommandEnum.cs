/*
 * Command codes with gaps; a member with no value counts up from the one before it.
 */
namespace Core
{
    public enum CommandEnum
    {
        Transaction,
        Replay,
        NewCaptial,
        NewSimulator,
        Select,
        Monitor,
        OrderAccept,
        OrderSold,
        /// <summary>
        /// Members after this restart at 8, so SignalRInit through NewKGI take 8 to 13 and no other
        /// member shares 14.
        /// </summary>
        OrderCancel = 14,
        SignalRInit = 8,
        SignalRClose,
        Ping,
        Pong,
        NewSino,
        NewKGI,
        Error = 15,
        ReloadAll,
        ReloadCaptial,
        ReloadSimulator,
        ReloadSino,
        ReloadKGI,
        CloseWindow = 91,
        Connection = 101,
        Init,
        Deinit,
        Done,
        Premium,
        GetOpenInterest,
        DoneMsg
    }
}

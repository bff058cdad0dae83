/*
 * Three small mode enums: value or percentage, take-profit or stop-loss, direct or indirect.
 */
namespace Core
{
    public enum IndirectSetting { ValueMode, PercentageMode }

    public enum MonitorPosition { TakeProfit, StopLoss }

    public enum MonitorSetting { DirectMode, IndirectMode }
}

/*
 * Describes one price bar: settable open, high, low and close prices plus a TimeSpan value.
 */
using System;

namespace Core.Interfaces
{
    public interface iKBar
    {
        decimal Open { get; set; }

        decimal High { get; set; }

        decimal Low { get; set; }

        decimal Close { get; set; }

        TimeSpan TimeSpan { get; set; }
    }
}

// Stand-in for Caliburn.Micro (see Screen.cs): Execute.OnUIThread, ActionExecutionContext and the event
// aggregator type that 002_GalriNix registers, with only the members that it calls.
using System;
using System.Windows;

namespace Caliburn.Micro
{
    public static class Execute
    {
        /// <summary>Runs the action on the UI thread, waiting for it; at once when already there.</summary>
        public static void OnUIThread(System.Action action)
        {
            var tDispatcher = Application.Current?.Dispatcher;
            if (tDispatcher == null || tDispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                tDispatcher.Invoke(action);
            }
        }
    }

    /// <summary>What an action bound to a view's element is called with.</summary>
    public class ActionExecutionContext
    {
        public EventArgs EventArgs { get; set; }
    }

    /// <summary>
    /// Empty here, unlike Caliburn.Micro's interface, which declares Subscribe and Publish.
    /// </summary>
    public interface IEventAggregator
    {
    }

    public class EventAggregator : IEventAggregator
    {
    }
}

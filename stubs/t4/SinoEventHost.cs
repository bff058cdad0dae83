// Part of the stand-in for Sino's native t4x64.dll (stubs/t4): compiled by t4.targets into the project that
// imports it, so that its host hands libt4x64.so the event functions as soon as the host's module loads.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace t4
{
    /// <summary>
    /// On Linux a native library cannot create a CoreCLR wait handle, so the host hands the t4 stand-in the
    /// two functions it signals LibrarySino with: create an auto-reset event and give its handle away
    /// (LibrarySino takes it over, as it takes over the real DLL's event), and set an event by its handle.
    /// </summary>
    internal static class SinoEventHost
    {
        private delegate uint CreateEventHandler();

        private delegate void SetEventHandler(uint aHandle);

        private static readonly CreateEventHandler iCreateEvent = CreateEvent;

        private static readonly SetEventHandler iSetEvent = SetEvent;

        [DllImport("libt4x64.so")]
        private static extern void t4_standin_event_host(CreateEventHandler aCreateEvent, SetEventHandler aSetEvent);

        [ModuleInitializer]
        internal static void Attach()
        {
            t4_standin_event_host(iCreateEvent, iSetEvent);
        }

        private static uint CreateEvent()
        {
            var tEvent = new AutoResetEvent(false);
            uint tHandle = (uint)tEvent.SafeWaitHandle.DangerousGetHandle();
            tEvent.SafeWaitHandle.SetHandleAsInvalid();
            return tHandle;
        }

        private static void SetEvent(uint aHandle)
        {
            try
            {
                using var tEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                using var tOwnHandle = tEvent.SafeWaitHandle;
                tEvent.SafeWaitHandle = new SafeWaitHandle((IntPtr)aHandle, false);
                tEvent.Set();
            }
            catch (Exception)
            {
            }
        }
    }
}

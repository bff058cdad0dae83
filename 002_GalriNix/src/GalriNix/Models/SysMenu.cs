/*
 * Adds custom entries to a WPF window's native system menu (the menu opened from the title bar or
 * with Alt+Space) and runs a callback when one is chosen. Entries registered before the window's
 * handle exists are queued in Items. When SourceInitialized fires, the maximize box is stripped
 * from the window style, most stock menu entries are removed, the queued entries are inserted at
 * the top, and a message hook is attached. After that, AddSysMenuItem also inserts new entries
 * into the live menu. The hook matches the wParam of WM_SYSCOMMAND against the stored IDs, so the
 * ID counter and Items are the state shared between registration and dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace GalriNix.Models
{
    public class SysMenu
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool InsertMenu(IntPtr hMenu, int wPosition, int wFlags, IntPtr wIDNewItem, string lpNewItem);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool RemoveMenu(IntPtr hMenu, int wPosition, int wFlags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int GetMenuItemCount(IntPtr hMenu);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Win32 message and flag values passed to the user32 calls above; WM_SYSCOMMAND carries
        /// the chosen menu command in wParam.
        /// </summary>
        const int WM_SYSCOMMAND = 0x112;
        const int MF_SEPARATOR = 0x00000800;
        const int MF_BYPOSITION = 0x400;
        const int MF_STRING = 0x0;
        const int MF_REMOVE = 0x1000;
        const int GWL_STYLE = (-16);
        const int WS_MAXIMIZEBOX = 0x10000;
        private readonly System.Windows.Window Window;
        private readonly List<MenuItem> Items;
        /// <summary>
        /// Command IDs for custom entries start at 1000 and rise by one per AddSysMenuItem call, so
        /// each entry in this instance gets a distinct ID: the first is 1000, the second 1001.
        /// </summary>
        private IntPtr NextID = (IntPtr)1000;
        /// <summary>
        /// Set only at the end of Window_SourceInitialized; until then AddSysMenuItem only queues
        /// entries, because the window has no native menu handle yet.
        /// </summary>
        private bool isInitialized = false;

        public SysMenu(System.Windows.Window window)
        {
            Items = new List<MenuItem>();

            Window = window ?? throw new ArgumentNullException("window");
            // The native menu work runs once the window's HWND is created, so this instance must
            // be constructed before the window is shown.
            Window.SourceInitialized += Window_SourceInitialized;
        }

        public void AddSysMenuItem(string text, Action onClick)
        {
            // Blank or whitespace text is rejected, as is a null callback, so every stored item
            // can be displayed and invoked.
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentNullException("text");
            }

            if (onClick == null)
            {
                throw new ArgumentNullException("onClick");
            }

            var id = NextID;
            NextID = NextID + 1;

            var item = new MenuItem
            {
                ID = id,
                Text = text,
                OnClick = onClick
            };
            Items.Add(item);

            // Once initialized, the new entry is also inserted into the live menu; before that it
            // stays in Items and is inserted later by Window_SourceInitialized.
            if (isInitialized)
            {
                var source = PresentationSource.FromVisual(Window) as HwndSource;
                if (source == null)
                {
                    return;
                }

                var menu = GetSystemMenu(source.Handle, false);
                if (menu != IntPtr.Zero)
                {
                    // The insertion position is the live entry count plus Items.Count, which
                    // already includes this new entry.
                    var pos = GetMenuItemCount(menu) + Items.Count;
                    InsertMenu(menu, pos, MF_BYPOSITION, id, text);
                }
            }
        }

        /// <summary>
        /// Removes the entries at the last and second-to-last positions of the live system menu;
        /// Items is not touched.
        /// </summary>
        public void RemoveSysMenuItem()
        {
            var source = PresentationSource.FromVisual(Window) as HwndSource;
            if (source == null)
            {
                return;
            }

            var menu = GetSystemMenu(source.Handle, false);
            if (menu != IntPtr.Zero)
            {
                var cnt = GetMenuItemCount(menu);

                if (cnt > 0)
                {
                    RemoveMenu(menu, cnt - 1, MF_BYPOSITION | MF_REMOVE);
                    RemoveMenu(menu, cnt - 2, MF_BYPOSITION | MF_REMOVE);
                }
            }
        }

        /// <summary>
        /// Walks the live menu backwards from the second-to-last position down to 0, removing each
        /// entry except the one at position 2, and never touches the last entry. For a menu of 7
        /// entries it removes positions 5, 4, 3, 1 and 0. Going from high to low keeps the lower
        /// positions valid while entries are removed.
        /// </summary>
        public void RemoveAllSysMenuItem()
        {
            var source = PresentationSource.FromVisual(Window) as HwndSource;
            if (source == null)
            {
                return;
            }

            var menu = GetSystemMenu(source.Handle, false);
            if (menu != IntPtr.Zero)
            {
                var cnt = GetMenuItemCount(menu);
                for (int i = cnt - 2; i >= 0; --i)
                {
                    if (i == 2) continue;
                    RemoveMenu(menu, i, MF_BYPOSITION | MF_REMOVE);
                }
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var handle = new WindowInteropHelper((System.Windows.Window)sender).Handle;
            // Clears WS_MAXIMIZEBOX from the window style so the title bar has no maximize button.
            var value = GetWindowLong(handle, GWL_STYLE);
            SetWindowLong(handle, GWL_STYLE, value & ~WS_MAXIMIZEBOX);

            // Stock entries are removed before the custom ones are inserted, so the removal
            // positions refer only to the original menu.
            RemoveAllSysMenuItem();

            var source = PresentationSource.FromVisual(Window) as HwndSource;
            if (source == null)
            {
                return;
            }

            source.AddHook(WndProc);

            var menu = GetSystemMenu(source.Handle, false);
            if (menu != IntPtr.Zero)
            {
                var cnt = GetMenuItemCount(menu);

                int pos = 0;
                foreach (var item in Items)
                {
                    // Queued entries go to the top of the menu in registration order, at positions
                    // 0, 1, 2 and so on.
                    InsertMenu(menu, pos++, MF_BYPOSITION, item.ID, item.Text);
                }
            }

            isInitialized = true;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // A system command whose wParam matches a registered ID runs that item's callback and
            // is marked handled. Every other message, including the stock commands, returns
            // without being marked handled.
            if (msg == WM_SYSCOMMAND)
            {
                var item = Items.FirstOrDefault(d => d.ID == wParam);
                if (item != null)
                {
                    item.OnClick.Invoke();
                    handled = true;
                    return IntPtr.Zero;

                }
            }

            return IntPtr.Zero;
        }

        class MenuItem
        {
            public IntPtr ID;
            public string Text;
            public Action OnClick;
        }
    }
}

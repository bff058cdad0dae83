/*
 * Customizes how Caliburn.Micro creates windows for view models. Every window is made topmost, can
 * be dragged by pressing the left button anywhere on it, and is handed back to view models that
 * implement iWindowInstance. For BaseWindow view models it binds the title, height, width, top and
 * left to view-model properties, fills an empty title with the product name and version, and adds
 * a system-menu entry that calls ResetPosition. Login and error view models open centered; others
 * use manual placement, so the bound Top and Left decide where they appear.
 */
using Caliburn.Micro;
using FontAwesome.WPF;
using Newtonsoft.Json;
using GalriNix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Diagnostics;
using TeldeVio.Models;
using TeldeVio.ViewModels;
using System.Reflection;

namespace TeldeVio
{
    /// <summary>
    /// 自訂義WindowManager
    /// </summary>
    public class AppWindowManager : WindowManager
    {
        private static System.Windows.Media.ImageSource Icon = ImageAwesome.CreateImageSource(FontAwesomeIcon.Flag, System.Windows.Media.Brushes.Black, 100);

        protected override Window EnsureWindow(object aModel, object aView, bool isDialog)
        {
            // 先打開Window
            Window tWindow = base.EnsureWindow(aModel, aView, isDialog);
            // 將Window的實體傳給ViewModel，以方便ViewModel操作Window控制項及關閉Window
            if (aModel is iWindowInstance) (aModel as iWindowInstance).WindowInstance = tWindow;
            // Window開啟位置
            tWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Product name and version come from the file-version resource of the executing
            // assembly and are used only for the default title.
            var myVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            if (aModel is LoginViewModel || aModel is AppErrorViewModel)
            {
                tWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                // Manual placement lets the two-way Top and Left bindings below set the window's
                // initial position.
                tWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            }
            // 如果是BaseWindows繼承的ViewModel
            if (aModel is BaseWindow baseWin)
            {
                // 繫結ViewModel的Title與Window
                Binding tBinding = new Binding("Title") { Source = baseWin, Mode = BindingMode.OneWay };
                tWindow.SetBinding(Window.TitleProperty, tBinding);
                // The default title is assigned after the binding exists, so it reaches the window
                // through the one-way binding.
                if (string.IsNullOrWhiteSpace(baseWin.Title)) baseWin.Title = myVersion.ProductName + " v" + myVersion.ProductVersion;

                // 繫結ViewModel的WindowSize與Window
                // 繫結ViewModel的WindowSize與Window-Height
                tBinding = new Binding("WindowHeight") { Source = baseWin, Mode = BindingMode.TwoWay };
                // Two-way bindings push the user's moves and resizes back into the view model, and
                // changes made in the view model move or resize the window.
                tWindow.SetBinding(Window.HeightProperty, tBinding);
                // 繫結ViewModel的WindowSize與Window-Width
                tBinding = new Binding("WindowWidth") { Source = baseWin, Mode = BindingMode.TwoWay };
                tWindow.SetBinding(Window.WidthProperty, tBinding);
                // 繫結ViewModel的WindowSize與Window-Top
                tBinding = new Binding("WindowTop") { Source = baseWin, Mode = BindingMode.TwoWay };
                tWindow.SetBinding(Window.TopProperty, tBinding);
                // 繫結ViewModel的WindowSize與Window-Left
                tBinding = new Binding("WindowLeft") { Source = baseWin, Mode = BindingMode.TwoWay };
                tWindow.SetBinding(Window.LeftProperty, tBinding);

                // SysMenu waits for SourceInitialized, so this entry is queued now and inserted
                // when the window's handle is created.
                var sysMenu = new SysMenu(tWindow);
                sysMenu.AddSysMenuItem("移動到左上角", baseWin.ResetPosition);
                if (aModel is MessageViewModel)
                {
                    tWindow.ShowInTaskbar = false;
                }
            }
            tWindow.Topmost = true;
            // DragMove throws when the left button is not pressed, so that exception is swallowed.
            tWindow.MouseLeftButtonDown += (sender, e) => { try { tWindow.DragMove(); } catch { } };
            return tWindow;
        }
    }
}

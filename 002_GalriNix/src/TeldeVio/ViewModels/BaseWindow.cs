/*
 * Base view model for windows that keeps a bindable title, position and size and places windows
 * across several monitors. Position is judged only by the top-left point (WindowTop, WindowLeft).
 * FindScreen maps that point to a screen, and NextScreen cycles through screens from left to
 * right. Both feed the repositioning in RightOf, ResetPosition and the display-change handler. The
 * sized constructor runs the parameterless one first, so the window is put on a screen before its
 * default size is stored and it is optionally centered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using Caliburn.Micro;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;
using System.Dynamic;
using Screen = System.Windows.Forms.Screen;

namespace TeldeVio.ViewModels
{
    public abstract class BaseWindow : Conductor<object>
    {
        #region Fields

        /// <summary>
        /// Multiplier applied to the sizes given to the sized constructor; at 1 they pass through
        /// unchanged.
        /// </summary>
        protected const int DP_SIZE = 1;
        private string _title = string.Empty;
        private double _windowsTop;
        private double _windowsLeft;
        /// <summary>
        /// Stay 0 when the parameterless constructor is used, which makes ResetPosition leave the
        /// size alone.
        /// </summary>
        private readonly double _defaultHeight;
        private double _windowWidth;
        private readonly double _defaultWidth;
        private double _windowHeight;
        protected event Action<string, string> Message;

        #endregion //Fields

        #region Constructors

        public BaseWindow()
        {
            // WindowLeft and WindowTop are still 0 here, so this takes the working area of the
            // screen at the desktop origin (0,0) and moves the window to its top-left corner.
            System.Drawing.Rectangle screen = Screen.GetWorkingArea(new System.Drawing.Point((int)WindowLeft, (int)WindowTop));
            this.WindowTop = screen.Top;
            this.WindowLeft = screen.Left;
            ///偵測螢幕數量變化，觸發條件，拔插螢幕，調整螢幕顯示數量值，調整螢幕位置
            SystemEvents.DisplaySettingsChanged += (sender, e) =>
            {
                // Runs on monitor plug/unplug or layout changes: if the window's top-left is no
                // longer on any screen, NextScreen(null) yields PrimaryScreen and the window jumps
                // to that screen's top-left.
                var lastScreen = this.FindScreen();
                if (lastScreen == null)
                {
                    var targetScreen = NextScreen(lastScreen);
                    if (targetScreen != null)
                    {
                        this.WindowTop = targetScreen.WorkingArea.Top;
                        this.WindowLeft = targetScreen.WorkingArea.Left;
                    }
                }
            };
        }

        public BaseWindow(double aHeight, double aWidth, bool aInCenter = false) : this()
        {
            // Kept as defaults so ResetPosition can restore this size later; centering below needs
            // WindowWidth and WindowHeight already set.
            this._defaultHeight = aHeight * DP_SIZE;
            this._defaultWidth = aWidth * DP_SIZE;
            this.WindowHeight = this._defaultHeight;
            this.WindowWidth = this._defaultWidth;
            if (aInCenter)
                Center();
        }

        #endregion //Constructors

        #region Properties

        public static Screen[] AllScreens
        {
            get
            {
                return Screen.AllScreens;
            }
        }
        /// <summary>
        /// Captured once when the type is first used and settable, so Center and NextScreen(null)
        /// use whatever screen is stored here, not a live lookup.
        /// </summary>
        public static Screen PrimaryScreen { set; get; } = Screen.PrimaryScreen;

        public string Title
        {
            get { return this._title; }
            set
            {
                this._title = value; 
                NotifyOfPropertyChange(() => this.Title);
            }
        }
        public double WindowTop
        {
            get { return this._windowsTop; }
            set
            {
                this._windowsTop = value;
                NotifyOfPropertyChange(() => WindowTop);
            }
        }
        public double WindowLeft
        {
            get { return this._windowsLeft; }
            set
            {
                this._windowsLeft = value;
                NotifyOfPropertyChange(() => WindowLeft);
            }
        }
        public double WindowWidth
        {
            get { return this._windowWidth; }
            set
            {
                this._windowWidth = value;
                NotifyOfPropertyChange(() => WindowWidth);
            }
        }
        public double WindowHeight
        {
            get { return this._windowHeight; }
            set
            {
                this._windowHeight = value;
                NotifyOfPropertyChange(() => WindowHeight);
            }
        }

        #endregion Properties

        #region Methods

        public bool Center()
        {
            // Example: working area at left 0 with width 1920 and WindowWidth 300 gives (1920 -
            // 300) / 2 + 0 = 810.
            WindowLeft = PrimaryScreen.WorkingArea.Left + (PrimaryScreen.WorkingArea.Width - WindowWidth) / 2;
            WindowTop = PrimaryScreen.WorkingArea.Top + (PrimaryScreen.WorkingArea.Height - WindowHeight) / 2;
            return true;
        }
        public bool LeftOf(BaseWindow aBaseWindow)
        {
            return true;
        }
        /// <summary>
        /// Puts this window flush against the other window's right edge at the same top. If it
        /// would cross the right edge of that window's screen, it wraps to the start of the next
        /// row below. If it then hangs more than half below the screen, it moves to the next
        /// screen's top-left. Always returns true.
        /// </summary>
        public bool RightOf(BaseWindow aBaseWindow)
        {
            var yOffset = 0;
            WindowTop = aBaseWindow.WindowTop;
            WindowLeft = aBaseWindow.WindowLeft + aBaseWindow.WindowWidth - yOffset;
            var baseWindowScreen = aBaseWindow.FindScreen();
            if (baseWindowScreen != null)
            {
                var screenRightSideBound = baseWindowScreen.WorkingArea.Left + baseWindowScreen.WorkingArea.Width;
                // Example: screen spans 0..1920, other window at left 1700 and width 300, so this
                // left is 2000 and 2000 + 300 > 1920, which triggers the wrap.
                if (WindowLeft + WindowWidth > screenRightSideBound)
                {
                    WindowTop = aBaseWindow.WindowTop + aBaseWindow.WindowHeight - yOffset;
                    WindowLeft = baseWindowScreen.WorkingArea.Left;
                    //Change Screen when it check that half of window is close to screen bottom bound
                    if (WindowTop + WindowHeight / 2 > baseWindowScreen.WorkingArea.Top + baseWindowScreen.WorkingArea.Height)
                    {
                        var targetScreen = NextScreen(baseWindowScreen);
                        if (targetScreen != null)
                        {
                            WindowTop = targetScreen.WorkingArea.Top;
                            WindowLeft = targetScreen.WorkingArea.Left;
                        }
                    }
                }
            }
            return true;
        }
        public bool NextTo(BaseWindow aBaseWindow)
        {
            return true;
        }
        /// <summary>
        /// Returns the first screen whose working area contains the top-left point, with the right
        /// and bottom edges excluded, or null when that point is off every screen. A window
        /// straddling two screens is assigned by its corner alone.
        /// </summary>
        public Screen FindScreen()
        {
            foreach (var screen in AllScreens)
            {
                if (WindowTop >= screen.WorkingArea.Top)
                    if (WindowLeft >= screen.WorkingArea.Left)
                        if (WindowTop < screen.WorkingArea.Top + screen.WorkingArea.Height)
                            if (WindowLeft < screen.WorkingArea.Left + screen.WorkingArea.Width)
                            {
                                return screen;
                            }
            }

            return null;
        }
        /// <summary>
        /// null maps to PrimaryScreen. Otherwise the screen is found by an exact match on its
        /// working-area rectangle among screens sorted by X, and the next one to the right is
        /// returned, wrapping to the leftmost. Returns null if no screen has that exact rectangle
        /// any more.
        /// </summary>
        public Screen NextScreen(Screen aScreen)
        {
            if (aScreen == null) return PrimaryScreen;
            // Example: screens at X -1920, 0 and 1920 sort in that order, so from 1920 the result
            // wraps to -1920.
            var screensOrderByLocation = new List<Screen>(AllScreens.OrderBy(x => x.WorkingArea.X));
            for (int i = 0; i < screensOrderByLocation.Count; i++)
            {
                Screen evaluateScreen = screensOrderByLocation[i];
                if (aScreen.WorkingArea.Top == evaluateScreen.WorkingArea.Top)
                    if (aScreen.WorkingArea.Left == evaluateScreen.WorkingArea.Left)
                        if (aScreen.WorkingArea.Height == evaluateScreen.WorkingArea.Height)
                            if (aScreen.WorkingArea.Width == evaluateScreen.WorkingArea.Width)
                            {
                                if (i + 1 < screensOrderByLocation.Count)
                                    return screensOrderByLocation[i + 1];
                                else
                                    return screensOrderByLocation[0];
                            }
            }
            return null;
        }
        public virtual void OnMessage(string aContent, string aTitle)
        {
            // Hands content and title to any Message subscribers; with none attached, nothing
            // happens.
            Message?.Invoke(aContent, aTitle);
        }
        public virtual void ClickClose(ActionExecutionContext context)
        {
            try
            {
                // Exceptions from closing are swallowed, so a close click never propagates an
                // error to the caller.
                this.TryClose();
            }
            catch (Exception)
            {
                //nothing
            }
        }

        /// <summary>
        /// Moves the window to the top-left of the screen it is on, or of PrimaryScreen if it is
        /// off-screen. The stored default size is restored only when one was given at construction.
        /// </summary>
        public void ResetPosition()
        {
            var lastScreen = this.FindScreen();
            if (lastScreen == null)
            {
                lastScreen = this.NextScreen(lastScreen);
            }

            if (lastScreen != null)
            {
                this.WindowTop = lastScreen.WorkingArea.Top;
                this.WindowLeft = lastScreen.WorkingArea.Left;
            }

            if (this._defaultHeight != 0)
            {
                this.WindowHeight = this._defaultHeight;
                this.WindowWidth = this._defaultWidth;
            }
        }

        public static object GetWindowSettings()
        {
            // ExpandoObject also works as a string-to-object dictionary of property names: the
            // window opens centered on its owner, 250 wide, with its height sized to its content.
            dynamic expando = new ExpandoObject();
            expando.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            expando.Width = 250;
            expando.SizeToContent = SizeToContent.Height;
            return expando;
        }
        
        #endregion
    }
}

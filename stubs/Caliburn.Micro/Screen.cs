// Stand-in for Caliburn.Micro, the WPF MVVM framework that 002_GalriNix is built on (NuGet does not serve it):
// PropertyChangedBase, Screen and Conductor<T>, with only the members that 002_GalriNix calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;

namespace Caliburn.Micro
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyOfPropertyChange(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            NotifyOfPropertyChange(((MemberExpression)property.Body).Member.Name);
        }
    }

    /// <summary>A view model shown in a window by the WindowManager, which it can close.</summary>
    public class Screen : PropertyChangedBase
    {
        private Window iWindow;
        private bool iIsDialog;

        internal void AttachView(FrameworkElement aView)
        {
            RoutedEventHandler tReady = null;
            tReady = (sender, e) =>
            {
                aView.Loaded -= tReady;
                OnViewReady(aView);
            };
            aView.Loaded += tReady;
        }

        internal void AttachWindow(Window aWindow, bool aIsDialog)
        {
            iWindow = aWindow;
            iIsDialog = aIsDialog;
        }

        protected virtual void OnViewReady(object view)
        {
        }

        /// <summary>Closes the window that shows this screen; a dialog returns the given result.</summary>
        public void TryClose(bool? dialogResult = null)
        {
            Execute.OnUIThread(() =>
            {
                if (iWindow == null)
                {
                    return;
                }
                if (iIsDialog && dialogResult.HasValue)
                {
                    iWindow.DialogResult = dialogResult;
                }
                else
                {
                    iWindow.Close();
                }
            });
        }
    }

    /// <summary>A screen that shows one item at a time (bound as ActiveItem).</summary>
    public class Conductor<T> : Screen where T : class
    {
        private T _activeItem;

        public T ActiveItem
        {
            get { return _activeItem; }
            set
            {
                _activeItem = value;
                NotifyOfPropertyChange(nameof(ActiveItem));
            }
        }

        public void ActivateItem(T item)
        {
            ActiveItem = item;
        }

        public void DeactivateItem(T item, bool close)
        {
            if (close && Equals(item, ActiveItem))
            {
                ActiveItem = null;
            }
        }

        public void CloseItem(T item)
        {
            DeactivateItem(item, true);
        }
    }
}

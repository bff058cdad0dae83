// Stand-in for Caliburn.Micro (see Screen.cs): IWindowManager / WindowManager, with only the members that
// 002_GalriNix calls, and the conventions they rest on: a view model's view is found by name
// (X.ViewModels.NameViewModel -> X.Views.NameView), gets the view model as DataContext, and each element named
// (x:Name) after one of the view model's members is bound to it: a button to the method of that name, other
// elements to the property of that name (text, check, value, items and the selected item, shown content).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);

        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// The context argument is ignored in this stub, unlike Caliburn.Micro, where it selects a
        /// view variant for the model.
        /// </summary>
        public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            return CreateWindow(rootModel, true, settings).ShowDialog();
        }

        public virtual void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            CreateWindow(rootModel, false, settings).Show();
        }

        /// <summary>The window for the view model: its view, in a window of its own unless the view is one;
        /// then the settings (window property name and value) are applied.</summary>
        private Window CreateWindow(object rootModel, bool isDialog, IDictionary<string, object> settings)
        {
            var tWindow = EnsureWindow(rootModel, ViewLocator.LocateForModel(rootModel), isDialog);
            foreach (var eleSetting in settings ?? new Dictionary<string, object>())
            {
                tWindow.GetType().GetProperty(eleSetting.Key)?.SetValue(tWindow, eleSetting.Value);
            }
            (rootModel as Screen)?.AttachWindow(tWindow, isDialog);
            return tWindow;
        }

        protected virtual Window EnsureWindow(object model, object view, bool isDialog)
        {
            // The new window gets no owner, start position or title here, unlike Caliburn.Micro,
            // which makes the active window its owner and binds the title to the model's
            // DisplayName.
            return view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
        }
    }

    internal static class ViewLocator
    {
        public static FrameworkElement LocateForModel(object aModel)
        {
            var tModelType = aModel.GetType();
            var tViewName = tModelType.FullName.Replace(".ViewModels.", ".Views.");
            tViewName = tViewName.Substring(0, tViewName.Length - "Model".Length);
            var tViewType = tModelType.Assembly.GetType(tViewName);
            if (tViewType == null)
            {
                // A missing view throws in this stub, unlike Caliburn.Micro, whose view locator
                // returns a TextBlock saying that the view cannot be found.
                throw new InvalidOperationException("Cannot find view " + tViewName);
            }
            var tView = (FrameworkElement)Activator.CreateInstance(tViewType);
            Bind(aModel, tView);
            return tView;
        }

        private static void Bind(object aModel, FrameworkElement aView)
        {
            aView.DataContext = aModel;
            (aModel as Screen)?.AttachView(aView);
            foreach (var eleElement in NamedElements(aView, aView))
            {
                BindElement(aModel, eleElement);
            }
        }

        /// <summary>The named elements of the view, not those inside a nested view.</summary>
        private static IEnumerable<FrameworkElement> NamedElements(object aNode, FrameworkElement aView)
        {
            if (aNode is FrameworkElement tElement && !string.IsNullOrEmpty(tElement.Name))
            {
                yield return tElement;
            }
            if (!(aNode is DependencyObject tNode) || (aNode is UserControl && aNode != aView))
            {
                yield break;
            }
            foreach (var eleChild in LogicalTreeHelper.GetChildren(tNode))
            {
                foreach (var eleElement in NamedElements(eleChild, aView))
                {
                    yield return eleElement;
                }
            }
        }

        private static void BindElement(object aModel, FrameworkElement aElement)
        {
            var tMethod = aModel.GetType().GetMethod(aElement.Name);
            if (tMethod != null && aElement is ButtonBase tButton)
            {
                // Buttons are never enabled or disabled by a CanName property here, unlike
                // Caliburn.Micro's action guards.
                tButton.Click += (sender, e) => tMethod.Invoke(aModel, tMethod.GetParameters()
                    .Select(x => x.ParameterType == typeof(ActionExecutionContext) ? new ActionExecutionContext { EventArgs = e } : null)
                    .ToArray());
                return;
            }
            var tProperty = aModel.GetType().GetProperty(aElement.Name);
            if (tProperty == null)
            {
                return;
            }
            var tBinding = new Binding(aElement.Name) { Mode = tProperty.CanWrite ? BindingMode.Default : BindingMode.OneWay };
            switch (aElement)
            {
                case ToggleButton tToggleButton:
                    tToggleButton.SetBinding(ToggleButton.IsCheckedProperty, tBinding);
                    break;
                case TextBox tTextBox:
                    tBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    tTextBox.SetBinding(TextBox.TextProperty, tBinding);
                    break;
                case TextBlock tTextBlock:
                    tTextBlock.SetBinding(TextBlock.TextProperty, tBinding);
                    break;
                case Selector tSelector:
                    tSelector.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(aElement.Name) { Mode = BindingMode.OneWay });
                    // Only SelectedName is tried here; Caliburn.Micro also looks for ActiveName
                    // and CurrentName properties.
                    var tSelected = "Selected" + Singular(aElement.Name);
                    if (aModel.GetType().GetProperty(tSelected) != null)
                    {
                        tSelector.SetBinding(Selector.SelectedItemProperty, new Binding(tSelected));
                    }
                    break;
                case ItemsControl tItemsControl:
                    tItemsControl.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(aElement.Name) { Mode = BindingMode.OneWay });
                    break;
                case ContentControl tContentControl:
                    tContentControl.SetBinding(ContentControl.ContentProperty, new Binding(aElement.Name) { Mode = BindingMode.OneWay, Converter = new ViewConverter() });
                    break;
                case RangeBase tRangeBase:
                    tRangeBase.SetBinding(RangeBase.ValueProperty, tBinding);
                    break;
            }
        }

        private static string Singular(string aName)
        {
            if (aName.EndsWith("ies"))
            {
                return aName.Substring(0, aName.Length - 3) + "y";
            }
            return aName.EndsWith("s") ? aName.Substring(0, aName.Length - 1) : aName;
        }

        /// <summary>Shows a view model (ActiveItem) through its view; any other value as it is.</summary>
        private class ViewConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value != null && value.GetType().Name.EndsWith("ViewModel") ? LocateForModel(value) : value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }
}

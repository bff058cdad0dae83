// Stand-in for Caliburn.Micro (see Screen.cs): BootstrapperBase and SimpleContainer, with only the members that
// 002_GalriNix calls. The bootstrapper, created from App.xaml's resources, runs OnStartup / OnExit with the
// application; the container builds the registered types, giving each constructor parameter from its entries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        public void Initialize()
        {
            Configure();
            Application.Current.Startup += OnStartup;
            Application.Current.Exit += OnExit;
        }

        protected virtual void Configure()
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { GetInstance(service, null) };
        }

        protected virtual void BuildUp(object instance)
        {
        }

        /// <summary>Shows the view model of the given type, from GetInstance, as the first window.</summary>
        protected void DisplayRootViewFor<TViewModel>()
        {
            var tWindowManager = (IWindowManager)GetInstance(typeof(IWindowManager), null);
            tWindowManager.ShowWindow(GetInstance(typeof(TViewModel), null));
        }
    }

    public class SimpleContainer
    {
        private class Entry
        {
            public Type Service;
            public string Key;
            public Func<object> Create;
        }

        private readonly List<Entry> iEntries = new List<Entry>();

        public void Instance<TService>(TService instance)
        {
            iEntries.Add(new Entry { Service = typeof(TService), Create = () => instance });
        }

        public void Singleton<TService, TImplementation>() where TImplementation : TService
        {
            object tInstance = null;
            iEntries.Add(new Entry { Service = typeof(TService), Create = () => tInstance ?? (tInstance = Build(typeof(TImplementation))) });
        }

        public void RegisterPerRequest(Type service, string key, Type implementation)
        {
            iEntries.Add(new Entry { Service = service, Key = key, Create = () => Build(implementation) });
        }

        public object GetInstance(Type service, string key)
        {
            // A key with no exact match falls back here to any entry of the service, whatever its
            // key; Caliburn.Micro uses that fallback only when the key asked for is null.
            var tEntry = iEntries.FirstOrDefault(x => x.Service == service && x.Key == key) ?? iEntries.FirstOrDefault(x => x.Service == service);
            return tEntry?.Create();
        }

        public IEnumerable<object> GetAllInstances(Type service)
        {
            return iEntries.Where(x => x.Service == service).Select(x => x.Create()).ToList();
        }

        /// <summary>Sets the instance's empty public properties whose type is registered.</summary>
        public void BuildUp(object instance)
        {
            // Caliburn.Micro fills only interface-typed properties, whether set or not; this stub
            // fills any empty writable one whose type gives a value.
            foreach (var eleProperty in instance.GetType().GetProperties().Where(x => x.CanWrite && x.GetIndexParameters().Length == 0 && x.GetValue(instance) == null))
            {
                var tValue = GetInstance(eleProperty.PropertyType, null);
                if (tValue != null)
                {
                    eleProperty.SetValue(instance, tValue);
                }
            }
        }

        private object Build(Type aType)
        {
            var tConstructor = aType.GetConstructors().OrderByDescending(x => x.GetParameters().Length).First();
            return tConstructor.Invoke(tConstructor.GetParameters().Select(x => GetInstance(x.ParameterType, null)).ToArray());
        }
    }
}

/*
 * Starts the Caliburn.Micro application and routes its instance lookups to a SimpleContainer.
 * Configure registers the custom window manager, an event aggregator and every class in this
 * assembly whose name ends in ViewModel. On startup a named mutex decides whether this is the only
 * running instance: the first instance opens the login view, and any later one opens the error
 * view instead.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using TeldeVio.ViewModels;

namespace TeldeVio
{
    /// <summary>
    /// 程式進入點
    /// </summary>
    public class Bootstrapper : BootstrapperBase
    {
        SimpleContainer _container = new SimpleContainer();
        public Bootstrapper()
        {
            // Initialize runs Configure and hooks the application's startup and exit events to
            // this bootstrapper.
            Initialize();
        }

        private Mutex iMutex;
        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            bool tInit;
            // tInit is true only when this call created the mutex; created with initial ownership,
            // it stays held until OnExit disposes it, so a second launch gets false.
            iMutex = new Mutex(true, "vendor.example GalriNix", out tInit);
            if (tInit)
            {
                // 最先載入畫面是LoginView
                DisplayRootViewFor<LoginViewModel>();
            }
            else
            {
                DisplayRootViewFor<AppErrorViewModel>();
            }
        }

        protected override void OnExit(object sender, EventArgs e)
        {
            iMutex.Dispose();
        }

        /// <summary>
        /// 寫入Style
        /// </summary>
        private void LoadDictionary()
        {
            System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaryList = Application.Current.Resources.MergedDictionaries;
            // Clearing first leaves the merged dictionaries holding only the Styles.xaml from the
            // GalriNix assembly.
            dictionaryList.Clear();

            var resourceDictionary = new ResourceDictionary()
            {
                Source = new Uri("/" + "GalriNix" + ";component/" + "Styles/Styles.xaml", UriKind.RelativeOrAbsolute) // 開啟element host需要這個
            };

            dictionaryList.Add(resourceDictionary);
        }

        protected override void Configure()
        {
            _container.Instance(_container);
            // As a singleton, one AppWindowManager creates every window opened through
            // IWindowManager.
            _container.Singleton<IWindowManager, AppWindowManager>();
            // The event aggregator is shared as a singleton. After it, each ViewModel class is
            // registered per request under its full type name, so each resolution creates a new
            // instance.
            _container.Singleton<IEventAggregator, EventAggregator>();

            // 註冊每個繼承Screen的ViewModel
            this.GetType().Assembly.GetTypes()
            .Where(type => type.IsClass)
            .Where(type => type.Name.EndsWith("ViewModel"))
            .ToList()
            .ForEach(viewModelType => _container.RegisterPerRequest(
            viewModelType, viewModelType.ToString(), viewModelType));
        }

        /// <summary>
        /// These overrides hand Caliburn's single lookup, collection lookup and property injection
        /// to the container filled in Configure.
        /// </summary>
        protected override object GetInstance(Type service, string key)
        {
            return _container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return _container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            _container.BuildUp(instance);
        }
    }
}

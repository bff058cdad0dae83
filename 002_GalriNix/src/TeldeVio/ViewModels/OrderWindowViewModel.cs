/*
 * Hosts one order window: the constructor numbers the window from a shared static counter, takes
 * its broker from the given order service and activates one order-control child view model. Which
 * child is built depends on the broker and on which keys are held down at that moment.
 * WindowClosing and Dispose unregister the window from the shell, then dispose and close the child
 * before closing itself.
 */
using System;
using System.Windows;
using Caliburn.Micro;
using NLog;
using TeldeVio.Models;

namespace TeldeVio.ViewModels
{
	public class OrderWindowViewModel : BaseWindow, iWindowInstance, IDisposable
	{
		#region - Member Variables -
		private ShellViewModel iShellViewModel;
		public OrderControlViewModel orderControlViewModel;
		private readonly Core.OrderService iOrderService;
		private readonly IWindowManager iWindowManager;
		/// <summary>
		/// Shared by all instances and only ever incremented here, so window numbers start at 1 and
		/// are not reused after a window closes.
		/// </summary>
		private static int iWindowNo = 0;
		public string WindowID => _windowID;
		private readonly string _windowID;
		public readonly int WindowNo;
		/// <summary>
		/// The getter returns Title, and the setter writes the value prefixed with WindowNo into
		/// Title; e.g. window 3 set to "ABC" reads back "3 ABC".
		/// </summary>
		public string FullName {get => Title; set => Title = $"{WindowNo} {value}";}
		private Core.Broker _broker = Core.Broker.Simulation;
		public Core.Broker Broker
		{
			get { return _broker;}
			set
			{
				_broker = value;
				NotifyOfPropertyChange(() => Broker);
			}
		}
		private Window _windowInstance;
		public Window WindowInstance
		{
			get { return _windowInstance; }
			set
			{
				_windowInstance = value;
				// Forwards the window to the child, so orderControlViewModel must already exist;
				// the constructor always creates it.
				orderControlViewModel.WindowInstance = _windowInstance;
			}
		}
		public string ProjectId { get; set;}

		public string MsgSuffix {get; set;}
		public int DpSize => DP_SIZE; 
		#endregion
		
		#region - Constructor -
		public OrderWindowViewModel(IWindowManager aWindowManager, object parentModelView, Core.OrderService aOrderService, string aWindowID):base(410, 270, false)
		{
			iWindowManager = aWindowManager;
			WindowNo = iWindowNo += 1;
			// A null ID becomes an empty string, so the shell's lookups that call WindowID.Equals
			// never meet null.
			_windowID = (aWindowID == null)? string.Empty : aWindowID;
			iOrderService  = aOrderService;
			Broker = iOrderService.Broker;
			FullName = string.Empty;
			iShellViewModel = parentModelView as ShellViewModel;
			// For Simulation only, the key held when the window opens picks the child: LeftAlt or
			// M gives OrderControlSimuViewModel, K gives OrderControlKViewModel, and anything else
			// gives the standard one. parentModelView must be a ShellViewModel, or the null from
			// the cast makes the iQueryService access throw.
			if(Broker == Core.Broker.Simulation)
			{
				if(System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.M))
				{
					orderControlViewModel = new OrderControlSimuViewModel(iWindowManager, this, aOrderService, iShellViewModel.iQueryService, WindowNo);
				}	
				else if(System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.K))
				{
					orderControlViewModel = new OrderControlKViewModel(iWindowManager, this, aOrderService, iShellViewModel.iQueryService, WindowNo);
				}	
				else
				{
					orderControlViewModel = new OrderControlViewModel(iWindowManager, this, aOrderService, iShellViewModel.iQueryService, WindowNo);
				}
			}
			else
			{
				orderControlViewModel = new OrderControlViewModel(iWindowManager, this, aOrderService, iShellViewModel.iQueryService, WindowNo);
			}
			
			ActivateItem(orderControlViewModel);
		}
		#endregion
		#region - Window Event Handler -
		public void WindowClosing()
		{
			// Removing the window from the shell's list first means later lookups by ID or by
			// latest window no longer return it.
			iShellViewModel.RemoveOrderWindowViewMode(this);
			orderControlViewModel.Dispose();
			DeactivateItem(orderControlViewModel, true);
			this.CloseItem(orderControlViewModel);
			this.CloseItem(this);
		}
		public void Dispose()
		{
            // Runs the same teardown as a window close, then asks the window itself to close.
            WindowClosing();
            this.TryClose();
		}
		#endregion
	}
}

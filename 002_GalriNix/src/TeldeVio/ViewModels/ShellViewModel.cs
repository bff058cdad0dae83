/*
 * Runs the main window: the constructor starts a long-running task that builds one order service
 * per broker in the login list, plus a simulation service, animates the progress bar and starts
 * the named-pipe host. Once the query service logs in, EnableTradingUI stops the animation,
 * enables each broker's button and picks active accounts, asking the user when there is a choice.
 * Order windows live in a list that NewWindow adds to and each window's close removes from. Pipe
 * commands reach CommandHandler; apart from Init and Ping they, and order-response forwarding,
 * need a prior Init whose payload equals PersonalID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using NLog;
using TeldeVio.Models;

namespace TeldeVio.ViewModels
{
	public partial class ShellViewModel: BaseWindow, IDisposable
	{
		#region - Member Variables -
		/// <summary>
		/// Set to the newest instance in the constructor, so a later ShellViewModel replaces it.
		/// </summary>
		public static ShellViewModel Instance { get; set;} = null;
		private readonly IWindowManager iWindowManager;
		/// <summary>
		/// Static but assigned in each constructor, so every new ShellViewModel overwrites it.
		/// </summary>
		private static FirstChildViewModel iFirstChildViewModel;
		public Core.QueryService iQueryService;
		/// <summary>
		/// Filled by the background setup task; lookups here use List.Find by Broker, so only the
		/// first service per broker is ever used.
		/// </summary>
		private List<Core.OrderService> iOrderServiceList;
		private List<OrderWindowViewModel> iOrderWindowViewModelList;
		private Core.AuthInformation iAccountInformation;
		/// <summary>
		/// The handler returns the value set inside Execute.OnUIThread, so it relies on that call
		/// having finished before it returns; it is used for account choice and close confirmation.
		/// </summary>
		private event Func<string, string, bool> Dialog;
		private static NLog.Logger iLogger = NLog.LogManager.GetLogger("");
		/// <summary>
		/// When true, WindowClosing closes without showing the confirmation dialog.
		/// </summary>
		private bool iCloseWithoutConfirm;
		private System.Threading.CancellationTokenSource iCancellationTokenSource;
		private readonly string iAPName;
		private WPFProcessHost iWPFProcessHost;
		/// <summary>
		/// Turns true only when CommandHandler receives an Init whose payload equals PersonalID; it
		/// gates every command except Init and Ping, and the forwarding of order responses.
		/// </summary>
		private bool iNamePipeVerify;
		public string PersonalID { get; set;} = string.Empty;
		#endregion

		#region - Data Members -
		private int _windowsWidth = 400;
		private int _progressBarIndex;
		public int ProgressBarIndex 
		{
			get { return _progressBarIndex; }
			set
			{
				_progressBarIndex = value;
				// The setter is also called from the progress-bar task off the UI thread; any
				// exception from the notification is ignored so that loop keeps running.
				try 
				{
					NotifyOfPropertyChange(() => ProgressBarIndex);
				}
				catch {}
			}
		}
		public int WindowsWidth
		{
			get { return _windowsWidth; }
			set
			{
				_windowsWidth = value;
				NotifyOfPropertyChange(()=> WindowsWidth);
			}
		}
		private bool _buttonEnableSimulation;
		private bool _buttonEnableCapital;
		private bool _buttonEnableSino;
		private bool _buttonEnableKGI;
		public bool ButtonEnableSimulation 
		{
			get { return _buttonEnableSimulation; }
			set
			{
				_buttonEnableSimulation = value;
				NotifyOfPropertyChange(() => ButtonEnableSimulation);
			}
		}
		public bool ButtonEnableCapital 
		{
			get { return _buttonEnableCapital; }
			set
			{
				_buttonEnableCapital = value;
				NotifyOfPropertyChange(() => ButtonEnableCapital);
			}
		}
		public bool ButtonEnableSino 
		{
			get { return _buttonEnableSino; }
			set
			{
				_buttonEnableSino = value;
				NotifyOfPropertyChange(() => ButtonEnableSino);
			}
		}
		public bool ButtonEnableKGI 
		{
			get { return _buttonEnableKGI; }
			set
			{
				_buttonEnableKGI = value;
				NotifyOfPropertyChange(() => ButtonEnableKGI);
			}
		}
		#endregion

		#region - Constructor -
		public ShellViewModel(IWindowManager windowManager, Core.AuthInformation aAccountInformation, Core.Broker aBroker) : base(200, 340, true) 
		{
			Instance = this;
			this.iWindowManager = windowManager;
			// Sent in Pong and Done replies so the pipe peer can tell which process answered.
			iAPName = "GalriNix-" + System.Net.Dns.GetHostName();

			this.iAccountInformation = aAccountInformation;
			iOrderWindowViewModelList = new List<OrderWindowViewModel>();
			iFirstChildViewModel = new FirstChildViewModel(iWindowManager, this);
			// PersonalID comes from the first login entry for the given broker; with no such entry
			// it stays empty.
			Core.LoginInfo tLoginInfo = aAccountInformation.iLoginInfoList.Find(x => x.Broker == aBroker);
			if(tLoginInfo != null)
			{
				PersonalID = tLoginInfo.PersonalID;
			}
			
			Dialog += (ele1, ele2) => 
				{
					bool tResult = false;
					Execute.OnUIThread(() => 
										{
											tResult = AsyncMessageBox.Dialog(iWindowManager, ele1, ele2); 
										});
					return tResult;
				};
			// Logs as "caption|text" and shows the box without waiting for it to close, unlike
			// Dialog.
			Message += (ele1, ele2) => 
				{
					iLogger.Trace(ele2 + "|" + ele1);
					Execute.OnUIThread(() => 
										{ 
											AsyncMessageBox.MessageAsync(iWindowManager, ele1, ele2);
										});
				};

			iOrderServiceList = new List<Core.OrderService>();

			// All broker setup runs here, so the constructor returns at once and activates the
			// first child while iOrderServiceList is still being filled.
			Task.Factory.StartNew(
				() => 
				{
					// The simulation service is added first, before any login entry is read.
					iOrderServiceList.Add(new Core.OrderServiceSimulation(aAccountInformation));
					foreach(Core.LoginInfo eleLoginInfo in  iAccountInformation.iLoginInfoList)
					{
						try
						{
							// A constructor that throws for one broker is reported as a message
							// captioned with the broker name and the loop moves on, leaving that
							// broker without a service or an enabled button.
							switch(eleLoginInfo.Broker)
							{
								case Core.Broker.Capital:
									iOrderServiceList.Add(new Core.OrderServiceCapital(aAccountInformation));
									break;
								case Core.Broker.Sino:
									iOrderServiceList.Add( new Core.OrderServiceSino(aAccountInformation));
									break;
								case Core.Broker.KGI:
									iOrderServiceList.Add(new Core.OrderServiceKGI(aAccountInformation));
									break;
								// Brokers outside these three, such as JSun or Yuanta, get no
								// service here, so their LogIn methods find nothing and open no
								// window.
								default:
									break;
							}
						}
						catch(Exception ex)
						{
							OnMessage(ex.Message, eleLoginInfo.Broker.ToString());
						}
					}
					// Subscribed after the list is complete, so each service's responses are
					// logged through RecordOrderResponse tagged with that service's broker.
					foreach (Core.OrderService eleOrderService in iOrderServiceList)
					{
						eleOrderService.OrderResponse += (aOrderResponseArgs) => 
													{
														RecordOrderResponse(eleOrderService.Broker, aOrderResponseArgs);
													};
					}
					
		                // The animation loop bumps the progress bar every 250 ms until
		                // EnableTradingUI cancels this source.
		                iCancellationTokenSource = new System.Threading.CancellationTokenSource();
		                var tToken = iCancellationTokenSource.Token;
		                Task.Factory.StartNew(()=> 
		                        {
					                while(! tToken.IsCancellationRequested)
		                            {
		                                MakeProgressBarMoving();
		                                Core.TaskDelayModel.DelayAndWait(250);
		                            }
		                        }
		                    ,tToken);
					// During off hours a notice is shown, but setup carries on.
					if(Core.TradingTime.IsOffTime())
					{
						OnMessage(Core.TradingTime.OffTimeMessage(), "清盤時段");
					}
					// Setup waits here until the checker reports a connection; the query service
					// and pipe host are not created before then.
					Core.InternetConnectionChecker.WaitUntilInternetConnected(1000);

					// QueryServiceInit starts Login on a separate task, so the pipe host below may
					// start before accounts are chosen.
					QueryServiceInit(aBroker);
					try
					{
						// Every incoming pipe command goes to CommandHandler.
						iWPFProcessHost = new WPFProcessHost(CommandHandler);
						
						Core.CommandPipe tCommandPipe = new Core.CommandPipe(){Action = Core.CommandEnum.Init, Payload = PersonalID};
						// Cleared before Init is published; it becomes true only when a matching
						// Init later reaches CommandHandler.
						iNamePipeVerify = false;
						iWPFProcessHost.Publish(tCommandPipe);
						iLogger.Info("CommandHandler MsgService Start");
						// Pipe forwarding is subscribed only if creating the host and publishing
						// Init succeeded; if either throws, the host is disposed and responses are
						// only logged.
						foreach (Core.OrderService eleOrderService in iOrderServiceList)
        				{
        					eleOrderService.OrderResponse += OnOrderResponseHandler;
		                }
					}
					catch(Exception ex)
					{
						iLogger.Info("CommandHandler MsgService Start Exception " + ex.Message);
						iWPFProcessHost?.Dispose();
					}

				}, TaskCreationOptions.LongRunning
				);
			
			ActivateItem(iFirstChildViewModel);
		}
		#endregion
		
		#region - Windows Event Handler -
		protected override void OnViewReady(object view)
		{
			base.OnViewReady(view);
		}
		#endregion
		
		#region - Event Handles -
		public void LogInCapital()
		{
			NewWindow(Core.Broker.Capital);
		}

		public void LogInKGI()
		{
			NewWindow(Core.Broker.KGI);
		}

		public void LogInSino()
		{
			NewWindow(Core.Broker.Sino);
		}

		public void LogInSimulation()
		{
			NewWindow(Core.Broker.Simulation);
		}
		public void LogInJSun()
		{
			NewWindow(Core.Broker.JSun);
		}

		public void LogInYuanta()
		{
			NewWindow(Core.Broker.Yuanta);
		}
		/// <summary>
		/// Does nothing when no service exists for the broker. A blank ID always opens a new
		/// window, while a non-blank ID reuses an existing window with that ID and opens one only
		/// when none matches; e.g. calling twice with "W1" shows one window.
		/// </summary>
		public void NewWindow(Core.Broker aBroker, string aWindowID = "")
		{
			Core.OrderService tOrderService = iOrderServiceList.Find(x => x.Broker == aBroker);
			OrderWindowViewModel tOrderWindowViewModel = null;
			if(tOrderService != null)
			{
				tOrderWindowViewModel = iOrderWindowViewModelList.Find(x => x.WindowID.Equals(aWindowID));
				if(string.IsNullOrWhiteSpace(aWindowID) || (tOrderWindowViewModel == null))
				{
					tOrderWindowViewModel = new OrderWindowViewModel(iWindowManager, this, tOrderService, aWindowID);
					// Each new window is placed to the right of the most recently added one.
					if(iOrderWindowViewModelList.Count >= 1)
					{
						tOrderWindowViewModel.RightOf(iOrderWindowViewModelList[iOrderWindowViewModelList.Count - 1]);
					}
					iOrderWindowViewModelList.Add(tOrderWindowViewModel);
					iWindowManager.ShowWindow(tOrderWindowViewModel);
				}
			}
		}

		/// <summary>
		/// Maps the command's action to a broker, with Simulation for any other action, then
		/// requires that broker's service to hold an account whose number ends with the command's
		/// Account; otherwise it throws, and CommandHandler turns that into a false result.
		/// </summary>
		private void NewWindow(Core.CommandStructure aCommandStructure)
		{
			iLogger.Info("NewWindow with CommandStructure");
			Core.Broker tBroker = Core.Broker.Simulation;
			switch(aCommandStructure.Action)
			{
				case Core.CommandEnum.NewCaptial:
					tBroker = Core.Broker.Capital;
					break;
				case Core.CommandEnum.NewSimulator:
					tBroker = Core.Broker.Simulation;
					break;
				case Core.CommandEnum.NewSino:
					tBroker = Core.Broker.Sino;
					break;
				case Core.CommandEnum.NewKGI:
					tBroker = Core.Broker.KGI;
					break;
				default:
					break;
			}
			// Through the null-conditional call, a missing service also yields null and the same
			// exception; e.g. Account "1234567" matches an AccountNo ending in "1234567".
			Core.AccountDetail tAccountDetail = iOrderServiceList.Find(x => x.Broker == tBroker)?.AccountInfoList.Find(x => x.AccountNo.EndsWith(aCommandStructure.Account));
			if(tAccountDetail == null)
			{
				throw new Exception("Account not exist");
			}
			// CommandId becomes the window ID, so a later command carrying the same ID reuses that
			// window instead of opening another.
			Execute.OnUIThread(()=> NewWindow(tBroker, aCommandStructure.CommandId));
		}

		/// <summary>
		/// Builds the Ping reply text: for each service a header line from OrderServiceInfo, then
		/// one line per stored result with key, display name, a direction label from
		/// TradingWay.Buy, quantity and a unit label picked by whether the product is 股票.
		/// </summary>
		private string Summary()
		{
			string tResult = string.Empty;
			foreach(Core.OrderService eleOrder in iOrderServiceList)
			{
				tResult += "\r\n❇" + eleOrder.OrderServiceInfo();
				foreach(KeyValuePair<string, Core.OrderResultModel> eleResult in eleOrder.iOrderResults)
				{
					var tDirection = (eleResult.Value.TradingWay == Core.TradingWay.Buy)? "多":"空";
					var tUnit = (eleResult.Value.ProductType == Core.ProductType.股票)? "張":"口";
					tResult = $"{tResult}\r\n{eleResult.Key}{eleResult.Value.DisplayName}：{tDirection}{eleResult.Value.Quantity}{tUnit}";
				}
			}
			return tResult;
		}

		public void OpenLogFolder()
		{
			Process.Start(Core.Encrypt.GetAppDataPath());
		}

        public void FileOfProducts()
        {
			Process.Start(Core.Encrypt.GetAppDataPath() + "\\自定義商品列表.txt");
        }
		/// <summary>
		/// Publishes only after pipe verification; response types other than the four handled leave
		/// Action unset by this method, and a failed publish is logged, not rethrown.
		/// </summary>
		private void OnOrderResponseHandler(Core.OrderResponseArgs aOrderResponseArgs)
		{
			var tOrderResult = aOrderResponseArgs.OrderResultModel;
			var tOrderRespondType = aOrderResponseArgs.OrderRespondType;
			if(iNamePipeVerify)
			{
        			Core.CommandPipe tCommandPipe = new Core.CommandPipe();
				switch(tOrderRespondType)
				{
					case Core.OrderRespondType.Sold:
						tCommandPipe.Action = Core.CommandEnum.OrderSold;
						break;
					case Core.OrderRespondType.Accept:
						tCommandPipe.Action = Core.CommandEnum.OrderAccept;
						break;
					case Core.OrderRespondType.PremiumDone:
						tCommandPipe.Action = Core.CommandEnum.DoneMsg;
						break;
					case Core.OrderRespondType.Cancel:
						tCommandPipe.Action = Core.CommandEnum.OrderCancel;
						break;
				}
				tCommandPipe.Payload = Newtonsoft.Json.JsonConvert.SerializeObject(tOrderResult);
				try
				{
					iWPFProcessHost.Publish(tCommandPipe);
				}
				catch (Exception e)
				{
					iLogger.Error("iWPFProcessHost " + e.Message + " in OnOrderResponseHandler " + tCommandPipe.Payload);
				}
			}
		}

		private void RecordOrderResponse(Core.Broker aBroker, Core.OrderResponseArgs aOrderResponseArgs)
		{
			var tOrderResult = aOrderResponseArgs.OrderResultModel;
			iLogger.Info(string.Format("{0} {1}", aBroker, tOrderResult));
		}
		#endregion

		#region - QueryService -
		/// <summary>
		/// KGI gets the KGI query service and every other broker the Capital one; each order
		/// service's keyword product search is routed to it, and Login then runs on its own
		/// long-running task.
		/// </summary>
		public void QueryServiceInit(Core.Broker aBroker)
		{
			if(aBroker == Core.Broker.KGI)
			{
				iQueryService = new Core.QueryServiceKGI(this.iAccountInformation);
			}
			else
			{
				iQueryService = new Core.QueryServiceCapital(this.iAccountInformation);
			}
			if(iQueryService != null)
			{
				iQueryService.Message += OnMessage;
				iOrderServiceList.ForEach(ele => ele.FindTradingProductByKeyWord += iQueryService.OnFindTradingProductByKeyWord);
				Task.Factory.StartNew(Login, TaskCreationOptions.LongRunning);
			}
		}

		/// <summary>
		/// Only a Capital query service connects the quote library first; in either case
		/// EnableTradingUI then runs on this task.
		/// </summary>
		private void Login()
		{
			if(iQueryService.Broker == Core.Broker.Capital)
			{
				Core.LibraryCapital.ConnectingQuoteLib();
			}
			EnableTradingUI();
		}
		#endregion

		#region - Misc -
		/// <summary>
		/// Cancelling stops the progress loop, and the bar is then set to 100; buttons are enabled
		/// only for brokers that have a service.
		/// </summary>
		private void EnableTradingUI()
		{
			iCancellationTokenSource.Cancel();
			foreach(Core.OrderService eleOrderService in iOrderServiceList)
			{
				switch(eleOrderService.Broker)
				{
					case Core.Broker.Simulation:
						this.ButtonEnableSimulation = true;
						break;
					case Core.Broker.Capital:
						this.ButtonEnableCapital = true;
						break;
					case Core.Broker.KGI:
						this.ButtonEnableKGI = true;
						break;
					case Core.Broker.Sino:
						this.ButtonEnableSino = true;
						break;
				}
			}
			ProgressBarIndex = 100;
			try
			{
				// A TradingResponse from account selection is shown as an error message; any other
				// exception is only logged.
				SetTradingAccount();
			}
			catch(Core.TradingResponse tr)
			{
				OnMessage(tr.StatusMessage ?? "", "錯誤");
			}
			catch (Exception ex)
			{
				iLogger.Info("QueryServiceInit " + ex.Message);
			}
		}
		/// <summary>
		/// For each service with no active accounts, picks at most one 股票 account, one 期貨 account
		/// plus a 選擇權 copy of it, and one 海期 account, then replaces ActiveAccounts. Services that
		/// already had accounts keep them, and every service then has its open interest queried.
		/// </summary>
		public void SetTradingAccount()
		{
			foreach(Core.OrderService eleOrderService in iOrderServiceList)
			{
				if(eleOrderService.ActiveAccounts.Count == 0)
				{
					List<Core.AccountDetail> tAccountDetailList = new List<Core.AccountDetail>();
					// Stock
					try
					{
						List<Core.AccountDetail> tAccountDetailStock = eleOrderService.AccountInfoList.FindAll(x => x.ProductType == Core.ProductType.股票);
						// Exactly one account is taken directly and none adds nothing; with two or
						// more, the account ending with DefaultStockAccount wins when that setting
						// is set and matches, otherwise the user is asked.
						switch (tAccountDetailStock.Count)
						{
							case 1:
								tAccountDetailList.Add(tAccountDetailStock[0]);
								break;
							default:
								if( ! string.IsNullOrWhiteSpace(Core.OrderService.DefaultStockAccount))
								{
									bool tFindAccount = false;
									for (int i = 0; i < tAccountDetailStock.Count; i++)
							        {
							            Core.AccountDetail eleStockAccount = tAccountDetailStock[i];
							            if (eleStockAccount.AccountNo.EndsWith(Core.OrderService.DefaultStockAccount))
							            {
							                tAccountDetailList.Add(eleStockAccount);
							                tFindAccount = true;
							                break;
							            }
							        }
							        if(tFindAccount)
							        {
							           	break;
							        }
								}
								// Asks about each account except the last; the first yes wins, and
								// if all are declined the last is taken with a notice, e.g. with
								// three accounts, "no, no" selects the third.
								for (int i = 0; i < tAccountDetailStock.Count; i++)
						        {
						            Core.AccountDetail eleStockAccount = tAccountDetailStock[i];
						            if (i < (tAccountDetailStock.Count-1))
						            {
						                if(Dialog($"使用{eleStockAccount.ProductType}帳號 {eleStockAccount.AccountNo} ?", $"{eleStockAccount.ProductType}"))
						                {
						                    tAccountDetailList.Add(eleStockAccount);
						                    break;
						                }
						            }
						            else
						            {
						                OnMessage($"使用{eleStockAccount.ProductType}帳號 {eleStockAccount.AccountNo}", $"{eleStockAccount.ProductType}");
						                tAccountDetailList.Add(eleStockAccount);
						                break;
						            }
						        }
								break;
							case 0:
								break;
						}
					}
					catch (Exception ex)
					{
						iLogger.Info("SetTradingAccount " + ex.Message);
					}

					// Future / Option
					try
					{
						List<Core.AccountDetail> tAccountDetailFuture = eleOrderService.AccountInfoList.FindAll(x => x.ProductType == Core.ProductType.期貨);
						Core.AccountDetail tFutureAccount = null;
						switch (tAccountDetailFuture.Count)
						{
							case 1:
								tFutureAccount = tAccountDetailFuture[0];
								tAccountDetailList.Add(tFutureAccount);
								// The futures account is added as is, and then its Clone() result
								// is added with ProductType set to 選擇權, so the same account number
								// serves both product types.
								tFutureAccount = tFutureAccount.Clone() as Core.AccountDetail;
								tFutureAccount.ProductType = Core.ProductType.選擇權;
								tAccountDetailList.Add(tFutureAccount);
								break;
							default:
								// Same default-account rule as for stock: a match on
								// DefaultFutureAccount adds the account and its 選擇權 copy and skips
								// the dialog.
								if( ! string.IsNullOrWhiteSpace(Core.OrderService.DefaultFutureAccount))
								{
									bool tFindAccount = false;
							        for (int i = 0; i < tAccountDetailFuture.Count; i++)
							        {
							            tFutureAccount = tAccountDetailFuture[i];
							            if (tFutureAccount.AccountNo.EndsWith(Core.OrderService.DefaultFutureAccount))
							            {
							                tAccountDetailList.Add(tFutureAccount);
							                tFutureAccount = tFutureAccount.Clone() as Core.AccountDetail;
											tFutureAccount.ProductType = Core.ProductType.選擇權;
											tAccountDetailList.Add(tFutureAccount);
							                tFindAccount = true;
							                break;
							            }
							        }
							        if(tFindAccount)
							        {
							        	break;
							        }
								}
							    // Same ask-then-fallback loop as for stock, but each pick adds
							    // both the futures entry and its 選擇權 copy.
							    for (int i = 0; i < tAccountDetailFuture.Count; i++)
							    {
							        tFutureAccount = tAccountDetailFuture[i];
							        if (i < (tAccountDetailFuture.Count-1))
							        {
							            if(Dialog($"使用{tFutureAccount.ProductType}帳號 {tFutureAccount.AccountNo}", tFutureAccount.ProductType.ToString()))
							            {
						                    tAccountDetailList.Add(tFutureAccount);
											tFutureAccount = tFutureAccount.Clone() as Core.AccountDetail;
											tFutureAccount.ProductType = Core.ProductType.選擇權;
											tAccountDetailList.Add(tFutureAccount);
											break;
							            }
							        }
							        else
							        {
							            OnMessage($"使用{tFutureAccount.ProductType}帳號 {tFutureAccount.AccountNo}", tFutureAccount.ProductType.ToString());
						                tAccountDetailList.Add(tFutureAccount);
										tFutureAccount = tFutureAccount.Clone() as Core.AccountDetail;
										tFutureAccount.ProductType = Core.ProductType.選擇權;
										tAccountDetailList.Add(tFutureAccount);
						                break;
							        }
							    }							
								break;
							case 0:
								break;
						}
					}
					catch (Exception ex)
					{
						iLogger.Info("SetTradingAccount " + ex.Message);
					}
					// Oversea Future
					try
					{
						// Only accounts whose own Broker is Capital count, and no default-account
						// setting applies to them.
						List<Core.AccountDetail> tAccountDetailOverseaFuture = eleOrderService.AccountInfoList.FindAll(x => x.Broker == Core.Broker.Capital && x.ProductType == Core.ProductType.海期);
						switch (tAccountDetailOverseaFuture.Count)
						{
							case 1:
								tAccountDetailList.Add(tAccountDetailOverseaFuture[0]);
								break;
							default:
								for (int i = 0; i < tAccountDetailOverseaFuture.Count; i++)
						        {
						            Core.AccountDetail eleOverseaAccount = tAccountDetailOverseaFuture[i];
						            if (i < (tAccountDetailOverseaFuture.Count-1))
						            {
						                if(Dialog($"使用{eleOverseaAccount.ProductType}帳號 {eleOverseaAccount.AccountNo} ?", $"{eleOverseaAccount.ProductType}"))
						                {
						                    tAccountDetailList.Add(eleOverseaAccount);
						                    break;
						                }
						            }
						            else
						            {
						                OnMessage($"使用{eleOverseaAccount.ProductType}帳號 {eleOverseaAccount.AccountNo}", $"{eleOverseaAccount.ProductType}");
						                tAccountDetailList.Add(eleOverseaAccount);
						                break;
						            }
						        }
								break;
							case 0:
								break;
						}
					}
					catch (Exception ex)
					{
						iLogger.Info("SetTradingAccount " + ex.Message);
					}
					// Each product group has its own try block, so a failure in one still keeps
					// the picks from the others when the list is written here.
					eleOrderService.ActiveAccounts.Clear();
					eleOrderService.ActiveAccounts.AddRange(tAccountDetailList);
				}
				GetOpenInterest(eleOrderService, eleOrderService.ActiveAccounts, true);
			}
		}

		/// <summary>
		/// Requests positions with a broadcast UI message; TradingResponse and other exceptions are
		/// only logged, so one failing service does not stop the loop over the others.
		/// </summary>
		private void GetOpenInterest(Core.OrderService aOrderService, List<Core.AccountDetail> aTradeAccounts, bool FullPositionsReadyMode = false)
		{
			try
			{
				aOrderService.GetOpenInterest(aTradeAccounts, FullPositionsReadyMode, new Core.UIMessage(){Id = Core.UIMessage.Broadcast});
				iLogger.Info($"Shell {aOrderService.Broker} 倉位查詢");
			}
			catch (Core.TradingResponse tr)
			{
				iLogger.Info("Shell " + tr.StatusMessage);
			}
			catch (Exception ex)
			{
				iLogger.Info("Shell " + ex.Message);
			}
		}

		/// <summary>
		/// At 100 the value resets to 0 before the increment, so the value after 100 is 1.
		/// </summary>
		public void MakeProgressBarMoving()
		{
			if (ProgressBarIndex == 100)
			{
				ProgressBarIndex = 0;
			}
			ProgressBarIndex++;
		}
		public void RemoveOrderWindowViewMode(OrderWindowViewModel aOrderWindowViewModel)
		{
			iOrderWindowViewModelList.Remove(aOrderWindowViewModel);
		}

		/// <summary>
		/// Cancels the close unless confirmation is skipped or the user agrees; agreeing disposes
		/// all windows, the pipe host and the services.
		/// </summary>
		public void WindowClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (!iCloseWithoutConfirm && !Dialog($"主人，是否結束所有的監控視窗？", "結束視窗確認"))
			{
				e.Cancel = true;
			}
			else
			{
				Dispose();
			}
		}
		/// <summary>
		/// Init returns true whether or not the payload matches; Ping answers with Pong, iAPName
		/// and Summary() even before verification. Any other action needs verification and a JSON
		/// CommandStructure payload; after it is handled, Done with Success or Failure is published
		/// and true returned. Any exception returns false and sends no Done.
		/// </summary>
		public bool CommandHandler(Core.CommandPipe aCommandPipe)
		{
			iLogger.Info($"CommandHandler CommandPipe {aCommandPipe.Action}");
			iLogger.Info("CommandHandler " + aCommandPipe.Payload);
			bool tResult = false;
			Core.CommandPipe tCommandPipe = new Core.CommandPipe();
			try
			{
				switch(aCommandPipe.Action)
				{
					case Core.CommandEnum.Init:
						if(aCommandPipe.Payload.Equals(PersonalID))
						{
							iNamePipeVerify = true;
						}
						tResult = true;
						break;
					case Core.CommandEnum.Ping:
						tCommandPipe.Action = Core.CommandEnum.Pong;
						tCommandPipe.Status = Core.PipeStatusEnum.Success;
						tCommandPipe.Payload = $"{iAPName}{Summary()}                        \r\nAlive";
						iWPFProcessHost.Publish(tCommandPipe);
						tResult = true;
						break;
					default:
						if(!iNamePipeVerify)
						{
							throw new Exception("CommandPipe not verified");
						}
        				Core.CommandStructure tCommandStructure = Newtonsoft.Json.JsonConvert.DeserializeObject<Core.CommandStructure>(aCommandPipe.Payload);
						OrderWindowViewModel tOrderWindowViewModel = null;
						switch(tCommandStructure.Action)
						{
							case Core.CommandEnum.NewCaptial:
							case Core.CommandEnum.NewSimulator:
							case Core.CommandEnum.NewSino:
							case Core.CommandEnum.NewKGI:
								// Account must be at least seven characters long before it is
								// matched against account numbers by suffix.
								if(tCommandStructure.Account.Length < 7)
								{
									throw new Exception("帳號長度小於7");
								}
								NewWindow(tCommandStructure);
								// A blank CommandId resolves to the latest window, otherwise to
								// the window with that ID.
								tOrderWindowViewModel = GetOrderWindowViewModel(tCommandStructure.CommandId);
								tOrderWindowViewModel.ProjectId = tCommandStructure.ProjectId;
								tOrderWindowViewModel.MsgSuffix = tCommandStructure.MsgSuffix;
								tResult = tOrderWindowViewModel.orderControlViewModel.CommandHandler(tCommandStructure.Parameter);
								break;
							case Core.CommandEnum.Premium:
								tOrderWindowViewModel = GetOrderWindowViewModel(tCommandStructure.CommandId);
								tResult = tOrderWindowViewModel.orderControlViewModel.CommandHandler(tCommandStructure.Parameter);
								break;
							// A CloseWindow for an unknown ID does nothing.
							case Core.CommandEnum.CloseWindow:
								tOrderWindowViewModel = GetOrderWindowViewModel(tCommandStructure.CommandId);
								if(tOrderWindowViewModel != null)
								{
									tOrderWindowViewModel.Dispose();
								}
								break;
							// Re-queries open interest for every service's current active
							// accounts.
							case Core.CommandEnum.GetOpenInterest:
								Console.WriteLine(aCommandPipe.Action);
								foreach(Core.OrderService eleOrderService in iOrderServiceList)
								{
									GetOpenInterest(eleOrderService, eleOrderService.ActiveAccounts, true);
								}
								break;
							default:
								break;
						}
						tCommandPipe.Action = Core.CommandEnum.Done;
						tCommandPipe.Status = tResult? Core.PipeStatusEnum.Success : Core.PipeStatusEnum.Failure;
						tCommandPipe.Payload = $"{iAPName} {tCommandPipe.Status}";
						iWPFProcessHost.Publish(tCommandPipe);
						tResult = true;
						break;
				}
				iLogger.Info("CommandHandler Over");
			}
			catch(Exception ex)
			{
				iLogger.Info($"CommandHandler {ex.Message} [{ex}]");
				tResult = false;
			}
			return tResult;
		}
		/// <summary>
		/// A blank ID means the most recently added window that is still open; with no windows
		/// open, that lookup throws.
		/// </summary>
		private OrderWindowViewModel GetOrderWindowViewModel(string aWindowId)
		{
			if(string.IsNullOrWhiteSpace(aWindowId))
			{
				return GetLatestOrderWindowViewModel();
			}

			return iOrderWindowViewModelList.Find(x => x.WindowID == aWindowId);
		}
		private OrderWindowViewModel GetLatestOrderWindowViewModel()
		{
			return iOrderWindowViewModelList[iOrderWindowViewModelList.Count -1];
		}
		#endregion
		/// <summary>
		/// Windows are disposed from a copy because each window's close removes it from
		/// iOrderWindowViewModelList while the loop runs.
		/// </summary>
		public void Dispose()
		{
			List<OrderWindowViewModel> tOrderWindowViewModelList = new List<OrderWindowViewModel>();
			tOrderWindowViewModelList.AddRange(iOrderWindowViewModelList);
			foreach(OrderWindowViewModel eleOrderWindowViewModel in tOrderWindowViewModelList)
			{
				eleOrderWindowViewModel.Dispose();
			}
			
			if(iWPFProcessHost != null)
			{
				Core.CommandPipe tCommandPipe = new Core.CommandPipe(){Action = Core.CommandEnum.Deinit, Payload = PersonalID};
				// Cleared before Deinit so order responses arriving during shutdown are no longer
				// forwarded; the host is disposed even if publishing fails.
				iNamePipeVerify = false;
				try
				{
					iWPFProcessHost.Publish(tCommandPipe);
				}
				catch (Exception e)
				{
					iLogger.Error("iWPFProcessHost " + e.Message + " in Dispose");
				}
				finally
				{
					iWPFProcessHost.Dispose();
				}
			}
        	foreach (Core.OrderService eleOrderService in iOrderServiceList)
        	{
            	eleOrderService.Dispose();
			}
			iQueryService?.Dispose();
			this.CloseItem(this);
		}
	}

	public class FirstChildViewModel : Screen
	{
		private readonly IWindowManager iWindowManager;
		private readonly ShellViewModel iShellViewModel;

		public FirstChildViewModel(IWindowManager aWindowManager, ShellViewModel aShellViewModel)
		{
			iWindowManager = aWindowManager;
			iShellViewModel = aShellViewModel;
		}
	}
}

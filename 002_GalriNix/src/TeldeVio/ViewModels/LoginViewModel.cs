/*
 * Drives a login window that signs a user in to up to three brokers at once and then opens the
 * main shell. The constructor restores saved IDs and passwords when the remember flag was stored,
 * and it routes broker messages to a pop-up. A login click checks the input, then LoginHandler
 * starts LoginTimeHandle on a worker task. That task first calls an app authorization service,
 * then logs in to each broker that has a password, all in parallel. On success it saves or clears
 * the stored IDs and hands the logins to ShellViewModel; on any failure it disposes the libraries
 * it may have started, shows the error and re-enables the button.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using Core;
using TeldeVio.Models;

// ReSharper disable once CheckNamespace
namespace TeldeVio.ViewModels {
// ReSharper restore CheckNamespace

    /// <summary>
    ///     Class LoginViewModel.
    /// </summary>
    /// <seealso cref="BaseWindow" />
    internal class LoginViewModel : BaseWindow {
        /// <summary>
        /// Used for every pop-up and to open the shell window once login succeeds.
        /// </summary>
        private readonly IWindowManager iWindowManager;
        public string _userId = "";
        public string _password = "";
        /// <summary>
        /// When blank, the UserIdSino getter returns _userId instead, so this ID follows the
        /// Capital ID unless the user enters a separate one.
        /// </summary>
        public string _userIdSino = "";
        public string _passwordSino = "";
        /// <summary>
        /// When blank, the UserIdKGI getter returns _userId instead, just as for the Sino ID.
        /// </summary>
        public string _userIdKGI = "";
        public string _passwordKGI = "";
        public string _errorMessage;
        public bool _savingAccountEnable;
        /// <summary>
        /// Starts true and is set false while a login runs, which stops the Enter key and the
        /// button from starting a second login at the same time.
        /// </summary>
        private bool _buttonEnable = true;
        /// <summary>
        /// Chooses which broker serves quotes. LoginHandler sets it to true, and this class never
        /// sets it back to false.
        /// </summary>
        private bool _enableQueryCaptial;
        /// <summary>
        /// Read once in the constructor and used both in pop-up titles and as the version sent in
        /// the authorization request.
        /// </summary>
        private FileVersionInfo iVersionInfo;

        /// <summary>
        ///     Initializes a new instance of the <see cref="LoginViewModel" /> class.
        /// </summary>
        public LoginViewModel(IWindowManager windowManager) {
            // iLogger is a static field, so it already exists before the constructor runs.
            iLogger.Info("");
            iLogger.Info("============================Start============================");
            iLogger.Trace("");
            iLogger.Trace("============================Start============================");
            this.iWindowManager = windowManager;
            var tAssembly = Assembly.GetExecutingAssembly();
            this.iVersionInfo = FileVersionInfo.GetVersionInfo(tAssembly.Location);

            this.ErrorMessage = "支援多券商同時登入，登入前請確認已申請系統使用權限";
            {
                bool aSavingAccountEnable;
                // The flag is saved under a key built from this type's name. If that text is
                // missing or will not parse as a bool, the flag keeps its default of false and
                // nothing else is restored.
                if (bool.TryParse(Encrypt.GetDataFromFile(string.Format("{0}_SavingAccountEnable", this.GetType())),
                    out aSavingAccountEnable)) {
                    this.SavingAccountEnable = aSavingAccountEnable;
                }
            }
            if (this.SavingAccountEnable) {
                // These go through the property setters, so the case check on the first letter and
                // change notification both apply to the loaded values.
                this.UserId = Encrypt.GetDataFromFile(string.Format("{0}_Account", this.GetType()));
                this.UserIdSino = Encrypt.GetDataFromFile(string.Format("{0}_AccountSino", this.GetType()));
                this.UserIdKGI = Encrypt.GetDataFromFile(string.Format("{0}_AccountKGI", this.GetType()));
                this.PasswordCapital = Encrypt.GetDataFromFile(string.Format("{0}_Password", GetType()));
                this.PasswordSino = Encrypt.GetDataFromFile(string.Format("{0}_PasswordSino", GetType()));
                this.PasswordKGI = Encrypt.GetDataFromFile(string.Format("{0}_PasswordKGI", GetType()));
            }

            // Broker messages can arrive on worker threads. This handler logs the text and then
            // marshals the pop-up onto the UI thread.
            Message += (ele1, ele2) => {
                iLogger.Trace(ele2 + "|" + ele1);
                Execute.OnUIThread(() => {
                    AsyncMessageBox.Message(this.iWindowManager, ele1, ele2);
                });
            };
            Task.Factory.StartNew(() => {
                // Forwards the Capital library's messages to OnMessage. LoginTimeHandle removes
                // this subscription when it opens the shell.
                LibraryCapital.Message += this.OnMessage;
            }, TaskCreationOptions.LongRunning);
        }

        public string UserId {
            get { return _userId; }
            set {
                _userId = value;
                // Blank or whitespace IDs skip the case check. The first character is tested only
                // when it is a lowercase ASCII letter.
                if (!string.IsNullOrWhiteSpace(_userId)) {
                    var charArray = UserId.Substring(0, 1).ToCharArray();
                    if (charArray[0] >= 'a' && charArray[0] <= 'z') {
                        // The uppercase letter comes from its offset, for example 'c' - 'a' = 2
                        // and 'A' + 2 = 'C'.
                        var num = charArray[0] - 'a';
                        charArray[0] = (char) ('A' + num);
                        this._userId = new string(charArray);
                    }
                }

                this.NotifyOfPropertyChange(() => UserId);
            }
        }

        public string PasswordCapital {
            get { return _password; }
            set {
                this._password = value;
                this.NotifyOfPropertyChange(() => this.PasswordCapital);
            }
        }

        public string UserIdSino {
            // Falls back to the Capital ID, so a blank Sino ID field still logs in with the main
            // ID.
            get { return !string.IsNullOrWhiteSpace(_userIdSino) ? _userIdSino : _userId; }
            set {
                this._userIdSino = value;
                if (!string.IsNullOrWhiteSpace(_userIdSino)) {
                    var charArray = _userIdSino.Substring(0, 1).ToCharArray();
                    if (charArray[0] >= 'a' && charArray[0] <= 'z') {
                        var num = charArray[0] - 'a';
                        charArray[0] = (char) ('A' + num);
                        this._userIdSino = new string(charArray);
                    }
                }

                this.NotifyOfPropertyChange(() => this.UserIdSino);
            }
        }

        public string PasswordSino {
            get { return _passwordSino; }
            set {
                this._passwordSino = value;
                this.NotifyOfPropertyChange(() => this.PasswordSino);
            }
        }

        public string UserIdKGI {
            // Falls back to the Capital ID in the same way as UserIdSino.
            get { return !string.IsNullOrWhiteSpace(_userIdKGI) ? _userIdKGI : _userId; }
            set {
                this._userIdKGI = value;
                if (!string.IsNullOrWhiteSpace(_userIdKGI)) {
                    var charArray = _userIdKGI.Substring(0, 1).ToCharArray();
                    if (charArray[0] >= 'a' && charArray[0] <= 'z') {
                        var num = charArray[0] - 'a';
                        charArray[0] = (char) ('A' + num);
                        this._userIdKGI = new string(charArray);
                    }
                }

                this.NotifyOfPropertyChange(() => this.UserIdKGI);
            }
        }

        public string PasswordKGI {
            get { return _passwordKGI; }
            set {
                this._passwordKGI = value;
                this.NotifyOfPropertyChange(() => this.PasswordKGI);
            }
        }

        public string ErrorMessage {
            get { return _errorMessage; }
            set {
                this._errorMessage = value;
                this.NotifyOfPropertyChange(() => this.ErrorMessage);
            }
        }

        public bool SavingAccountEnable {
            get { return this._savingAccountEnable; }
            set {
                this._savingAccountEnable = value;
                this.NotifyOfPropertyChange(() => this.SavingAccountEnable);
            }
        }

        public bool ButtonEnable {
            get { return this._buttonEnable; }
            set {
                this._buttonEnable = value;
                this.NotifyOfPropertyChange(() => ButtonEnable);
            }
        }

        public bool EnableQueryCaptial {
            // Has no setter and raises no change notification, so the view is not told when
            // LoginHandler changes the field.
            get { return this._enableQueryCaptial; }
        }

        public bool EnableQueryKGI {
            // Always the opposite of EnableQueryCaptial, so exactly one of the two brokers is
            // picked to serve quotes.
            get { return !this._enableQueryCaptial; }
        }

        public void LoginButtonClick() {
            // Only the length is checked, and it must be exactly 10 characters.
            if (this.UserId.Length != 10) {
                AsyncMessageBox.Message(this.iWindowManager, "請輸入身份證字號共十碼！", "交易小幫手： v" + this.iVersionInfo.FileVersion);
                return;
            }
            // A Sino password alone does not pass this check. Either the Capital or the KGI
            // password must be filled in.
            if (string.IsNullOrEmpty(this.PasswordCapital) && string.IsNullOrEmpty(this.PasswordKGI)) {
                AsyncMessageBox.Message(this.iWindowManager, "請輸入凱基或群益密碼！", "交易小幫手： v" + this.iVersionInfo.FileVersion);
                return;
            }

            this.LoginHandler(true);
        }

        public void LoginHandler(bool showPopUpMessage) {
            this.ButtonEnable = false;
            this.ErrorMessage = "主人，我們準備開始賺錢囉，請稍等";
            // Capital serves quotes when there is no KGI password. Holding Left Alt during the
            // click also forces Capital.
            if (string.IsNullOrEmpty(this.PasswordKGI) || Keyboard.IsKeyDown(Key.LeftAlt)) {
                this._enableQueryCaptial = true;
            }
            // Runs on a long-running task so the UI thread stays responsive while the network
            // logins block.
            Task.Factory.StartNew(() => this.LoginTimeHandle(), TaskCreationOptions.LongRunning);
        }

        private void LoginTimeHandle() {
            // Loads the UI settings for this user ID before the authorization request.
            UIConfigUtility.ReadUIConfig(this.UserId);
            try {
                // api login
                var iRequest = new AppAuthV2Service.RequestJSON {
                    userId = this.UserId,
                    version = iVersionInfo.FileVersion
                };
                var tAppAuthV2Service = new AppAuthV2Service(iRequest, true);
                var tResponseJObj = tAppAuthV2Service.Send<AppAuthV2Service.ResponseJson>();

                // 處理訊息
                if (tResponseJObj.statusCode != 0) {
                    // A nonzero status is thrown directly, not wrapped, so the catch block reports
                    // it through the branch that has no inner exception.
                    throw new TradingResponse(tResponseJObj.errorMessage, tResponseJObj.statusCode);
                }

                // An expiry date that cannot be parsed throws here and is handled like any other
                // login failure.
                var tExpiredDate = DateTime.Parse(tResponseJObj.expiredDate);
                Execute.OnUIThread(() => {
                    AsyncMessageBox.MessageAsync(iWindowManager, tResponseJObj.greeting ?? "", "交易小幫手： v" + iVersionInfo.FileVersion);
                });

                // Gathers the granted features and collects a LoginInfo entry for each broker that
                // logs in successfully.
                var tAuthInformation = new AuthInformation(tResponseJObj.features);
                // 啟動報價 # 群益
                var tLibraryCapitalTask = Task.Factory.StartNew(() => {
                    // Each broker task returns its failure as a value instead of throwing. That
                    // way Task.WaitAll does not raise an AggregateException, and every task
                    // finishes before any error is reported.
                    try {
                        if (!string.IsNullOrEmpty(this.PasswordCapital)) {
                            LibraryCapital.InitialSKCenterLib(this.UserId, this.PasswordCapital, this.EnableQueryCaptial);
                            tAuthInformation.iLoginInfoList.Add(
                                new LoginInfo(
                                    Broker.Capital, this.UserId,
                                    this.PasswordCapital
                                ));
                        }
                    }
                    catch (Exception ex) {
                        // The original exception becomes the inner exception, and the catch block
                        // reads its details from there.
                        return new Exception("群益 登入錯誤", ex);
                    }
                    return null;
                }, TaskCreationOptions.LongRunning);

                // 啟動報價 # 永豐
                var tLibrarySinoTask = Task.Factory.StartNew(() => {
                    try {
                        if (!string.IsNullOrEmpty(this.PasswordSino)) {
                            LibrarySino.Initialize(this.UserIdSino, this.PasswordSino);
                            tAuthInformation.iLoginInfoList.Add(
                                new LoginInfo(
                                    Broker.Sino, this.UserIdSino,
                                    this.PasswordSino
                                ));
                        }
                    }
                    catch (Exception ex) {
                        return new Exception("永豐 登入錯誤", ex);
                    }
                    return null;
                }, TaskCreationOptions.LongRunning);

                // 啟動報價 # 凱基
                var tLibraryKGITask = Task.Factory.StartNew(() => {
                    try {
                        if (!string.IsNullOrEmpty(this.PasswordKGI)) {
                            // The KGI quote library is started only when KGI is the quote source.
                            // The trading library below is started in either case.
                            if (this.EnableQueryKGI) {
                                LibraryKGIQuote.Initialize(this.UserIdKGI, this.PasswordKGI);
                            }
                            LibraryKGI.Initialize(this.UserIdKGI, this.PasswordKGI);
                            tAuthInformation.iLoginInfoList.Add(
                                new LoginInfo(
                                    Broker.KGI, this.UserIdKGI,
                                    this.PasswordKGI
                                ));
                        }
                    }
                    catch (Exception ex) {
                        return new Exception("凱基 登入錯誤", ex);
                    }
                    return null;
                }, TaskCreationOptions.LongRunning);

                // All three logins run at the same time, and this waits for every one of them to
                // finish.
                Task.WaitAll(tLibraryCapitalTask, tLibrarySinoTask, tLibraryKGITask);

                // Errors are checked in a fixed order, Capital, then Sino, then KGI. Only the
                // first failure found is thrown, so a later broker's error is not shown when an
                // earlier one also failed.
                var tLibraryCapitalTaskException = tLibraryCapitalTask.Result as Exception;
                if (tLibraryCapitalTaskException != null) {
                    throw tLibraryCapitalTaskException;
                }

                var tLibrarySinoTaskException = tLibrarySinoTask.Result as Exception;
                if (tLibrarySinoTaskException != null) {
                    throw tLibrarySinoTaskException;
                }

                var tLibraryKGITaskException = tLibraryKGITask.Result as Exception;
                if (tLibraryKGITaskException != null) {
                    throw tLibraryKGITaskException;
                }

                // Saves the three IDs and the flag only after every broker has logged in. Turning
                // the option off deletes those stored entries.
                if (this.SavingAccountEnable) {
                    Encrypt.SaveDataForControlItem(string.Format("{0}_Account", this.GetType()), this.UserId);
                    Encrypt.SaveDataForControlItem(string.Format("{0}_AccountSino", this.GetType()), this.UserIdSino);
                    Encrypt.SaveDataForControlItem(string.Format("{0}_AccountKGI", this.GetType()), this.UserIdKGI);
                    Encrypt.SaveDataForControlItem(string.Format("{0}_SavingAccountEnable", this.GetType()),
                        this.SavingAccountEnable.ToString());
                }
                else {
                    Encrypt.DeleteSaveDataForControlItem(string.Format("{0}_Account", this.GetType()));
                    Encrypt.DeleteSaveDataForControlItem(string.Format("{0}_AccountSino", this.GetType()));
                    Encrypt.DeleteSaveDataForControlItem(string.Format("{0}_AccountKGI", this.GetType()));
                    Encrypt.DeleteSaveDataForControlItem(string.Format("{0}_SavingAccountEnable", this.GetType()));
                }
                var tQueryBroker = Broker.Capital;
                if (EnableQueryKGI) {
                    tQueryBroker = Broker.KGI;
                }

                // The window work must run on the UI thread. The Capital message subscription is
                // removed before this login window closes.
                Execute.OnUIThread(() => {
                    this.iWindowManager.ShowWindow(new ShellViewModel(this.iWindowManager, tAuthInformation, tQueryBroker));
                    LibraryCapital.Message -= this.OnMessage;
                    this.TryClose();
                });
            }
            catch (Exception ex) {
                // Disposes only the libraries whose password was filled in, mirroring the checks
                // in the login tasks. Errors during disposal are ignored so that the failure
                // message below is still shown.
                try {
                    if (!string.IsNullOrEmpty(this.PasswordCapital)) {
                        Core.LibraryCapital.Dispose();
                    }
                    if (!string.IsNullOrEmpty(this.PasswordSino)) {
                        Core.LibrarySino.Dispose();
                    }
                    if (!string.IsNullOrEmpty(this.PasswordKGI)) {
                        if (this.EnableQueryKGI) {
                            Core.LibraryKGIQuote.Dispose();
                        }
                        Core.LibraryKGI.Dispose();
                    }
                }
                catch (Exception) {
                }
                this.ErrorMessage = "登入失敗";

                // Broker tasks wrap their errors, so a TradingResponse in the inner exception is
                // shown as its message with the code in brackets, for example "text[5]". The
                // wrapper's broker-specific message becomes the title.
                if (ex.InnerException as TradingResponse != null) {
                    var tTradingResponse = ex.InnerException as TradingResponse;
                    this.OnMessage(
                        String.Format("{0}[{1}]", tTradingResponse.StatusMessage, tTradingResponse.StatusCode),
                        ex.Message);
                }
                else if (ex.InnerException != null) {
                    this.OnMessage((ex.InnerException.Message ?? ""), ex.Message);
                }
                else {
                    // This branch handles exceptions that were not wrapped, such as the
                    // authorization failure thrown directly above, and uses "Error" as the title.
                    var tTradingResponse = ex as TradingResponse;
                    if (tTradingResponse != null) {
                        this.OnMessage(
                            String.Format("{0}[{1}]", tTradingResponse.StatusMessage, tTradingResponse.StatusCode),
                            "Error");
                    }
                    else {
                        this.OnMessage((ex.Message ?? ""), "Error");
                    }
                }

                // Enables the button again so the user can retry after a failure. On success the
                // window closes instead.
                this.ButtonEnable = true;
            }
        }

        public void ExecuteFilterView(ActionExecutionContext context) {
            if (context.EventArgs is KeyEventArgs) {
                var keyArgs = context.EventArgs as KeyEventArgs;
                // Pressing Enter acts like the login button, but only while no login is in
                // progress.
                if (keyArgs.Key == Key.Return && ButtonEnable) {
                    this.LoginButtonClick();
                }
            }
        }

        #region Logger

        /// <summary>
        /// Every instance shares this logger, which is named "Login".
        /// </summary>
        private static NLog.Logger iLogger = NLog.LogManager.GetLogger("Login");

        #endregion
    }
}

/*
 * Drives a WPF window that registers this PC with a registration server, shows its registration,
 * SIM and service state, and can also run the same registration unattended from command-line
 * arguments. WindowMain_Loaded reads the settings under RegBasePath into the fields, probes the
 * mobile broadband interface and fills the labels. If App.CommandLineArgs is set, it passes those
 * values to ExecuteCommandLine, stores the result in App.ReturnCode and closes. Otherwise
 * ButtonRegister_Click either registers on a BackgroundWorker (optional activation, registration
 * request, first poll, policy, system info, then the Registered flag) or, once registered, only
 * saves proxy settings, and ButtonManualPoll_Click polls on demand. Each step writes its results
 * back to the same registry key, so the handlers share state through it as well as through the
 * fields.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Common;
using Microsoft.Win32;
using TDCSLib;

namespace TDCSRegistrationTool
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow
    {
        // settings
        private bool _encryptDebugLog = true;
        /// <summary>
        /// _useSsl through _proxyType are filled by WindowMain_Loaded from the registry and reused
        /// by the click handlers and the command-line path, so they hold meaningful values only
        /// after the window has loaded.
        /// </summary>
        private bool _useSsl;
        private string _primaryTargetServer;
        private string _secondaryTargetServer;
        /// <summary>
        /// Kept as parsed from the registry; at display time it is compared with DateTime.MinValue
        /// to choose between the no-communication text and a formatted local time.
        /// </summary>
        private DateTime _lastPollTimeUtc;
        /// <summary>
        /// _policyCreationTimeUtc and _policyId feed the policy label on load; _policyId is also
        /// compared with and updated by the registration worker when a policy arrives.
        /// </summary>
        private DateTime _policyCreationTimeUtc;
        private int _pollingInterval;
        private string _policyId = string.Empty;
        private int _proxyType;
        /// <summary>
        /// Rebuilt from the radio buttons by GetProxySetting right before each network operation;
        /// the registration worker reads it from its background thread.
        /// </summary>
        private ProxySetting _proxySetting;
        private bool _registered; // Configured = 常駐プロセスが起動できるレベルまで設定完了, Registered = 登録サーバーに登録完了
        /// <summary>
        /// Cleared at the start of the registration worker and set only after its last registry
        /// write; RunWorkerCompleted reads it to choose the message, so every early return or
        /// exception in the worker ends on the error path.
        /// </summary>
        private bool _successfulRegistration;
        /// <summary>
        /// True only when unregistered, the device info reports support, and a SIM with an ICCID
        /// was seen by a reading that did not end with buggy set. It puts the SMS-number and
        /// activation steps at the front of registration and is passed on to ExecuteCommandLine.
        /// </summary>
        private bool _activationRequired;

        // Module Name
        private const TdCsModule ModuleName = TdCsModule.TdCsRegistrationTool;

        // Vendor Specific
        private VendorSpecificInfo _vendorSpecificInfo;

        //Fujitsu Device Specific
        private string _currentSimPhoneNumber;
        /// <summary>
        /// Filled inside the registration worker from the server response or, when present, the
        /// SMSNumber registry value, and passed as smsno in the activation arguments.
        /// </summary>
        private string _smsNumber = string.Empty;

        // const -----
        private const string DateTimeFormatConsole = "yyyy/MM/dd HH:mm:ss";
        /// <summary>
        /// Every registry read and write in this class goes through this one key path via
        /// CommonUtils. The value names used below are therefore shared by the load handler, both
        /// click handlers and ExecuteCommandLine.
        /// </summary>
        private const string RegBasePath = "SOFTWARE\\CalnoRex\\TDCS";
        //-------------

        public MainWindow()
        {
            // The ServicePointManager flag set next is process-wide and set before any request is
            // made, so it also applies to the unattended ExecuteCommandLine run started from
            // Loaded.
            InitializeComponent();
            // 100-Continue問題対応
            ServicePointManager.Expect100Continue = false;
        }

        // @@@ Event Handling @@@
        private void WindowMain_Loaded(object sender, RoutedEventArgs e)
        {
            //レジストリからdebugLogOutputFlg取得
            _encryptDebugLog = bool.Parse(CommonUtils.GetRegistryValue(RegBasePath, "EncryptDebugLog", true).ToString());
            //---レジストリからdebugLogOutputFlg取得

            UpdateServiceStatus();

            // Logging starts only here, after _encryptDebugLog has been read from the registry,
            // because every Verbose call takes that flag; UpdateServiceStatus above only touches
            // labels.
            Utils.Verbose("Window_Loaded: Logging start!", ModuleName, _encryptDebugLog);

            // アセンブリ バージョン取得
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // The Version object itself becomes the label content, so WPF shows its ToString text
            // in four-part form, e.g. 1.2.3.4.
            Utils.Verbose("Window_Loaded: Module Version is " + version, ModuleName, _encryptDebugLog);
            LblClientVer.Content = version;

            // 登録済/未登録の判定
            _registered = bool.Parse(CommonUtils.GetRegistryValue(RegBasePath, "Registered", "false").ToString());
            // Registered is stored as the string "true" or "false"; bool.Parse above throws
            // FormatException on any other text. The parsed value decides which of the two layouts
            // is built further down.
            Utils.Verbose("Window_Loaded: _registered=" + _registered, ModuleName, _encryptDebugLog);

            //Vendor Specific 対応
            Title = "TRUST DELETE 登録ツール";
            // Supplies the support, activated, in-progress and activation-SIM values that steer
            // the labels, the activation requirement and the early exit below.
            _vendorSpecificInfo = SystemUtils.GetVendorSpecificInfo();
            //---Vendor Specific 対応

            // 登録サーバーの取得
            _primaryTargetServer = CommonUtils.GetRegistryValue(RegBasePath, "PrimaryTargetServer", "primary-server.example").ToString();
            // Both host names fall back to the literal defaults when absent. The registration
            // paths persist them only after a successful first poll.
            _secondaryTargetServer = CommonUtils.GetRegistryValue(RegBasePath, "SecondaryTargetServer", "secondary-server.example").ToString();

            // 最終ポーリング日時の表示
            _lastPollTimeUtc = DateTime.Parse(CommonUtils.GetRegistryValue(RegBasePath, "LastPollTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);

            // ポーリング間隔の取得
            _policyCreationTimeUtc = DateTime.Parse(CommonUtils.GetRegistryValue(RegBasePath, "DataCreationTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
            // The two dates are stored in the invariant "G" pattern and parsed back with the
            // invariant culture, so the round trip does not depend on the user's locale. The
            // parsed values have Unspecified kind, which ToLocalTime later treats as UTC.
            _policyId = CommonUtils.GetRegistryValue(RegBasePath, "PolicyId", string.Empty).ToString();
            // Polling defaults to 9999 when absent. int.Parse throws on non-numeric registry text,
            // as do the surrounding bool.Parse and DateTime.Parse calls, so a malformed value ends
            // the load handler with an exception.
            _pollingInterval = int.Parse(CommonUtils.GetRegistryValue(RegBasePath, "Polling", 9999).ToString());

            // SSL利用の有無
            _useSsl = bool.Parse(CommonUtils.GetRegistryValue(RegBasePath, "UseSSL", true).ToString());

            // プロキシ設定取得
            _proxyType = int.Parse(CommonUtils.GetRegistryValue(RegBasePath, "ProxyType", 1).ToString());

            // debug
            Utils.Verbose("Window_Loaded: _primaryTargetServer=" + _primaryTargetServer, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _secondaryTargetServer=" + _secondaryTargetServer, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _lastPollTimeUtc=" + _lastPollTimeUtc, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _pollingInterval=" + _pollingInterval, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _useSsl=" + _useSsl, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _proxyType=" + _proxyType, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _policyCreationTimeUtc=" + _policyCreationTimeUtc, ModuleName, _encryptDebugLog);
            Utils.Verbose("Window_Loaded: _PolicyId=" + _policyId, ModuleName, _encryptDebugLog);

            //　プロキシ設定
            switch ((ProxyType)_proxyType)
            {
                // The stored integer is cast to ProxyType and selects one radio button, which
                // GetProxySetting and the save logic read later; a value matching no case throws
                // ArgumentOutOfRangeException out of the load handler.
                case ProxyType.NoProxy:
                    RbtnNoProxy.IsChecked = true;
                    break;
                case ProxyType.OsSetting:
                    RbtnOsSetting.IsChecked = true;
                    break;
                case ProxyType.UseSpecific:
                    RbtnUseSpecific.IsChecked = true;
                    // プロキシサーバー名、ポート番号の取得
                    TboxProxyServer.Text = CommonUtils.GetRegistryValue(RegBasePath, "ProxyServer", string.Empty).ToString();
                    // Only the specific-proxy case loads server and port into the text boxes; for
                    // the other cases they keep whatever the window was created with.
                    Utils.Verbose("Window_Loaded: Fixed Proxy Server=" + TboxProxyServer.Text, ModuleName, _encryptDebugLog);
                    TboxProxyPort.Text = CommonUtils.GetRegistryValue(RegBasePath, "ProxyPort", "80").ToString();
                    Utils.Verbose("Window_Loaded: Fixed Proxy Port=" + TboxProxyPort.Text, ModuleName, _encryptDebugLog);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }


            // シリアル番号の取得
            var serialNumber = CommonUtils.GetRegistryValue(RegBasePath, "SerialNumber", string.Empty).ToString();
            // The stored serial is shown in both layouts below but is editable only while
            // unregistered.
            Utils.Verbose("Window_Loaded: serialNumber=" + serialNumber, ModuleName, _encryptDebugLog);

            // Fujitsu Device Specific
            if (_vendorSpecificInfo.PelvitiaCsSupport)
            {
                // The support and activation flags only set these two labels here; the activation
                // flag also selects the phone-number wording below.
                LabelCsSupport.Content = Properties.Resources.SUPPORTED;
                LabelCsActivationStatus.Content = _vendorSpecificInfo.PelvitiaCsActivated ?
                                                    Properties.Resources.ACTIVATED : Properties.Resources.NOT_ACTIVATED;
            }
            else
            {
                LabelCsSupport.Content = Properties.Resources.NOT_SUPPORTED;
                LabelCsActivationStatus.Content = Properties.Resources.NOT_APPLICABLE;
            }

            // 登録/未登録の表示切り替え
            var buggy = true;
            // The interface is probed up to five times because only a trusted reading stops the
            // loop: no interface, no SIM ICCID, a PIN-locked SIM, or a first number of at least 11
            // characters. Any of these clears buggy and breaks. If all five reads show an unlocked
            // SIM without such a number, buggy stays true and mbiInfo holds the last read.
            // Example: an empty number list every time gives five 500 ms waits, about 2.5 s, then
            // buggy = true.
            MobileBroadbandInterface mbiInfo = null;
            for (var i = 0; i <= 4; i++)
            {
                mbiInfo = WwanInfo.GetMbiInfo2();
                if (mbiInfo == null ||
                    string.IsNullOrEmpty(mbiInfo.SimIccId) ||
                    mbiInfo.SimPinLocked ||
                    (mbiInfo.TelephoneNumbers.Count > 0 && mbiInfo.TelephoneNumbers[0].Length >= 11))
                {
                    buggy = false;
                    break;
                }

                // The wait blocks the UI thread inside Loaded, so the window does not respond
                // during the retries.
                Task.Delay(500).Wait();
            }
            // A null interface after the loop means no WWAN device answered. Every other case
            // reaches the else branch with the mbiInfo returned by the last attempt.
            if (mbiInfo == null)
            {
                LabelPhoneNumber.Content = "WWANなし";
            }
            else
            {
                // The current number is only taken from a reading that passed the loop's checks.
                // When buggy stays true, _currentSimPhoneNumber remains null, and the command-line
                // call below falls back to the label text.
                if (!buggy && !string.IsNullOrEmpty(mbiInfo.SimIccId) && !mbiInfo.SimPinLocked &&
                    mbiInfo.TelephoneNumbers.Count > 0)
                {
                    Utils.Verbose("Window_Loaded: _currentSimPhoneNumber =" + mbiInfo.TelephoneNumbers[0], ModuleName,
                        _encryptDebugLog);
                    _currentSimPhoneNumber = mbiInfo.TelephoneNumbers[0];
                }

                // After activation, the label shows the number recorded at activation. It adds the
                // reason no comparison is possible, or the current number in parentheses when they
                // differ. Red marks every unknown or mismatched state except a PIN lock.
                if (_vendorSpecificInfo.PelvitiaCsActivated)
                {
                    LabelPhoneNumberTitle.Content = "アクティベーション時電話番号";
                    if (_vendorSpecificInfo.PelvitiaCsActivationSim == string.Empty)
                    {
                        LabelPhoneNumber.Content = "不明";
                        LabelPhoneNumber.Foreground = Brushes.Red;
                    }
                    else
                    {
                        var tel = _vendorSpecificInfo.PelvitiaCsActivationSim;
                        if (mbiInfo.SimPinLocked)
                        {
                            tel += " (SIM PINロック中)";
                        }
                        else if (string.IsNullOrEmpty(mbiInfo.SimIccId))
                        {
                            tel += " (SIMなし)";
                            LabelPhoneNumber.Foreground = Brushes.Red;
                        }
                        else if (buggy)
                        {
                            tel += " (電話番号取得不可)";
                            LabelPhoneNumber.Foreground = Brushes.Red;
                        }
                        else if (_vendorSpecificInfo.PelvitiaCsActivationSim != _currentSimPhoneNumber)
                        {
                            // Reached only with a trusted reading, so TelephoneNumbers[0] exists
                            // and equals _currentSimPhoneNumber. Example: activation number A and
                            // current number B display as "A (B)" in red.
                            tel += " (" + mbiInfo.TelephoneNumbers[0] + ")";
                            LabelPhoneNumber.Foreground = Brushes.Red;
                        }

                        LabelPhoneNumber.Content = tel;
                    }
                }
                else if (mbiInfo.SimPinLocked)
                {
                    // Without activation the label holds a status phrase instead of a number in
                    // three states. These exact strings are what ExecuteCommandLine matches when
                    // _currentSimPhoneNumber is null, and what the PIN-lock check near the end of
                    // this handler compares.
                    LabelPhoneNumber.Content = "SIM PINロック中";
                }
                else if (string.IsNullOrEmpty(mbiInfo.SimIccId))
                {
                    LabelPhoneNumber.Content = "SIMなし";
                }
                else if (buggy)
                {
                    LabelPhoneNumber.Content = "電話番号取得不可";
                }
                else
                {
                    LabelPhoneNumber.Content = _currentSimPhoneNumber;
                }
            }

            // Registered layout: the serial is frozen, the button becomes the settings-change
            // action, PIN entry is disabled and manual polling is enabled. ButtonRegister_Click
            // then takes its proxy-only branch because _registered is true.
            if (_registered)
            {
                LblRegStatus.Content = Properties.Resources.REGISTERED;
                TextBoxSerial.Text = serialNumber;
                TextBoxSerial.IsEnabled = false;
                // Set after TextBoxSerial.Text because that assignment can raise TextChanged,
                // which recomputes IsEnabled from the input checks. This line overrides that
                // result in the registered layout.
                ButtonRegister.IsEnabled = true;
                _activationRequired = false;
                ButtonRegister.Content = "設定変更";
                TextBoxPin.IsEnabled = false;
                // プロキシ設定の更新可
                RbtnNoProxy.IsEnabled = true;
                RbtnOsSetting.IsEnabled = true;
                RbtnUseSpecific.IsEnabled = true;
                // LastPollTime was parsed without a kind, so ToLocalTime treats it as UTC before
                // formatting; DateTime.MinValue shows the no-communication text instead.
                LblLastPolling.Content = _lastPollTimeUtc == DateTime.MinValue ? "未通信" : _lastPollTimeUtc.ToLocalTime().ToString(DateTimeFormatConsole);
                if (_policyCreationTimeUtc == DateTime.MinValue)
                    LblPolicyCreated.Content = "不明";
                else
                {
                    LblPolicyCreated.Content = _policyCreationTimeUtc.ToLocalTime().ToString(DateTimeFormatConsole);
                    // Underscores are doubled because a WPF Label treats a single underscore in
                    // string content as an access-key marker. Policy id A_B therefore displays as
                    // A_B instead of AB with B underlined.
                    if (!string.IsNullOrEmpty(_policyId))
                        LblPolicyCreated.Content += " (" + _policyId.Replace("_", "__") + ")";
                }
                ButtonManualPoll.IsEnabled = true;
            }
            else
            {
                LblRegStatus.Content = Properties.Resources.NOT_REGISTERED;
                TextBoxSerial.Text = serialNumber;
                TextBoxSerial.IsEnabled = true;
                // Activation is offered only when the device supports it and a SIM was present
                // with a trusted reading. A PIN-locked SIM still qualifies; when the label holds
                // exactly the PIN-lock text, the interactive path stops with an error further
                // down.
                if (_vendorSpecificInfo.PelvitiaCsSupport &&
                    mbiInfo != null && !string.IsNullOrEmpty(mbiInfo.SimIccId) && !buggy)
                {
                    _activationRequired = true;
                    ButtonRegister.Content = "アクティベーション＆登録";
                    TextBoxPin.IsEnabled = true;
                }
                else
                {
                    _activationRequired = false;
                    ButtonRegister.Content = "登録";
                    TextBoxPin.IsEnabled = false;
                }
                // プロキシ設定の更新可
                RbtnNoProxy.IsEnabled = true;
                RbtnOsSetting.IsEnabled = true;
                RbtnUseSpecific.IsEnabled = true;
                LblLastPolling.Content = "未通信";
                // Manual polling needs an existing registration, so it stays disabled in this
                // layout.
                ButtonManualPoll.IsEnabled = false;
            }

            // コマンドライン引数の取得
            var args = App.CommandLineArgs;
            // A non-null App.CommandLineArgs switches to unattended mode: the values loaded above
            // go to ExecuteCommandLine, its integer result becomes App.ReturnCode, and the window
            // closes without waiting for input. The phone argument is the current SIM number or,
            // when none was read, the status text in LabelPhoneNumber.
            if (args != null)
            {
                App.ReturnCode = ExecuteCommandLine(args, _useSsl, _primaryTargetServer, _secondaryTargetServer, _encryptDebugLog, _activationRequired, _currentSimPhoneNumber ?? LabelPhoneNumber.Content.ToString());
                Close();
            }
            else
            {
                // An unfinished activation blocks the interactive flow. Yes calls
                // CommonUtils.SystemRestart and No closes the window; in both cases the register
                // button is already disabled.
                if (_vendorSpecificInfo.PelvitiaCsInProgress)
                {
                    ButtonRegister.IsEnabled = false;
                    if (MessageBox.Show($"CLEARSUREのアクティベーションが完了していないため続行できません。完了には再起動が必要です。{Environment.NewLine}今すぐ再起動しますか？",
                            "エラー", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                    {
                        CommonUtils.SystemRestart();
                    }
                    else
                    {
                        Close();
                    }
                }

                // Compares against the exact PIN-lock label text set above. When activation is
                // required this state cannot proceed, so the window closes after the message.
                if (_activationRequired && LabelPhoneNumber.Content.ToString() == "SIM PINロック中")
                {
                    ButtonRegister.IsEnabled = false;
                    MessageBox.Show($"SIMカードがPINロックされているためアクティベーションが行えません。{Environment.NewLine}OS上で一旦PINロックを解除してから再度実行して下さい。",
                        "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                }
            }
        }

        /// <summary>
        /// 登録情報入力チェック
        /// </summary>
        /// <returns>入力内容 true:正常 false:エラー</returns>
        private bool InputCheckForSerial()
        {
            // Only the length is checked while typing; the 0-9/A-Z character rule is applied in
            // ButtonRegister_Click. The salmon background marks the field as invalid.
            var result = true;
            if (TextBoxSerial.Text.Length == 8)
            {
                TextBoxSerial.Background = Brushes.White;
            }
            else
            {
                result = false;
                TextBoxSerial.Background = Brushes.Salmon;
            }

            return result;
        }

        private bool InputCheckForPin()
        {
            // An empty PIN is valid because it is optional; otherwise it must be 4 to 8 ASCII
            // digits, e.g. 1234 passes, while 123 or 12a4 fail.
            var result = true;
            var pinCode = TextBoxPin.Text;
            if (pinCode.Length == 0 || Regex.IsMatch(pinCode, "^[0-9]{4,8}$"))
            {
                TextBoxPin.Background = Brushes.White;
            }
            else
            {
                result = false;
                TextBoxPin.Background = Brushes.Salmon;
            }

            return result;
        }
        /// <summary>
        /// シリアル番号編集チェック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxSerial_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The null check covers TextChanged firing while the element tree is still being
            // built, before ButtonRegister is assigned. Because && short-circuits, an invalid
            // serial means the PIN background is not re-evaluated in this call.
            if (ButtonRegister != null)
            {
                ButtonRegister.IsEnabled = InputCheckForSerial() && InputCheckForPin();
            }
        }

        /// <summary>
        /// PIN編集チェック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxPin_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (ButtonRegister != null)
            {
                // Same combined rule as for the serial box, so the button state does not depend on
                // which field was edited last.
                ButtonRegister.IsEnabled = InputCheckForSerial() && InputCheckForPin();
            }
        }

        private void ButtonManualPoll_Click(object sender, RoutedEventArgs e)
        {
            // The last data-creation time and policy id are read fresh from the registry instead
            // of from the fields, so values written by an earlier poll in this session are
            // compared.
            var lastDataCreationUtc = DateTime.Parse(CommonUtils.GetRegistryValue(RegBasePath, "DataCreationTime", Consts.DateTimeMin).ToString(), CultureInfo.InvariantCulture);
            var policyId = CommonUtils.GetRegistryValue(RegBasePath, "PolicyId", string.Empty).ToString();


            // ネットワーク接続チェック
            if (!CommonUtils.IsNetworkConnected())
            {
                MessageBox.Show("ネットワークに接続されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                Utils.Verbose("BtnManualPoll_Click: NOT Connected to network", ModuleName, _encryptDebugLog);
                return;
            }
            Utils.Verbose("BtnManualPoll_Click: Connected to network", ModuleName, _encryptDebugLog);

            // UUIDの取得
            var uuid = CommonUtils.GetUuid();
            Utils.Verbose("BtnManualPoll_Click: uuid=" + uuid, ModuleName, _encryptDebugLog);
            // An empty UUID stops the poll before any request, since SendPollingRequest takes the
            // UUID as an argument.
            if (string.IsNullOrEmpty(uuid))
            {
                // UUIDが取得出来なかった場合 
                MessageBox.Show(
                    $"このシステムからUUIDという固有の番号が取得できなかったため、登録が出来ません。{Environment.NewLine}WMIプロバイダーが動作中であるかご確認下さい。",
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // プロキシ設定の取得
            _proxySetting = GetProxySetting();
            Utils.Verbose("BtnManualPoll_Click: Got proxy setting. NeedProxy=" + _proxySetting.NeedProxy
                          + " ,ProxyServer=" + _proxySetting.ProxyServer + " ,ProxyPort=" + _proxySetting.ProxyPort, ModuleName, _encryptDebugLog);
            // Both hosts are passed in. The returned PollingData carries the HTTP status and the
            // host that answered, and only an answer from the primary host leads to saved
            // intervals and policy updates below.
            var pollingData = Utils2.SendPollingRequest(ModuleName, _primaryTargetServer, _secondaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog, uuid);

            // 204 means the server no longer has this PC registered. The TDCSInform process is
            // stopped first, then local registration is removed, services are restarted and the
            // window closes.
            if (pollingData.HttpStatus == HttpStatusCode.NoContent)
            {
                // TDCSInformのプロセスを終了
                if (CommonUtils.KillProcesses("TDCSInform"))
                {
                    Utils.Verbose("BtnManualPoll_Click: Found and Killed process of TDCSInform.", ModuleName, _encryptDebugLog);
                }
                MessageBox.Show("このPCは登録解除済です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                Utils2.UnRegister(_vendorSpecificInfo.PelvitiaCsActivated, ModuleName, _encryptDebugLog);
                Utils.RestartServices(ModuleName, _encryptDebugLog);
                Close();
                return;
            }

            // 402 follows the same stop, unregister, restart and close sequence as 204, with a
            // different message.
            if (pollingData.HttpStatus == HttpStatusCode.PaymentRequired)
            {
                // TDCSInformのプロセスを終了
                if (CommonUtils.KillProcesses("TDCSInform"))
                {
                    Utils.Verbose("BtnManualPoll_Click: Found and Killed process of TDCSInform.", ModuleName, _encryptDebugLog);
                }
                MessageBox.Show("解約済です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                Utils2.UnRegister(_vendorSpecificInfo.PelvitiaCsActivated, ModuleName, _encryptDebugLog);
                Utils.RestartServices(ModuleName, _encryptDebugLog);
                Close();
                return;
            }

            // Any other non-200 status only reports failure and leaves the registry and labels
            // unchanged.
            if (pollingData.HttpStatus != HttpStatusCode.OK)
            {
                MessageBox.Show("ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Utils.Verbose("BtnManualPoll_Click: Succeeded to poll server", ModuleName, _encryptDebugLog);

            // TDCSInformのプロセスを終了
            if (CommonUtils.KillProcesses("TDCSInform"))
            {
                Utils.Verbose("BtnManualPoll_Click: Found and Killed process of TDCSInform.", ModuleName, _encryptDebugLog);
            }

            // 最終ポーリング時刻の保存
            CommonUtils.SetRegistryValue(RegBasePath, "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            // The registry gets UTC in invariant "G" form, while the label shows local time taken
            // directly from DateTime.Now.
            LblLastPolling.Content = DateTime.Now.ToString(DateTimeFormatConsole);

            // Intervals and policy are applied only when the primary host answered. A response
            // from any other host only logs, with no service restart and no completion message.
            if (pollingData.RespondedServer == _primaryTargetServer)
            {
                // ポーリング間隔の保存
                CommonUtils.SetRegistryValue(RegBasePath, "Polling", pollingData.PollingInterval, RegistryValueKind.DWord);
                CommonUtils.SetRegistryValue(RegBasePath, "UpdateInfo", pollingData.UploadInterval, RegistryValueKind.DWord);

                // Data更新の確認
                if (lastDataCreationUtc != pollingData.DataCreationUtc)
                {
                    // DataCreationUtc is nullable, so a null value compares unequal to the stored
                    // time and triggers a policy fetch; an equal time skips the download entirely.
                    Utils.Verbose("BtnManualPoll_Click: lastDataCreationUtc=" + lastDataCreationUtc + ", pollingData.DataCreationUtc=" +
                                  pollingData.DataCreationUtc, ModuleName, _encryptDebugLog);
                    // 設定(PolicySettings)の取得
                    var policySettings = Utils2.ReceivePolicyData(ModuleName, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                    // A null policy only logs; DataCreationTime is not updated, so the next poll
                    // compares against the old time and tries the download again.
                    if (policySettings != null)
                    {
                        // ポリシー設定の適用
                        Utils2.SetPolicy(policySettings, ModuleName, _encryptDebugLog);

                        //データ作成時間UTCを記憶(コンソールにのみ表示するため)
                        CommonUtils.SetRegistryValue(RegBasePath, "DataCreationTime",
                            (pollingData.DataCreationUtc ?? DateTime.MinValue).ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
                        // PolicyId is written only when it changed, and a null id is stored as an
                        // empty string.
                        if (policyId != policySettings.PolicyId)
                        {
                            policyId = policySettings.PolicyId;
                            CommonUtils.SetRegistryValue(RegBasePath, "PolicyId", policyId ?? string.Empty, RegistryValueKind.String);
                        }

                        //コンソールに表示
                        if (pollingData.DataCreationUtc == DateTime.MinValue)
                            LblPolicyCreated.Content = "不明";
                        else
                        {
                            LblPolicyCreated.Content = pollingData.DataCreationUtc?.ToLocalTime()
                                .ToString(DateTimeFormatConsole);
                            // Same underscore doubling as in the load handler, so the label shows
                            // the id literally.
                            if (!string.IsNullOrEmpty(policyId))
                                LblPolicyCreated.Content += " (" + policyId.Replace("_", "__") + ")";
                        }
                    }
                    else
                    {
                        Utils.Verbose("BtnManualPoll_Click: Could not receive config data.", ModuleName,
                            _encryptDebugLog);
                    }
                }

                // サービスを再起動
                if (Utils.RestartServices(ModuleName, _encryptDebugLog))
                {
                    // Services are restarted after every primary-host poll, even when the policy
                    // was unchanged. On failure the restart message is followed by the completion
                    // message.
                    UpdateServiceStatus();
                }
                else
                {
                    MessageBox.Show($"手動ポーリングは成功しましたがサービスの再起動に失敗しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                MessageBox.Show($"手動ポーリングが完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                Utils.Verbose("BtnManualPoll_Click: Got response from dummy server.", ModuleName, _encryptDebugLog);
            }
        }

        /// <summary>
        /// 登録ボタンクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonRegister_Click(object sender, RoutedEventArgs e)
        {
            // Unregistered: full registration, with input checks on the UI thread and network work
            // on a BackgroundWorker. Registered: the else branch only validates and saves proxy
            // settings.
            if (!_registered)
            {
                // 登録確認
                if (MessageBox.Show("コンピューターを登録します。よろしいですか？",
                        Properties.Resources.QUESTION, MessageBoxButton.YesNo,
                        MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }

                // UUIDの取得
                var uuid = CommonUtils.GetUuid();
                Utils.Verbose("BtnRegister_Click: uuid=" + uuid, ModuleName, _encryptDebugLog);
                if (string.IsNullOrEmpty(uuid))
                {
                    // UUIDが取得出来なかった場合はサーバーへの登録が出来ない
                    MessageBox.Show(
                        $"このシステムからUUIDという固有の番号が取得できなかったため、サーバーへの登録は出来ません。{Environment.NewLine}WMIプロバイダーが動作中であるかご確認下さい。",
                        "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Four fixed UUID values are rejected like an empty one. The first and third
                // comparisons are exact-case and the other two lowercase the UUID first;
                // ExecuteCommandLine checks the same list, with an uppercase comparison for the
                // last value.
                if (uuid == "00000000-0000-0000-0000-000000000000" || uuid.ToLower() == "ffffffff-ffff-ffff-ffff-ffffffffffff" || uuid == "03000200-0400-0500-0006-000700080009" || uuid.ToLower() == "12345678-1234-5678-90ab-cddeefaabbcc")
                {
                    // システムにUUIDが正しく登録されていない場合はサーバーへの登録が出来ない
                    MessageBox.Show(
                        "このシステムにはUUIDという固有の番号が登録されていないため、サーバーへの登録は出来ません。詳しくはシステムメーカーにお問い合わせ下さい。",
                        "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // シリアル番号の取得
                var serial = TextBoxSerial.Text;
                Utils.Verbose("BtnRegister_Click: typed serial=" + serial, ModuleName, _encryptDebugLog);
                // シリアル番号のチェック
                if (serial.Length != 8 || !Regex.IsMatch(serial, "[0-9A-Z]{8}"))
                {
                    // The pattern is unanchored, but with the length fixed at 8, any 8-character
                    // match must cover the whole string. The pair accepts exactly eight characters
                    // from 0-9 and A-Z: AB12CD34 passes, ab12cd34 fails.
                    MessageBox.Show("正しいシリアル番号を入力してください。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // ネットワーク接続チェック
                if (!CommonUtils.IsNetworkConnected())
                {
                    MessageBox.Show("ネットワークに接続されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Nothing has been sent or stored yet; every return above leaves the registry
                // untouched.
                Utils.Verbose("BtnRegister_Click: Connected to network", ModuleName, _encryptDebugLog);
                Utils.Verbose("BtnRegister_Click: The target is " + _primaryTargetServer, ModuleName, _encryptDebugLog);

                // プロキシ設定チェック
                if (RbtnUseSpecific.IsChecked == true)
                {
                    // プロキシ サーバー名、ポート番号の確認
                    if (!CommonUtils.IsFqdn(TboxProxyServer.Text) && !CommonUtils.IsIpAddress(TboxProxyServer.Text))
                    {
                        // The proxy host must pass either the FQDN or the IP address check before
                        // anything is saved.
                        MessageBox.Show("プロキシ サーバーのFQDNまたはIPアドレスが入力されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // The port must parse as an int within 0..65535: 8080 passes, while an empty
                    // box, 8o80 or 70000 fail.
                    if (string.IsNullOrEmpty(TboxProxyPort.Text) || !int.TryParse(TboxProxyPort.Text, out var portNumber) || portNumber < 0 || portNumber > 65535)
                    {
                        MessageBox.Show("プロキシ サーバーのポート番号が不正です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // プロキシ設定の取得
                _proxySetting = GetProxySetting();

                // レジストリ設定プロキシ
                if (RbtnNoProxy.IsChecked == true)
                {
                    // プロキシ設定なし
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.NoProxy, RegistryValueKind.DWord);
                    // The no-proxy and OS choices clear the server and reset the port to 80, so no
                    // earlier specific-proxy values remain in the registry.
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", string.Empty, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", 80, RegistryValueKind.DWord);
                }
                else if (RbtnOsSetting.IsChecked == true)
                {
                    // OS設定に従う
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.OsSetting, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", string.Empty, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", 80, RegistryValueKind.DWord);
                    // For the OS choice, the proxy resolved by GetProxySetting just above is also
                    // saved through Utils2.SaveProxyToXml.
                    Utils2.SaveProxyToXml(_proxySetting);
                }
                else if (RbtnUseSpecific.IsChecked == true)
                {
                    // プロキシ サーバー名、ポート番号の保存
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.UseSpecific, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", TboxProxyServer.Text, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", TboxProxyPort.Text, RegistryValueKind.DWord);
                }

                // The PIN is checked only after the proxy choice has been written to the registry,
                // so returning here keeps the new proxy settings and abandons only the
                // registration.
                var pinCode = TextBoxPin.Text;
                if (!string.IsNullOrEmpty(pinCode) && !Regex.IsMatch(pinCode, "^[0-9]{4,8}$"))
                {
                    MessageBox.Show("PIN番号は4桁以上8桁以下の数字を指定して下さい。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 現在のテーマ色を取得
                var currentThemeColor = ((SolidColorBrush)Background).Color;

                // 通信中画面
                var worker = new BackgroundWorker();
                // The cast just above requires the window background to be a SolidColorBrush; its
                // color goes to wc.CircleColor. The dialog is owned by this window and centered on
                // it, and the worker replaces its message as each step starts.
                var waitingDialog = new Waiting
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    LblMessage =
                    {
                        Content = "サーバーに登録中です。しばらくお待ちください。"
                    },
                    wc =
                    {
                        CircleColor = currentThemeColor
                    }
                };
                // DoWork runs on a thread-pool thread, so each label change goes through
                // Dispatcher.Invoke. A failing step shows its message and returns with
                // _successfulRegistration still false, and RunWorkerCompleted does the rest.
                worker.DoWork += (o, ea) =>
                {
                    _successfulRegistration = false;
                    Utils.Verbose("BtnRegister_Click: Started to register.", ModuleName, _encryptDebugLog);
                    if (_activationRequired)
                    {
                        Utils.Verbose("BtnRegister_Click: Started to get sms number.", ModuleName, _encryptDebugLog);
                        Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "送信電話番号取得中"; });
                        var receiveSmsNumber = Utils2.ReceiveSmsNumber(ModuleName, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                        // A missing server response yields an empty SMS number; a non-empty
                        // SMSNumber registry value then replaces whatever the server returned.
                        _smsNumber = receiveSmsNumber?.SmsNumber ?? string.Empty;
                        // デバッグ バッチファイルで作られたレジストリにSMS番号が入っていたら上書きする。
                        var smsNumberFromRegistry = CommonUtils.GetRegistryValue(RegBasePath, "SMSNumber", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(smsNumberFromRegistry))
                        {
                            _smsNumber = smsNumberFromRegistry;
                        }

                        // Without an SMS number activation cannot start, so the worker stops
                        // before the registration request is sent.
                        if (string.IsNullOrEmpty(_smsNumber))
                        {
                            MessageBox.Show($"送信電話番号取得に失敗しました。{Environment.NewLine}サーバーへの接続を確認して下さい。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        Utils.Verbose("BtnRegister_Click: Completed to get sms number.", ModuleName, _encryptDebugLog);
                        Utils.Verbose("BtnRegister_Click: sms number=" + _smsNumber, ModuleName, _encryptDebugLog);

                        Utils.Verbose("BtnRegister_Click: Started to activate ClearSure.", ModuleName, _encryptDebugLog);
                        Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "CLEARSUREアクティベーション中"; });
                        try
                        {

                            // The arguments are space-separated key=value pairs. SMS number N, PIN
                            // 1234 and proxy h on port 8080 give "cmd=Activate
                            // overwriteactivate=ON smsno=N pin=1234 proxy=h:8080"; pin and proxy
                            // are left out when empty or not needed.
                            var c_rentaRoArguments = "cmd=Activate overwriteactivate=ON smsno=" + _smsNumber;
                            if (!string.IsNullOrEmpty(pinCode))
                            {
                                c_rentaRoArguments = c_rentaRoArguments + " pin=" + pinCode;
                            }

                            if (_proxySetting.NeedProxy && !string.IsNullOrEmpty(_proxySetting.ProxyServer))
                            {
                                c_rentaRoArguments = c_rentaRoArguments + " proxy=" + _proxySetting.ProxyServer + ":" + _proxySetting.ProxyPort;
                            }
                            // The log replaces " pin=<PIN>" with " pin=****". With no PIN the
                            // search text is just " pin=", which the string does not contain, so
                            // it is logged unchanged.
                            Utils.Verbose("BtnRegister_Click: Arguments for RentaRo is :" + c_rentaRoArguments.Replace(" pin=" + pinCode, " pin=****"), ModuleName, _encryptDebugLog);
                            var statusCode = CsUtils.ActivateClearSure(c_rentaRoArguments);
                            // Any non-zero status from the activation call counts as failure and
                            // is shown to the user with its code.
                            if (statusCode != 0)
                            {
                                Utils.Verbose("BtnRegister_Click: Failed ClearSure Activation. return code =" + statusCode, ModuleName, _encryptDebugLog);
                                MessageBox.Show(
                                    $"CLEARSUREのアクティベーションに失敗しました。{Environment.NewLine}エラーコード : " + statusCode,
                                     Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            Utils.Verbose("BtnRegister_Click: Succeeded ClearSure Activation.", ModuleName,
                                _encryptDebugLog);
                            // The SIM number used for activation is stored as FjActivationSIM; a
                            // null number is turned into an empty string first so a string is
                            // always passed.
                            if (_currentSimPhoneNumber == null)
                                _currentSimPhoneNumber = string.Empty;
                            CommonUtils.SetRegistryValue(RegBasePath, "FjActivationSIM",
                                _currentSimPhoneNumber, RegistryValueKind.String);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from activation is only logged. The worker returns,
                            // and the completed handler shows the generic error.
                            Utils.Verbose("BtnRegister_Click: Exception Occurred during Activation. " + ex.Message, ModuleName, _encryptDebugLog);
                            return;
                        }
                    }

                    Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "サーバーに登録中"; });

                    // 登録要求
                    HttpStatusCode registrationResult = Utils2.SendRegistrationRequest(ModuleName, _primaryTargetServer, _useSsl, _proxySetting,
                        serial, _encryptDebugLog);
                    // Only 200 continues. 401, 404, 402 and 305 each get their own message,
                    // 400/408/410 are reported as connection errors, anything else gets a generic
                    // message, and each of these returns.
                    switch (registrationResult)
                    {
                        case HttpStatusCode.OK:
                            //正常終了なので下の部分に飛ぶ
                            break;

                        case HttpStatusCode.Unauthorized:
                            // 認証エラーの場合 (401)
                            MessageBox.Show(
                                "シリアル番号が入力されていません。(" + registrationResult + ")",
                                Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;

                        case HttpStatusCode.NotFound:
                            // 認証エラーの場合 (404)
                            MessageBox.Show(
                                "入力されたシリアル番号がサーバーに登録されていません。(" + registrationResult + ")",
                                Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;

                        case HttpStatusCode.PaymentRequired:
                            // 未払い (402)
                            MessageBox.Show(
                                "サーバーに登録できません。ライセンス内容をご確認下さい。(" + registrationResult + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;

                        case HttpStatusCode.UseProxy:
                            // プロキシ認証エラー (305 Use Proxy)
                            MessageBox.Show(
                                "サーバーに登録できません。指定のプロキシ サーバー経由で接続できませんでした。(" +
                                registrationResult + ")", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;

                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.RequestTimeout:
                        case HttpStatusCode.Gone:
                            // サーバー接続エラー
                            MessageBox.Show("サーバーに接続出来ませんでした。(" + registrationResult + ")",
                                Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;

                        default:
                            // サーバーに登録できませんでした
                            MessageBox.Show($"サーバーに登録できませんでした。({registrationResult})",
                                Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            Utils.Verbose("BtnRegister_Click: Failed to register client due to :" + (int)registrationResult + " " + registrationResult, ModuleName, _encryptDebugLog);
                            return;
                    }
                    Utils.Verbose("BtnRegister_Click: Succeeded to register client", ModuleName, _encryptDebugLog);

                    // 初回ポーリング
                    Utils.Verbose("BtnRegister_Click: Started the first polling.", ModuleName, _encryptDebugLog);
                    Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "初回ポーリング中"; });
                    // Declared outside the try so the final registry writes can use the intervals
                    // from the first poll.
                    PollingData pollingData;
                    try
                    {
                        pollingData = Utils2.SendPollingRequest(ModuleName, _primaryTargetServer, _secondaryTargetServer, _useSsl,
                            _proxySetting, _encryptDebugLog, uuid);
                        // A non-200 first poll stops registration after the server has already
                        // accepted the serial; nothing has been written locally yet.
                        if (pollingData.HttpStatus != HttpStatusCode.OK)
                        {
                            Utils.Verbose("BtnRegister_Click: Failed the first polling... HttpStatus=" + pollingData.HttpStatus, ModuleName,
                                _encryptDebugLog);

                            MessageBox.Show("初回ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // The server pair and serial are saved only here, after the server
                        // accepted the serial and answered the first poll.
                        Utils.Verbose("BtnRegister_Click: Succeeded the first polling.", ModuleName, _encryptDebugLog);
                        // 登録サーバー情報の保存
                        CommonUtils.SetRegistryValue(RegBasePath, "PrimaryTargetServer", _primaryTargetServer, RegistryValueKind.String);
                        CommonUtils.SetRegistryValue(RegBasePath, "SecondaryTargetServer", _secondaryTargetServer, RegistryValueKind.String);

                        // シリアル番号の保存
                        CommonUtils.SetRegistryValue(RegBasePath, "SerialNumber", serial, RegistryValueKind.String);

                        // 設定(PolicySettings)の取得
                        Utils.Verbose("BtnRegister_Click: Started to get policy data.", ModuleName, _encryptDebugLog);
                        Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "ポリシー設定取得中"; });
                        var policySettings = Utils2.ReceivePolicyData(ModuleName, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                        // Unlike ExecuteCommandLine, a missing policy is only logged here, and
                        // registration continues to the system-info step.
                        if (policySettings != null)
                        {
                            // ポリシー設定の適用
                            Utils2.SetPolicy(policySettings, ModuleName, _encryptDebugLog);
                            //データ作成時間UTCを記憶(コンソールにのみ表示するため)
                            CommonUtils.SetRegistryValue(RegBasePath, "DataCreationTime",
                                pollingData.DataCreationUtc?.ToString("G", CultureInfo.InvariantCulture) ?? Consts.DateTimeMin, RegistryValueKind.String);
                            // Compared with the _policyId loaded at startup, so an unchanged id is
                            // not rewritten. A null id is stored as empty, and a null
                            // DataCreationUtc is stored as Consts.DateTimeMin.
                            if (_policyId != policySettings.PolicyId)
                            {
                                _policyId = policySettings.PolicyId;
                                CommonUtils.SetRegistryValue(RegBasePath, "PolicyId", _policyId ?? string.Empty, RegistryValueKind.String);
                            }
                        }
                        else
                        {
                            Utils.Verbose("BtnRegister_Click: Could not receive policy data.", ModuleName, _encryptDebugLog);
                        }
                    }
                    catch (InvalidCastException ex)
                    {
                        // Only InvalidCastException from the poll or policy step is caught here.
                        // Other exceptions leave DoWork, and BackgroundWorker hands them to
                        // RunWorkerCompleted, where the flag is still false.
                        Utils.Verbose("BtnRegister_Click: InvalidCastException " + ex.Message, ModuleName, _encryptDebugLog);
                        MessageBox.Show("初回ポーリングを行えませんでした", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    Utils.Verbose("BtnRegister_Click: Succeeded to set policy", ModuleName, _encryptDebugLog);

                    // システム情報の送信
                    Utils.Verbose("BtnRegister_Click: Started to get system info.", ModuleName, _encryptDebugLog);
                    Dispatcher.Invoke(() => { waitingDialog.LblMessage.Content = "システム情報の送信中"; });
                    // System information is the last network step. A failure here leaves
                    // Registered unset even though the servers, serial and policy were already
                    // saved.
                    var sendSystemInformationResult = Utils2.SendSystemInformation(ModuleName, _primaryTargetServer, _useSsl, _proxySetting, _encryptDebugLog);
                    if (sendSystemInformationResult != HttpStatusCode.OK)
                    {
                        MessageBox.Show($"システム情報を送信できませんでした。({sendSystemInformationResult})", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    Utils.Verbose("BtnRegister_Click: Succeeded to upload system info", ModuleName, _encryptDebugLog);

                    // 登録設定
                    CommonUtils.SetRegistryValue(RegBasePath, "Registered", "true", RegistryValueKind.String);
                    // Intervals come from the first poll, and both timestamps use the invariant
                    // "G" form that the load handler parses back.
                    CommonUtils.SetRegistryValue(RegBasePath, "Polling", pollingData.PollingInterval, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "UpdateInfo", pollingData.UploadInterval, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "LastPollTime", DateTime.UtcNow.ToString("G", DateTimeFormatInfo.InvariantInfo), RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "LastUpdateTime", DateTime.UtcNow.ToString("G", DateTimeFormatInfo.InvariantInfo), RegistryValueKind.String);

                    // Set last, so success is reported only when every step above completed.
                    _successfulRegistration = true;
                };

                // RunWorkerCompleted runs on the UI thread because the worker was started from it.
                // Services are restarted whatever the outcome, then the dialog closes and the
                // window closes on both success and failure.
                worker.RunWorkerCompleted += (o, ea) =>
                {
                    if (Utils.RestartServices(ModuleName, _encryptDebugLog))
                    {
                        UpdateServiceStatus();
                    }
                    else
                    {
                        MessageBox.Show($"登録は完了しましたが、サービスの再起動に失敗しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    waitingDialog.Close();
                    if (_successfulRegistration)
                    {
                        // After an activation the PIN box is disabled and a restart is offered;
                        // answering No still closes the window.
                        if (_activationRequired)
                        {
                            // アクティベーションが必要だった場合は再起動。
                            var restartAnswer = MessageBox.Show($"登録とアクティベーションが完了しました。CLEARSUREの機能を利用するには再起動が必要です。{Environment.NewLine}今すぐ再起動を行いますか？", Properties.Resources.INFORMATION, MessageBoxButton.YesNo, MessageBoxImage.Information);
                            TextBoxPin.IsEnabled = false;
                            if (restartAnswer == MessageBoxResult.Yes)
                                CommonUtils.SystemRestart();

                        }
                        else
                        {
                            MessageBox.Show("登録が完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        Close();
                    }
                    else
                    {
                        // Reached for every early return and exception in DoWork, after any
                        // step-specific message the worker already showed.
                        MessageBox.Show("登録中にエラーが発生しました。", Properties.Resources.ERROR, MessageBoxButton.OK);
                        Close();
                    }
                };

                // The dialog is shown modelessly before the worker starts, so the UI thread stays
                // free to run the Dispatcher.Invoke calls from DoWork.
                waitingDialog.Show();

                // 通信中画面の表示
                worker.RunWorkerAsync();
            }
            else
            {
                // プロキシ設定チェック
                if (RbtnNoProxy.IsChecked == true)
                {
                    // プロキシ設定なし
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.NoProxy, RegistryValueKind.DWord);
                    // As during registration, the no-proxy and OS choices clear the server and
                    // reset the port to 80.
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", string.Empty, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", 80, RegistryValueKind.DWord);
                }
                else if (RbtnOsSetting.IsChecked == true)
                {
                    // OS設定に従う
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.OsSetting, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", string.Empty, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", 80, RegistryValueKind.DWord);
                    // The OS proxy is resolved directly here, because _proxySetting is not rebuilt
                    // in this branch.
                    Utils2.SaveProxyToXml(Utils2.GetOsProxySetting());
                }
                else if (RbtnUseSpecific.IsChecked == true)
                {
                    // プロキシ サーバー名、ポート番号の確認
                    if (!CommonUtils.IsFqdn(TboxProxyServer.Text) && !CommonUtils.IsIpAddress(TboxProxyServer.Text))
                    {
                        // Invalid input returns before anything is stored for the specific-proxy
                        // choice; the other two choices have no input to validate.
                        MessageBox.Show("プロキシ サーバーのFQDNまたはIPアドレスが入力されていません。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    if (string.IsNullOrEmpty(TboxProxyPort.Text) || !int.TryParse(TboxProxyPort.Text, out var portNumber) || portNumber < 0 || portNumber > 65535)
                    {
                        MessageBox.Show("プロキシ サーバーのポート番号が不正です。", Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // プロキシ サーバー名、ポート番号の保存
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.UseSpecific, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", TboxProxyServer.Text, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", TboxProxyPort.Text, RegistryValueKind.DWord);
                }
                // Shown after any of the three branches, and also when no radio button is checked
                // and nothing was saved.
                MessageBox.Show("設定変更が完了しました。", Properties.Resources.INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // @@@ Method @@@
        /// <summary>
        /// サービスの状態取得
        /// </summary>
        private void UpdateServiceStatus()
        {
            // ServiceController.Status throws InvalidOperationException when the named service
            // does not exist, and the catch below maps that to the not-installed text.
            try
            {
                using (var serviceController = new ServiceController("TDCSSvc"))
                {
                    // For TDCSSvc, the pending states other than StartPending keep the previous
                    // label text. Any other status throws ArgumentOutOfRangeException, which this
                    // catch does not handle.
                    switch (serviceController.Status)
                    {
                        case ServiceControllerStatus.Running:
                            LblMainService.Content = Properties.Resources.RUNNING;
                            break;

                        case ServiceControllerStatus.Stopped:
                            LblMainService.Content = Properties.Resources.STOPPED;
                            break;

                        case ServiceControllerStatus.Paused:
                            LblMainService.Content = Properties.Resources.PAUSED;
                            break;

                        case ServiceControllerStatus.StartPending:
                            LblMainService.Content = "開始中";
                            break;

                        case ServiceControllerStatus.StopPending:
                        case ServiceControllerStatus.ContinuePending:
                        case ServiceControllerStatus.PausePending:
                            break;

                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            catch (InvalidOperationException)
            {
                LblMainService.Content = Properties.Resources.NOT_INSTALLED;
            }

            try
            {
                // TDCSCommSvc only maps running, stopped and paused; every other state keeps the
                // previous label text without throwing.
                using (var serviceController = new ServiceController("TDCSCommSvc"))
                {
                    switch (serviceController.Status)
                    {
                        case ServiceControllerStatus.Running:
                            LblNetworkService.Content = Properties.Resources.RUNNING;
                            break;

                        case ServiceControllerStatus.Stopped:
                            LblNetworkService.Content = Properties.Resources.STOPPED;
                            break;

                        case ServiceControllerStatus.Paused:
                            LblNetworkService.Content = Properties.Resources.PAUSED;
                            break;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                LblNetworkService.Content = Properties.Resources.NOT_INSTALLED;
            }
        }

        /// <summary>
        /// Runs the whole registration without UI and reports the outcome as an exit code. 0 =
        /// success; 1 = missing or invalid arguments; 2 = unusable UUID; 255 = no network or no SMS
        /// number; 10/8/9 = SIM number unreadable, no SIM, PIN-locked; 3 = activation failed; 4 =
        /// registration refused; 6 = first poll or policy failed; 5 = system info upload failed; 7
        /// = service restart failed.
        /// </summary>
        private static int ExecuteCommandLine(string[] args, bool useSsl, string primaryTargetServer,
                                          string secondaryTargetServer, bool encryptDebugLog, bool activationRequired, string activationPhoneNumber)
        {
            if (args == null)
                return 1;

            var autoRegister = false;
            var serial = string.Empty;
            // Without /ptype the OS proxy setting is used; the port defaults to 0 and the string
            // options to empty.
            int proxyType = (int)ProxyType.OsSetting;
            var proxyServer = string.Empty;
            int proxyPort = 0;
            var pin = string.Empty;
            // Each argument is matched against the known prefixes; a later duplicate overwrites an
            // earlier one, unknown arguments are ignored, and a non-numeric /ptype or /pport
            // returns 1 at once. Example: /autoregister /serial=AB12CD34 /pin=1234 sets all three
            // and keeps the OS proxy.
            foreach (var arg in args)
            {
                if (arg == "/autoregister")
                    autoRegister = true;
                else if (arg.StartsWith("/serial="))
                    serial = arg.Replace("/serial=", string.Empty);
                else if (arg.StartsWith("/ptype="))
                {
                    if (!int.TryParse(arg.Replace("/ptype=", string.Empty), out proxyType))
                        return 1;
                }
                else if (arg.StartsWith("/pserver="))
                {
                    proxyServer = arg.Replace("/pserver=", string.Empty);
                }
                else if (arg.StartsWith("/pport="))
                {
                    if (!int.TryParse(arg.Replace("/pport=", string.Empty), out proxyPort))
                        return 1;
                }
                else if (arg.StartsWith("/pin="))
                {
                    pin = arg.Replace("/pin=", string.Empty);
                }
            }

            // /autoregister is mandatory; without it the result is 1 even when every other option
            // is present.
            if (!autoRegister)
            {
                Utils.Verbose("ExecuteCommandLine: args does not include /autoregister", ModuleName, encryptDebugLog);
                return 1;
            }

            // serial number
            if (serial.Length != 8 || !Regex.IsMatch(serial, "[0-9A-Z]{8}"))
            {
                // Same serial rule as the interactive path: exactly eight characters from 0-9 and
                // A-Z.
                Utils.Verbose("ExecuteCommandLine: " + serial + " is not valid serial number.", ModuleName, encryptDebugLog);
                return 1;
            }

            // pin code
            if (!string.IsNullOrEmpty(pin) && !Regex.IsMatch(pin, "^[0-9]{4,8}$"))
            {
                Utils.Verbose("ExecuteCommandLine: pin is not valid pin number.", ModuleName, encryptDebugLog);
                return 1;
            }

            // uuid
            var uuid = CommonUtils.GetUuid();
            // Both an empty UUID and one of the four fixed values also rejected by
            // ButtonRegister_Click return 2.
            if (string.IsNullOrEmpty(uuid))
            {
                Utils.Verbose("ExecuteCommandLine: Couldn't retrieve UUID from SMBIOS", ModuleName, encryptDebugLog);
                return 2;
            }
            if (uuid == "00000000-0000-0000-0000-000000000000" || uuid.ToLower() == "ffffffff-ffff-ffff-ffff-ffffffffffff" || uuid == "03000200-0400-0500-0006-000700080009" || uuid.ToUpper() == "12345678-1234-5678-90AB-CDDEEFAABBCC")
            {
                Utils.Verbose("ExecuteCommandLine: UUID is not registered in SMBIOS", ModuleName, encryptDebugLog);
                return 2;
            }

            // network
            if (!CommonUtils.IsNetworkConnected())
            {
                Utils.Verbose("ExecuteCommandLine: No network connection", ModuleName, encryptDebugLog);
                // The network check comes after argument and UUID validation, so bad input is
                // reported as 1 or 2 even when offline.
                return 255;
            }

            // proxy
            var proxySetting = new ProxySetting();
            // The parsed integer is cast to ProxyType. A value matching no case keeps the
            // default-constructed ProxySetting and writes nothing. Only UseSpecific checks its
            // inputs, returning 1 for an invalid host or a port outside 0..65535; without /pport
            // the port stays 0, which passes.
            switch ((ProxyType)proxyType)
            {
                case ProxyType.NoProxy:
                    // Only ProxyType is written for this choice; the stored ProxyServer and
                    // ProxyPort values are left as they were.
                    proxySetting = Consts.NoProxy;
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.NoProxy, RegistryValueKind.DWord);
                    break;

                case ProxyType.OsSetting:
                    // The resolved OS proxy is used for the requests below and also saved through
                    // Utils2.SaveProxyToXml.
                    proxySetting = Utils2.GetOsProxySetting();
                    Utils2.SaveProxyToXml(proxySetting);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.OsSetting, RegistryValueKind.DWord);
                    break;

                case ProxyType.UseSpecific:
                    if (!(CommonUtils.IsIpAddress(proxyServer) || CommonUtils.IsFqdn(proxyServer)) ||
                        !(proxyPort >= 0 && proxyPort <= 65535))
                        return 1;
                    proxySetting.NeedProxy = true;
                    proxySetting.ProxyServer = proxyServer;
                    proxySetting.ProxyPort = proxyPort;
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyType", (int)ProxyType.UseSpecific, RegistryValueKind.DWord);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyServer", proxyServer, RegistryValueKind.String);
                    CommonUtils.SetRegistryValue(RegBasePath, "ProxyPort", proxyPort, RegistryValueKind.DWord);
                    break;
            }

            // The phone value comes from the load handler and is either a real number or one of
            // the label status strings; the three status strings map to exit codes 10, 8 and 9.
            if (activationRequired)
            {
                switch (activationPhoneNumber)
                {
                    case "電話番号取得不可":
                        Utils.Verbose("ExecuteCommandLine: Could not get SIM phone number", ModuleName, encryptDebugLog);
                        return 10;
                    case "SIMなし":
                        Utils.Verbose("ExecuteCommandLine: No SIM is detected", ModuleName, encryptDebugLog);
                        return 8;
                    case "SIM PINロック中":
                        Utils.Verbose("ExecuteCommandLine: SIM is locked by PIN", ModuleName, encryptDebugLog);
                        return 9;
                    default:
                        Utils.Verbose("ExecuteCommandLine: SIM phone number is " + activationPhoneNumber, ModuleName, encryptDebugLog);
                        // ClearSure アクティベーション
                        // 送信電話番号取得
                        var sendTelNumber = Utils2.ReceiveSmsNumber(ModuleName, primaryTargetServer, useSsl, proxySetting, encryptDebugLog);
                        var smsNumber = sendTelNumber?.SmsNumber ?? string.Empty;
                        // デバッグ バッチファイルで作られたレジストリにSMS番号が入っていたら上書きする。
                        var smsNumberFromRegistry = CommonUtils.GetRegistryValue(RegBasePath, "SMSNumber", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(smsNumberFromRegistry))
                        {
                            smsNumber = smsNumberFromRegistry;
                        }
                        Utils.Verbose("ExecuteCommandLine: sms number=" + smsNumber, ModuleName, encryptDebugLog);
                        // An empty SMS number returns 255, the same code as no network.
                        if (string.IsNullOrEmpty(smsNumber))
                        {
                            Utils.Verbose("ExecuteCommandLine: Failed to get smsNumber" + smsNumber, ModuleName, encryptDebugLog);
                            return 255;
                        }
                        try
                        {
                            // アクティベーション
                            var c_rentaRoArguments = "cmd=Activate overwriteactivate=ON smsno=" + smsNumber;
                            if (!string.IsNullOrEmpty(pin))
                            {
                                c_rentaRoArguments = c_rentaRoArguments + " pin=" + pin;
                            }
                            if (proxySetting.NeedProxy && !string.IsNullOrEmpty(proxySetting.ProxyServer))
                            {
                                c_rentaRoArguments = c_rentaRoArguments + " proxy=" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                            }
                            // The PIN is masked in the log in the same way as in the interactive
                            // path.
                            Utils.Verbose("ExecuteCommandLine: Arguments for RentaRo is :" + c_rentaRoArguments.Replace(" pin=" + pin, " pin=****"), ModuleName, encryptDebugLog);
                            var statusCode = CsUtils.ActivateClearSure(c_rentaRoArguments);
                            if (statusCode != 0)
                            {
                                Utils.Verbose("ExecuteCommandLine: Failed ClearSure Activation. return code =" + statusCode, ModuleName, encryptDebugLog);
                                // A non-zero activation status returns 3, as does any exception
                                // from the activation step below.
                                return 3;
                            }

                            Utils.Verbose("ExecuteCommandLine: Succeeded ClearSure Activation.", ModuleName, encryptDebugLog);
                            // activationPhoneNumber is stored as FjActivationSIM; it reached this
                            // branch only because it matched none of the three status strings.
                            CommonUtils.SetRegistryValue(RegBasePath, "FjActivationSIM",
                                activationPhoneNumber, RegistryValueKind.String);
                        }
                        catch (Exception ex)
                        {
                            Utils.Verbose("ExecuteCommandLine: Exception Occurred during Activation. " + ex.Message, ModuleName, encryptDebugLog);
                            return 3;
                        }

                        break;
                }
            }

            // registration
            var registrationResult = Utils2.SendRegistrationRequest(ModuleName, primaryTargetServer, useSsl, proxySetting, serial, encryptDebugLog);
            // Any status other than 200 returns 4; unlike the interactive path, the status is not
            // told apart beyond the log line.
            if (registrationResult != HttpStatusCode.OK)
            {
                Utils.Verbose("ExecuteCommandLine: Failed to register. Result=" + registrationResult, ModuleName, encryptDebugLog);
                return 4;
            }

            // first polling
            PollingData pollingData;
            try
            {
                pollingData = Utils2.SendPollingRequest(ModuleName, primaryTargetServer, secondaryTargetServer, useSsl,
                    proxySetting, encryptDebugLog, uuid);
                // A non-200 first poll returns 6 before anything is saved locally.
                if (pollingData.HttpStatus != HttpStatusCode.OK)
                {
                    Utils.Verbose("ExecuteCommandLine: Failed first polling", ModuleName, encryptDebugLog);
                    return 6;
                }

                //接続先サーバー情報の保存
                CommonUtils.SetRegistryValue(RegBasePath, "PrimaryTargetServer", primaryTargetServer, RegistryValueKind.String);
                // The server pair and serial are stored before the policy step, so a later failure
                // still leaves them in the registry.
                CommonUtils.SetRegistryValue(RegBasePath, "SecondaryTargetServer", secondaryTargetServer, RegistryValueKind.String);

                // シリアル番号の保存
                CommonUtils.SetRegistryValue(RegBasePath, "SerialNumber", serial, RegistryValueKind.String);

                var policySettings = Utils2.ReceivePolicyData(ModuleName, primaryTargetServer, useSsl, proxySetting, encryptDebugLog);
                if (policySettings != null)
                {
                    Utils2.SetPolicy(policySettings, ModuleName, encryptDebugLog);
                    CommonUtils.SetRegistryValue(RegBasePath, "DataCreationTime",
                        (pollingData.DataCreationUtc != null ?
                        ((DateTime)pollingData.DataCreationUtc).ToString("G", CultureInfo.InvariantCulture) : Consts.DateTimeMin), RegistryValueKind.String);
                    // PolicyId is overwritten unconditionally here, with an empty string for a
                    // null id.
                    CommonUtils.SetRegistryValue(RegBasePath, "PolicyId", policySettings.PolicyId ?? string.Empty, RegistryValueKind.String);
                }
                else
                {
                    // A missing policy returns 6 here, after the servers and serial were written;
                    // Registered is still unset.
                    Utils.Verbose("ExecuteCommandLine: Could not receive config data.", ModuleName, encryptDebugLog);
                    return 6;
                }
            }
            catch (InvalidCastException)
            {
                // Only InvalidCastException is caught; any other exception propagates out to the
                // load handler.
                Utils.Verbose("ExecuteCommandLine: Failed first polling", ModuleName, encryptDebugLog);
                return 6;
            }

            // system info
            var ret = Utils2.SendSystemInformation(ModuleName, primaryTargetServer, useSsl, proxySetting, encryptDebugLog);
            if (ret != HttpStatusCode.OK)
            {
                Utils.Verbose("ExecuteCommandLine: Could not send SystemInfo", ModuleName, encryptDebugLog);
                // A failed system-info upload returns 5 before Registered is written.
                return 5;
            }

            Utils.Verbose("ExecuteCommandLine: Succeeded registration", ModuleName, encryptDebugLog);

            //レジストリ情報書き込み
            CommonUtils.SetRegistryValue(RegBasePath, "Registered", "true", RegistryValueKind.String);
            // Registered and the intervals are written before the services restart, so a restart
            // failure (7) still leaves the PC marked as registered.
            CommonUtils.SetRegistryValue(RegBasePath, "Polling", pollingData.PollingInterval, RegistryValueKind.DWord);
            CommonUtils.SetRegistryValue(RegBasePath, "UpdateInfo", pollingData.UploadInterval, RegistryValueKind.DWord);
            CommonUtils.SetRegistryValue(RegBasePath, "LastPollTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            CommonUtils.SetRegistryValue(RegBasePath, "LastUpdateTime", DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture), RegistryValueKind.String);
            //---レジストリ情報書き込み

            // Restart services
            if (!Utils.RestartServices(ModuleName, encryptDebugLog))
            {
                Utils.Verbose("ExecuteCommandLine: Could not restart services", ModuleName, encryptDebugLog);
                return 7;
            }

            // Returned only after every step, including the service restart, has succeeded.
            return 0;
        }

        /// <summary>
        /// プロキシ設定の情報取得(クラスのみ取得し、レジストリなどへの設定は不要の場合)
        /// </summary>
        /// <returns></returns>
        private ProxySetting GetProxySetting()
        {
            // With no radio button checked, the default-constructed ProxySetting is returned. The
            // specific case parses the port with int.Parse, which throws on non-numeric text, so
            // the port text must be valid before this is called; ButtonRegister_Click checks it
            // first.
            var proxySetting = new ProxySetting();
            if (RbtnNoProxy.IsChecked == true)
            {
                // プロキシ設定なし
                proxySetting = Consts.NoProxy;
            }
            else if (RbtnOsSetting.IsChecked == true)
            {
                // OS設定に従う
                proxySetting = Utils2.GetOsProxySetting();
            }
            else if (RbtnUseSpecific.IsChecked == true)
            {
                // プロキシ サーバー名、ポート番号の保存
                proxySetting.NeedProxy = true;
                proxySetting.ProxyServer = TboxProxyServer.Text;
                proxySetting.ProxyPort = int.Parse(TboxProxyPort.Text);
            }

            return proxySetting;
        }
    }
}

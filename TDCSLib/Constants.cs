/*
 * Holds the shared constants of the services (file names, registry value names, paths and limits)
 * and a set of static helpers in Utils. Verbose appends one timestamped, optionally encrypted line
 * to a per-module daily file under Consts.LogPath. CleanupLog deletes those daily files once they
 * pass the retention period, so the two share the name pattern prefix_yyyyMMdd.log.
 * RestartServices stops and restarts two Windows services in a fixed nested order.
 * DisableRestrictedStandby reads the OS build through RtlGetVersion and, from build 26100 up,
 * makes sure a power registry value is a DWORD equal to 1.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using TDCSLib;

// ReSharper disable InconsistentNaming

namespace TDCSLib
{
    /// <summary>
    /// Static readonly fields are computed once, when Consts is first used. ProgramDataPath ends in
    /// a directory separator, so names are joined to it by plain concatenation, as LogPath does
    /// with "Logs". LogPath's initializer calls Directory.CreateDirectory, which creates the folder
    /// if it is missing and returns it if it exists. An I/O or permission failure there surfaces as
    /// a TypeInitializationException on first use of Consts.
    /// </summary>
    public class Consts
    {
        #region スーパーパスワード
        /// <summary>
        /// スーパーパスワード
        /// </summary>
        public const string SuperPass = "SUPER_PASSWORD_PLACEHOLDER";
        #endregion

        #region ファイル
        /// <summary>
        /// 動作ログファイル。
        /// </summary>
        public const string ActionLogFile = "TDCSActionLog.csv";

        /// <summary>
        /// 位置情報のログファイル。
        /// </summary>
        public const string LocationLogFile = "TDCSLocationLog.csv";

        /// <summary>
        /// ロック解除の合図ファイル（テキスト）。
        /// </summary>
        public const string UnlockFile = "unlock.txt";

        /// <summary>
        /// 暗号化キー
        /// </summary>
        public const string EncPass = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// ProgramDataパス
        /// </summary>
        public static readonly string ProgramDataPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OneBe", "TDCS") + System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// インストールフォルダー
        /// </summary>
        public static readonly string InstallDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        /// <summary>
        /// ログフォルダー
        /// </summary>
        public static readonly string LogPath =
            System.IO.Directory.CreateDirectory(ProgramDataPath + "Logs").FullName + System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// OSのプロキシー情報
        /// </summary>
        public const string OsProxyFile = "OSProxySetting.xml";

        /// <summary>
        /// １４０非接触用レジストリキー。
        /// </summary>
        public const string RegSubKeyTdCs = @"SOFTWARE\CalnoRex\TDCS";
        #endregion

        #region レジストリ
        /// <summary>
        /// These strings are registry value names as stored. Some constant names differ from the
        /// stored text, for example ValueNameLastHidLockTime is stored as LastHIDLockTime and
        /// ValueNameLastPolling as LastPollTime, so search by the string when tracing registry
        /// data.
        /// </summary>
        public const string ValueNameForceUnlock = "ForceUnlock";
        public const string ValueNameState = "State";
        public const string ValueNameLockStatus = "LockStatus";
        public const string ValueNameFactor = "Factor";
        public const string ValueNameForceUnlockFactor = "ForceUnlockFactor";
        public const string ValueNameLastCheckTime = "LastCheckTime";
        public const string ValueNameLastCommTime = "LastCommTime";
        public const string ValueNameLastHidLockTime = "LastHIDLockTime";
        public const string ValueNameTimerLockTime = "TimerLockTime";
        public const string ValueNameLogRetentionDays = "LogRetentionDays";
        public const string ValueNameAntiNoLockScreen = "AntiNoLockScreen";
        public const string ValueNameHideLockReason = "HideReason";
        public const string ValueNamePolicyData = "PolicyData";
        public const string ValueNameRegistered = "Registered";
        public const string ValueNameUseSsl = "UseSSL";
        public const string ValueNameProxyType = "ProxyType";
        public const string ValueNameProxyServerFixed = "ProxyServer";
        public const string ValueNameProxyPortFixed = "ProxyPort";
        public const string ValueNamePolling = "Polling";
        public const string ValueNameUpdateInfo = "UpdateInfo";
        public const string ValueNamePrimaryTargetServer = "PrimaryTargetServer";
        public const string ValueNameSecondaryTargetServer = "SecondaryTargetServer";
        public const string ValueNameLastPolling = "LastPollTime";
        public const string ValueNameLastUpdate = "LastUpdateTime";
        public const string ValueNameDataCreation = "DataCreationTime";
        public const string ValueNameSerialNumber = "SerialNumber";
        public const string ValueNamePolicyId = "PolicyId";
        public const string ValueNameWwanIds = "WwanIds";
        public const string ValueNameWwanInterfaces = "WwanInterfaces";
        public const string PrimePrimaryServer = "polling-a.example";
        public const string PrimeSecondaryServer = "polling-b.example";
        public const string ValueNameLastSystemEventTime = "LastSystemEventTime";
        public const string ValueNameLastSystemErrorTime = "LastSystemErrorTime";
        public const string ValueNameEncryptDebugLog = "EncryptDebugLog";

        /// <summary>
        /// SMS送信番号用レジストリキー。
        /// </summary>
        public const string ValueNameSmsNumber = "SMSNumber";
        /// <summary>
        /// １４０非接触用レジストリキー。
        /// </summary>
        public const string ValueNameFjActivationSim = "FjActivationSIM";
        #endregion

        #region 登録数の制限
        /// <summary>
        /// CalnoRexToolsのレジストリ・パス。
        /// </summary>
        public const string RegKeyObtools = @"SOFTWARE\CalnoRex\CalnoRexTools";
        /// <summary>
        /// TrustDeleteのレジストリ・パス。
        /// </summary>
        public const string RegKeyTd = @"Software\CalnoRex\TrustDelete";
        /// <summary>
        /// TrustDeleteのINIファイル名
        /// </summary>
        public const string TdIni = "____01";
        /// <summary>
        /// デフォルトGWの最大数。
        /// </summary>
        public const int DefaultGwCountsMax = 3;
        /// <summary>
        /// SSIDの最大数。
        /// </summary>
        public const int SsidCountsMax = 10;
        #endregion

        #region その他
        /// <summary>
        /// プロキシーを使用しない設定。
        /// </summary>
        public static readonly ProxySetting NoProxy = new ProxySetting
        {
            NeedProxy = false,
            ProxyServer = string.Empty,
            ProxyPort = 80
        };

        /// <summary>
        /// DateTime.MinValue is formatted with the invariant culture's general pattern, so the text
        /// is the same under every machine locale. Parsing or comparing against it needs the
        /// invariant culture as well.
        /// </summary>
        public static readonly string DateTimeMin = DateTime.MinValue.ToString("G", CultureInfo.InvariantCulture);
        #endregion

        #region for Modern Standby
        /// <summary>
        /// TMS60及びTMS80用レジストリキー。
        /// </summary>
        public const string RegKeyMbb = @"SYSTEM\CurrentControlSet\Control\Power";
        /// <summary>
        /// Modern StandbyにおけるMBBの制限を無効にするか設定するレジストリ値。
        /// </summary>
        public const string ValueNameDisableRestrictedStandby = "MBBDisableRestrictedStandby";
        #endregion

        #region NT Status Code
        /// <summary>
        /// Zero is the NTSTATUS success code. GetWindowsBuildNumber compares RtlGetVersion's result
        /// to it and treats any other value as failure.
        /// </summary>
        public const uint StatusSuccess = 0u;
        #endregion
    }

    public class Utils
    {
        #region インナークラス
        /// <summary>
        /// StringWriter reports UTF-16 as its Encoding. Overriding it to UTF8 makes writers that
        /// consult it, such as XmlWriter, declare encoding="utf-8" in the output, while the buffer
        /// itself is still a .NET string.
        /// </summary>
        public class Utf8StringWriter : System.IO.StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }
        #endregion

        /// <summary>
        /// ログのクリーンアップを行う。
        /// </summary>
        /// <param name="logName">キーワード。</param>
        /// <param name="retentionDays">保管日数。</param>
        /// <param name="module">モジュール。</param>
        /// <param name="encryptLog">ログを暗号化するか？</param>
        public static void CleanupLog(string logName, int retentionDays, TdCsModule module, bool encryptLog)
        {
            // Retention outside 2 to 30, including zero or negative values, falls back to 2 days
            // rather than being clamped. For example, 45 becomes 2, not 30.
            if (retentionDays < 2 || retentionDays > 30)
            {
                retentionDays = 2;
            }

            var today = DateTime.Today;
            // The pattern matches the names Verbose builds, so logName must be the prefix without
            // its trailing underscore. For example, "TDCSSvc" matches TDCSSvc_ followed by eight
            // characters and .log.
            var files = System.IO.Directory.GetFiles(Consts.LogPath, logName + "_????????.log");

            foreach (var file in files)
            {
                try
                {
                    var len = file.Length;
                    // For a path ending in _yyyyMMdd.log, the last 12 characters are yyyyMMdd.log,
                    // and the first 8 of those are the date.
                    var dateString = file.Substring(len - 12, 8);
                    var year = int.Parse(dateString.Substring(0, 4));
                    var month = int.Parse(dateString.Substring(4, 2));
                    var day = int.Parse(dateString.Substring(6, 2));
                    var creationTime = new DateTime(year, month, day);
                    var removeTime = creationTime.AddDays(retentionDays);
                    // A file survives its date plus retentionDays. With 2 days, a file dated day
                    // 10 gets removeTime day 12 and is deleted only when today is day 13 or later,
                    // so today's file is never removed.
                    if (removeTime < today)
                    {
                        System.IO.File.Delete(file);
                        Verbose("CleanupLog: Deleted " + file, module, encryptLog);
                    }
                }
                catch
                {
                    // A name whose date does not parse, or a delete that fails, is logged and
                    // skipped so the remaining files are still processed.
                    Verbose("CleanupLogs: Exception", module, encryptLog);
                    continue;
                }
            }
        }

        /// <summary>
        /// トレースログを記録する。
        /// </summary>
        /// <param name="message">メッセージ。</param>
        /// <param name="module">モジュール。</param>
        /// <param name="encryptLog">ログを暗号化するか？</param>
        public static void Verbose(string message, TdCsModule module, bool encryptLog)
        {
            // Each module gets its own file prefix. A module not listed in the switch hits default
            // and returns without logging anything.
            var fileName = Consts.LogPath;
            switch (module)
            {
                case TdCsModule.TdCsSvc:
                    fileName += @"TDCSSvc_";
                    break;
                case TdCsModule.TdCsCommSvc:
                    fileName += @"TDCSCommSvc_";
                    break;
                case TdCsModule.TdCsRegistrationTool:
                    fileName += @"TDCSRegistrationTool_";
                    break;
                case TdCsModule.CheckSvc:
                    fileName += @"TDCSCheckSvc_";
                    break;
                case TdCsModule.TdLockScreen:
                    fileName += @"TDLockScreen_";
                    break;
                case TdCsModule.TdCsInform:
                    fileName += @"TDCSInform_";
                    break;
                case TdCsModule.TdCsUserAgent:
                    fileName += @"TDCSUserAgent_";
                    break;
                default:
                    return;
            }

            // There is one file per local calendar day: LogPath + prefix + yyyyMMdd + .log, the
            // form CleanupLog later parses.
            fileName += DateTime.Today.ToString("yyyyMMdd");

            var log = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss : ") + message;
            // When encryptLog is set, the whole line including the timestamp is encrypted with
            // Consts.EncPass. The newline is added afterwards, so each encrypted entry sits on its
            // own line and is read back line by line.
            var encLog = encryptLog ? Common.Encryption.EncryptString(log, Consts.EncPass) : log;

            encLog += Environment.NewLine;

            // A failed write is swallowed so logging never throws into the caller; the entry is
            // simply lost.
            try
            {
                Common.CommonUtils.AppendText(fileName + ".log", encLog, System.Text.Encoding.UTF8);
            }
            catch
            {
                // noop
            }
        }

        /// <summary>
        /// Windowsサービスを再起動する。
        /// </summary>
        /// <param name="tdCsModule">TDCS製品名。</param>
        /// <param name="encryptDebugLog">ログを暗号化する。</param>
        /// <returns>true=成功、false=失敗。</returns>
        public static bool RestartServices(TdCsModule tdCsModule, bool encryptDebugLog)
        {
            // TDCSCheckSvc is stopped first and started last, so it stays down for the whole time
            // TDCSCommSvc restarts. A service that is already stopped is not stopped again, but on
            // the success path both are started.
            try
            {
                using (var sc1 = new System.ServiceProcess.ServiceController("TDCSCheckSvc", "."))
                {
                    if (sc1.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc1.Stop();
                        // WaitForStatus with no timeout blocks until the service reaches that
                        // state.
                        sc1.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    }
                    Verbose("RestartServices: TDCSCheckSvc is stopped.", tdCsModule, encryptDebugLog);

                    using (var sc2 = new System.ServiceProcess.ServiceController("TDCSCommSvc", "."))
                    {
                        if (sc2.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            sc2.Stop();
                            sc2.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                        }
                        Verbose("RestartServices: TDCSCommSvc is stopped.", tdCsModule, encryptDebugLog);

                        sc2.Start();
                        sc2.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                        Verbose("RestartServices: TDCSCommSvc is started.", tdCsModule, encryptDebugLog);
                    }

                    sc1.Start();
                    sc1.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                    Verbose("RestartServices: TDCSCheckSvc is started.", tdCsModule, encryptDebugLog);
                }
            }
            catch (Exception)
            {
                // Any exception returns false, including the one thrown when a service is not
                // installed. Steps already taken are not reversed, so a service stopped before the
                // failure stays stopped.
                Verbose("RestartServices: Failed to restart services", tdCsModule, encryptDebugLog);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Windows 11 24H2以降におけるTMS60/80のF-15カードの挙動を修正する。
        /// </summary>
        public static void DisableRestrictedStandby(TdCsModule tdCsModule, bool encryptDebugLog)
        {
            // RtlGetVersion failure throws a Win32Exception, which is not caught here and reaches
            // the caller.
            var buildNumber = GetWindowsBuildNumber();

            // Builds below 26100 (24H2, as the log text states) leave the registry untouched.
            if (buildNumber < 26100)
            {
                Verbose(
                    "DisableRestrictedStandby: OS version is older than 24H2(26100). " +
                    "Actual value is " + buildNumber.ToString(),
                    tdCsModule, encryptDebugLog);
                return;
            }

            Verbose("DisableRestrictedStandby: OS version is 24H2 or later.", tdCsModule, encryptDebugLog);

            // Each branch below reaches the same end state from a different start and then
            // returns: MBBDisableRestrictedStandby under Consts.RegKeyMbb existing as a DWORD
            // equal to 1.
            if (!Common.CommonUtils.CheckRegistryValueExistence(
                RegistryHive.LocalMachine, RegistryView.Default, Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby))
            {
                Verbose("DisableRestrictedStandby: The target registry key or value doesn't exist. Registry value will be added.",
                    tdCsModule, encryptDebugLog);
                Common.CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 1, RegistryValueKind.DWord);
                return;
            }

            var kind = Common.CommonUtils.GetRegistryValueKind(
                RegistryHive.LocalMachine, RegistryView.Default, Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby);
            
            // A kind of None is treated like a missing value and gets the same write.
            if (kind == RegistryValueKind.None)
            {
                Verbose("DisableRestrictedStandby: The target registry key or value doesn't exist. Registry value will be added.",
                    tdCsModule, encryptDebugLog);
                Common.CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 1, RegistryValueKind.DWord);
                return;
            }

            if (kind != RegistryValueKind.DWord)
            {
                Verbose("DisableRestrictedStandby: The kind of target registry key is not DWORD. Registry value will be replaced.",
                    tdCsModule, encryptDebugLog);
                // The value of the wrong type is deleted first and then written afresh as a DWORD.
                Common.CommonUtils.DeleteRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby);
                Common.CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 1, RegistryValueKind.DWord);
                return;
            }

            // This is reached only for an existing DWORD. Because 255 is passed as the default, a
            // value that vanished after the checks reads as 255 and is rewritten. A stored 0 is
            // also rewritten to 1.
            var currentValue = Extensions.ToSafeString(
                Common.CommonUtils.GetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 255));

            if (int.Parse(currentValue) != 1)
            {
                Verbose("DisableRestrictedStandby: The target registry value was not set to 1. Registry value will be changed to 1.",
                    tdCsModule, encryptDebugLog);
                Common.CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 1, RegistryValueKind.DWord);
            }
        }

        private static int GetWindowsBuildNumber()
        {
            // RtlGetVersion API structure
            var osvi = new OsVersionInfoW();
            // RtlGetVersion reads dwOSVersionInfoSize to learn which structure it was given, so
            // the size must be set before the call.
            osvi.dwOSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(OsVersionInfoW));

            // Unlike GetVersionEx, RtlGetVersion reports the actual build even for a process
            // without a compatibility manifest. It returns an NTSTATUS rather than a BOOL.
            if (NativeMethods.RtlGetVersion(ref osvi) != Consts.StatusSuccess)
            {
                throw new System.ComponentModel.Win32Exception("Failed to determine Windows build number.");
            }

            return (int)osvi.dwBuildNumber;
        }
    }
}

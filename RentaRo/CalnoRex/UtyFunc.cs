// UtyFunc.cs : 関数クラスの実装
using System;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;       // For DllImport
using System.Diagnostics;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace CalnoRex
{
    /// <summary>
    /// 関数クラス
    /// </summary>
    class UtyFunc
    {
        /// <summary>
        /// アプリケーションデータフォルダを取得
        /// 無ければ作成してくれる<para />
        /// %PROGRAMDATA%\OneBe\{strProductName}
        /// </summary>
        /// <param name="strProductName">製品名<para />
        /// ex: CalnoRexFCC</param>
        /// <returns></returns>
        public static string GetApplicationFolder(string strProductName)
        {
            // Stays "" if Path.Combine throws, for example on a null product name. In that case
            // the caller gets an empty string back.
            string strFolderName = "";

            try
            {
                // The result is CommonApplicationData\CalnoRex\<product>. The path is always
                // rooted under the machine-wide data folder, never under the user's profile.
                strFolderName = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "CalnoRex", strProductName);
                if (!System.IO.Directory.Exists(strFolderName))
                {
                    System.IO.Directory.CreateDirectory(strFolderName);
                }
            }
            catch (System.Exception e)
            {
                // These lines reach the log only if a log file is already configured. During the
                // first ConfigOutputFile call no file is set yet, so the errors are dropped.
                DebugUty.WriteLine(DebugUty.LEVEL.critical, e);
                DebugUty.WriteLine(DebugUty.LEVEL.critical, string.Format(CultureInfo.CurrentCulture, "Error: GetApplicationFolder[{0}]", strFolderName));
            }

            // After a failure in CreateDirectory the path is still returned, even though the
            // folder may not exist.
            return strFolderName;
        }

        /// <summary>
        /// WMIから文字列情報を取得
        /// ※参照タコの["ののの"]表記文字指定にして
        /// ※WMIクラスごとに取得情報を同じ条件で
        /// ※!!名前空間の指定は出来ぬ
        /// </summary>
        /// <param name="className">ex: "Win32_BIOS"</param>
        /// <param name="itemName">ex: "SerialNumber"</param>
        /// <returns></returns>
        public static string GetWmiString(String className, String itemName)
        {
            string strWmiStr = string.Empty;

            try
            {
                // ManagementClass takes only a class name here, so the query runs in the default
                // WMI namespace.
                using (ManagementClass mc = new ManagementClass(className))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            // Only the first instance is read. A missing property or a null value
                            // throws, the catch swallows it, and "" is returned.
                            strWmiStr = mo.Properties[itemName].Value.ToString();
                            break;
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }
            catch (Exception)
            {
            }

            return strWmiStr;
        }

        /// <summary>
        /// WMIから文字列情報を取得
        /// ※名前空間指定可能
        /// </summary>
        /// <param name="className">ex: "Win32_BIOS"</param>
        /// <param name="itemName">ex: "SerialNumber"</param>
        /// <param name="namespacename">ex: "rooto//cimv2//SecurityCenter2"</param>
        /// <returns></returns>
        public static string GetWmiStringEx(String namespacename, String className, String itemName)
        {
            string strWmiStr = string.Empty;

            try
            {
                // The path is built as namespace:class, which lets the caller query classes
                // outside the default namespace.
                using (ManagementClass mc = new ManagementClass(namespacename + ":" + className))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            // A null value ends the loop without an exception and leaves the
                            // result as string.Empty.
                            if (mo.Properties[itemName].Value == null)
                            {
                                break;
                            }
                            strWmiStr = mo.Properties[itemName].Value.ToString();
                            break;
                        }
                    }
                }
            }
            catch (ManagementException)
            {
            }
            catch (Exception)
            {
            }

            return strWmiStr;
        }

        /// <summary>
        /// UACな何かを取得
        /// </summary>
        /// <param name="regSubKey">ex: "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SoftwareProtectionPlatform\\Activation"</param>
        /// <param name="valueName">ex: "Manual"</param>
        /// <param name="defaultValue">default 値</param>
        /// <returns></returns>
        public static object GetRegistryValue(string regSubKey, string valueName, object defaultValue)
        {
            // default値
            object value = defaultValue;

            // Keyが存在しない場合、defaultValueを帰す
            using (var key = Registry.LocalMachine.OpenSubKey(regSubKey, false))
            {
                // The key is opened read-only under HKEY_LOCAL_MACHINE. If the key is absent the
                // default comes back, and if only the value is absent GetValue returns the same
                // default.
                if (key == null)
                {
                    return value;
                }
                // Key.Valueが存在しない場合、defaultValueを帰す
                value = key.GetValue(valueName, defaultValue);
            }
            return value;
        }
    }

    /// <summary>
    /// Checks PhoneNumberUty against fixed cases and returns false at the first mismatch, so it
    /// cannot tell which case failed.
    /// </summary>
    class PhoneNumberUty_test
    {
        /// <summary>
        /// Returns true only when every expectation below holds.
        /// </summary>
        public static bool test()
        {
            // Test IsInternationalNumber
            if (PhoneNumberUty.IsInternationalNumber("09012345678"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+819012345678"))
            {
                return (false);
            }
            if (PhoneNumberUty.IsInternationalNumber("2345678901"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+12345678901"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+441234567890"))
            {
                return (false);
            }
            if (PhoneNumberUty.IsInternationalNumber("01234567890"))
            {
                return (false);
            }

            // This block repeats the six IsInternationalNumber checks above with the same inputs
            // and the same expected results.
            if (PhoneNumberUty.IsInternationalNumber("09012345678"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+819012345678"))
            {
                return (false);
            }
            if (PhoneNumberUty.IsInternationalNumber("2345678901"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+12345678901"))
            {
                return (false);
            }
            if (!PhoneNumberUty.IsInternationalNumber("+441234567890"))
            {
                return (false);
            }
            if (PhoneNumberUty.IsInternationalNumber("01234567890"))
            {
                return (false);
            }

            // Test TransformPhoneNumber
            if (PhoneNumberUty.TransformPhoneNumber("+819012345678") != "09012345678")
            {
                return (false);
            }
            if (PhoneNumberUty.TransformPhoneNumber("09012345678") != "+819012345678")
            {
                return (false);
            }
            if (PhoneNumberUty.TransformPhoneNumber("+12345678901") != "2345678901")
            {
                return (false);
            }
            if (PhoneNumberUty.TransformPhoneNumber("2345678901") != "+12345678901")
            {
                return (false);
            }
            // The expected results map 10-digit numbers and 11-digit numbers that start with 1 to
            // +1. For example, "2345678901" and "12345678901" both become "+12345678901".
            if (PhoneNumberUty.TransformPhoneNumber("12345678901") != "+12345678901")
            {
                return (false);
            }

            if (PhoneNumberUty.TransformPhoneNumber("+441234567890") != "01234567890")
            {
                return (false);
            }
            if (PhoneNumberUty.TransformPhoneNumber("01234567890") != "+811234567890")
            {
                return (false);
            }


            // Test PickupInternationalNumberPart
            if (PhoneNumberUty.PickupInternationalNumberPart("+819012345678") != "+81")
            {
                return (false);
            }

            if (PhoneNumberUty.PickupInternationalNumberPart("+12345678901") != "+1")
            {
                return (false);
            }

            if (PhoneNumberUty.PickupInternationalNumberPart("+441234567890") != "+44")
            {
                return (false);
            }

            // A number without a leading "+" is expected to yield an empty country part.
            if (PhoneNumberUty.PickupInternationalNumberPart("09012345678") != "")
            {
                return (false);
            }

            if (PhoneNumberUty.PickupInternationalNumberPart("12345678901") != "")
            {
                return (false);
            }

            if (PhoneNumberUty.PickupInternationalNumberPart("01234567890") != "")
            {
                return (false);
            }

            return (true);
        }
    }

    /// <summary>
    /// 便利デバッグクラスです<para />
    /// デバッグで使用するメッセージログにタイムスタンプ、スレッドID、ソースファイル名、行番号、メソッド名などの情報を付与して出力します。
    /// </summary>
    internal static class DebugUty
    {
        /// <summary>
        /// ログレベルの指定
        /// </summary>
        public enum LEVEL
        {
            /// <summary>
            /// Lower values are more severe, and a message is written when its level is at or below
            /// SettingLevel. With the default error (2), critical and error are written and warning
            /// (3) is dropped. At nothing (0), only calls made with LEVEL.nothing itself still
            /// pass.
            /// </summary>
            nothing,
            critical,
            error,
            warning,
            info,
            debug,
            all,
        }
        /// <summary>
        /// ログレベル 指定
        /// 指定したレベル及び該当レベルより下位のレベルのログ出力を行います。ログに出力しないログレベルのメソッドを呼んだ場合、ロジック的にはメソッドが呼ばれますが、ログ出力しないので早々に return してくれます。
        /// </summary>
        static private LEVEL SettingLevel = LEVEL.error;

        /// <summary>
        /// ログレベル 指定
        /// </summary>
        /// <param name="value"></param>
        public static void SetSettingLevel(LEVEL value)
        {
            SettingLevel = value;
        }
        /// <summary>
        /// ログレベル 指定
        /// </summary>
        /// <param name="value"></param>
        /// <returns>成功 : true / 失敗 : false</returns>
        public static bool SetSettingLevel(string value)
        {
            // Resetting to nothing first means that a failed call also turns logging down to
            // nothing, not just leaves the old level in place.
            SettingLevel = LEVEL.nothing;
            // Enum.IsDefined with a string matches names exactly, including case. "Error" and the
            // numeric string "2" are both rejected.
            if (Enum.IsDefined(typeof(LEVEL), value) == false)
            {
                // 指定レベルが定義されていない
                return (false);
            }
            try
            {
                SettingLevel = (LEVEL)Enum.Parse(typeof(LEVEL), value);
            }
            catch
            {
                // 指定レベルが定義されていない
                return (false);
            }
            return (true);
        }
        /// <summary>
        /// ログレベル 指定
        /// </summary>
        /// <param name="value"></param>
        /// <returns>成功 : true / 失敗 : false</returns>
        public static bool SetSettingLevel(int value)
        {
            // The same reset applies here. An out-of-range value such as 7 leaves the level at
            // nothing and returns false.
            SettingLevel = LEVEL.nothing;
            if (Enum.IsDefined(typeof(LEVEL), value) == false)
            {
                // 指定レベルが定義されていない
                return (false);
            }
            SettingLevel = (LEVEL)value;
            return (true);
        }
        /// <summary>
        /// LEVELに変換（指定の値が無い場合はdefaultを返す
        /// </summary>
        /// <param name="value"></param>
        public static LEVEL ToLevel(string value, LEVEL eDefault)
        {
            // Unlike SetSettingLevel, this does not touch SettingLevel; it only converts the
            // string or falls back to eDefault.
            if (!Enum.IsDefined(typeof(LEVEL), value))
            {
                return (eDefault);
            }
            try
            {
                return (LEVEL)Enum.Parse(typeof(LEVEL), value);
            }
            catch
            {
                // 指定レベルが定義されていない
                return (eDefault);
            }
        }

        /// <summary>
        /// フルパスでソースファイルを出力するかどうか
        /// </summary>
        public static bool bFullPathOfSourceFileName = false;

        /// <summary>
        /// デバッグメッセージ の出力ファイル名を指定します。
        /// "{ModuleName}yyyyMMdd.log" で ログファイルを出力します。\n
        /// パスについて<para />
        /// # InstallerでC:\Program Files\以下にプログラム等をインストールせず<para />
        /// # またUSBデバイスドライバ等含めログを"C:\Program Files\"下に書き出さない場合、<para />
        /// # ProductNameを指定するとC:\ProgramData\CalnoRex\{ProductName}に出力します<para />
        /// # 　※ただし普通のテキストファイルとして保存されるので他のアプリケーションによりどこかに吸い上げられることもある<para />
        /// # ProductNameを指定しないとカレントディレクトリに出力する
        /// </summary>
        /// <param name="strProductName">製品名<para />
        /// ex: CalnoRexFCC</param>
        /// <param name="strModuleName">ロガー名を含まない使用ユーティリティ名称<para />
        /// ex: PCDownloadTest
        /// 空文字"" or nullだと ex: yyyyMMdd.log になる</param>
        public static void ConfigOutputFile(String strProductName, String strModuleName)
        {
            // The date is fixed when this method runs. The file name does not roll over at
            // midnight unless the method is called again. For example, module "PCDownloadTest"
            // gives PCDownloadTest plus yyyyMMdd plus ".log".
            var fileName = String.Format(CultureInfo.InvariantCulture, "{0}{1}.log", strModuleName, DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            if (IsUnderProgramFilesFolder())
            {
                // An empty product name keeps a relative file name. A null name is not equal to
                // "", so GetApplicationFolder throws internally, returns "", and Path.Combine
                // leaves the bare file name.
                ConfigOutputFile(strProductName == "" ? fileName : System.IO.Path.Combine(UtyFunc.GetApplicationFolder(strProductName), fileName));
            }
            else
            {
                // A relative name is resolved against the current directory each time WriteL opens
                // the file. Changing the directory later therefore moves where lines go.
                ConfigOutputFile(fileName);
            }
        }

        /// <summary>
        /// デバッグメッセージ の出力ファイル名を指定します。<para />
        /// </summary>
        /// <param name="strFileName">出力ファイル名</param>
        public static void ConfigOutputFile(String strFileName)
        {
            // Setting "" or null turns off every file write, because each writer returns early on
            // an empty name.
            strLogFileName = strFileName;
        }

        /// <summary>
        /// ログファイル名
        /// </summary>
        private static string strLogFileName = "";

        /// <summary>
        /// 現在稼働しているアセンブリ・カレントディレクトリが"\Program Files\"配下にあるか
        /// </summary>
        /// <returns></returns>
        public static bool IsUnderProgramFilesFolder()
        {
            // The match is an ordinal, case-sensitive substring test. "Program Files (x86)" also
            // matches, while "program files" does not.
            if (System.Reflection.Assembly.GetExecutingAssembly().Location.Contains("Program Files"))
            {
                return (true);
            }
            if (System.IO.Directory.GetCurrentDirectory().Contains("Program Files"))
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Serializes writes only between threads of this process. Other processes are governed
        /// only by the file's share mode.
        /// </summary>
        static private Object objLock = new Object();

        /// <summary>
        /// ログファイルにメッセージ(１行相当)のみ出力する<para />
        /// タイムスタンプ等は付けない<para />
        ///
        /// lock( objLock ) 排他アクセス制御がかかるので出力行は割り込まれない
        /// </summary>
        /// <param name="strMsg"></param>
        public static void WriteL(String strMsg)
        {
            // When no file is configured, nothing is written and the file is never touched.
            if (String.IsNullOrEmpty(strLogFileName))
            {
                return;
            }
            // The file is opened and closed on every call. This keeps each line complete, but each
            // line costs one open.
            lock (objLock)
            {
                try
                {
                    // ファイルが存在し、同時にアクセスしても追記は出来る（上書きにはなり得ない）
                    // 他のプロセスが対象ファイルを同時アクセスしていても追記される
                    // FileAccess.Write でアクティベートするのでバッファリングされる（終了時等適当に Flash する）
                    // FileShare.ReadでOpenするので他でRead出来る
                    using (var st = new FileStream(strLogFileName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        // The StreamWriter is not disposed separately. Flush pushes its buffer
                        // into st, and disposing st then writes it to the file.
                        var swr = new StreamWriter(st);
                        swr.WriteLine(strMsg);
                        swr.Flush();       // appendはこれする
                    }
                }
                catch (Exception)
                {
                    // 採りあえずスルー
                }
            }
        }

        /// <summary>
        /// ログ出力 ６行相当<para />
        /// （タイムスタンプ|ログレベル|スレッドID|SourceFileName(Lineno)|MethodName|Code）
        /// </summary>
        /// <param name="enLevel">ログレベル</param>
        /// <param name="strMsg">ログメッセージ</param>
        /// <param name="bConsole">true : コンソールへ出力する、false : 出力しない</param>
        public static void WriteLine(LEVEL enLevel, String strMsg, Boolean bConsole = false)
        {
            // Console output happens before the level test, so it ignores both SettingLevel and
            // whether a log file is set.
            if (bConsole)
            {
                Console.WriteLine(strMsg);
            }
            // The stack frame is built only after the level passes, so dropped messages avoid the
            // stack walk.
            if (enLevel <= SettingLevel)
            {
                // インスタンスを作った位置で呼んでくれるのだから、インスタンスを作らないといけない
                // こいつは.Pdbが無いと使用出来ない
                String strSourceFileName = "";
                int lineno = 0;
                String strMethodName = "";
                // Frame 1 is the method that called WriteLine. Without symbols, the file name is
                // null and the line is 0, so the log shows an empty name and (0).
                StackFrame frame = new StackFrame(1, true); // 呼び出し元
                strSourceFileName = frame.GetFileName();
                lineno = frame.GetFileLineNumber();
                strMethodName = frame.GetMethod().Name.ToString(); // for log with Thread.CurrentThread.ManagedThreadId + method name
                // Fields are tab-separated: time, level name, [thread id], file(line), method and
                // message. Time is formatted with the current culture.
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? strSourceFileName : Path.GetFileName(strSourceFileName), lineno, strMethodName, strMsg));
            }
        }

        /// <summary>
        /// 例外Log出力 5行相当<para />
        /// （タイムスタンプ|ログレベル|スレッドID|SourceFileName(Lineno)|MethodName|Code (Exception.HResult): Exception.Message）
        /// </summary>
        /// <param name="enLevel">ログレベル</param>
        /// <param name="excep">例外</param>
        public static void WriteLine(LEVEL enLevel, Exception excep)
        {
            // インスタンスを作った位置で呼んでくれるのだから、インスタンスを作らないといけない
            // こいつは.Pdbが無いと使用出来ない
            String strSourceFileName = "";
            int lineno = 0;
            String strMethodName = "";
            // Here the frame is captured before the early returns, so even calls that end up
            // dropped pay for the stack walk.
            StackFrame frame = new StackFrame(1, true); // 呼び出し元
            strSourceFileName = frame.GetFileName();
            lineno = frame.GetFileLineNumber();
            strMethodName = frame.GetMethod().Name.ToString(); // for log with Thread.CurrentThread.ManagedThreadId + method name
            // A null exception or an unset file ends the call silently.
            if (String.IsNullOrEmpty(strLogFileName)) { return; }
            if (excep == null) { return; }
            if (enLevel <= SettingLevel)
            {
                int hr = -1;
                // If reading HResult by reflection fails, hr stays -1, which prints as 0xFFFFFFFF.
                try { hr = Convert.ToInt32(typeof(Exception).InvokeMember("HResult", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, excep, null, CultureInfo.InvariantCulture)); } catch (Exception) { }
                // {7:X} prints the HResult as unsigned hex. For example, an access-denied HResult
                // prints as 0x80070005, next to the exception type and message.
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6} (0x{7:X}): {8}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? strSourceFileName : Path.GetFileName(strSourceFileName), lineno, strMethodName, excep.GetType(), hr, excep.Message));
            }
        }

        /// <summary>
        /// ログ出力 ５行相当<para />
        /// 呼び出し元の情報はコンパイラが引数に埋めてくれるので、呼び出し元で指定しなくても出力出来る<para />
        /// （タイムスタンプ|ログレベル|スレッドID|SourceFileName(Lineno)|MethodName|Code）
        /// </summary>
        /// <param name="enLevel">ログレベル</param>
        /// <param name="strMsg">ログメッセージ</param>
        public static void WriteLineEx(LEVEL enLevel, String strMsg, [System.Runtime.CompilerServices.CallerFilePath] String file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0, [System.Runtime.CompilerServices.CallerMemberName] String member = "")
        {
            // Caller file, line and member come from compile-time attributes. No stack walk or
            // symbols are needed, but unlike WriteLine there is no console option.
            if (String.IsNullOrEmpty(strLogFileName)) { return; }
            if (enLevel <= SettingLevel)
            {
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? file : Path.GetFileName(file), line, member, strMsg));
            }
        }

        /// <summary>
        /// 例外Log出力 ５行相当<para />
        /// 呼び出し元の情報はコンパイラが引数に埋めてくれるので、呼び出し元で指定しなくても出力出来る<para />
        /// （タイムスタンプ|ログレベル|スレッドID|SourceFileName(Lineno)|MethodName|Code (Exception.HResult): Exception.Message）
        /// </summary>
        /// <param name="enLevel">ログレベル</param>
        /// <param name="excep">例外</param>
        public static void WriteLineEx(LEVEL enLevel, Exception excep, [System.Runtime.CompilerServices.CallerFilePath] String file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0, [System.Runtime.CompilerServices.CallerMemberName] String member = "")
        {
            if (String.IsNullOrEmpty(strLogFileName)) { return; }
            if (excep == null) { return; }
            if (enLevel <= SettingLevel)
            {
                // HResult is read directly here instead of through reflection as in WriteLine.
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6} (0x{7:X}): {8}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? file : Path.GetFileName(file), line, member, excep.GetType(), excep.HResult, excep.Message));
            }
        }

        /// <summary>
        /// ログ出力 ６行相当<para />
        /// 呼び出し元の更に呼び出し元の情報でログを出力する<para />
        /// EnterLog / LeaveLog から使う<para />
        /// （タイムスタンプ|ログレベル|スレッドID|SourceFileName(Lineno)|MethodName|Code）
        /// </summary>
        /// <param name="enLevel">ログレベル</param>
        /// <param name="strMsg">ログメッセージ</param>
        private static void WriteLine2(LEVEL enLevel, String strMsg)
        {
            // インスタンスを作った位置で呼んでくれるのだから、インスタンスを作らないといけない
            // こいつは.Pdbが無いと使用出来ない
            String strSourceFileName = "";
            int lineno = 0;
            String strMethodName = "";
            // Frame 2 skips both this method and EnterLog or LeaveLog, so the logged location is
            // the method that called them. A call through any other number of frames would log the
            // wrong caller.
            StackFrame frame = new StackFrame(2, true); // 呼び出し元の元
            strSourceFileName = frame.GetFileName();
            lineno = frame.GetFileLineNumber();
            strMethodName = frame.GetMethod().Name.ToString(); // for log with Thread.CurrentThread.ManagedThreadId + method debugLogger.WriteLine2
            // As in the exception overload, the frame is built before the checks. Every Enter or
            // Leave call walks the stack even at the default error level, where info lines are
            // dropped.
            if (String.IsNullOrEmpty(strLogFileName)) { return; }
            if (enLevel <= SettingLevel)
            {
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? strSourceFileName : Path.GetFileName(strSourceFileName), lineno, strMethodName, strMsg));
            }
        }

        /// <summary>
        /// ログ出力("Enter")
        /// </summary>
        /// <param name="msg">記録メッセージ</param>
        public static void EnterLog(string msg = "")
        {
            // The message is "Enter " followed by msg, so an empty msg leaves a trailing space.
            WriteLine2(LEVEL.info, String.Format("Enter {0}", msg));
        }
        /// <summary>
        /// ログ出力("Leave")
        /// </summary>
        /// <param name="msg">記録メッセージ</param>
        public static void LeaveLog(string msg = "")
        {
            WriteLine2(LEVEL.info, String.Format("Leave {0}", msg));
        }

        /// <summary>
        /// byte配列出力
        /// </summary>
        /// <param name="enLevel"></param>
        /// <param name="buf"></param>
        /// <param name="bConsole"></param>
        public static void WriteBytes(LEVEL enLevel, in byte[] buf, Boolean bConsole = false)
        {
            String strBytes = "";

            // The hex text is built once and reused below. ByteToHexLog always returns at least
            // its header, so a non-empty strBytes means it is already built.
            if (bConsole)
            {
                strBytes = ByteToHexLog(in buf);
                Console.WriteLine(strBytes);
            }

            if (enLevel <= SettingLevel)
            {
                // A null buf makes the foreach in ByteToHexLog throw NullReferenceException to the
                // caller.
                if (strBytes == "")
                {
                    strBytes = ByteToHexLog(in buf);
                }

                // インスタンスを作った位置で呼んでくれるのだから、インスタンスを作らないといけない
                // こいつは.Pdbが無いと使用出来ない
                String strSourceFileName = "";
                int lineno = 0;
                String strMethodName = "";
                StackFrame frame = new StackFrame(1, true); // 呼び出し元
                strSourceFileName = frame.GetFileName();
                lineno = frame.GetFileLineNumber();
                strMethodName = frame.GetMethod().Name.ToString(); // for log with Thread.CurrentThread.ManagedThreadId + method name
                WriteL(String.Format((CultureInfo.CurrentCulture), "{0}\t{1}\t[{2}]\t{3}({4})\t{5}\t{6}", DateTime.Now, enLevel, Thread.CurrentThread.ManagedThreadId, bFullPathOfSourceFileName ? strSourceFileName : Path.GetFileName(strSourceFileName), lineno, strMethodName, strBytes));
            }
        }

        /// <summary>
        /// byte配列をstring配列の文字列に
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public static string ByteToHexLog(in byte[] buf)
        {
            int nl_count = 0;
            // Starts with a newline and a column header, so the dump begins on its own line under
            // the log prefix.
            String wk_str = "\n+0 +1 +2 +3 +4 +5 +6 +7 +8 +9 +A +B +C +D +E +F \n";
            foreach (byte b in buf)
            {
                wk_str += string.Format("{0:X02} ", b);
                nl_count++;
                // Breaks the line after every 16th byte. For example, 16 bytes end with a break,
                // and the footer's own "\n" then leaves an empty line before the size line.
                if ((nl_count % 16) == 0)
                {
                    wk_str += "\n";
                }
            }
            // For {0x01, 0xAB, 0xFF} the body is "01 AB FF " followed by "==== size:3 ====" on the
            // next line.
            wk_str += string.Format("\n==== size:{0} ====", buf.Length);
            return wk_str;
        }
    }

}

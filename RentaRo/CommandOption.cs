using System;

namespace RentaRo
{
    /// <summary>
    /// コマンドライン（key=value）の解析結果。
    /// </summary>
    internal class CommandOption
    {
        public enum CommandType
        {
            Debug,
            GetPasscode,
            GetInfo,
            GetScript,
            GetSmsCommand,
            Activate,
            Inactivate
        }

        /// <summary>
        /// SMSコマンドの動作（CreateSmsのflag_b）。
        /// </summary>
        public enum SmsCommandAction
        {
            Lock = 1,
            Erase = 2
        }

        public CommandType cmd;
        public bool bVerbose;
        public bool bElnotiaActivationMode;
        public bool overwriteactivate;
        public string sms_no = "";
        public string sms_no2 = "";
        public string sms_no3 = "";
        public string sms_no4 = "";
        public string pin_number = "";
        public string sProxy = "";
        public string jsonfilename = "";
        public string scriptfilename = "";
        public string servername = "";
        public bool fcclserver;
        public string fcclauth = "";
        public int smscmd_flag_a;
        public SmsCommandAction smscmd_act = SmsCommandAction.Lock;
        public int smscmd_no;
        private string inactivateCode = "";

        /// <summary>
        /// 引数を解析する。
        /// </summary>
        /// <param name="args">key=value の並び（keyは大文字小文字を区別しない）。</param>
        /// <param name="defaultCommand">cmdが無いときのコマンド。</param>
        /// <returns>false=不正な引数がある。</returns>
        public bool ParseCmd(string[] args, string defaultCommand)
        {
            cmd = (CommandType)Enum.Parse(typeof(CommandType), defaultCommand);
            foreach (var arg in args)
            {
                var at = arg.IndexOf('=');
                var value = at > 0 ? arg.Substring(at + 1) : "";
                bool valid;
                switch (at > 0 ? arg.Substring(0, at).ToLowerInvariant() : "")
                {
                    case "cmd": valid = ParseEnum(value, out cmd); break;
                    case "smsno": sms_no = value; valid = true; break;
                    case "smsno2": sms_no2 = value; valid = true; break;
                    case "smsno3": sms_no3 = value; valid = true; break;
                    case "smsno4": sms_no4 = value; valid = true; break;
                    case "pin": pin_number = value; valid = true; break;
                    case "proxy": sProxy = value; valid = true; break;
                    case "jsonfile": jsonfilename = value; valid = true; break;
                    case "scriptfile": scriptfilename = value; valid = true; break;
                    case "server": servername = value; valid = true; break;
                    case "fcclauth": fcclauth = value; valid = true; break;
                    case "inactivatecode": inactivateCode = value; valid = true; break;
                    case "overwriteactivate": valid = ParseSwitch(value, out overwriteactivate); break;
                    case "verbose": valid = ParseSwitch(value, out bVerbose); break;
                    case "elnotiamode": valid = ParseSwitch(value, out bElnotiaActivationMode); break;
                    case "fcclserver": valid = ParseSwitch(value, out fcclserver); break;
                    case "smscmd_flag_a": valid = int.TryParse(value, out smscmd_flag_a); break;
                    case "smscmd_act": valid = ParseEnum(value, out smscmd_act); break;
                    case "smscmd_no": valid = int.TryParse(value, out smscmd_no); break;
                    default: valid = false; break;
                }

                if (!valid)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Invalid parameter (" + arg + ")", true);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 解除コードは今日の日付（yyyyMMdd）。
        /// </summary>
        public bool CheckInactivateCode()
        {
            return inactivateCode == DateTime.Today.ToString("yyyyMMdd");
        }

        private static bool ParseSwitch(string value, out bool result)
        {
            result = string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
            return result || string.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ParseEnum<T>(string value, out T result) where T : struct
        {
            return Enum.TryParse(value, true, out result) && Enum.IsDefined(typeof(T), result);
        }
    }
}

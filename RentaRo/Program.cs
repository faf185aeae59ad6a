/*
 * Reads a firmware feature state block through ElnotiaUty, exchanges JSON with an HTTP server, and
 * writes activation or inactivation commands back through ElnotiaUty, all driven from the command
 * line. Main sets up logging, stops when a named mutex is already held, parses the arguments into
 * a CommandOption, and hands its cmd to one Command* handler whose integer result becomes the
 * process exit code. The handlers share a few helpers: GetInfo for the capability and status
 * words, Fcs_Passcode for the passcode and SMS key, two hand-built JSON request builders, and two
 * POST routines that deserialize the reply. CommandActivate needs GetInfo to run before the
 * request is built, because the capability word decides both whether the PC is supported and how
 * the phone number slots are filled.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Security.Principal;
using System.Runtime.Serialization.Json;


namespace RentaRo
{
    /// <summary>
    /// Every member is static. The only state kept between calls is the tMutex field, which
    /// CheckMultiInstance sets once per run; everything else travels through the CommandOption
    /// object and method arguments.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Returns an FcExitCode value cast to int. Each return path first writes an ExitCode line
        /// to the log, so the last log entry of a run always carries the code the process ends
        /// with. Logging setup comes first so that even the early multi-instance and parameter
        /// failures are recorded.
        /// </summary>
        static int Main(string[] args)
        {
            CalnoRex.DebugUty.ConfigOutputFile("TDCS", "RentaRo");
            // The level handed to SetSettingLevel is whatever RentaRoDebugInfo.GetLogSetting
            // returns when given LEVEL.info. The debug-level lines written further down, such as
            // passcodes and request bodies, depend on this setting.
            CalnoRex.DebugUty.SetSettingLevel(RentaRoDebugInfo.GetLogSetting(CalnoRex.DebugUty.LEVEL.info));
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Enter", false);
            // The raw arguments are logged before they are checked, so a rejected command line
            // still appears in the log.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Params: " + string.Join(" ", args), false);

            // 排他ロック
            if (CheckMultiInstance())
            {
                // Reached when CheckMultiInstance could not take the named mutex because another
                // running copy holds it. This copy exits with MULTI_INSTANCE before any arguments
                // are parsed, so only the first copy goes on to reach a handler.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot be execute by multi instance.", true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("ExitCode={0}", (int)FcExitCode.MULTI_INSTANCE), true);
                return (int)FcExitCode.MULTI_INSTANCE;
            }

            // コマンドパラメータチェック
            CommandOption opt = new CommandOption();
            // ParseCmd gets the argument array plus the command name GetInfo as its second
            // argument. A false result ends the run with PARAM_INVALID and no handler runs.
            if (opt.ParseCmd(args, "GetInfo") == false)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("ExitCode={0}", (int)FcExitCode.PARAM_INVALID), true);
                return (int)FcExitCode.PARAM_INVALID;
            }

            // Starting at UNEXCEPTED_ERROR means a parsed command type that the switch does not
            // list falls through the default branch and still ends with a non-OK code.
            int iExitCode = (int)FcExitCode.UNEXCEPTED_ERROR;

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Command: {0}", opt.cmd), true);

            switch (opt.cmd)
            {
                // The four diagnostic dumps run one after another and their int results are thrown
                // away, so Debug reports OK even when one of them returns -1, such as
                // CommandDebug4 when the WWAN query yields null.
                case CommandOption.CommandType.Debug:

                    CommandDebug(opt);
                    CommandDebug2(opt);
                    CommandDebug3(opt);
                    CommandDebug4();

                    iExitCode = (int)FcExitCode.OK;
                    break;
                case CommandOption.CommandType.GetPasscode:

                    iExitCode = CommandGetPasscode(opt);
                    break;
                case CommandOption.CommandType.GetInfo:

                    iExitCode = CommandGetInfo(opt);
                    break;
                case CommandOption.CommandType.GetScript:

                    iExitCode = CommandGetScript(opt);
                    break;
                case CommandOption.CommandType.GetSmsCommand:

                    iExitCode = CommandGetSmsCmd(opt);
                    break;
                case CommandOption.CommandType.Activate:

                    iExitCode = CommandActivate(opt);
                    break;
                case CommandOption.CommandType.Inactivate:

                    iExitCode = CommandInactivate(opt);
                    break;

                default:
                    break;
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("ExitCode={0}", iExitCode), true);
            return iExitCode;
        }
        /// <summary>
        /// Prints the GetScript request body that CommandActivate would send, without contacting a
        /// server. It returns -1 only when GetInfo fails. An empty body, produced when no smsno was
        /// given, is logged as an error but is still printed, and the method returns 0.
        /// </summary>
        private static int CommandDebug(CommandOption opt)
        {
            LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData InfoData = new LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData();
            if (LoadNativeDll_ELNOTIA.ElnotiaUty.GetInfo(ref InfoData) != 0) return -1;

            // CreateParamForGetScript returns an empty string only when opt.sms_no is empty; every
            // other input yields a full JSON object.
            string strJson = CreateParamForGetScript(opt, InfoData);
            if (strJson == "")
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Invalid smsno", true);
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "==== GetScript Parameter ====", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "\n" + strJson + "\n", true);

            return 0;
        }
        /// <summary>
        /// Builds the CreateSms request body from WMI values and the passcode helpers and logs it.
        /// No server is contacted, and the result does not depend on whether the build succeeds.
        /// </summary>
        private static int CommandDebug2(CommandOption opt)
        {
            string strJson = CreateParamForCreateSms(opt);

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "==== CreateSms Parameter ====", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "\n" + strJson + "\n", true);

            return 0;
        }
        /// <summary>
        /// Gathers the values CommandActivate passes to SetActivateCommand (phone number, passcode,
        /// model, BIOS serial, disk serial, PIN and SMS key) and logs them next to header fields
        /// that are fixed literals here. The passcode, PIN and SMS key go to the debug level and
        /// the rest go to info, so a run at info level does not show those three.
        /// </summary>
        private static int CommandDebug3(CommandOption opt)
        {
            // These header values are only printed by this method; nothing in this method sends
            // them anywhere.
            ushort commandNumver = 0x1000;
            ushort StractureVersion = 1;
            byte CheckSum = 0;
            string Password;
            uint Flags = 0;
            string Machine_Name;
            string Machine_Serial_Number;
            string HDD_Serial_Number;
            string Info_Message_us = "";
            string Info_Message_jp = "";
            string PIN_Code = "1234";
            string Send_Phone_Number;
            int AT_Command_Length = 0;
            string SMS_Encryption_Key;

            // Passcode を計算
            Flags = 0;
            Machine_Name = CalnoRex.UtyFunc.GetWmiString("Win32_ComputerSystemProduct", "Name");
            Machine_Serial_Number = CalnoRex.UtyFunc.GetWmiString("Win32_BIOS", "SerialNumber");
            HDD_Serial_Number = Fcs_Functions.GetDiskSerialNumber();
            // The passcode and SMS key depend on opt.bElnotiaActivationMode, the same flag
            // CommandActivate uses, so the printed values match what activation would compute in
            // the same mode.
            Password = Fcs_Passcode.GeneratePasscode(opt.bElnotiaActivationMode);
            SMS_Encryption_Key = Fcs_Passcode.GenerateSmsEncryptionKey(opt.bElnotiaActivationMode);

            Send_Phone_Number = opt.sms_no;

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "==== Activation Parameters ====", true);

            // The X04 and X02 formats pad with zeros: commandNumver 0x1000 prints as 0x1000,
            // StractureVersion 1 as 0x0001, and CheckSum 0 as 0x00.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("commandNumver: 0x{0:X04}", commandNumver), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("StractureVersion: 0x{0:X04}", StractureVersion), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("CheckSum: 0x{0:X02}", CheckSum), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Password: " + Password, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Flags: {0}", Flags), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Machine_Name: " + Machine_Name, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Machine_Serial_Number: " + Machine_Serial_Number, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "HDD_Serial_Number: " + HDD_Serial_Number, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Info_Message_us: " + Info_Message_us, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Info_Message_jp: " + Info_Message_jp, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "PIN_Code: " + PIN_Code, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Send_Phone_Number: " + Send_Phone_Number, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("AT_Command_Length: {0}", AT_Command_Length), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "SMS_Encryption_Key: " + SMS_Encryption_Key, true);

            return 0;
        }
        /// <summary>
        /// Lists every WWAN module that TDCSLib.WwanInfo.GetMbiInfo reports. A null result from the
        /// first query returns -1. While the first entry's Manufacturer reads TimeOut, the method
        /// sleeps 500 ms and queries again. The loop has no count limit and ends only when the list
        /// is empty or its first Manufacturer reads something else.
        /// </summary>
        private static int CommandDebug4()
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "==== WwanInfo ====", true);
            var WwanInfo = TDCSLib.WwanInfo.GetMbiInfo();
            if (WwanInfo == null)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: GetMbiInfo.", true);
                return -1;
            }
            while ((WwanInfo.Count > 0) && (WwanInfo[0].Manufacturer == "TimeOut"))
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Retry GetMbiInfo.", true);
                Thread.Sleep(500);
                WwanInfo = TDCSLib.WwanInfo.GetMbiInfo();
            }
            foreach (var mbi in WwanInfo)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "MBN Info: Manufacturer: " + mbi.Manufacturer, true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "MBN Info: Model: " + mbi.DeviceModel, true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "MBN Info: Firmware: " + mbi.FirmwareVer, true);
                // TelephoneNumbers and SubscribeId are each joined with a comma and a space, so
                // two numbers print as one line; a null list prints as an empty value instead of
                // throwing.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "MBN Info: TelNo: " + ((mbi.TelephoneNumbers == null) ? "" : string.Join(", ", mbi.TelephoneNumbers)), true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "MBN Info: IMSI: " + ((mbi.SubscribeId == null) ? "" : string.Join(", ", mbi.SubscribeId)), true);
            }
            return 0;
        }
        /// <summary>
        /// Computes the passcode and SMS key in the mode chosen by opt.bElnotiaActivationMode and
        /// logs them with the UUID. The UUID goes to info and both secrets go to debug. It always
        /// returns 0, since none of the calls report a status.
        /// </summary>
        private static int CommandGetPasscode(CommandOption opt)
        {
            string Password;
            string SMS_Encryption_Key;

            Password = Fcs_Passcode.GeneratePasscode(opt.bElnotiaActivationMode);
            SMS_Encryption_Key = Fcs_Passcode.GenerateSmsEncryptionKey(opt.bElnotiaActivationMode);

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "UUID: " + Fcs_Passcode.GetUuid(), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "PassCode: " + Password, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "SmsEncriptKey: " + SMS_Encryption_Key, true);

            return 0;
        }
        /// <summary>
        /// Prints the raw capability and status words, the OS type, the type and the activation
        /// status decoded from those words, and, with the verbose flag, a table of every bit. It
        /// returns CMD_GETINFO_FAILURE when GetInfo returns any nonzero value and 0 otherwise.
        /// </summary>
        private static int CommandGetInfo(CommandOption opt)
        {
            LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData InfoData = new LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData();
            uint iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.GetInfo(ref InfoData);
            if (iResult != 0)
            {
                return (int)FcExitCode.CMD_GETINFO_FAILURE;
            }

            // X4 pads to four hex digits: a capability of 0x41 prints as 0x0041, and 0x2001 prints
            // unchanged.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Capability:    0x{0:X4}", InfoData.wCapability), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Status:        0x{0:X4}", InfoData.wStatus), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("ScriptVersion: {0}", InfoData.wScriptVersion), true);

            Fcs_Functions.OS_Type osType = Fcs_Functions.GetOsType();
            // Enum values are printed as their number followed by their name in parentheses, so
            // the log shows both forms of the value.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("OS type: {0}({1})", (int)osType, osType), true);

            LoadNativeDll_ELNOTIA.ElnotiaClearSureType elnotiaType = LoadNativeDll_ELNOTIA.ElnotiaUty.ParseClearSureType(InfoData.wCapability);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("CS type: {0}({1})", (int)elnotiaType, elnotiaType), true);

            LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus status = LoadNativeDll_ELNOTIA.ElnotiaUty.ParseActivationStatus(InfoData.wStatus);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Activation: {0}", status), true);

            // The detail table passes opt.bVerbose as the final WriteLine argument where the
            // summary lines above pass true, so the table is tied to the verbose option.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Detail", opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Capability: 0x{0:X4}", InfoData.wCapability), opt.bVerbose);
            // Each line masks one bit and prints 1 or 0. With wCapability 0xA003, the 0x8000 mask
            // is set (Bit15 prints 1), 0x4000 is clear (Bit14 prints 0), 0x2000 is set (Bit13
            // prints 1), and the low two bits are set (Bit01 and Bit00 print 1).
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit15 : {0} : EC less 3G (1: BECO Enhance/BECO/EC less, 0: Other)"               , (InfoData.wCapability & 0x8000) == 0x8000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit14 : {0} : 3G (1: EC, 0: Other)"                                             , (InfoData.wCapability & 0x4000) == 0x4000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit13 : {0} : Lite (1:all)"                                                     , (InfoData.wCapability & 0x2000) == 0x2000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit12 : {0} : SIM Card check 未実装 (1: EC, 0: Other)"                           , (InfoData.wCapability & 0x1000) == 0x1000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit11 : {0} : Reserved."                                                         , (InfoData.wCapability & 0x0800) == 0x0800 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit10 : {0} : Reserved."                                                         , (InfoData.wCapability & 0x0400) == 0x0400 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit09 : {0} : Reserved."                                                         , (InfoData.wCapability & 0x0200) == 0x0200 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit08 : {0} : Reserved."                                                         , (InfoData.wCapability & 0x0100) == 0x0100 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit07 : {0} : Feature Revision (0)"                                             , (InfoData.wCapability & 0x0080) == 0x0080 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit06 : {0} : Feature Revision (0)"                                             , (InfoData.wCapability & 0x0040) == 0x0040 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit05 : {0} : Feature Revision (0)"                                             , (InfoData.wCapability & 0x0020) == 0x0020 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit04 : {0} : Feature Revision (0)"                                             , (InfoData.wCapability & 0x0010) == 0x0010 ? 1 : 0), opt.bVerbose);
            // Bits 3 and 2 make up one two-bit field, but each bit is printed on its own line. A
            // capability containing 0x0008 without 0x0004 prints Bit03 1 and Bit02 0, which the
            // label reads as 10b.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit03 : {0} : Feature Revision [3-2] (10b: BECO-E, 01b: BECO, 00b: No Feature)"   , (InfoData.wCapability & 0x0008) == 0x0008 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit02 : {0} : Feature Revision [3-2] "                                          , (InfoData.wCapability & 0x0004) == 0x0004 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit01 : {0} : Erase (1:暗号化ディスク搭載, 0: Other)"                                 , (InfoData.wCapability & 0x0002) == 0x0002 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit00 : {0} : Lock  (1:all)"                                                     , (InfoData.wCapability & 0x0001) == 0x0001 ? 1 : 0), opt.bVerbose);

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Status: 0x{0:X4}", InfoData.wStatus), opt.bVerbose);
            // The status word is decoded the same way, from bit 15 down to bit 0. With wStatus
            // 0x2101, Bit13 (0x2000), Bit08 (0x0100) and Bit00 (0x0001) print 1 and every other
            // bit prints 0.
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit15 : {0} : EC less 3G is activated. (0: InActivate, 1: Activated) (ECの場合は、常に0)"                  , (InfoData.wStatus & 0x8000) == 0x8000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit14 : {0} : 3G is activated. (0: InActivate, 1: Activated) (EC以外の場合は、常に0)"                         , (InfoData.wStatus & 0x4000) == 0x4000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit13 : {0} : Lite is activated. (1:Lite is activated)"                                                         , (InfoData.wStatus & 0x2000) == 0x2000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit12 : {0} : SIM Card is correct. (0: all)"                                                                   , (InfoData.wStatus & 0x1000) == 0x1000 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit11 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0800) == 0x0800 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit10 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0400) == 0x0400 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit09 : {0} : EastChip is marked."                                                                             , (InfoData.wStatus & 0x0200) == 0x0200 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit08 : {0} : CLEARSURE initialization is in progress. (1: Activate/InActivate処理中)"                       , (InfoData.wStatus & 0x0100) == 0x0100 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit07 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0080) == 0x0080 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit06 : {0} : TCG Opal security is activated. (1:Opal対応SATA HDD搭載かつHDD PW非設定 またはNVMe搭載)", (InfoData.wStatus & 0x0040) == 0x0040 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit05 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0020) == 0x0020 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit04 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0010) == 0x0010 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit03 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0008) == 0x0008 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit02 : {0} : Reserved."                                                                                       , (InfoData.wStatus & 0x0004) == 0x0004 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit01 : {0} : Erase is requested. (Lite) (1: Lite is activated and Erase is requested)"                     , (InfoData.wStatus & 0x0002) == 0x0002 ? 1 : 0), opt.bVerbose);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("Bit00 : {0} : Lock is requested. (Lite) (1: Lite is activated and Lock is requested)"                           , (InfoData.wStatus & 0x0001) == 0x0001 ? 1 : 0), opt.bVerbose);

            return 0;
        }
        /// <summary>
        /// Sends a GetScript request and prints the reply. The body comes from the file named by
        /// jsonfilename when one is given, and otherwise is built from GetInfo and the options. It
        /// returns OK whenever the HTTP round trip succeeds, including when the server's
        /// status_code is nonzero; only the script details are printed conditionally.
        /// </summary>
        private static int CommandGetScript(CommandOption opt)
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter", false);

            Fcs_GetScriptResponse scriptresponse = new Fcs_GetScriptResponse();
            string strJson = "";

            // GetScript実行用パラメータ取得
            // ファイルが指定してあれば、そのファイルから取得する
            if (opt.jsonfilename != "")
            {
                try
                {
                    // The file text is posted as-is, without being parsed, so any content the file
                    // holds becomes the request body. Any read exception, such as a missing file
                    // or a denied path, maps to CMD_GETSCRIPT_FILEERROR.
                    strJson = System.IO.File.ReadAllText(opt.jsonfilename);
                }
                catch (Exception)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot read json data file. (" + opt.jsonfilename + ")", true);
                    return (int)FcExitCode.CMD_GETSCRIPT_FILEERROR;
                }

            }
            else
            {
                LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData InfoData = new LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData();
                uint iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.GetInfo(ref InfoData);
                // Only the built-body path needs the firmware info; a body read from a file skips
                // GetInfo entirely, so that path works even when GetInfo would fail.
                if (iResult != 0) { return (int)FcExitCode.CMD_GETINFO_FAILURE; }

                // With an empty sms_no, the builder returns an empty string, and that empty body
                // is posted as-is.
                strJson = CreateParamForGetScript(opt, InfoData);
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "=============================", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "GetScript Parameter\n" + strJson + "\n", true);

            // サーバへ接続
            if (GetScriptFromServer(opt, strJson, ref scriptresponse) != 0)
            {
                // GetScriptFromServer already retried without the proxy where its rules allow, so
                // a nonzero result here means the last attempt also ended without HTTP 200.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot get script data.", true);
                return (int)FcExitCode.CMD_GETSCRIPT_CONNFAIL;
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "=============================", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "StatusCode: " + scriptresponse.status_code, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info,    "Message: " + scriptresponse.message, true);
            // status_code arrives as a string and is parsed with int.Parse; "0" counts as success.
            // A value that is null or not a number makes int.Parse throw, and this method has no
            // handler for that.
            if (int.Parse(scriptresponse.status_code) == 0)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "ScriptVersion: " + scriptresponse.script_version, true);

                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "ScriptData: " + scriptresponse.script_data, opt.bVerbose);
                if (opt.bVerbose)
                {
                    // The file name carries the local time down to the second and has no
                    // directory, so it lands in the current working directory. Two saves in the
                    // same second reuse the same name, and WriteAllText replaces the earlier file.
                    System.IO.File.WriteAllText("script_data_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt", scriptresponse.script_data);
                }
            }

            return (int)FcExitCode.OK;
        }
        /// <summary>
        /// Follows the same flow as CommandGetScript but for the SMS command API. It returns OK
        /// only when the server's status_code parses to 0, and CMD_GETSMS_REQUEST_FAILURE for any
        /// other parsed value. A failed round trip returns CMD_GETSCRIPT_CONNFAIL.
        /// </summary>
        private static int CommandGetSmsCmd(CommandOption opt)
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter", false);

            string strJson = "";

            // GetSms実行用パラメータ取得
            // ファイルが指定してあれば、そのファイルから取得する
            if (opt.jsonfilename != "")
            {
                try
                {
                    strJson = System.IO.File.ReadAllText(opt.jsonfilename);
                }
                catch (Exception)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot read json data file. (" + opt.jsonfilename + ")", true);
                    return (int)FcExitCode.CMD_GETSMS_FILEERROR;
                }
            }
            else
            {
                // CreateParamForCreateSms never returns an empty string. It passes false to both
                // passcode helpers whatever opt.bElnotiaActivationMode holds.
                strJson = CreateParamForCreateSms(opt);
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "=============================", true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "GetSmsCommand Parameter\n" + strJson + "\n", true);

            // サーバへ接続
            Fcs_CreateSmsResponse smsresponse = new Fcs_CreateSmsResponse();
            if (CreateSmsFromServer(opt, strJson, ref smsresponse) != 0)
            {
                return (int)FcExitCode.CMD_GETSCRIPT_CONNFAIL;
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "StatusCode: " + smsresponse.status_code, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info,    "Message: " + smsresponse.message, true);
            if (int.Parse(smsresponse.status_code) == 0)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "SmsData: " + smsresponse.sms_data, true);
                return (int)FcExitCode.OK;
            }

            return (int)FcExitCode.CMD_GETSMS_REQUEST_FAILURE;
        }
        /// <summary>
        /// Runs these steps in order: administrator check, GetInfo, supported-type check, status
        /// check, smsno check, getting the script bytes, computing device values, and
        /// SetActivateCommand. Each failing step returns its own FcExitCode, and nothing is written
        /// to the firmware until the final call. The checks come before any network traffic, so an
        /// unsupported or busy PC never contacts the server.
        /// </summary>
        private static int CommandActivate(CommandOption opt)
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter", false);

            // 管理者権限チェック
            if (!IsAdministrator())
            {
                // Both firmware-writing commands need the process token to be in the
                // Administrators role. The check comes first, so a non-administrator run ends
                // before GetInfo is even called.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Need by administrator for execute.", true);
                return (int)FcExitCode.PARAM_NOT_ADMINISTRATOR;
            }

            // Get Information
            LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData InfoData = new LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData();
            uint iResult;

            iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.GetInfo(ref InfoData);
            if (iResult != 0)
            {
                // X08 pads the native result to eight hex digits; a return value of 5 is logged as
                // 0x00000005.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, string.Format("Error: GetInfo (0x{0:X08}).", iResult), true);
                return (int)FcExitCode.CMD_GETINFO_FAILURE;
            }

            LoadNativeDll_ELNOTIA.ElnotiaClearSureType elnotiaType = LoadNativeDll_ELNOTIA.ElnotiaUty.ParseClearSureType(InfoData.wCapability);
            // ParseClearSureType turns the capability word into a type, and IsSupportClearSureType
            // decides whether activation may continue. An unsupported type stops here with
            // CMD_ACT_NOT_SUPPORTED_TYPE.
            if (LoadNativeDll_ELNOTIA.ElnotiaUty.IsSupportClearSureType(elnotiaType) == false)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, string.Format("Error: This PC is not supported. (Type={0})", elnotiaType), true);
                return (int)FcExitCode.CMD_ACT_NOT_SUPPORTED_TYPE;
            }

            // bUpdate becomes true only on the Activated branch when overwriteactivate is set. It
            // is the first argument to SetActivateCommand, so a fresh activation and an overwrite
            // go through the same call.
            bool bUpdate = false;

            LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus Status = LoadNativeDll_ELNOTIA.ElnotiaUty.ParseActivationStatus(InfoData.wStatus);
            // Either in-progress state returns CMD_ACT_ALREADY_PROGRESS, because a pending change
            // must finish with a reboot first. Activated is refused unless overwriteactivate is
            // set. Inactivated only logs a line. Any other status falls to default and continues
            // with bUpdate still false.
            switch (Status)
            {
                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Inactivated_InProgress:
                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Activated_InProgress:
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Already the activation process is in progress. Please reboot PC before this command.", true);
                    return (int)FcExitCode.CMD_ACT_ALREADY_PROGRESS;

                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Activated:
                    if (!opt.overwriteactivate)
                    {
                        CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: PC is already activated.", true);
                        return (int)FcExitCode.CMD_ACT_AlREADY_ACTIVATED;
                    }
                    bUpdate = true;
                    break;

                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Inactivated:
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Status: Inactive." , false);
                    break;

                default:
                    break;
            }

            // パラメータチェック
            if (opt.sms_no == "")
            {
                // The smsno check comes after the status checks, so an already-activated PC
                // reports that error even when no smsno was given.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Need to set 'smsno' option.", true);
                return (int)FcExitCode.CMD_ACT_NOT_INPUT_SMSNO;
            }

            byte[] data;
            // An empty scriptfilename means the script is fetched from the server. Otherwise the
            // named file must hold the script as base64 text, and no request is sent.
            if (opt.scriptfilename == "")
            {
                // GetScript
                string strJson;
                strJson = CreateParamForGetScript(opt, InfoData);
                if (strJson == "")
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Invalid smsno.", true);
                    return (int)FcExitCode.CMD_ACT_NOT_INPUT_SMSNO;
                }
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "GetScript Parameter\n" + strJson + "\n", true);

                // サーバへ接続
                Fcs_GetScriptResponse scriptresponse = new Fcs_GetScriptResponse();
                // A failed connection returns CMD_ACT_CONNECT_SERVER. A reply that arrived but
                // carries a nonzero status_code, or an empty script_data, returns
                // CMD_ACT_GET_SCRIPT, so the two kinds of failure stay apart.
                if (GetScriptFromServer(opt, strJson, ref scriptresponse) != 0)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot get script data.", true);
                    return (int)FcExitCode.CMD_ACT_CONNECT_SERVER;
                }

                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "StatusCode: " + scriptresponse.status_code, true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Message: " + scriptresponse.message, true);

                if (int.Parse(scriptresponse.status_code) != 0)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Invalid script data.", true);
                    return (int)FcExitCode.CMD_ACT_GET_SCRIPT;
                }

                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "ScriptVersion: " + scriptresponse.script_version, true);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "ScriptData: " + scriptresponse.script_data, false);

                if (scriptresponse.script_data.Length == 0)
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Invalid script data.", true);
                    return (int)FcExitCode.CMD_ACT_GET_SCRIPT;
                }
                
                // Base64文字列をbyte型配列に変換
                data = System.Convert.FromBase64String(scriptresponse.script_data);
                // The verbose copy stores the base64 text as received, not the decoded bytes, so
                // the saved file can be passed back later through the script file option.
                if (opt.bVerbose)
                {
                    System.IO.File.WriteAllText("script_data_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt", scriptresponse.script_data);
                }
            }
            else
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Read data from specified file (" + opt.scriptfilename + ")", true);
                try
                {
                    // The file text is base64-decoded in one step. Both a read failure and
                    // malformed base64 end in the catch, which prints the message to the console
                    // and returns CMD_ACT_CONNECT_SERVER, the same code as a failed server
                    // connection.
                    data = System.Convert.FromBase64String(System.IO.File.ReadAllText(opt.scriptfilename));
                    // The decoded bytes are dumped at debug level so the exact payload handed to
                    // SetActivateCommand can be compared with the server's copy.
                    CalnoRex.DebugUty.WriteBytes(CalnoRex.DebugUty.LEVEL.debug, data, false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    return (int)FcExitCode.CMD_ACT_CONNECT_SERVER;
                }
            }
            if (data == null)
            {
                Console.WriteLine("Error: Cannot get script data.");
                return (int)FcExitCode.CMD_ACT_CONNECT_SERVER;
            }

            // Passcode を計算
            string pincode = "1234";
            // The passcode and SMS key are generated again here in the mode from
            // opt.bElnotiaActivationMode. The same mode flag was used for clearsure_pw in the
            // GetScript request, so both sides receive values from the same mode. The PIN passed
            // to the firmware is the fixed literal set just above.
            string Password = Fcs_Passcode.GeneratePasscode(opt.bElnotiaActivationMode);
            string SMS_Encryption_Key = Fcs_Passcode.GenerateSmsEncryptionKey(opt.bElnotiaActivationMode);
            // Model and serial come from the same WMI classes and properties that CommandDebug3
            // and CreateParamForCreateSms read, so all three report identical device values.
            string Model = CalnoRex.UtyFunc.GetWmiString("Win32_ComputerSystemProduct", "Name");
            string Serial = CalnoRex.UtyFunc.GetWmiString("Win32_BIOS", "SerialNumber");
            string HDD_Serial = Fcs_Functions.GetDiskSerialNumber();
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, string.Format("UpdateActivate={0}", bUpdate), true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "PhoneNumber=" + opt.sms_no, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Password=" + Password, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Model=" + Model, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Serial=" + Serial, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "HDD_Serial=" + HDD_Serial, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "PIN_Code=" + pincode, true);
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "SmsEnckey=" + SMS_Encryption_Key, true);

            // The argument order must match SetActivateCommand's parameter list, since most
            // parameters are strings and a swap would still compile. The script bytes go in by
            // ref. Any nonzero result maps to CMD_ACT_SETCOMMAND_FAILURE, and a zero result still
            // needs a reboot, as the success message says.
            iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.SetActivateCommand(bUpdate, opt.sms_no, Password,
                                                                    Model, Serial, HDD_Serial, pincode, SMS_Encryption_Key,
                                                                    ref data);
            if (iResult != 0)
            {
                return (int)FcExitCode.CMD_ACT_SETCOMMAND_FAILURE;
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Success: Please reboot PC.", true);

            return (int)FcExitCode.OK;
        }
        /// <summary>
        /// Runs these steps in order: administrator check, GetInfo, status check, inactivate-code
        /// check, and SetInactivateCommand. No server is contacted, and the only value sent to the
        /// firmware is the passcode computed on this machine.
        /// </summary>
        private static int CommandInactivate(CommandOption opt)
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter", false);

            // 管理者権限チェック
            if (!IsAdministrator())
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Need by administrator for execute.", true);
                return (int)FcExitCode.PARAM_NOT_ADMINISTRATOR;
            }

            // GetInfo
            LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData InfoData = new LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData();
            uint iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.GetInfo(ref InfoData);
            if (iResult != 0)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Can not get activation status.", true);
                return (int)FcExitCode.CMD_GETINFO_FAILURE;
            }

            LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus Status = LoadNativeDll_ELNOTIA.ElnotiaUty.ParseActivationStatus(InfoData.wStatus);
            // Either in-progress state returns CMD_INACT_ALREADY_PROGRESS, and Inactivated returns
            // CMD_INACT_ALREADY_INACTIVATED. Activated, and any status not listed, continue to the
            // code check.
            switch (Status)
            {
                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Inactivated_InProgress:
                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Activated_InProgress:
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Already the activation process is in progress. Please reboot PC before this command.", true);
                    return (int)FcExitCode.CMD_INACT_ALREADY_PROGRESS;

                case LoadNativeDll_ELNOTIA.ElnotiaClearSureActivationStatus.Inactivated:
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Error: PC is already inactivated.", true);
                    return (int)FcExitCode.CMD_INACT_ALREADY_INACTIVATED;

                default:
                    break;
            }

            // パラメータチェック
            if (opt.CheckInactivateCode() == false)
            {
                // CheckInactivateCode runs after the status checks, so a PC that is already
                // inactive reports that state before the code is looked at.
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Inactivate Code is invalid.", true);
                return (int)FcExitCode.CMD_INACT_PARAM_CODE;
            }

            // The passcode is generated with the same opt.bElnotiaActivationMode flag that
            // CommandActivate uses, so inactivation must be run in the mode used for activation
            // for the two passcodes to be computed the same way.
            iResult = LoadNativeDll_ELNOTIA.ElnotiaUty.SetInactivateCommand(Fcs_Passcode.GeneratePasscode(opt.bElnotiaActivationMode));
            if (iResult != 0)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Could not inactivate.", true);
                return (int)FcExitCode.CMD_INACT_SETCOMMAND_FAILURE;
            }

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Success: Please reboot PC.", true);

            return (int)FcExitCode.OK;
        }

        /// <summary>
        /// 多重起動禁止 (プロセス終了まで保持する)
        /// </summary>
        private static Mutex tMutex;

        /// <summary>
        /// 多重起動禁止
        /// </summary>
        private static bool CheckMultiInstance()
        {
            // Every copy of the program opens the mutex under this fixed name. A copy built with a
            // different name would not see this one, and the two could run at once.
            string strMutexName = "rentaro{847A50A4-8CD4-4A53-884A-7CA509624282}";

            // initiallyOwned is false, so creating the mutex takes no ownership. Ownership comes
            // only from the WaitOne call below, and keeping the object in the static field keeps
            // it referenced after this method returns.
            tMutex = new Mutex(false, strMutexName);

            // まだ起動していないならば
            return !tMutex.WaitOne(0, false);
        }

        /// <summary>
        /// 管理者権限
        /// </summary>
        private static bool IsAdministrator()
        {
            // IsInRole checks the token of the current process. Under User Account Control, a
            // process that was not started elevated has a filtered token and gets false even when
            // the user belongs to Administrators.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Fills module_name and firmware_ver from the first WWAN entry only, since the loop breaks
        /// after one pass. A null result or an empty list leaves both refs at the caller's values,
        /// which are empty strings when called from CreateParamForGetScript. It retries every 500
        /// ms while the first entry reads TimeOut, as CommandDebug4 does.
        /// </summary>
        public static void GetMbnInfo(ref string module_name, ref string firmware_ver)
        {
            var WwanInfo = TDCSLib.WwanInfo.GetMbiInfo();
            if (WwanInfo == null)
            {
                return;
            }
            while ((WwanInfo.Count > 0) && (WwanInfo[0].Manufacturer == "TimeOut"))
            {
                Thread.Sleep(500);
                WwanInfo = TDCSLib.WwanInfo.GetMbiInfo();
            }
            foreach (var mbi in WwanInfo)
            {
                module_name = mbi.DeviceModel;
                firmware_ver = mbi.FirmwareVer;
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "APN: " + mbi.AccessPointName, false);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "DeviceStatus: " + mbi.DeviceStatus, false);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Manufacturer: " + mbi.Manufacturer, false);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "TelNo: " + ((mbi.TelephoneNumbers == null) ? "" : string.Join(", ", mbi.TelephoneNumbers)), false);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "IMSI: " + mbi.SubscribeId, false);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "NetworkTypes: " + mbi.NetworkTypes, false);
                break;
            }
        }

        /// <summary>
        /// GetScript実行用のパラメータを作成する
        /// </summary>
        private static string CreateParamForGetScript(CommandOption opt, LoadNativeDll_ELNOTIA.ElnotiaUty.InfoData data)
        {
            // locale is a fixed value. smsnumber2 and smsnumber3 are always replaced below, while
            // the literal in smsnumber4 goes into the request unless sms_no4 is given.
            string locale = "1";

            // Get information for GetScript
            string os_version = "";
            string module_name = "";
            string firmware_ver = "";
            string clearsure_kind = "";
            string clearsure_pw = "";
            string smsnumber1 = "";
            string smsnumber2 = "000000000002";
            string smsnumber3 = "000000000003";
            string smsnumber4 = "000000000004";
            string pin_number = "";

            // The modem query, the OS and type lookups, and passcode generation all run before the
            // sms_no check, so they happen even when the method then returns an empty string.
            GetMbnInfo(ref module_name, ref firmware_ver);

            // os_version and clearsure_kind hold the numeric enum values as decimal strings, so an
            // enum member with value 3 goes into the JSON as "3".
            os_version = ((int)Fcs_Functions.GetOsType()).ToString();

            clearsure_kind = ((int)LoadNativeDll_ELNOTIA.ElnotiaUty.ParseClearSureType(data.wCapability)).ToString();

            clearsure_pw = Fcs_Passcode.GeneratePasscode(opt.bElnotiaActivationMode);

            if (opt.sms_no == "")
            {
                return ("");
            }
            // forwd_836 takes the input as-is when IsInternationalNumber accepts it and otherwise
            // takes TransformPhoneNumber's result. forwd_090 makes the opposite choice. forwd_010
            // is derived from forwd_836, so it always starts from the same value as slot one.
            string forwd_836 = CalnoRex.PhoneNumberUty.IsInternationalNumber(opt.sms_no) ? opt.sms_no : CalnoRex.PhoneNumberUty.TransformPhoneNumber(opt.sms_no);
            string forwd_090 = CalnoRex.PhoneNumberUty.IsInternationalNumber(opt.sms_no) ? CalnoRex.PhoneNumberUty.TransformPhoneNumber(opt.sms_no) : opt.sms_no;
            string forwd_010 = CalnoRex.PhoneNumberUty.TransformPhoneNumber010(forwd_836);

            // Slot layout by type: BECO_Enhance puts forwd_836, forwd_090 and forwd_010 in slots
            // one to three. BECO and every other type put forwd_836, forwd_010 and forwd_836
            // there. In every branch, a non-empty sms_no2, sms_no3 or sms_no4 replaces slot two,
            // three or four.
            if (LoadNativeDll_ELNOTIA.ElnotiaUty.ParseClearSureType(data.wCapability) == LoadNativeDll_ELNOTIA.ElnotiaClearSureType.BECO_Enhance)
            {
                smsnumber1 = forwd_836;
                smsnumber2 = forwd_090;
                smsnumber3 = forwd_010;
                if (opt.sms_no2 != "") { smsnumber2 = opt.sms_no2; };
                if (opt.sms_no3 != "") { smsnumber3 = opt.sms_no3; };
                if (opt.sms_no4 != "") { smsnumber4 = opt.sms_no4; };
            }
            else if (LoadNativeDll_ELNOTIA.ElnotiaUty.ParseClearSureType(data.wCapability) == LoadNativeDll_ELNOTIA.ElnotiaClearSureType.BECO)
            {
                smsnumber1 = forwd_836;
                smsnumber2 = forwd_010;
                smsnumber3 = forwd_836;
                if (opt.sms_no2 != "") { smsnumber2 = opt.sms_no2; };
                if (opt.sms_no3 != "") { smsnumber3 = opt.sms_no3; };
                if (opt.sms_no4 != "") { smsnumber4 = opt.sms_no4; };
            }
            else
            {
                smsnumber1 = forwd_836;
                smsnumber2 = forwd_010;
                smsnumber3 = forwd_836;
                if (opt.sms_no2 != "") { smsnumber2 = opt.sms_no2; };
                if (opt.sms_no3 != "") { smsnumber3 = opt.sms_no3; };
                if (opt.sms_no4 != "") { smsnumber4 = opt.sms_no4; };
            }

            // pin_number comes from the options here, while CommandActivate hands the firmware its
            // own fixed PIN literal.
            pin_number = opt.pin_number;

            // Field names and order make up the request sent to the script API. Each value is
            // placed between quotes exactly as held, and every value is sent as a JSON string,
            // including the numeric ones.
            string strGetScriptJson = "{\n" +
                                   "\"locale\": \"" + locale + "\",\n" +
                                   "\"os_version\": \"" + os_version + "\",\n" +
                                   "\"module_name\": \"" + module_name + "\",\n" +
                                   "\"firmware_version\": \"" + firmware_ver + "\",\n" +
                                   "\"clearsure_kind\": \"" + clearsure_kind + "\",\n" +
                                   "\"clearsure_pw\": \"" + clearsure_pw + "\",\n" +
                                   "\"smsnumber1\": \"" + smsnumber1 + "\",\n" +
                                   "\"smsnumber2\": \"" + smsnumber2 + "\",\n" +
                                   "\"smsnumber3\": \"" + smsnumber3 + "\",\n" +
                                   "\"smsnumber4\": \"" + smsnumber4 + "\",\n" +
                                   "\"pin_number\": \"" + pin_number + "\"\n" +
                                   "}\n";

            return strGetScriptJson;
        }

        /// <summary>
        /// GetScriptをサーバに問い合わせる
        /// </summary>
        private static int GetScriptFromServer(CommandOption opt, string json, ref Fcs_GetScriptResponse scriptresponse)
        {
            // APIの接続情報を取得
            var apitype = TdcsServerInfo.ApiType.script;
            // GetServerApiUrl chooses the endpoint from the API type, opt.servername and
            // opt.fcclserver. The Basic credential is sent only when fcclserver is true; otherwise
            // auth is empty and no Authorization header is added.
            string url = TdcsServerInfo.GetServerApiUrl(apitype, opt.servername, opt.fcclserver);
            string fcclauth = (opt.fcclserver == true) ? opt.fcclauth : "";
            string ElnotiaProxy = (opt.sProxy == "") ? "" : "http://" + opt.sProxy;

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Connect server... URL=" + url + ", Proxy=" + ElnotiaProxy, opt.bVerbose);
            HttpStatusCode rc = ConnectGetScript(url, fcclauth, ElnotiaProxy, json, ref scriptresponse);
            // HTTP 200, 401 and 404 are taken as final answers, and so is 402 in the default
            // branch. Any other code, including the 408, 400, 410 and 502 values that
            // ConnectGetScript substitutes for network failures, triggers one retry without a
            // proxy, but only when a proxy was set. For example, a proxy timeout gives 408, and
            // the request is then retried directly.
            switch (rc)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.NotFound:
                    break;
                default:
                    if (rc != HttpStatusCode.PaymentRequired)
                    {
                        if (opt.sProxy != "")
                        {
                            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Retry without proxy...", opt.bVerbose);
                            rc = ConnectGetScript(url, fcclauth, "", json, ref scriptresponse);
                        }
                    }
                    break;
            }
            // Only HTTP 200 counts as success; 401 and 404 skip the retry above but still make
            // this method return -1.
            if (rc != HttpStatusCode.OK)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: Cannot connect server.", opt.bVerbose);
                return -1;
            };
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Connected server.", opt.bVerbose);

            return 0;
        }
        /// <summary>
        /// Returns an HttpStatusCode for every outcome. Network failures that carry no HTTP status
        /// get a substitute code: Timeout becomes 408, ConnectFailure 400, NameResolutionFailure
        /// 410, and other failures the response status when one exists or 502 otherwise.
        /// scriptresponse is replaced only when a response body is read and deserialized.
        /// </summary>
        private static HttpStatusCode ConnectGetScript(string url, string auth, string proxyurl, string json, ref Fcs_GetScriptResponse scriptresponse)
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter(url=" + url + ", proxy=" + proxyurl + ")", false);

            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            if (auth != "")
            {
                request.Headers.Add("Authorization", "Basic " + auth);
            }
            request.ContentType = "application/json";
            // ContentLength is the number of UTF-8 bytes, not the number of characters, so a body
            // holding one two-byte character like é counts 2 for that character.
            request.ContentLength = data.Length;
            // A proxyurl of "default" keeps the request's default proxy. Any other non-empty value
            // becomes an explicit WebProxy. An empty value sets Proxy to null, which makes
            // HttpWebRequest connect directly and skip any system proxy.
            if (proxyurl == "default")
            {
                request.Proxy = request.Proxy;
            }
            else if (proxyurl != "")
            {
                request.Proxy = new WebProxy(proxyurl);
            }
            else
            {
                request.Proxy = null;
            }

            HttpStatusCode response;
            HttpWebResponse webresponse = null;

            try
            {
                // リクエストパラメタをリクエストのStreamに書き込む
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Connecting server", false);
                // GetResponse throws a WebException for non-success HTTP statuses, so 401, 404 and
                // the other error codes arrive in the catch block rather than on this path.
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                    s.Close();
                }

                // レスポンス取得
                webresponse = (HttpWebResponse)request.GetResponse();
                response = webresponse.StatusCode;

                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, string.Format("Get response ({0}:{1})", (int)response, response.ToString()), false);
                using (Stream s = webresponse.GetResponseStream())
                using (StreamReader readStream = new StreamReader(s, Encoding.UTF8))
                {
                    // The whole body is read into a string and then re-encoded into a
                    // MemoryStream, because DataContractJsonSerializer reads from a stream.
                    string checkstr = readStream.ReadToEnd();

                    // JSONデシリアライズ
                    System.IO.MemoryStream jsonStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(checkstr));
                    scriptresponse = new DataContractJsonSerializer(typeof(Fcs_GetScriptResponse)).ReadObject(jsonStream) as Fcs_GetScriptResponse;
                }
            }
            catch (WebException ex)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, ex);
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, string.Format("Error: Status={0}, Msg={1}", ex.Status, ex.Message), true);

                switch (ex.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        // A ProtocolError carries the server's HttpWebResponse, so its real status
                        // code is returned and its body is logged. This is how 401 and 404 reach
                        // GetScriptFromServer unchanged.
                        HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
                        response = errorResponse.StatusCode;
                        CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, string.Format("ResponseUri: {0}", errorResponse.ResponseUri), false);
                        CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, string.Format("StatusCode: {0}:{1}", errorResponse.StatusCode, errorResponse.StatusDescription), false);
                        using (StreamReader sr = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            string strbody = sr.ReadToEnd();
                            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: " + strbody, true);
                        }
                        break;
                    case WebExceptionStatus.Timeout:
                        response = HttpStatusCode.RequestTimeout;
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        response = HttpStatusCode.BadRequest;
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        response = HttpStatusCode.Gone;
                        break;
                    default:
                        {
                            // For failure kinds not listed above, ex.Response may be null; in that
                            // case 502 is used so the caller still gets a code that is not 200.
                            HttpWebResponse hws = (HttpWebResponse)ex.Response;
                            if (hws == null)
                            {
                                response = HttpStatusCode.BadGateway;
                            }
                            else
                            {
                                response = hws.StatusCode;
                            }
                        }
                        break;
                }
                return response;
            }
            finally
            {
                // Closes the response only on the success path; when an exception occurs,
                // webresponse is still null, and each error branch reads the response attached to
                // the exception instead.
                if (webresponse != null)
                {
                    webresponse.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// CreateSms実行用のパラメータを作成する
        /// </summary>
        private static string CreateParamForCreateSms(CommandOption opt)
        {
            // Builds the SMS command request. It always passes false to both passcode helpers,
            // whatever mode the options ask for. flag_b carries the numeric value of
            // opt.smscmd_act, the other two flags are formatted from their option values, and the
            // option field is a fixed literal.
            string locale = "1";

            // Get informationm
            string device_type = CalnoRex.UtyFunc.GetWmiString("Win32_ComputerSystemProduct", "Name");
            string device_serial = CalnoRex.UtyFunc.GetWmiString("Win32_BIOS", "SerialNumber");
            string hdd_serial = Fcs_Functions.GetDiskSerialNumber();

            string clearsure_pw = Fcs_Passcode.GeneratePasscode(false);
            string sms_encryptkey = Fcs_Passcode.GenerateSmsEncryptionKey(false);

            string strJson = "{\n" +
                               "\"locale\": \"" + locale + "\",\n" +
                               "\"device_type\": \"" + device_type + "\",\n" +
                               "\"device_serial\": \"" + device_serial + "\",\n" +
                               "\"hdd_serial\": \"" + hdd_serial + "\",\n" +
                               "\"clearsure_pw\": \"" + clearsure_pw + "\",\n" +
                               "\"sms_encryptkey\": \"" + sms_encryptkey + "\",\n" +
                               string.Format("\"flag_a\": \"{0}\",\n", opt.smscmd_flag_a) +
                               string.Format("\"flag_b\": \"{0}\",\n", (int)opt.smscmd_act) +
                               string.Format("\"sequence_no\": \"{0}\",\n", opt.smscmd_no) +
                               "\"option\": \"********\"\n" +
                               "}\n";

            return strJson;
        }

        /// <summary>
        /// CreateSmsをサーバに問い合わせる
        /// </summary>
        private static int CreateSmsFromServer(CommandOption opt, string json, ref Fcs_CreateSmsResponse smsresponse)
        {
            // APIの接続情報を取得
            var apitype = TdcsServerInfo.ApiType.smscommand;
            // Uses the same URL and Basic-credential choice as GetScriptFromServer, but sets no
            // proxy, so the request keeps the default proxy and is never retried. It returns 0
            // after a successful parse and -1 after any web or deserialization error, printing the
            // error to the console.
            string url = TdcsServerInfo.GetServerApiUrl(apitype, opt.servername, opt.fcclserver);
            string fcclauth = (opt.fcclserver == true) ? opt.fcclauth : "";

            byte[] data = Encoding.UTF8.GetBytes(json);

            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.info, "Connect server... URL=" + url, opt.bVerbose);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

            request.Method = "POST";
            if (fcclauth != "")
            {
                // The header value is used exactly as opt.fcclauth holds it, so the option must
                // already contain the base64 text that the Basic scheme expects.
                request.Headers.Add("Authorization", "Basic " + fcclauth);
            }
            request.ContentType = "application/json";
            request.ContentLength = data.Length;

            try
            {
                // リクエストパラメタをリクエストのStreamに書き込む
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                    s.Close();
                }

                // レスポンス取得
                using (WebResponse response = request.GetResponse())
                using (Stream s = response.GetResponseStream())
                using (StreamReader readStream = new StreamReader(s, Encoding.UTF8))
                {
                    string checkstr = readStream.ReadToEnd();

                    // JSONデシリアライズ
                    try
                    {
                        // Deserialization errors are caught here on their own and return -1. The
                        // outer handler catches only WebException, so other failure types from the
                        // request calls propagate to the caller.
                        System.IO.MemoryStream jsonStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(checkstr));
                        smsresponse = new DataContractJsonSerializer(typeof(Fcs_CreateSmsResponse)).ReadObject(jsonStream) as Fcs_CreateSmsResponse;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("Error: " + ex.Message);
                        return -1;
                    }
                }
            }
            catch (WebException ex)
            {
                // A ProtocolError prints the server's response body; any other WebException prints
                // only its message. Both paths return -1, and CommandGetSmsCmd maps that result to
                // its connection-failure code.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (StreamReader sr = new StreamReader(((HttpWebResponse)ex.Response).GetResponseStream()))
                    {
                        System.Console.WriteLine("Error: " + sr.ReadToEnd());
                        return -1;
                    }
                }
                else
                {
                    System.Console.WriteLine("Error: " + ex.Message);
                    return -1;
                }
            }

            return 0;
        }

    }
}

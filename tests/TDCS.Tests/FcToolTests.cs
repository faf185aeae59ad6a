using System;
using System.IO;
using System.Linq;
using LoadNativeDll_ELNOTIA;
using RentaRo;
using Xunit;
using static TDCS.Tests.TdServerOnLoopback;

namespace TDCS.Tests
{
    public class FcToolTests
    {
        private const string SmsNo = "+818012340000";
        private static readonly string Today = DateTime.Today.ToString("yyyyMMdd");

        private static void Reboot(StandInFolder folder) =>
            File.WriteAllText(folder.FileOf("fbiosuty.txt"), File.ReadAllText(folder.FileOf("fbiosuty.txt")).Replace("Status=0x81", "Status=0x80").Replace("Status=0x01", "Status=0x00"));

        [Fact]
        public void GetInfoPrintsTheDecodedTypeAndActivationAndVerboseTheBits()
        {
            using (new StandInFolder())
            {
                var info = RunFcTool("cmd=GetInfo");
                Assert.Equal(0, info.ExitCode);
                Assert.Contains("CS type: 5(BECO_Enhance)", info.Output);
                Assert.Contains("Activation: Inactivated", info.Output);
                Assert.DoesNotContain("Bit15", info.Output);

                Assert.Contains("Bit06 : 1 : TCG Opal", RunFcTool("cmd=GetInfo verbose=ON").Output);
            }
        }

        [Fact]
        public void GetPasscodePrintsUuidPasscodeAndKeyInBothModes()
        {
            using (new StandInFolder())
            {
                var passcode = RunFcTool("cmd=GetPasscode");
                Assert.Equal(0, passcode.ExitCode);
                Assert.Contains("UUID: 4C4C4544-0042-3510-8052-B3C04F4E3332", passcode.Output);
                Assert.Matches("PassCode: [0-9A-F]{32}", passcode.Output);
                Assert.Matches("SmsEncriptKey: [0-9A-F]{16}", passcode.Output);

                var original = RunFcTool("cmd=GetPasscode elnotiamode=ON");
                Assert.Contains("PassCode: 2786086D7CEA3C8D769F1FB5E559CB45", original.Output); // MD5 of product name, "0", BIOS serial
            }
        }

        [Fact]
        public void GetScriptAndGetSmsCommandPrintTheServerAnswer()
        {
            using (var folder = new StandInFolder())
            using (new TdServerOnLoopback())
            {
                var script = RunFcTool("cmd=GetScript smsno=" + SmsNo);
                Assert.Equal(0, script.ExitCode);
                Assert.Contains("StatusCode: 0", script.Output);
                Assert.Contains("ScriptVersion: 12", script.Output);

                var json = folder.FileOf("getscript.json");
                File.WriteAllText(json, "{\"clearsure_pw\": \"ABC\", \"smsnumber1\": \"\"}");
                var refused = RunFcTool("cmd=GetScript jsonfile=" + json);
                Assert.Contains("StatusCode: 101", refused.Output);

                Assert.Equal((int)FcExitCode.CMD_GETSCRIPT_CONNFAIL, RunFcTool("cmd=GetScript smsno=" + SmsNo + " server=127.0.0.1:" + FreePort()).ExitCode);
                var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RentaRo" + Today + ".log");
                Assert.Contains("WebException (0x80131509)", File.ReadAllLines(log).Last(line => line.Contains("WebException"))); // its HResult, not -1

                var sms = RunFcTool("cmd=GetSmsCommand smscmd_act=Erase smscmd_no=3");
                Assert.Equal(0, sms.ExitCode);
                Assert.Matches("SmsData: CS02#3#[0-9A-F]{16}", sms.Output);

                File.WriteAllText(json, "{\"sms_encryptkey\": \"\"}");
                Assert.Equal((int)FcExitCode.CMD_GETSMS_REQUEST_FAILURE, RunFcTool("cmd=GetSmsCommand jsonfile=" + json).ExitCode);
                Assert.Equal((int)FcExitCode.CMD_GETSMS_FILEERROR, RunFcTool("cmd=GetSmsCommand jsonfile=" + json + ".missing").ExitCode);
            }
        }

        [Fact]
        public void ActivateThenInactivateFollowTheBiosState()
        {
            using (var folder = new StandInFolder())
            using (new TdServerOnLoopback())
            {
                var activate = RunFcTool("cmd=Activate smsno=" + SmsNo);
                Assert.Equal(0, activate.ExitCode);
                Assert.Contains("Activation: Activated_InProgress", RunFcTool("cmd=GetInfo").Output);
                Assert.Contains("ScriptVersion: 12", RunFcTool("cmd=GetInfo").Output);
                Assert.Equal((int)FcExitCode.CMD_ACT_ALREADY_PROGRESS, RunFcTool("cmd=Activate smsno=" + SmsNo).ExitCode);

                Reboot(folder);
                Assert.Equal((int)FcExitCode.CMD_ACT_AlREADY_ACTIVATED, RunFcTool("cmd=Activate smsno=" + SmsNo).ExitCode);
                var scriptFile = folder.FileOf("script.txt");
                File.WriteAllText(scriptFile, Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("CLEARSURE-SCRIPT 13\n")));
                Assert.Equal(0, RunFcTool("cmd=Activate overwriteactivate=ON smsno=" + SmsNo + " scriptfile=" + scriptFile).ExitCode);
                Assert.Contains("ScriptVersion: 13", RunFcTool("cmd=GetInfo").Output);

                Reboot(folder);
                Assert.Equal((int)FcExitCode.CMD_INACT_PARAM_CODE, RunFcTool("cmd=Inactivate InactivateCode=20200101").ExitCode);
                Assert.Equal((int)FcExitCode.CMD_INACT_SETCOMMAND_FAILURE, RunFcTool("cmd=Inactivate elnotiamode=ON InactivateCode=" + Today).ExitCode);
                Assert.Equal(0, RunFcTool("cmd=Inactivate InactivateCode=" + Today).ExitCode);
                Assert.Contains("Activation: Inactivated_InProgress", RunFcTool("cmd=GetInfo").Output);

                Reboot(folder);
                Assert.Equal((int)FcExitCode.CMD_INACT_ALREADY_INACTIVATED, RunFcTool("cmd=Inactivate InactivateCode=" + Today).ExitCode);
            }
        }

        [Fact]
        public void ActivateRefusesWhatItCannotActivate()
        {
            using (var folder = new StandInFolder())
            using (new TdServerOnLoopback())
            {
                Assert.Equal((int)FcExitCode.CMD_ACT_NOT_INPUT_SMSNO, RunFcTool("cmd=Activate").ExitCode);

                File.WriteAllText(folder.FileOf("fbiosuty.txt"), "[BIOS]\nCapability=0x4000\nStatus=0x0000\n");
                Assert.Equal((int)FcExitCode.CMD_ACT_NOT_SUPPORTED_TYPE, RunFcTool("cmd=Activate smsno=" + SmsNo).ExitCode);

                File.Delete(folder.FileOf("fbiosuty.txt"));
                Assert.Equal((int)FcExitCode.CMD_GETINFO_FAILURE, RunFcTool("cmd=Activate smsno=" + SmsNo).ExitCode);
                Assert.Equal((int)FcExitCode.CMD_GETINFO_FAILURE, RunFcTool("cmd=GetInfo").ExitCode);
            }
        }

        [Fact]
        public void DebugPrintsItsFourSectionsAndBadArgumentsAreRefused()
        {
            using (new StandInFolder())
            {
                var debug = RunFcTool("cmd=Debug smsno=" + SmsNo);
                Assert.Equal(0, debug.ExitCode);
                foreach (var section in new[] { "GetScript Parameter", "CreateSms Parameter", "Activation Parameters", "==== WwanInfo ====" })
                {
                    Assert.Contains(section, debug.Output);
                }
                Assert.Contains("MBN Info: Model: EM7431", debug.Output);

                foreach (var bad in new[] { "cmd=Reboot", "color=red", "verbose=maybe", "smscmd_act=Unlock", "smscmd_no=x", "GetInfo" })
                {
                    Assert.Equal((int)FcExitCode.PARAM_INVALID, RunFcTool(bad).ExitCode);
                }
            }
        }

        [Theory]
        [InlineData(0x800B, ElnotiaClearSureType.BECO_Enhance)]
        [InlineData(0x8004, ElnotiaClearSureType.BECO)]
        [InlineData(0x8001, ElnotiaClearSureType.EC_less)]
        [InlineData(0x4008, ElnotiaClearSureType.EC)]
        [InlineData(0x2001, ElnotiaClearSureType.Lite)]
        [InlineData(0x0003, ElnotiaClearSureType.None)]
        public void ClearSureTypeFollowsTheCapabilityBits(int capability, ElnotiaClearSureType type)
        {
            Assert.Equal(type, ElnotiaUty.ParseClearSureType((ushort)capability));
            Assert.Equal(capability >= 0x8000, ElnotiaUty.IsSupportClearSureType(type));
        }

        [Theory]
        [InlineData(0x0040, ElnotiaClearSureActivationStatus.Inactivated)]
        [InlineData(0x8000, ElnotiaClearSureActivationStatus.Activated)]
        [InlineData(0x2000, ElnotiaClearSureActivationStatus.Activated)]
        [InlineData(0x0100, ElnotiaClearSureActivationStatus.Inactivated_InProgress)]
        [InlineData(0x4100, ElnotiaClearSureActivationStatus.Activated_InProgress)]
        public void ActivationStatusFollowsTheStatusBits(int status, ElnotiaClearSureActivationStatus expected)
        {
            Assert.Equal(expected, ElnotiaUty.ParseActivationStatus((ushort)status));
        }

        [Fact]
        public void PhoneNumbersTransformAsTheirTestSays()
        {
            Assert.True(CalnoRex.PhoneNumberUty_test.test());
            Assert.Equal("+852", CalnoRex.PhoneNumberUty.PickupInternationalNumberPart("+85221234567"));
            Assert.Equal("21234567", CalnoRex.PhoneNumberUty.TransformPhoneNumber("+85221234567").Substring(1));
            Assert.Equal("010818012340000", CalnoRex.PhoneNumberUty.TransformPhoneNumber010("+818012340000"));
        }
    }
}

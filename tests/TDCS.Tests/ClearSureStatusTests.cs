using System.IO;
using Common;
using Microsoft.Win32;
using TDCSLib;
using Xunit;

namespace TDCS.Tests
{
    public class ClearSureStatusTests
    {
        private static void SetBios(StandInFolder folder, int capability, int status) =>
            File.WriteAllText(folder.FileOf("fbiosuty.txt"),
                $"[BIOS]\nCapability=0x{capability:X4}\nStatus=0x{status:X4}\nScriptVersion=3\nPasscode=\n");

        [Theory]
        [InlineData(0x4000, 0x4100, 1, false, true, true, false)]   // WWAN140
        [InlineData(0x8028, 0x8000, 6, true, true, false, true)]    // TT3 / DTS
        [InlineData(0x8018, 0x0100, 5, true, false, true, true)]    // WAN DTR
        [InlineData(0x8008, 0x8000, 4, true, true, false, true)]    // DTS / WWAN, an EM7431 modem beeps
        [InlineData(0x8004, 0x0000, 3, true, false, false, true)]   // WAN transfer
        [InlineData(0x8000, 0x8000, 2, false, true, false, false)]  // unknown
        [InlineData(0x0003, 0x8000, 0, false, false, false, false)] // none
        public void GetVendorSpecificInfoDecodesTheDeviceState(
            int capability, int status, int type, bool supported, bool activated, bool inProgress, bool beep)
        {
            using (var folder = new StandInFolder())
            {
                SetBios(folder, capability, status);

                var info = SystemUtils.GetVendorSpecificInfo();

                Assert.Equal(type, info.PelvitiaCsType);
                Assert.Equal(supported, info.PelvitiaCsSupport);
                Assert.Equal(activated, info.PelvitiaCsActivated);
                Assert.Equal(inProgress, info.PelvitiaCsInProgress);
                Assert.Equal(beep, info.PelvitiaCsBeepSupport);
            }
        }

        [Fact]
        public void ModemModelDecidesTheBeepAndNoDeviceIsNotSupported()
        {
            using (var folder = new StandInFolder())
            {
                SetBios(folder, 0x8004, 0);
                File.WriteAllText(folder.FileOf("mbn.txt"), File.ReadAllText(folder.FileOf("mbn.txt")).Replace("EM7431", "EM7511"));
                Assert.False(SystemUtils.GetVendorSpecificInfo().PelvitiaCsBeepSupport);

                File.Delete(folder.FileOf("mbn.txt"));
                var noModem = SystemUtils.GetVendorSpecificInfo();
                Assert.False(noModem.PelvitiaCsBeepSupport);
                Assert.Equal("1000000000000100", noModem.PelvitiaCsCapability);

                File.Delete(folder.FileOf("fbiosuty.txt"));
                var none = SystemUtils.GetVendorSpecificInfo();
                Assert.False(none.PelvitiaCsSupport);
                Assert.Equal(0, none.PelvitiaCsType);
                Assert.Null(none.PelvitiaCsCapability);
            }
        }

        [Fact]
        public void DisableRestrictedStandbySetsTheValueFrom24H2On()
        {
            using (var folder = new StandInFolder())
            {
                object Value() => CommonUtils.GetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, null);
                RegistryValueKind Kind() => CommonUtils.GetRegistryValueKind(
                    RegistryHive.LocalMachine, RegistryView.Default, Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby);
                CommonUtils.DeleteRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby);

                var wmi = folder.FileOf("wmi.txt");
                File.WriteAllText(wmi, File.ReadAllText(wmi).Replace("Version=10.0.26100", "Version=10.0.22631"));
                Utils.DisableRestrictedStandby(TdCsModule.TdCsSvc, false);
                Assert.Null(Value());

                File.WriteAllText(wmi, File.ReadAllText(wmi).Replace("Version=10.0.22631", "Version=10.0.26200"));
                Utils.DisableRestrictedStandby(TdCsModule.TdCsSvc, false);
                Assert.Equal(1, Value());
                Assert.Equal(RegistryValueKind.DWord, Kind());

                CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, "1", RegistryValueKind.String);
                Utils.DisableRestrictedStandby(TdCsModule.TdCsSvc, false);
                Assert.Equal(RegistryValueKind.DWord, Kind());

                CommonUtils.SetRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby, 0, RegistryValueKind.DWord);
                Utils.DisableRestrictedStandby(TdCsModule.TdCsSvc, false);
                Assert.Equal(1, Value());

                CommonUtils.DeleteRegistryValue(Consts.RegKeyMbb, Consts.ValueNameDisableRestrictedStandby);
            }
        }
    }
}

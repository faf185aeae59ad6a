using System.IO;
using Newtonsoft.Json.Linq;
using TDCSLib;
using Xunit;

namespace TDCS.Tests
{
    public class SystemInformationTests
    {
        [Fact]
        public void GetCpuInfoReadsTheProcessorOfWmi()
        {
            using (new StandInFolder())
            {
                var cpu = SystemUtils.GetCpuInfo();

                Assert.Equal("Intel(R) Core(TM) Ultra 5 135U", cpu.Name);
                Assert.Equal(12, cpu.PhysicalCore);
                Assert.Equal(14, cpu.LogicalCores);
                Assert.Equal("x64", cpu.Architecture);
            }
        }

        [Fact]
        public void SerializedSystemInfoCarriesTheWmiAndModemData()
        {
            using (new StandInFolder())
            {
                var json = JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(new SystemInfo()));

                Assert.Equal("4C4C4544-0042-3510-8052-B3C04F4E3332", (string)json["UUID"]);
                Assert.Equal("Notebook", (string)json["PCInfo"]["FormFactor"]);
                Assert.Equal("R3X01234", (string)json["PCInfo"]["Serial"]);
                Assert.Equal("1.12", (string)json["BIOSInfo"]["ECFirmwareVer"]);
                Assert.Equal("Microsoft Windows 11 Pro", (string)json["OSInfo"]["Name"]);
                Assert.Equal("2026-12-09T23:15:00Z", json["OSInfo"]["LastBootUpTime"].ToObject<System.DateTime>().ToString("yyyy-MM-ddTHH:mm:ssZ"));
                Assert.Equal(16, (int)json["MemoryInfo"]["TotalSize"]);
                Assert.Equal("LPDDR5", (string)json["MemoryInfo"]["Type"]);

                var disks = (JArray)json["PhysicalDriveInfo"];
                Assert.Equal(2, disks.Count);
                Assert.Equal("S6XANX0W123456", (string)disks[0]["SerialNumber"]);
                Assert.Equal("NVMe", (string)disks[0]["BusType"]);
                Assert.Equal("SSD", (string)disks[0]["MediaType"]);
                Assert.True((bool)disks[0]["BootedFromThisDrive"]);
                Assert.Equal("GPT", (string)disks[0]["PartitionTableType"]);
                Assert.Equal("WD-WX12A3456789", (string)disks[1]["SerialNumber"]);
                Assert.Equal("SATA", (string)disks[1]["BusType"]);
                Assert.Equal("MBR", (string)disks[1]["PartitionTableType"]);
                Assert.True((bool)json["OSInfo"]["UEFIBoot"]);

                var modem = json["MobileBroadbandInfo"][0];
                Assert.Equal("EM7431", (string)modem["Model"]);
                Assert.Equal("08012345678", (string)modem["TelephoneNumbers"][0]);
                Assert.Equal("8981100012345678901", (string)modem["SimICCID"]);
            }
        }

        [Fact]
        public void WwanInfoGivesTheModemOfTheDataAndNothingWithoutOne()
        {
            using (var folder = new StandInFolder())
            {
                var modem = WwanInfo.GetMbiInfo2();
                Assert.Equal("Sierra Wireless, Incorporated", modem.Manufacturer);
                Assert.Equal("tdcs.example.apn", modem.AccessPointName);
                Assert.False(modem.SimPinLocked);

                File.WriteAllText(folder.FileOf("mbn.txt"), File.ReadAllText(folder.FileOf("mbn.txt"))
                    .Replace("NetworkDeviceStatus=DeviceReady", "NetworkDeviceStatus=DeviceLocked"));
                Assert.True(WwanInfo.GetMbiInfo2().SimPinLocked);

                File.Delete(folder.FileOf("mbn.txt"));
                Assert.Null(WwanInfo.GetMbiInfo());
                Assert.Null(WwanInfo.GetMbiInfo2());
            }
        }
    }
}

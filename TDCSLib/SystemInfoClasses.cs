/*
 * Defines the JSON shapes that describe a machine: hardware, OS, network, polling replies and log
 * entries. It also includes WwanInfo, which reads mobile broadband modems through the Windows
 * Runtime. Each data class uses opt-in serialization, so only members carrying JsonProperty reach
 * the JSON, and they appear under the listed names rather than the C# names. WwanInfo.GetMbiInfo
 * walks each mobile broadband account, waits up to five seconds per modem for its configuration,
 * and builds one MobileBroadbandInterface per account. GetMbiInfo2 returns the first of these,
 * which SystemUtils uses to check the modem model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Networking.NetworkOperators;

namespace TDCSLib
{
    /// <summary>
    /// Renaming a C# property keeps the JSON unchanged, but editing a PropertyName changes the wire
    /// format, for example ECFirmwareVer and SMBIOSVer here.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BiosInfo
    {
        [JsonProperty(PropertyName = "Version")]
        public string Version { get; set; }
        [JsonProperty(PropertyName = "ReleaseDate")]
        public string ReleaseDate { get; set; }
        [JsonProperty(PropertyName = "ECFirmwareVer")]
        public string EcFirmwareVer { get; set; }
        [JsonProperty(PropertyName = "SMBIOSVer")]
        public string SmbiosVer { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class OperatingSystemInfo
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "Architecture")]
        public string Architecture { get; set; }
        [JsonProperty(PropertyName = "Version")]
        public string Version { get; set; }
        [JsonProperty(PropertyName = "LastBootUpTime")]
        public DateTime LastBootUpTime { get; set; }
        [JsonProperty(PropertyName = "UEFIBoot")]
        public bool UefiBoot { get; set; }
        /// <summary>
        /// This is written as IsInstantGoEnabled although the property is IsAoacEnabled; JSON
        /// consumers see only the wire name.
        /// </summary>
        [JsonProperty(PropertyName = "IsInstantGoEnabled")]
        public bool IsAoacEnabled { get; set; }
        [JsonProperty(PropertyName = "IsHiberBootEnabled")]
        public bool IsHiberbootEnabled { get; set; }
        [JsonProperty(PropertyName = "IsSecureBootEnabled")]
        public bool IsSecureBootEnabled { get; set; }
        [JsonProperty(PropertyName = "ReleaseID")]
        public string ReleaseId { get; set; }
        [JsonProperty(PropertyName = "EditionID")]
        public string EditionId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ProcessorInfo
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
        /// <summary>
        /// JsonIgnore keeps Caption in memory only; it never appears in the output.
        /// </summary>
        [JsonIgnore]
        public string Caption { get; set; }
        [JsonProperty(PropertyName = "PhysicalCores")]
        public int PhysicalCore { get; set; }
        [JsonProperty(PropertyName = "LogicalCores")]
        public int LogicalCores { get; set; }
        [JsonProperty(PropertyName = "Architecture")]
        public string Architecture { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MemInfo
    {
        [JsonProperty(PropertyName = "TotalSize")]
        public int TotalAmount { get; set; }
        [JsonProperty(PropertyName = "Type")]
        public string MemoryType { get; set; }
        [JsonProperty(PropertyName = "Speed")]
        public string ClockSpeed { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class LogicalDriveInfo
    {
        [JsonProperty(PropertyName = "DriveLetter")]
        public string DriveLetter { get; set; }
        [JsonProperty(PropertyName = "FileSystem")]
        public string FileSystem { get; set; }
        [JsonProperty(PropertyName = "VolumeName")]
        public string VolumeName { get; set; }
        /// <summary>
        /// Size and FreeSpace are strings, so any number formatting is done by whoever fills them
        /// and reaches the JSON unchanged.
        /// </summary>
        [JsonProperty(PropertyName = "Size")]
        public string Size { get; set; }
        [JsonProperty(PropertyName = "FreeSpace")]
        public string FreeSpace { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PhysicalDriveInfo
    {
        [JsonProperty(PropertyName = "Model")]
        public string Model { get; set; }
        [JsonProperty(PropertyName = "Size")]
        public string Size { get; set; }
        [JsonProperty(PropertyName = "SerialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty(PropertyName = "FirmwareRevision")]
        public string FirmwareRevision { get; set; }
        [JsonProperty(PropertyName = "BootedFromThisDrive")]
        public bool BootedFromThisDrive { get; set; }
        [JsonProperty(PropertyName = "MediaType")]
        public string MediaType { get; set; }
        [JsonProperty(PropertyName = "PartitionTableType")]
        public string PartitionTableType { get; set; }
        [JsonProperty(PropertyName = "BusType")]
        public string BusType { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ConnectionInfo
    {
        [JsonProperty(PropertyName = "IPAddress")]
        public string Ip { get; set; }
        [JsonProperty(PropertyName = "Subnet")]
        public string Subnet { get; set; }
        /// <summary>
        /// Gateway and Dns serialize as JSON arrays. A null list is written as null, not as an
        /// empty array.
        /// </summary>
        [JsonProperty(PropertyName = "DefaultGateway")]
        public List<string> Gateway { get; set; }
        [JsonProperty(PropertyName = "DNS")]
        public List<string> Dns { get; set; }
        [JsonProperty(PropertyName = "IsDHCP")]
        public bool IsDhcpEnabled { get; set; }
        [JsonProperty(PropertyName = "AdapterName")]
        public string AdapterName { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PollingData
    {
        /// <summary>
        /// Because it is nullable, a reply without DataCreation leaves it null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "DataCreation")]
        public DateTime? DataCreationUtc { get; set; }
        [JsonProperty(PropertyName = "PollingInterval")]
        public int PollingInterval { get; set; }
        [JsonProperty(PropertyName = "UploadInterval")]
        public int UploadInterval { get; set; }
        /// <summary>
        /// HttpStatus and RespondedServer carry no JsonProperty, so under opt-in serialization they
        /// are never read from or written to JSON.
        /// </summary>
        public System.Net.HttpStatusCode HttpStatus { get; set; }
        public string RespondedServer { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class LogData
    {
        [JsonProperty(PropertyName = "TimeStamp")]
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Both attributes are present, and Json.NET honours JsonIgnore, so EventId stays out of
        /// the JSON.
        /// </summary>
        [JsonIgnore]
        [JsonProperty(PropertyName = "EventId")]
        public int EventId { get; set; }
        [JsonProperty(PropertyName = "Content")]
        public string Content { get; set; }
        [JsonProperty(PropertyName = "AdditionalInfo")]
        public string AdditionalInfo { get; set; }
        /// <summary>
        /// Coordinates are strings here while CurrentLocation holds doubles, so copying between
        /// them needs a conversion.
        /// </summary>
        [JsonProperty(PropertyName = "Latitude")]
        public string Latitude { get; set; }
        [JsonProperty(PropertyName = "Longitude")]
        public string Longitude { get; set; }
        [JsonProperty(PropertyName = "Accuracy")]
        public string Accuracy { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class VendorSpecificInfo
    {
        /// <summary>
        /// These fields are filled by SystemUtils.GetVendorSpecificInfo. PelvitiaCsType holds one
        /// of its CS_ codes, 0 to 6.
        /// </summary>
        [JsonProperty(PropertyName = "PelvitiaCSSupport")]
        public bool PelvitiaCsSupport { get; set; }
        [JsonProperty(PropertyName = "PelvitiaCSType")]
        public int PelvitiaCsType { get; set; }
        [JsonProperty(PropertyName = "PelvitiaCSBeepSupport")]
        public bool PelvitiaCsBeepSupport { get; set; }
        [JsonProperty(PropertyName = "PelvitiaCSCapability")]
        public string PelvitiaCsCapability { get; set; }
        [JsonProperty(PropertyName = "PelvitiaCSActivated")]
        public bool PelvitiaCsActivated { get; set; }
        /// <summary>
        /// This is computed from the status word but never serialized.
        /// </summary>
        [JsonIgnore]
        public bool PelvitiaCsInProgress { get; set; }
        /// <summary>
        /// Holds the registry value named by ValueNameFjActivationSim, or empty when that value is
        /// absent.
        /// </summary>
        [JsonProperty(PropertyName = "PelvitiaCSActivationSIM")]
        public string PelvitiaCsActivationSim { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PhoneNumber
    {
        [JsonProperty(PropertyName = "SMSNumber")]
        public string SmsNumber { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class MobileBroadbandInterface
    {
        [JsonProperty(PropertyName = "Manufacturer")]
        public string Manufacturer { get; set; }
        [JsonProperty(PropertyName = "Model")]
        public string DeviceModel { get; set; }
        [JsonProperty(PropertyName = "FirmwareVer")]
        public string FirmwareVer { get; set; }
        [JsonProperty(PropertyName = "TelephoneNumbers")]
        public List<string> TelephoneNumbers { get; set; }
        /// <summary>
        /// Appears as SubscriberID on the wire and SubscribeId in code.
        /// </summary>
        [JsonProperty(PropertyName = "SubscriberID")]
        public string SubscribeId { get; set; }
        [JsonProperty(PropertyName = "AccessPointName")]
        public string AccessPointName { get; set; }
        [JsonProperty(PropertyName = "DeviceStatus")]
        public string DeviceStatus { get; set; }
        [JsonProperty(PropertyName = "NetworkTypes")]
        public string NetworkTypes { get; set; }
        [JsonProperty(PropertyName = "SimICCID")]
        public string SimIccId { get; set; }
        /// <summary>
        /// Set to true when the device status is DeviceLocked, as computed in GetMbiInfo.
        /// </summary>
        [JsonProperty(PropertyName = "SimPINLocked")]
        public bool SimPinLocked { get; set; }
    }

    /// <summary>
    /// WWAN（モバイル ブロードバンド）の情報。
    /// </summary>
    public static class WwanInfo
    {
        /// <summary>
        /// モデム設定の取得を待つ時間。
        /// </summary>
        private const int ConfigurationTimeoutMs = 5000;

        /// <summary>
        /// モバイル ブロードバンド インターフェースの一覧を取得する。
        /// </summary>
        /// <returns>一覧。モデムが無ければnull。応答が無ければManufacturerが"TimeOut"の1件。</returns>
        public static List<MobileBroadbandInterface> GetMbiInfo()
        {
            var interfaces = new List<MobileBroadbandInterface>();
            try
            {
                // Each id is one mobile broadband account. Without a modem the loop never runs and
                // the method returns null below.
                foreach (var accountId in MobileBroadbandAccount.AvailableNetworkAccountIds)
                {
                    var account = MobileBroadbandAccount.CreateFromNetworkAccountId(accountId);
                    var device = account.CurrentDeviceInformation;

                    // The configuration call is asynchronous. Its status is polled here so that
                    // the method stays synchronous.
                    IAsyncOperation<MobileBroadbandModemConfiguration> configuration =
                        MobileBroadbandModem.FromId(device.DeviceId).GetCurrentConfigurationAsync();
                    var watch = Stopwatch.StartNew();
                    // Polls every 50 ms; Completed, Error and Canceled all leave the loop. The
                    // wait ends once more than 5000 ms have passed for this modem.
                    while (configuration.Status == AsyncStatus.Started)
                    {
                        if (watch.ElapsedMilliseconds > ConfigurationTimeoutMs)
                        {
                            // A timeout on any modem discards the interfaces already gathered. It
                            // returns a single marker whose Manufacturer is "TimeOut" and whose
                            // other fields are null or false. GetMbiInfo2 passes this marker on as
                            // if it were a real interface.
                            return new List<MobileBroadbandInterface> { new MobileBroadbandInterface { Manufacturer = "TimeOut" } };
                        }
                        Thread.Sleep(50);
                    }

                    // SimIccId is filled only when the configuration completed and reports a UICC.
                    // Error or Canceled leaves it null while the other fields are still set.
                    interfaces.Add(new MobileBroadbandInterface
                    {
                        Manufacturer = device.Manufacturer,
                        DeviceModel = device.Model,
                        FirmwareVer = device.FirmwareInformation,
                        TelephoneNumbers = device.TelephoneNumbers.ToList(),
                        SubscribeId = device.SubscriberId,
                        AccessPointName = account.CurrentNetwork.AccessPointName,
                        DeviceStatus = device.NetworkDeviceStatus.ToString(),
                        NetworkTypes = device.DataClasses.ToString(),
                        SimIccId = configuration.Status == AsyncStatus.Completed ? configuration.GetResults().Uicc?.SimIccId : null,
                        SimPinLocked = device.NetworkDeviceStatus == NetworkDeviceStatus.DeviceLocked
                    });
                }
            }
            catch (Exception)
            {
                // Any failure, from enumerating accounts to reading a device field, returns null,
                // the same result as having no modem.
                return null;
            }

            // An empty list becomes null, so callers should test for null rather than Count.
            return interfaces.Count == 0 ? null : interfaces;
        }

        /// <summary>
        /// 最初のモバイル ブロードバンド インターフェースを取得する。
        /// </summary>
        /// <returns>インターフェース。モデムが無ければnull。</returns>
        public static MobileBroadbandInterface GetMbiInfo2()
        {
            // Returns null when GetMbiInfo returns null. After a timeout it returns the TimeOut
            // marker, whose DeviceModel is null.
            return GetMbiInfo()?.FirstOrDefault();
        }
    }
}

// Stand-in for the WinRT mobile broadband API (Windows.Networking.NetworkOperators) that WwanInfo calls.
// The PC's modems are the "[Modem]" sections of mbn.txt in STUBS_DIR, one a modem; no file, no modem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using Windows.Foundation;

namespace Windows.Networking.NetworkOperators
{
    public enum NetworkDeviceStatus
    {
        DeviceNotReady = 0,
        DeviceReady = 1,
        SimNotInserted = 2,
        BadSim = 3,
        DeviceHardwareFailure = 4,
        AccountNotActivated = 5,
        DeviceLocked = 6,
        DeviceBlocked = 7
    }

    [Flags]
    public enum DataClasses
    {
        None = 0,
        Gprs = 1,
        Edge = 2,
        Umts = 4,
        Hsdpa = 8,
        Hsupa = 16,
        LteAdvanced = 32,
        NewRadioNonStandalone = 64,
        NewRadioStandalone = 128
    }

    internal static class ModemData
    {
        public static List<Dictionary<string, string>> All() =>
            StubData.Read("mbn.txt").Where(s => s.Key == "Modem").Select(s => s.Value).ToList();

        public static Dictionary<string, string> By(string key, string value) =>
            All().First(m => m[key] == value);
    }

    public sealed class MobileBroadbandAccount
    {
        private readonly Dictionary<string, string> _modem;

        private MobileBroadbandAccount(Dictionary<string, string> modem)
        {
            _modem = modem;
        }

        public static IReadOnlyList<string> AvailableNetworkAccountIds =>
            ModemData.All().Select(m => m["AccountId"]).ToList();

        public static MobileBroadbandAccount CreateFromNetworkAccountId(string networkAccountId) =>
            new MobileBroadbandAccount(ModemData.By("AccountId", networkAccountId));

        public MobileBroadbandDeviceInformation CurrentDeviceInformation => new MobileBroadbandDeviceInformation(_modem);

        public MobileBroadbandNetwork CurrentNetwork => new MobileBroadbandNetwork(_modem);
    }

    public sealed class MobileBroadbandDeviceInformation
    {
        private readonly Dictionary<string, string> _modem;

        internal MobileBroadbandDeviceInformation(Dictionary<string, string> modem)
        {
            _modem = modem;
        }

        public string DeviceId => _modem["DeviceId"];
        public string Manufacturer => _modem["Manufacturer"];
        public string Model => _modem["Model"];
        public string FirmwareInformation => _modem["FirmwareInformation"];
        public string SubscriberId => _modem["SubscriberId"];

        public IReadOnlyList<string> TelephoneNumbers =>
            _modem["TelephoneNumbers"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();

        public NetworkDeviceStatus NetworkDeviceStatus =>
            (NetworkDeviceStatus)Enum.Parse(typeof(NetworkDeviceStatus), _modem["NetworkDeviceStatus"]);

        public DataClasses DataClasses => (DataClasses)Enum.Parse(typeof(DataClasses), _modem["DataClasses"]);
    }

    public sealed class MobileBroadbandNetwork
    {
        private readonly Dictionary<string, string> _modem;

        internal MobileBroadbandNetwork(Dictionary<string, string> modem)
        {
            _modem = modem;
        }

        public string AccessPointName => _modem["AccessPointName"];
    }

    public sealed class MobileBroadbandModem
    {
        private readonly string _deviceId;

        private MobileBroadbandModem(string deviceId)
        {
            _deviceId = deviceId;
        }

        public static MobileBroadbandModem FromId(string deviceId) => new MobileBroadbandModem(deviceId);

        public IAsyncOperation<MobileBroadbandModemConfiguration> GetCurrentConfigurationAsync() =>
            new AsyncOperation<MobileBroadbandModemConfiguration>(Task.Run(() =>
                new MobileBroadbandModemConfiguration(new MobileBroadbandUicc(ModemData.By("DeviceId", _deviceId)["SimIccId"]))));
    }

    public sealed class MobileBroadbandModemConfiguration
    {
        internal MobileBroadbandModemConfiguration(MobileBroadbandUicc uicc)
        {
            Uicc = uicc;
        }

        public MobileBroadbandUicc Uicc { get; }
    }

    public sealed class MobileBroadbandUicc
    {
        internal MobileBroadbandUicc(string simIccId)
        {
            SimIccId = simIccId;
        }

        public string SimIccId { get; }
    }
}

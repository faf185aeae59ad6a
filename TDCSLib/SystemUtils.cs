/*
 * Reads hardware facts for the report classes. Extensions provides null-tolerant string conversion
 * and dictionary lookup, which the readers use to turn WMI and registry values into text.
 * GetVendorSpecificInfo asks CsUtils.GetInfo for a capability word and a status word and sorts the
 * capability bits into a CS_ type code by testing them in a fixed order. For two of those types it
 * asks WwanInfo for the modem model to decide beep support. GetCpuInfo reads Win32_Processor
 * through WMI and maps its architecture code through a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TDCSLib
{
    public static class Extensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key,
            TValue defaultValue = default(TValue))
        {
            return dic.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Null becomes an empty string; anything else uses its own ToString.
        /// </summary>
        public static string ToSafeString(this object obj)
        {
            return (obj ?? string.Empty).ToString();
        }

        /// <summary>
        /// Null becomes defaultValue. Callers pass numeric text such as "0" so that int.Parse
        /// always gets a string.
        /// </summary>
        public static string ToStringOrDefault(this object obj, string defaultValue)
        {
            return (obj ?? defaultValue).ToString();
        }
    }

    public static class SystemUtils
    {
        /// <summary>
        /// These are the codes stored in VendorSpecificInfo.PelvitiaCsType.
        /// </summary>
        private const int CS_NONE = 0;
        private const int CS_WWAN140 = 1;
        private const int CS_UNKNOWN = 2;
        private const int CS_MUTE_WWAN = 3;
        private const int CS_DTS_WWAN = 4;
        private const int CS_MUTE_DTS = 5;
        private const int CS_TT3_DTS = 6;

        /// <summary>
        /// Bits of the capability word. TT3_CONNECTED (0x28) and WAN_DTR (0x18) both contain
        /// DTS_CONNECTED (0x08), which is why the branches test them before it.
        /// </summary>
        private const ushort SUPPORTED = 0x4000;
        private const ushort MUTEWARE_FUNCTION_BIT = 0x8000;
        private const ushort TT3_CONNECTED = 0x0028;
        private const ushort WAN_DTR = 0x0018;
        private const ushort DTS_CONNECTED = 0x0008;
        private const ushort WAN_TRANSFER = 0x0004;

        /// <summary>
        /// Bits of the status word. SC_ACTIVATED shares the value 0x4000 with SUPPORTED but is
        /// tested against csStatus, not csCapability.
        /// </summary>
        private const ushort SC_ACTIVATED = 0x4000;
        private const ushort DEVICE_STATUS_ENABLE = 0x8000;
        private const ushort IN_PROGRESS = 0x0100;

        /// <summary>
        /// 装置特有情報を取得する。
        /// </summary>
        /// <returns>装置特有情報。</returns>
        public static VendorSpecificInfo GetVendorSpecificInfo()
        {
            ushort csCapability = 0;
            ushort csStatus = 0;
            ushort dtsCapability = 0;
            var deviceInfo = new VendorSpecificInfo();
            try
            {
                // A zero return is handled as no capability, and the ref values are not examined.
                var errNo = CsUtils.GetInfo(ref csCapability, ref csStatus, ref dtsCapability);
                if (errNo == 0)
                {
                    deviceInfo.PelvitiaCsSupport = false;
                    deviceInfo.PelvitiaCsType = CS_NONE;
                    deviceInfo.PelvitiaCsActivated = false;
                }
                else if ((csCapability & SUPPORTED) != 0)
                {
                    // SUPPORTED is tested before the 0x8000 bit, so any capability with 0x4000 set
                    // becomes type 1 whatever its other bits. Activation for this type comes from
                    // SC_ACTIVATED.
                    deviceInfo.PelvitiaCsSupport = false;
                    deviceInfo.PelvitiaCsType = CS_WWAN140;
                    deviceInfo.PelvitiaCsActivated = ((csStatus & SC_ACTIVATED) != 0);
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else if ((csCapability & (MUTEWARE_FUNCTION_BIT | TT3_CONNECTED)) == (MUTEWARE_FUNCTION_BIT | TT3_CONNECTED))
                {
                    // Branch order settles overlapping words. 0x8018 fails this test (0x8018 &
                    // 0x8028 = 0x8008) and matches WAN_DTR below as type 5, while 0x8028 stops
                    // here as type 6. The capability text for 0x8018 is 1000000000011000.
                    deviceInfo.PelvitiaCsSupport = true;
                    deviceInfo.PelvitiaCsType = CS_TT3_DTS;
                    deviceInfo.PelvitiaCsActivated = (csStatus & DEVICE_STATUS_ENABLE) == DEVICE_STATUS_ENABLE;
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;
                    deviceInfo.PelvitiaCsBeepSupport = true;
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else if ((csCapability & (MUTEWARE_FUNCTION_BIT | WAN_DTR)) == (MUTEWARE_FUNCTION_BIT | WAN_DTR))
                {
                    deviceInfo.PelvitiaCsSupport = true;
                    deviceInfo.PelvitiaCsType = CS_MUTE_DTS;
                    deviceInfo.PelvitiaCsActivated = (csStatus & DEVICE_STATUS_ENABLE) == DEVICE_STATUS_ENABLE;
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;
                    deviceInfo.PelvitiaCsBeepSupport = true;
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else if ((csCapability & (MUTEWARE_FUNCTION_BIT | DTS_CONNECTED)) == (MUTEWARE_FUNCTION_BIT | DTS_CONNECTED))
                {
                    deviceInfo.PelvitiaCsSupport = true;
                    deviceInfo.PelvitiaCsType = CS_DTS_WWAN;
                    deviceInfo.PelvitiaCsActivated = (csStatus & DEVICE_STATUS_ENABLE) == DEVICE_STATUS_ENABLE;
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;

                    // Beep support here depends on the modem model, which triggers the WWAN query
                    // with its wait of up to five seconds per modem.
                    deviceInfo.PelvitiaCsBeepSupport = IsBeepSupportedModem();
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else if ((csCapability & (MUTEWARE_FUNCTION_BIT | WAN_TRANSFER)) == (MUTEWARE_FUNCTION_BIT | WAN_TRANSFER))
                {
                    deviceInfo.PelvitiaCsSupport = true;
                    deviceInfo.PelvitiaCsType = CS_MUTE_WWAN;
                    deviceInfo.PelvitiaCsActivated = (csStatus & DEVICE_STATUS_ENABLE) == DEVICE_STATUS_ENABLE;
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;
                    deviceInfo.PelvitiaCsBeepSupport = IsBeepSupportedModem();
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else if ((csCapability & MUTEWARE_FUNCTION_BIT) == MUTEWARE_FUNCTION_BIT)
                {
                    // 0x8000 without any of the sub-bits above gives type 2 with support false,
                    // but activation is still read from the status word.
                    deviceInfo.PelvitiaCsSupport = false;
                    deviceInfo.PelvitiaCsType = CS_UNKNOWN;
                    deviceInfo.PelvitiaCsActivated = (csStatus & DEVICE_STATUS_ENABLE) == DEVICE_STATUS_ENABLE;
                    deviceInfo.PelvitiaCsInProgress = (csStatus & IN_PROGRESS) == IN_PROGRESS;
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }
                else
                {
                    deviceInfo.PelvitiaCsSupport = false;
                    deviceInfo.PelvitiaCsType = CS_NONE;
                    deviceInfo.PelvitiaCsActivated = false;
                    deviceInfo.PelvitiaCsInProgress = false;
                    deviceInfo.PelvitiaCsCapability = Convert.ToString(csCapability, 2);
                }

                // This runs after whichever branch matched. An exception from GetInfo skips it and
                // leaves the value null.
                deviceInfo.PelvitiaCsActivationSim = Common.CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameFjActivationSim, string.Empty).ToSafeString();
            }
            catch (Exception)
            {
            }

            // After an exception, the fields set before it are returned and the rest keep their
            // defaults.
            return deviceInfo;
        }

        /// <summary>
        /// WWANモジュールがビープに対応する機種（EM7431、EM9191）か？モデムが無ければfalse。
        /// </summary>
        private static bool IsBeepSupportedModem()
        {
            // Only the first interface is checked. No modem, a failed query and the TimeOut marker
            // all give a null model and so return false. The two model strings are matched as
            // substrings.
            var mbiInfo = WwanInfo.GetMbiInfo2();
            return mbiInfo?.DeviceModel != null && (mbiInfo.DeviceModel.Contains("EM7431") || mbiInfo.DeviceModel.Contains("EM9191"));
        }

        /// <summary>
        /// CPU情報を取得する。
        /// </summary>
        /// <returns>CPU情報。</returns>
        public static ProcessorInfo GetCpuInfo()
        {
            var cpuInfo = new ProcessorInfo();

            // Each Win32_Processor instance overwrites cpuInfo, so with several processors the
            // result describes the last one enumerated.
            using (var mos = new ManagementClass("Win32_Processor"))
            {
                using (var moc = mos.GetInstances())
                {
                    foreach (var obj in moc)
                    {
                        cpuInfo.Name = obj["Name"].ToSafeString();
                        cpuInfo.Caption = obj["Caption"].ToSafeString();
                        // Missing counts become "0" before parsing. A non-numeric value would
                        // throw, and nothing here catches it.
                        cpuInfo.PhysicalCore = int.Parse(obj["NumberOfCores"].ToStringOrDefault("0"));
                        cpuInfo.LogicalCores = int.Parse(obj["NumberOfLogicalProcessors"].ToStringOrDefault("0"));
                        // A null Architecture becomes 65535, which is not in the dictionary, so it
                        // reads as Unknown, as does any unlisted code.
                        cpuInfo.Architecture = ProcessorArchitectureDic
                            .GetOrDefault(ushort.Parse(obj["Architecture"].ToStringOrDefault("65535")), "Unknown");

                        // Each management object is disposed as soon as it has been read; the
                        // using blocks dispose the collection and the class.
                        obj.Dispose();
                    }
                }
            }

            return cpuInfo;
        }

        /// <summary>
        /// プロセッサーアーキテクチャーの辞書。
        /// </summary>
        private static readonly Dictionary<ushort, string> ProcessorArchitectureDic = new Dictionary<ushort, string>
        {
            {0, "x86"},
            {1, "MIPS"},
            {2, "Alpha"},
            {3, "PowerPC"},
            {5, "ARM"},
            {6, "ia64"},
            {9, "x64"},
            {12, "ARM64"}
        };
    }
}

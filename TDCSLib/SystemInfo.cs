using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Common;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace TDCSLib
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class SystemInfo
    {
        private readonly Dictionary<ushort, string> _chassisTypeDic = new Dictionary<ushort, string>() {
            { 0, "Unknown" },
            { 1, "Other" },
            { 2, "Unknown" },
            { 3, "Desktop" },
            { 4, "Low Profile Desktop" },
            { 5, "Pizza Box" },
            { 6, "Mini Tower" },
            { 7, "Tower" },
            { 8, "Portable" },
            { 9, "Laptop" },
            { 10, "Notebook" },
            { 11, "Hand Held" },
            { 12, "Docking Station" },
            { 13, "All in One" },
            { 14, "Sub Notebook" },
            { 15, "Space-saving" },
            { 16, "Lunch Box" },
            { 17, "Main Server Chassis" },
            { 18, "Expansion Chassis" },
            { 19, "SubChassis"},
            { 20, "Bus Expansion Chassis" },
            { 21, "Peripheral Chassis" },
            { 22, "RAID Chassis" },
            { 23, "Rack Mount Chassis" },
            { 24, "Sealed-case PC" },
            { 25, "Multi-system chassis" },
            { 26, "Compact PCI" },
            { 27, "Advanced TCA" },
            { 28, "Blade" },
            { 29, "Blade Enclosure" },
            { 30, "Tablet" },
            { 31, "Convertible" },
            { 32, "Detachable" },
            { 33, "IoT Gateway" },
            { 34, "Embedded PC" },
            { 35, "Mini PC" },
            { 36, "Stick PC" }
        };

        private readonly Dictionary<ushort, string> _memoryFormFactorDic = new Dictionary<ushort, string>()
        {
            { 0, "Unknown" },
            { 1, "Other" },
            { 2, "SIP" },
            { 3, "DIP" },
            { 4, "ZIP" },
            { 5, "SOJ" },
            { 6, "Proprietary" },
            { 7, "SIMM" },
            { 8, "DIMM" },
            { 9, "TSOP" },
            { 10, "PGA" },
            { 11, "RIMM" },
            { 12, "SODIMM" },
            { 13, "SRIMM" },
            { 14, "SMD" },
            { 15, "SSMP" },
            { 16, "QFP" },
            { 17, "TQFP" },
            { 18, "SOIC" },
            { 19, "LCC" },
            { 20, "PLCC" },
            { 21, "BGA" },
            { 22, "FPBGA" },
            { 23, "LGA" }
        };

        private readonly Dictionary<ushort, string> _memoryTypeDic = new Dictionary<ushort, string>()
        {
            { 0, "Unknown" },
            { 1, "Other" },
            { 2, "Unknown" },
            { 3, "DRAM" },
            { 4, "EDRAM" },
            { 5, "VRAM" },
            { 6, "SRAM" },
            { 7, "RAM" },
            { 8, "ROM" },
            { 9, "FLASH" },
            { 10, "EEPROM" },
            { 11, "FEPROM" },
            { 12, "EPROM" },
            { 13, "CDRAM" },
            { 14, "3DRAM" },
            { 15, "SDRAM" },
            { 16, "SGRAM" },
            { 17, "RDRAM" },
            { 18, "DDR" },
            { 19, "DDR2" },
            { 20, "DDR2 FB-DIMM" },
            { 21, "Reserved" },
            { 22, "Reserved" },
            { 23, "Reserved" },
            { 24, "DDR3" },
            { 25, "FBD2" },
            { 26, "DDR4" },
            { 27, "LPDDR" },
            { 28, "LPDDR2" },
            { 29, "LPDDR3" },
            { 30, "LPDDR4" },
            { 31, "Logical non-volatile device" },
            { 32, "HBM" },
            { 33, "HBM2" },
            { 34, "DDR5" },
            { 35, "LPDDR5" },
            { 36, "HBM3" },
            { 37, "Reserved" },
        };

        private readonly Dictionary<ushort, string> _busTypeDic = new Dictionary<ushort, string>()
        {
            { 0, "Unknown" },
            { 1, "SCSI"},
            { 2, "ATAPI"},
            { 3, "ATA"},
            { 4, "IEEE 1394"},
            { 5, "Serial Storage Architecture (SSA)"},
            { 6, "Fibre Channel"},
            { 7, "USB"},
            { 8, "RAID" },
            { 9, "iSCSI" },
            { 10, "SAS" },
            { 11, "SATA" },
            { 12, "SD" },
            { 13, "MMC" },
            { 14, "Reserved" },
            { 15, "File Backed Virtual" },
            { 16, "Storage Spaces" },
            { 17, "NVMe" },
            { 18, "Reserved" }
        };

        private readonly Dictionary<ushort, string> _partitionStyleDic = new Dictionary<ushort, string>()
        {
            {0, "Unknown" },
            {1, "MBR" },
            {2, "GPT" }
        };

        private readonly Dictionary<ushort, string> _mediaTypeDic = new Dictionary<ushort, string>()
        {
            { 0, "Unspecified" },
            { 3, "HDD" },
            { 4, "SSD" },
            { 5, "Storage Class Memory(SCM)" }
        };

        [JsonProperty(PropertyName = "TimeStamp")]
        public DateTime TimeStamp { get => DateTime.UtcNow; }

        [JsonProperty(PropertyName = "HostName")]
        public string HostName { get => Dns.GetHostName(); }

        [JsonProperty(PropertyName = "UUID")]
        public string Uuid { get => CommonUtils.GetUuid(); }

        [JsonProperty(PropertyName = "PCInfo")]
        public PcInfo PcInformation
        {
            get
            {
                PcInfo pc = new PcInfo();

                ManagementClass sys = new ManagementClass("Win32_SystemEnclosure");
                ManagementObjectCollection res = sys.GetInstances();
                foreach (ManagementObject s in res)
                {
                    pc.AssetTag = s["SMBIOSAssetTag"].ToSafeString();

                    foreach (ushort t in (ushort[])s["ChassisTypes"])
                    {
                        pc.FormFactor = _chassisTypeDic.GetOrDefault(t, "Unknown");
                    }
                    s.Dispose();
                }
                res.Dispose();
                sys.Dispose();

                sys = new ManagementClass("Win32_ComputerSystem");
                res = sys.GetInstances();
                foreach (ManagementObject s in res)
                {
                    pc.Name = s["Name"].ToSafeString();
                    pc.Model = s["Model"].ToSafeString();
                    pc.Vendor = s["Manufacturer"].ToSafeString();
                    s.Dispose();
                }
                res.Dispose();
                sys.Dispose();

                sys = new ManagementClass("Win32_BIOS");
                res = sys.GetInstances();
                foreach (ManagementObject s in res)
                {
                    pc.Serial = s["SerialNumber"].ToSafeString();
                    s.Dispose();
                }
                res.Dispose();
                sys.Dispose();

                return pc;

            }
        }

        [JsonProperty(PropertyName = "BIOSInfo")]
        public BiosInfo BiosInformation
        {
            get
            {
                BiosInfo bios = new BiosInfo();

                ManagementClass sys = new ManagementClass("Win32_BIOS");
                ManagementObjectCollection res = sys.GetInstances();

                foreach (ManagementObject s in res)
                {
                    bios.Version = s["SMBIOSBIOSVersion"].ToSafeString();
                    bios.ReleaseDate = s["ReleaseDate"].ToSafeString();

                    string ecMajor = s["EmbeddedControllerMajorVersion"].ToStringOrDefault("0");
                    string ecMinor = s["EmbeddedControllerMinorVersion"].ToStringOrDefault("0");
                    bios.EcFirmwareVer = $"{ecMajor}.{ecMinor}";

                    string smbiosMajor = s["SMBIOSMajorVersion"].ToStringOrDefault("0");
                    string smbiosMinor = s["SMBIOSMinorVersion"].ToStringOrDefault("0");
                    bios.SmbiosVer = $"{smbiosMajor}.{smbiosMinor}";

                    s.Dispose();
                }

                res.Dispose();
                sys.Dispose();

                return bios;
            }
        }

        [JsonProperty(PropertyName = "OSInfo")]
        public OperatingSystemInfo OsInfo
        {
            get
            {
                OperatingSystemInfo os = new OperatingSystemInfo();

                ManagementClass sys = new ManagementClass("Win32_OperatingSystem");
                ManagementObjectCollection res = sys.GetInstances();
                foreach (ManagementObject s in res)
                {
                    os.Name = s["Caption"].ToSafeString();
                    os.Version = s["Version"].ToSafeString();
                    string utc = s["LastBootUpTime"].ToSafeString();
                    os.LastBootUpTime = ManagementDateTimeConverter.ToDateTime(utc).ToUniversalTime();

                    s.Dispose();
                }

                res.Dispose();
                sys.Dispose();

                os.Architecture = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
                os.UefiBoot = CheckIfUefiBoot(PhysicalDrives);
                var osVersion = Environment.OSVersion;

                // Windows 8 or above
                if (osVersion.Platform == PlatformID.Win32NT && osVersion.Version >= new Version("6.2"))
                {
                    //check if AOAC enabled
                    os.IsAoacEnabled = CommonUtils.IsInstantGoSupport();

                    //check fast shutdown
                    int hiberbootEnabled = int.Parse(CommonUtils.GetRegistryValue(@"SYSTEM\ControlSet001\Control\Session Manager\Power",
                                                                                        "HiberbootEnabled", 0).ToString());
                    os.IsHiberbootEnabled = hiberbootEnabled != 0;

                    //check if SecureBoot enabled
                    if (os.UefiBoot)
                    {
                        int secureBootEnabled = int.Parse(CommonUtils.GetRegistryValue(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                                                                                       "UEFISecureBootEnabled", 0).ToString());
                        os.IsSecureBootEnabled = secureBootEnabled != 0;
                    }
                    else
                    {
                        os.IsSecureBootEnabled = false;
                    }
                }
                else
                {
                    os.IsAoacEnabled = false;
                    os.IsHiberbootEnabled = false;
                    os.IsSecureBootEnabled = false;
                }

                os.ReleaseId = string.Empty;
                os.EditionId = string.Empty;

                using (RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey regCV = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (regCV != null)
                    {
                        if (osVersion.Version >= new Version("10.0.0"))
                        {
                            os.ReleaseId = regCV.GetValue("ReleaseId").ToSafeString();
                            if (string.IsNullOrEmpty(os.ReleaseId))
                            {
                                os.ReleaseId = "RTM"; //Win10 RTM doesn't have release id
                            }
                            else if (os.ReleaseId == "2009") //Win10 21H1
                            {
                                os.ReleaseId = regCV.GetValue("DisplayVersion").ToSafeString();
                            }
                        }
                        os.EditionId = regCV.GetValue("EditionID").ToSafeString();
                    }
                }

                return os;
            }
        }

        private bool CheckIfUefiBoot(List<PhysicalDriveInfo> drives)
        {   
            foreach (PhysicalDriveInfo drive in drives)
            {
                if (drive.BootedFromThisDrive && drive.PartitionTableType == "GPT")
                {
                    return true;
                }
            }
            return false;
        }
        
        [JsonProperty(PropertyName = "ProcessorInfo")]
        public ProcessorInfo CpuInfo { get => SystemUtils.GetCpuInfo(); }

        [JsonProperty(PropertyName = "MemoryInfo")]
        public MemInfo MemoryInfo
        {
            get
            {
                MemInfo memInfo = new MemInfo();

                ManagementClass sys = new ManagementClass("Win32_PhysicalMemory");
                using (ManagementObjectCollection res = sys.GetInstances())
                {
                    int totalMem = 0;
                    foreach (ManagementObject s in res)
                    {
                        int memGb = (int)(ulong.Parse(s["Capacity"].ToStringOrDefault("0")) / Math.Pow(1024, 3));
                        memInfo.MemoryType = _memoryTypeDic.GetOrDefault(ushort.Parse(s["SMBIOSMemoryType"].ToStringOrDefault("65535")), "Unknown");
                        memInfo.ClockSpeed = s["ConfiguredClockSpeed"].ToStringOrDefault("0");

                        totalMem += memGb;
                        s.Dispose();
                    }

                    memInfo.TotalAmount = totalMem;
                }

                sys.Dispose();

                return memInfo;
            }
        }

        [JsonProperty(PropertyName = "LogicalDriveInfo")]
        public List<LogicalDriveInfo> LogicalDrives
        {
            get
            {
                return DriveInfo.GetDrives()
                                .Where(d => d.IsReady).Select(d => new LogicalDriveInfo
                                {
                                    DriveLetter = d.Name,
                                    FileSystem = d.DriveFormat,
                                    VolumeName = d.VolumeLabel,
                                    Size = string.Format("{0:F2}", d.TotalSize / Math.Pow(1024, 3)),
                                    FreeSpace = string.Format("{0:F2}", d.AvailableFreeSpace / Math.Pow(1024, 3))
                                })
                                .ToList();
            }
        }

        [JsonProperty(PropertyName = "PhysicalDriveInfo")]
        public List<PhysicalDriveInfo> PhysicalDrives
        {
            get
            {
                List<PhysicalDriveInfo> drives = new List<PhysicalDriveInfo>();

                ManagementScope scope = new ManagementScope(@"\\.\root\microsoft\windows\storage");
                scope.Connect();

                ManagementObjectSearcher queryObj1 = new ManagementObjectSearcher("SELECT * FROM MSFT_PhysicalDisk")
                {
                    Scope = scope
                };
                ManagementObjectSearcher queryObj2 = new ManagementObjectSearcher("SELECT * FROM MSFT_Disk")
                {
                    Scope = scope
                };

                ManagementObjectCollection phyDrives = queryObj1.Get();
                ManagementObjectCollection diskDrives = queryObj2.Get();

                foreach (ManagementObject d in phyDrives)
                {
                    string uniqueId = d["UniqueId"].ToSafeString();

                    //some drive doesn't provide serial number info when busType is NVMe, so AdapterSerialNumber is used instead
                    ushort busType = ushort.Parse(d["BusType"].ToStringOrDefault("65535"));
                    string busTypeStr = _busTypeDic.GetOrDefault(busType, "Unknown");

                    string serial = (busType == 17) ? d["AdapterSerialNumber"].ToSafeString() :
                                                      d["SerialNumber"].ToSafeString();

                    ushort mediaType = ushort.Parse(d["MediaType"].ToStringOrDefault("65535"));
                    string mediaTypeStr = _mediaTypeDic.GetOrDefault(mediaType, "Unknown");

                    string model = d["Model"].ToSafeString();
                    ulong cap = ulong.Parse(d["Size"].ToStringOrDefault("0"));
                    string size = string.Format("{0:F2}", cap / Math.Pow(1024, 3));
                    string firmwareRev = d["FirmwareVersion"].ToSafeString();
                    string loc = d["PhysicalLocation"].ToSafeString();

                    bool bootFromDisk = false;
                    ushort pst = 65535;

                    foreach (ManagementObject drive in diskDrives)
                    {
                        string duId = drive["UniqueId"].ToSafeString();
                        string location = drive["Location"].ToSafeString();

                        if ((!string.IsNullOrEmpty(duId) && duId == uniqueId) ||
                            (!string.IsNullOrEmpty(location) && location == loc))
                        {
                            bootFromDisk = bool.Parse(drive["BootFromDisk"].ToStringOrDefault("False"));
                            pst = ushort.Parse(drive["PartitionStyle"].ToStringOrDefault("65535"));
                        }
                    }

                    string pstStr = _partitionStyleDic.GetOrDefault(pst, "Unknown");

                    PhysicalDriveInfo driveInfo = new PhysicalDriveInfo
                    {
                        Model = model,
                        Size = size,
                        SerialNumber = serial,
                        FirmwareRevision = firmwareRev,
                        MediaType = mediaTypeStr,
                        BusType = busTypeStr,
                        BootedFromThisDrive = bootFromDisk,
                        PartitionTableType = pstStr
                    };

                    drives.Add(driveInfo);
                }

                return drives;
            }
        }

        [JsonProperty(PropertyName = "NICInfo")]
        public List<NicInfo> Adapters
        {
            get
            {
                List<NicInfo> nics = new List<NicInfo>();

                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                        (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                        (!adapter.Description.Contains("Personal Area Network")) &&
                        (!adapter.Description.Contains("Virtual")))
                    {
                        byte[] macBytes = adapter.GetPhysicalAddress().GetAddressBytes();
                        string macAddr = string.Empty;

                        for (int i = 0; i < macBytes.Length; i++)
                        {
                            macAddr += macBytes[i].ToString("X2");

                            if (i != macBytes.Length - 1)
                            {
                                macAddr += "-";
                            }
                        }

                        NicInfo nic = new NicInfo()
                        {
                            MacAddress = macAddr,
                            AdapterName = adapter.Description
                        };

                        nics.Add(nic);
                    }
                }

                return nics;
            }
        }

        [JsonProperty(PropertyName = "ConnectionInfo")]
        public ConnectionInfo ConnectionInformation
        {
            get
            {
                ConnectionInfo info = new ConnectionInfo()
                {
                    Gateway = new List<string>(),
                    Dns = new List<string>()
                };

                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((adapter.OperationalStatus == OperationalStatus.Up) &&
                        (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                        (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                        (!adapter.Description.Contains("Personal Area Network")) &&
                        (!adapter.Description.Contains("Virtual")))
                    {
                        var adapterProperties = adapter.GetIPProperties();

                        if (adapterProperties != null)
                        {
                            IPv4InterfaceProperties ipv4Properties = adapterProperties.GetIPv4Properties();

                            info.IsDhcpEnabled = ipv4Properties.IsDhcpEnabled;

                            info.AdapterName = adapter.Description;

                            foreach (UnicastIPAddressInformation ipAddr in adapterProperties.UnicastAddresses)
                            {
                                if (ipAddr.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    info.Ip = ipAddr.Address.ToString();
                                    info.Subnet = ipAddr.IPv4Mask.ToString();

                                    break;
                                }
                            }

                            foreach (GatewayIPAddressInformation gw in adapterProperties.GatewayAddresses)
                            {
                                if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    info.Gateway.Add(gw.Address.ToString());
                                }
                            }

                            foreach (IPAddress dns in adapterProperties.DnsAddresses)
                            {
                                if (dns.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    info.Dns.Add(dns.ToString());
                                }
                            }

                            break;
                        }
                    }
                }

                return info;
            }
        }

        [JsonProperty(PropertyName = "LogonUsers")]
        public List<string> CurrentLogonUsers
        {
            get
            {
                List<string> users = new List<string>();

                ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2",
                                                                              "SELECT * FROM Win32_ComputerSystem");

                ManagementObjectCollection queryCol = query.Get();
                
                foreach (ManagementObject mo in queryCol)
                {
                    string user = mo["UserName"].ToSafeString();
                    if (user == string.Empty)
                    {
                        users.Add("No user is logged in.");
                        break;
                    }

                    users.Add(user);
                }

                query.Dispose();

                return users;
            }
        }

        [JsonProperty(PropertyName = "ClientVer")]
        public string ClientVer { get => Assembly.GetExecutingAssembly().GetName().Version.ToString(); }

        [JsonProperty(PropertyName = "MobileBroadbandInfo", NullValueHandling = NullValueHandling.Ignore)]
        public List<MobileBroadbandInterface> MobileBroadbandInfo
        {
            get
            {
                List<MobileBroadbandInterface> mbi = WwanInfo.GetMbiInfo();

                if (mbi != null)
                {
                    while (mbi.Count > 0 && mbi[0].Manufacturer == "TimeOut")
                    {
                        Thread.Sleep(500);
                        mbi = WwanInfo.GetMbiInfo();
                    }
                }

                return mbi;
            }
        }

        [JsonProperty(PropertyName = "VendorSpecificInfo")]
        public VendorSpecificInfo VendorInfo
        {
            get { return SystemUtils.GetVendorSpecificInfo(); }
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class NicInfo
    {
        [JsonProperty(PropertyName = "MACAddress")]
        public string MacAddress { get; set; }

        [JsonProperty(PropertyName = "AdapterName")]
        public string AdapterName { get; set; }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    public class PcInfo
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "Model")]
        public string Model { get; set; }

        [JsonProperty(PropertyName = "Manufacturer")]
        public string Vendor { get; set; }

        [JsonProperty(PropertyName = "Serial")]
        public string Serial { get; set; }

        [JsonProperty(PropertyName = "AssetTag")]
        public string AssetTag { get; set; }

        [JsonProperty(PropertyName = "FormFactor")]
        public string FormFactor { get; set; }
    }
}

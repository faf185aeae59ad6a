using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TDCSLib
{
    [XmlRoot(ElementName = "Settings")]
    public class PolicySettings
    {
        [XmlElement(ElementName = "GeoFence")]
        public List<Location> GeoFence;
        public string PolicyId { get; set; }

        public int Policies { get; set; }

        public string DefaultGateway { get; set; }

        public string Ssid { get; set; }

        [XmlElement(ElementName = "OffHour")]
        public List<Period> OffHour;
        public double SsidWaitPeriod { get; set; }

        public int PassMiss { get; set; }

        public string LockMessage1 { get; set; }

        public string LockMessage2 { get; set; }

        public string UnlockKey { get; set; }

        public string UninstallPass { get; set; }

        public bool UseOffHour { get; set; }
        
        [JsonProperty("WifiChecktype")]
        [XmlElement(ElementName = "WifiChecktype")]
        public int WifiChecktype { get; set; }
        public int TimerLockHour { get; set; }
    }

    public class Location
    {
        [XmlElement(ElementName = "Latitude")]
        public double Latitude { get; set; }

        [XmlElement(ElementName = "Longitude")]
        public double Longitude { get; set; }

        [XmlElement(ElementName = "Radius")]
        public double Radius { get; set; }

        [XmlElement(ElementName = "Bypass")]
        public bool Bypass { get; set; }
    }

    public class Period
    {
        [XmlElement(ElementName = "StartTime")]
        public Nullable<DateTime> StartTime { get; set; }

        [XmlElement(ElementName = "EndTime")]
        public Nullable<DateTime> EndTime { get; set; }
    }

    public class PolicyUtils
    {
        public static PolicySettings GetDefaultPalams()
        {
            return new PolicySettings()
            {
                Policies = 0,
                DefaultGateway = string.Empty,
                Ssid = string.Empty,
                GeoFence = new List<Location>(),
                WifiChecktype = 0,
                LockMessage1 = string.Empty,
                LockMessage2 = string.Empty,
                UnlockKey = string.Empty,
                UninstallPass = string.Empty,
                UseOffHour = false,
                OffHour = new List<Period>()
            };
        }
    }
}

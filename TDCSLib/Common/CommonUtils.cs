using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Common
{
    /// <summary>
    /// TDCSの各プログラムが使う共通機能（レジストリはHKLM）。
    /// </summary>
    public static class CommonUtils
    {
        private static readonly Regex FqdnPattern = new Regex(
            @"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z][A-Za-z0-9-]{0,62}$");

        public static object GetRegistryValue(string subKey, string valueName, object defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
            }
        }

        public static void SetRegistryValue(string subKey, string valueName, object value, RegistryValueKind kind)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value, kind);
            }
        }

        public static void DeleteRegistryValue(string subKey, string valueName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        public static bool CheckRegistryValueExistence(RegistryHive hive, RegistryView view, string subKey, string valueName)
        {
            return GetRegistryValueKind(hive, view, subKey, valueName) != RegistryValueKind.None;
        }

        /// <returns>値の種類。キーか値が無ければNone。</returns>
        public static RegistryValueKind GetRegistryValueKind(RegistryHive hive, RegistryView view, string subKey, string valueName)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(subKey, false))
            {
                if (key == null || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                {
                    return RegistryValueKind.None;
                }
                return key.GetValueKind(valueName);
            }
        }

        /// <summary>
        /// SMBIOSのUUID（WMI Win32_ComputerSystemProduct）。
        /// </summary>
        public static string GetUuid()
        {
            using (var mc = new ManagementClass("Win32_ComputerSystemProduct"))
            using (var moc = mc.GetInstances())
            {
                foreach (ManagementObject mo in moc)
                {
                    return mo["UUID"].ToString();
                }
            }
            return string.Empty;
        }

        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static void AppendText(string path, string text, Encoding encoding)
        {
            File.AppendAllText(path, text, encoding);
        }

        /// <summary>
        /// InstantGo（Modern Standby）に対応しているか？
        /// </summary>
        public static bool IsInstantGoSupport()
        {
            return GetRegistryValue(@"SYSTEM\CurrentControlSet\Control\Power", "CsEnabled", 0).ToString() == "1";
        }

        public static bool IsNetworkConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <returns>終了させたプロセスがあればtrue。</returns>
        public static bool KillProcesses(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                process.Kill();
                process.Dispose();
            }
            return processes.Length > 0;
        }

        public static bool IsFqdn(string name)
        {
            return !string.IsNullOrEmpty(name) && FqdnPattern.IsMatch(name);
        }

        public static bool IsIpAddress(string address)
        {
            return IPAddress.TryParse(address ?? string.Empty, out var parsed) && parsed.ToString() == address;
        }

        public static void SystemRestart()
        {
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }
    }
}

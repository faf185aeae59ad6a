using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TDCSLib;

namespace LoadNativeDll_ELNOTIA
{
    /// <summary>
    /// CLEARSUREの種類（Capabilityのビットから）。
    /// </summary>
    public enum ElnotiaClearSureType
    {
        None = 0,
        Lite = 1,
        EC = 2,
        EC_less = 3,
        BECO = 4,
        BECO_Enhance = 5
    }

    /// <summary>
    /// アクティベーション状態（Statusのビットから）。
    /// </summary>
    public enum ElnotiaClearSureActivationStatus
    {
        Inactivated,
        Activated,
        Inactivated_InProgress,
        Activated_InProgress
    }

    /// <summary>
    /// fbiosuty.dll（CLEARSURE BIOSインターフェース）をCsUtilsと同じく使う。
    /// </summary>
    internal static class ElnotiaUty
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint PFN_SETCOMMAND(byte[] command, uint size, ref ushort status, ref ushort error);

        [StructLayout(LayoutKind.Sequential)]
        public struct InfoData
        {
            public ushort wCapability;
            public ushort wStatus;
            public ushort wScriptVersion;
        }

        private const uint ErrorSuccess = 0;
        private const uint ErrorNoDevice = 1;

        // Capability
        private const ushort CAP_EC_LESS = 0x8000;
        private const ushort CAP_EC = 0x4000;
        private const ushort CAP_LITE = 0x2000;
        private const ushort CAP_FEATURE_REVISION = 0x000C;
        private const ushort CAP_BECO_ENHANCE = 0x0008;
        private const ushort CAP_BECO = 0x0004;

        // Status
        private const ushort STATUS_ACTIVATED = 0x8000 | 0x4000 | 0x2000; // EC less 3G / 3G / Lite
        private const ushort STATUS_IN_PROGRESS = 0x0100;

        // Commands: command number, structure version, checksum (all bytes add up to 0), then the fields.
        private const ushort CommandActivate = 0x1000;
        private const ushort CommandInactivate = 0x1001;
        private const ushort StructureVersion = 1;
        private const int ChecksumOffset = 4;
        private const uint FlagUpdate = 0x00000001;

        public static uint GetInfo(ref InfoData infoData)
        {
            return CsUtils.GetInfo(ref infoData.wCapability, ref infoData.wStatus, ref infoData.wScriptVersion) == 1
                ? ErrorSuccess : ErrorNoDevice;
        }

        public static ElnotiaClearSureType ParseClearSureType(ushort capability)
        {
            if ((capability & CAP_EC_LESS) != 0)
            {
                switch (capability & CAP_FEATURE_REVISION)
                {
                    case CAP_BECO_ENHANCE: return ElnotiaClearSureType.BECO_Enhance;
                    case CAP_BECO: return ElnotiaClearSureType.BECO;
                    default: return ElnotiaClearSureType.EC_less;
                }
            }
            if ((capability & CAP_EC) != 0)
            {
                return ElnotiaClearSureType.EC;
            }
            return (capability & CAP_LITE) != 0 ? ElnotiaClearSureType.Lite : ElnotiaClearSureType.None;
        }

        public static ElnotiaClearSureActivationStatus ParseActivationStatus(ushort status)
        {
            var activated = (status & STATUS_ACTIVATED) != 0;
            if ((status & STATUS_IN_PROGRESS) != 0)
            {
                return activated ? ElnotiaClearSureActivationStatus.Activated_InProgress : ElnotiaClearSureActivationStatus.Inactivated_InProgress;
            }
            return activated ? ElnotiaClearSureActivationStatus.Activated : ElnotiaClearSureActivationStatus.Inactivated;
        }

        /// <summary>
        /// FCToolがアクティベーションできるのはEC lessの系統（EC less / BECO / BECO Enhance）。
        /// </summary>
        public static bool IsSupportClearSureType(ElnotiaClearSureType type)
        {
            return type == ElnotiaClearSureType.EC_less || type == ElnotiaClearSureType.BECO || type == ElnotiaClearSureType.BECO_Enhance;
        }

        /// <summary>
        /// アクティベーション コマンド（CommandDebug3のActivation Parameters）とスクリプトを送る。
        /// </summary>
        public static uint SetActivateCommand(bool bUpdate, string smsNo, string password, string model, string serial,
            string hddSerial, string pinCode, string smsEncryptionKey, ref byte[] data)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                WriteHeader(writer, CommandActivate);
                WriteField(writer, password, 64);
                writer.Write(bUpdate ? FlagUpdate : 0u);
                WriteField(writer, model, 64);
                WriteField(writer, serial, 32);
                WriteField(writer, hddSerial, 64);
                WriteField(writer, "", 128); // Info_Message_us
                WriteField(writer, "", 128); // Info_Message_jp
                WriteField(writer, pinCode, 16);
                WriteField(writer, smsNo, 32);
                writer.Write((uint)data.Length); // AT_Command_Length
                WriteField(writer, smsEncryptionKey, 32);
                writer.Write(data);
                writer.Flush();
                return SendCommand(stream.ToArray());
            }
        }

        /// <summary>
        /// インアクティベーション コマンド（パスコード）を送る。
        /// </summary>
        public static uint SetInactivateCommand(string password)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                WriteHeader(writer, CommandInactivate);
                WriteField(writer, password, 64);
                writer.Flush();
                return SendCommand(stream.ToArray());
            }
        }

        private static void WriteHeader(BinaryWriter writer, ushort command)
        {
            writer.Write(command);
            writer.Write(StructureVersion);
            writer.Write((byte)0);
        }

        /// <summary>
        /// ASCII、NUL終端、固定長。
        /// </summary>
        private static void WriteField(BinaryWriter writer, string value, int size)
        {
            var field = new byte[size];
            var bytes = Encoding.ASCII.GetBytes(value ?? "");
            Array.Copy(bytes, field, Math.Min(bytes.Length, size - 1));
            writer.Write(field);
        }

        private static uint SendCommand(byte[] command)
        {
            command[ChecksumOffset] = unchecked((byte)-command.Sum(b => b));

            IntPtr hDll = CsUtils.LoadFjBiosUty();
            if (hDll == IntPtr.Zero)
            {
                return ErrorNoDevice;
            }

            try
            {
                var pfnSetCommand = (PFN_SETCOMMAND)Marshal.GetDelegateForFunctionPointer(
                    CsUtils.GetProcAddress(hDll, "GABI_FJMISC_SetBspfCommand_V2"), typeof(PFN_SETCOMMAND));
                ushort status = 0;
                ushort error = 0;
                return pfnSetCommand(command, (uint)command.Length, ref status, ref error);
            }
            finally
            {
                CsUtils.FreeLibrary(hDll);
            }
        }
    }
}

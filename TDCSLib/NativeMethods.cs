using System.Runtime.InteropServices;

namespace TDCSLib
{
    /// <summary>
    /// fbiosuty.dllのGABI_FJMISC_GetBspfInfo_V2が返すCLEARSURE情報。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GabiFjMiscGetBspfInfoV2
    {
        public ushort wCapability;
        public ushort wStatus;
        public ushort wScriptVersion;
    }

    /// <summary>
    /// RtlGetVersionのOSVERSIONINFOW。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OsVersionInfoW
    {
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public uint dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }

    internal static class NativeMethods
    {
        [DllImport("ntdll")]
        internal static extern uint RtlGetVersion(ref OsVersionInfoW versionInfo);
    }
}

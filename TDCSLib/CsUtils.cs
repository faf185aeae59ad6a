using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TDCSLib
{
    public static class CsUtils
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string lpFileName);

        [DllImport("kernel32")]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32")]
        internal static extern bool FreeLibrary(IntPtr hModule);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint PFN_GETINFO(ref GabiFjMiscGetBspfInfoV2 bspfInfo, ref ushort status, ref ushort error);

        internal static IntPtr LoadFjBiosUty()
        {
            string pathFjBiosUtl = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\\fbiosuty.dll";
            return LoadLibrary(pathFjBiosUtl);
        }

        private static int GetInfoImpl(IntPtr hDll, ref ushort pCap, ref ushort pStatus, ref ushort pScriptVer)
        {
            if (hDll == IntPtr.Zero)
            {
                return 0;
            }

            PFN_GETINFO pfnGetInfo = (PFN_GETINFO)Marshal.GetDelegateForFunctionPointer(
                GetProcAddress(hDll, "GABI_FJMISC_GetBspfInfo_V2"),
                typeof(PFN_GETINFO)
            );

            GabiFjMiscGetBspfInfoV2 bspfInfoData = new GabiFjMiscGetBspfInfoV2();
            ushort outStatus = 0;
            ushort outError = 0;
            uint ret = pfnGetInfo(ref bspfInfoData, ref outStatus, ref outError);

            if (ret != 0)
            {
                return 0; 
            }

            pCap = bspfInfoData.wCapability;
            pStatus = bspfInfoData.wStatus;
            pScriptVer = bspfInfoData.wScriptVersion;
            return 1; 
        }

        public static int GetInfo(ref ushort pCap, ref ushort pStatus, ref ushort pScriptVer)
        {
            IntPtr hDll = LoadFjBiosUty();
            if (hDll == IntPtr.Zero)
            {
                return 0;
            }

            int result = GetInfoImpl(hDll, ref pCap, ref pStatus, ref pScriptVer);
            FreeLibrary(hDll);
            return result;
        }

        public static int ActivateClearSure(string arguments)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return 9999;
            }

            int result;
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = System.IO.Path.Combine(".", "FCTool.exe"),
                Arguments = arguments
            };

            using (Process proc = new Process())
            {
                proc.StartInfo = startInfo;
                proc.Start();
                proc.WaitForExit();
                result = proc.ExitCode;
            }

            return result;
        }

        public static int DeactivateClearSure()
        {
            int result;
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = System.IO.Path.Combine(".", "FCTool.exe"),
                Arguments = "cmd=Inactivate InactivateCode=" + DateTime.Today.ToString("yyyyMMdd")
            };

            using (Process proc = new Process())
            {
                proc.StartInfo = startInfo;
                proc.Start();
                proc.WaitForExit();
                result = proc.ExitCode;
            }

            return result;
        }
    }
}

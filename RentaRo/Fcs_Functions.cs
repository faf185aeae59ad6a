/*
 * Reads hardware facts through WMI and uses them to pick an OS generation and a disk serial
 * number. GetOsType turns the OS build number into a coarse enum, and GetDiskSerialNumber uses
 * that result to choose a query. On Windows 7 it reads the first Win32_DiskDrive serial. On later
 * systems it uses GetDiskSerial_NVMe, which walks the Storage namespace's physical disks and reads
 * the serial field that fits the bus type, retrying once after a second if nothing comes back.
 * Failures are logged through DebugUty and show up as an empty string, not an exception.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Management;

namespace RentaRo
{
    public static class Fcs_Functions
    {
        /// <summary>
        /// Only equality is tested on these values in the shown code, so their spacing carries no
        /// meaning here.
        /// </summary>
        public enum OS_Type { Windows_7 = 10, Windows_8 = 20, Windows_10 = 30, Windows_11 = 40}

        static public OS_Type GetOsType()
        {
            var str = CalnoRex.UtyFunc.GetWmiString("Win32_OperatingSystem", "BuildNumber");
            // An empty WMI result becomes 0, which falls into the first branch and reports
            // Windows_7. A non-numeric string would make int.Parse throw out of this method.
            var buildnum = (str == "" ? 0 : int.Parse(str));
            // The thresholds are checked in ascending order, so each branch covers a half-open
            // range. For example, 9600 gives Windows_8, 19045 gives Windows_10 and 22631 gives
            // Windows_11.
            if (buildnum < 9200)
            {
                // Win7 or earlier
                return (OS_Type.Windows_7);
            }
            else if (buildnum < 10240)
            {
                // Win8 or 8.1
                return (OS_Type.Windows_8);
            }
            else if (buildnum < 22000)
            {
                // Win10
                return (OS_Type.Windows_10);
            }
            else
            {
                // Win11
                return (OS_Type.Windows_11);
            }
        }

        static public string GetDiskSerialNumber()
        {
            string strSerialNo = "";
            // GetOsType runs a WMI query each time, so every call here costs one extra query
            // before the disk lookup.
            if (GetOsType() == OS_Type.Windows_7)
            {
                //For Windows 7
                strSerialNo = CalnoRex.UtyFunc.GetWmiString("Win32_DiskDrive", "SerialNumber");
            }
            else
            {
                //For Windows 8.x, Windows 10 etc
                strSerialNo = GetDiskSerial_NVMe();
                // Only one retry is made, after a one-second pause. If both attempts return empty,
                // the caller receives "".
                if(strSerialNo=="")
                {
                    CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Error: DiskSerialNumberForElnotia");
                    System.Threading.Thread.Sleep(1000);
                    strSerialNo = GetDiskSerial_NVMe();
                }
            }
            return strSerialNo;
        }

        // NVMe対応版
        static public string GetDiskSerial_NVMe()
        {
            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "Enter");
            string strDiskSn = "";
            //BusType 
            //      NVMe : 17 
            //      SATA :  11 
            //      UNKNOWN: 0

            try
            {
                // Uses a full WMI path of the form namespace:class. The query therefore reaches
                // the Storage namespace, which GetWmiString cannot address.
                using (ManagementClass mc = new ManagementClass(@"\\.\Root\Microsoft\Windows\Storage:MSFT_PhysicalDisk"))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        // Disks are visited in enumeration order, and the first disk that reaches
                        // a break decides the result.
                        foreach (ManagementObject mo in moc)
                        {
                            if (mo.Properties["BusType"].Value != null)
                            {
                                String chkstr = mo.Properties["BusType"].Value.ToString();
                                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.debug, "BusType:" + chkstr);

                                // Bus type 7 is skipped so that the next disk is tried.
                                if (chkstr == "7") //Virtual Storeage
                                {
                                    //キャプチャボードがドライブとして認識されているケース?
                                    //Virtual Machineの可能性も
                                    continue;
                                }
                                else if (chkstr == "17")// NVMe
                                {
                                    // If AdapterSerialNumber is null, ToString throws, the general
                                    // catch below handles it, and the method returns "".
                                    strDiskSn = mo.Properties["AdapterSerialNumber"].Value.ToString();
                                    int spaceAt = strDiskSn.IndexOf(' ');
                                    // Truncates at the first space. For example, "ABC123 XYZ"
                                    // becomes "ABC123". A string with no space (-1) or one that
                                    // starts with a space (0) is kept whole.
                                    if (spaceAt <= 0)
                                    {
                                        // idx -1は見つからず・ 0は空白から始まる 
                                        break;
                                    }
                                    else
                                    {
                                        strDiskSn = strDiskSn.Substring(0, spaceAt);
                                        break;
                                    }
                                }
                                else
                                {
                                    //Win7以前は SATA いまどきSATA で、Win7動かないマシン無いはず
                                    strDiskSn = mo.Properties["SerialNumber"].Value.ToString();
                                    break;
                                }
                            }
                            // Reached only when BusType is null, because every non-null path ends
                            // in continue or break. The loop then moves on to the next disk.
                            CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "BusType:null");
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "ManagementException:" + e.Message + " " + e.ErrorCode.ToString());
            }
            catch (Exception e)
            {
                CalnoRex.DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Exception:" + e.Message);
            }
            return strDiskSn;
        }
    }

}

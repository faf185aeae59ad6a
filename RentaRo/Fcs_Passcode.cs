using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Management;
using CalnoRex;

namespace RentaRo
{
    public class Fcs_Passcode
    {
        /// <summary>
        /// Get a passcode for ELNOTIA
        /// </summary>
        /// <returns>passcode string</returns>
        public static string GeneratePasscode(Boolean bElnotiaOriginalMode = false)  // ICA-625 追加
        {
            // When the flag is set, the MD5 scheme of FcsOriginal_Passcode is used. Otherwise the
            // value is a SHA-256 hash over the machine UUID.
            if( bElnotiaOriginalMode )  // ICA-625 追加
            {
                return FcsOriginal_Passcode.GeneratePasscode();  // ICA-625 追加
            }

            string uuid = GetUuid();
            // The 64 hex digits of SHA-256 are cut to their last 32, so this passcode is always 32
            // characters long.
            return RightString(ComputeSha256Hash("obfccl" + uuid), 32).ToUpper();
        }

        /// <summary>
        /// Get a key for SMS encryption
        /// </summary>
        /// <returns>passcode string</returns>
        public static string GenerateSmsEncryptionKey(Boolean bElnotiaOriginalMode = false)  // ICA-625 追加
        {
            if( bElnotiaOriginalMode )  // ICA-625 追加
            {
                return FcsOriginal_Passcode.GenerateSmsEncryptionKey();  // ICA-625 追加
            }
            // Always uses the SHA-256 passcode. The first 16 characters are hex digits 33 to 48 of
            // the full hash.
            return GeneratePasscode().Substring(0, 16);
        }

        /// <summary>
        /// Get SHA256 string
        /// </summary>
        /// <returns>hash value (string)</returns>
        static private string ComputeSha256Hash(string message)
        {
            // UTF-8 bytes formatted with X2 give 64 uppercase hex digits for any input.
            byte[] srcs = System.Text.Encoding.UTF8.GetBytes(message);

            using (var algorithm = new SHA256CryptoServiceProvider())
            {
                var strRet = "";
                var hash = algorithm.ComputeHash(srcs);
                for (int i = 0; i < hash.Length; i++)
                {
                    strRet += string.Format("{0:X2}", hash[i]);
                }
                return strRet;
            }
        }

        /// <summary>
        /// Get rightstring from string
        /// </summary>
        /// <returns>right part (string)</returns>
        static private string RightString(string str, uint len)
        {
            // A null string gives an empty string, and a string no longer than len comes back
            // whole. For example, length 64 with len 32 returns characters 32 to 63.
            if (str == null) {
                return "";
            }
            if (str.Length <= len) {
                return str;
            }
            return str.Substring(str.Length - (int)len, (int)len);
        }

        /// <summary>
        /// Get Uuid
        /// </summary>
        /// <returns>string</returns>
        static public string GetUuid()
        {
            // Only the first instance's UUID is read. If there are no instances, or WMI fails, the
            // result is empty.
            string uuid = string.Empty;

            try
            {
                using (ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            uuid = mo.Properties["UUID"].Value.ToString();
                            break;
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "ManagementException:" + e.Message + " " + e.ErrorCode.ToString());
            }
            catch (Exception e)
            {
                DebugUty.WriteLine(CalnoRex.DebugUty.LEVEL.error, "Exception:" + e.Message);
            }
            return uuid;
        }
    }


    /// <summary>
    /// Scheme used when the flag is set. It yields 32 uppercase hex digits from MD5.
    /// </summary>
    public class FcsOriginal_Passcode  // ICA-625 追加
    {
        /// <summary>
        /// Get a passcode for ELNOTIA
        /// </summary>
        /// <returns>passcode string</returns>
        static public string GeneratePasscode()
        {
            var productname = CalnoRex.UtyFunc.GetWmiString("Win32_ComputerSystemProduct", "Name");
            var biosserialnumber = CalnoRex.UtyFunc.GetWmiString("Win32_BIOS", "SerialNumber");
            // Both values are trimmed and joined by a literal "0", so "A" and "B" hash the string
            // "A0B".
            var strSrc = productname.Trim() + "0" + biosserialnumber.Trim();
            // ASCII encoding turns every non-ASCII character into '?' before hashing, so values
            // that differ only in such characters give the same passcode.
            return ComputeMD5Hash(strSrc);
        }

        /// <summary>
        /// Get a key for SMS encryption
        /// </summary>
        /// <returns>passcode string</returns>
        static public string GenerateSmsEncryptionKey()
        {
            // The first 16 of the 32 MD5 hex digits, which are the first eight hash bytes.
            return GeneratePasscode().Substring(0, 16);
        }

        /// <summary>
        /// Get MD5 string
        /// </summary>
        /// <returns>hash value (string)</returns>
        static private string ComputeMD5Hash(string message)
        {
            // Create a new instance of the MD5 object.
            using (MD5 md5Hash = MD5.Create())
            {
                // Byte array representation of source string
                var sourceBytes = System.Text.Encoding.ASCII.GetBytes(message);

                // Generate hash value(Byte Array) for input data
                var hashBytes = md5Hash.ComputeHash(sourceBytes);

                // Convert hash byte array to string
                var builder = new StringBuilder();
                for (int cnt = 0; cnt < hashBytes.Length; cnt++)
                {
                    builder.Append(hashBytes[cnt].ToString("X2"));
                }

                // Return the hexadecimal string.
                return builder.ToString();
            }
        }
    }
}

/*
 * Maps each ActionFactor value to an English display string by using the enum's integer value as
 * an index into a fixed array of names.
 */
namespace TDCSLib
{
    public static class ActionFactorExt
    {
        private static readonly string[] DisplayNames =
        {
            "Unknown",
            "Default Gateway Address",
            "SSID",
            "Location",
            "USB Key",
            "Recovered Condition",
            "Wrong Logon Password",
            "Lost Network Connection",
            "SD Card",
            "Off Hour",
            "Remote Lock",
            "Remote Wipe",
            "Remote Unlock",
            "Internal inconsistency was found",
            "Lock Timeout",
            "Connected to unauthorized WiFi network",
            "Polling Timeout",
            "Remote Command",
            "Temporary Unlock",
            "Unregistered",
            "SuperKey",
            "Removed unlock key",
            "SIM Card is Removed",
            "SIM Card is Replaced",
            "WWAN Adapter Error"
        };

        public static string DisplayName(this ActionFactor actionFactor)
        {
            // The array holds 25 names, so this works only while ActionFactor values run 0 to 24
            // in the same order as the array. Any other value throws IndexOutOfRangeException.
            return DisplayNames[(int)actionFactor];
        }
    }
}

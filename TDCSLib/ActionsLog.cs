/*
 * Maps each TdCsActionsType value to a display string by array index.
 */
namespace TDCSLib
{
    public static class TdCsActionsTypeExt
    {
        private static readonly string[] DisplayNames =
        {
            "Unknown",
            "HID Lock",
            "HID Unlock",
            "System Shutdown",
            "Erase Data",
            "Removed WiFi profile",
            "Removed BitLocker Key Protectors",
            "Other"
        };

        public static string DisplayName(this TdCsActionsType actionType)
        {
            // The array has eight entries, so values outside 0 to 7 throw
            // IndexOutOfRangeException.
            return DisplayNames[(int)actionType];
        }
    }
}

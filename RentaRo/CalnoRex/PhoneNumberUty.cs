namespace CalnoRex
{
    /// <summary>
    /// 電話番号の変換（国際番号 "+CC..." と国内番号）。
    /// </summary>
    internal static class PhoneNumberUty
    {
        /// <summary>
        /// 2桁の国番号（1と7は1桁、それ以外は3桁）。
        /// </summary>
        private static readonly string[] TwoDigitCountryCodes =
        {
            "20", "27", "30", "31", "32", "33", "34", "36", "39", "40", "41", "43", "44", "45", "46", "47", "48", "49",
            "51", "52", "53", "54", "55", "56", "57", "58", "60", "61", "62", "63", "64", "65", "66",
            "81", "82", "84", "86", "90", "91", "92", "93", "94", "95", "98"
        };

        public static bool IsInternationalNumber(string number)
        {
            return number.StartsWith("+");
        }

        /// <returns>"+CC"。国際番号でなければ""。</returns>
        public static string PickupInternationalNumberPart(string number)
        {
            if (!IsInternationalNumber(number) || number.Length < 2)
            {
                return "";
            }
            if (number[1] == '1' || number[1] == '7')
            {
                return number.Substring(0, 2);
            }
            if (number.Length >= 3 && System.Array.IndexOf(TwoDigitCountryCodes, number.Substring(1, 2)) >= 0)
            {
                return number.Substring(0, 3);
            }
            return number.Length >= 4 ? number.Substring(0, 4) : "";
        }

        /// <summary>
        /// 国際番号は国内番号（北米以外はトランク プレフィックス0を付ける）に、
        /// 国内番号は国際番号（0で始まれば日本、それ以外は北米）にする。
        /// </summary>
        public static string TransformPhoneNumber(string number)
        {
            if (IsInternationalNumber(number))
            {
                var countryCode = PickupInternationalNumberPart(number);
                var national = number.Substring(countryCode.Length);
                return countryCode == "+1" ? national : "0" + national;
            }
            if (number.StartsWith("0"))
            {
                return "+81" + number.Substring(1);
            }
            return number.StartsWith("1") ? "+" + number : "+1" + number;
        }

        /// <summary>
        /// 国際番号を日本からの国際電話の形（010 + 国番号 + 番号）にする。
        /// </summary>
        public static string TransformPhoneNumber010(string number)
        {
            return IsInternationalNumber(number) ? "010" + number.Substring(1) : number;
        }
    }
}

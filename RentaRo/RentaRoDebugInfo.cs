namespace RentaRo
{
    internal static class RentaRoDebugInfo
    {
        /// <summary>
        /// ログレベルのレジストリ値（HKLM\SOFTWARE\CalnoRex\TDCS）。
        /// </summary>
        private const string ValueNameLogLevel = "RentaRoLogLevel";

        /// <summary>
        /// ログレベルを取得する。
        /// </summary>
        /// <param name="defaultLevel">設定が無い、または不正なときのレベル。</param>
        public static CalnoRex.DebugUty.LEVEL GetLogSetting(CalnoRex.DebugUty.LEVEL defaultLevel)
        {
            var value = CalnoRex.UtyFunc.GetRegistryValue(TDCSLib.Consts.RegSubKeyTdCs, ValueNameLogLevel, defaultLevel.ToString());
            return CalnoRex.DebugUty.ToLevel(value.ToString(), defaultLevel);
        }
    }
}

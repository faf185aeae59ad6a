using TDCSLib;

namespace RentaRo
{
    /// <summary>
    /// CLEARSUREのスクリプト／SMSサーバーの接続先。
    /// </summary>
    internal static class TdcsServerInfo
    {
        public enum ApiType
        {
            script,
            smscommand
        }

        /// <summary>
        /// APIのURLを取得する。
        /// </summary>
        /// <param name="apiType">API。</param>
        /// <param name="serverName">サーバー名（空ならTDCSのPrimaryTargetServer、それも無ければ既定）。</param>
        /// <param name="fcclServer">true=メーカーのAPI（Basic認証）。</param>
        public static string GetServerApiUrl(ApiType apiType, string serverName, bool fcclServer)
        {
            var host = serverName != "" ? serverName :
                CalnoRex.UtyFunc.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePrimaryTargetServer, Defines.PrimePrimaryServer).ToString();
            var useSsl = bool.Parse(CalnoRex.UtyFunc.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameUseSsl, true).ToString());

            string path;
            if (fcclServer)
            {
                path = apiType == ApiType.script ? "/fccl/api/getscript" : "/fccl/api/createsms";
            }
            else
            {
                path = apiType == ApiType.script ? "/api/elnotia_getscript" : "/api/elnotia_createsms";
            }
            return (useSsl ? "https://" : "http://") + host + path;
        }
    }
}

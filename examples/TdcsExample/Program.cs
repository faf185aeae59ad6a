// The README's example: what the TDCS communication service does with TDCSLib, against the server the
// TDCS registry names (PrimaryTargetServer, UseSSL).
using System;
using System.IO;
using System.Net;
using Common;
using TDCSLib;

namespace TdcsExample
{
    internal static class Program
    {
        private const TdCsModule Module = TdCsModule.TdCsCommSvc;

        private static void Main()
        {
            var server = CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePrimaryTargetServer, Consts.PrimePrimaryServer).ToString();
            var secondary = CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameSecondaryTargetServer, server).ToString();
            var useSsl = bool.Parse(CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameUseSsl, true).ToString());

            Utils2.SaveProxyToXml(Utils2.GetOsProxySetting());
            var proxy = Utils2.LoadProxyFromXml();
            Console.WriteLine("Proxy: " + (proxy.NeedProxy ? proxy.ProxyServer + ":" + proxy.ProxyPort : "none"));

            Console.WriteLine("Registration: " + Utils2.SendRegistrationRequest(Module, server, useSsl, proxy, "AB12CD34", false));
            Console.WriteLine("Polling: " + Utils2.SendPollingRequest(Module, server, secondary, useSsl, proxy, false, CommonUtils.GetUuid()).HttpStatus);

            var policy = Utils2.ReceivePolicyData(Module, server, useSsl, proxy, false);
            if (policy != null)
            {
                Utils2.SetPolicy(policy, Module, false);
                Console.WriteLine("Policy " + policy.PolicyId + " stored under HKLM\\" + Consts.RegSubKeyTdCs + "\\" + Consts.ValueNamePolicyData);
            }

            Console.WriteLine("System information: " + Utils2.SendSystemInformation(Module, server, useSsl, proxy, false));

            var actionLog = Consts.ProgramDataPath + Consts.ActionLogFile;
            File.AppendAllText(actionLog, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + ",1," +
                TdCsActionsType.HidLock.DisplayName() + "," + ActionFactor.RemoteLock.DisplayName() + ",,," + Environment.NewLine);
            Console.WriteLine("Action log: " + Utils2.UploadActionLog(server, actionLog, proxy, useSsl, IPAddress.Any, Module, false));

            Console.WriteLine("SMS number: " + Utils2.ReceiveSmsNumber(Module, server, useSsl, proxy, false)?.SmsNumber);

            Utils2.UnRegister(SystemUtils.GetVendorSpecificInfo().PelvitiaCsActivated, Module, false);
            Console.WriteLine("Unregistered");
        }
    }
}

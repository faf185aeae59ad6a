using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TDCSLib;
using Xunit;

namespace TDCS.Tests
{
    public class ServerJobsTests
    {
        private const TdCsModule Module = TdCsModule.TdCsCommSvc;

        /// <summary>A proxy setting whose proxy is not there.</summary>
        private static ProxySetting DeadProxy() =>
            new ProxySetting { NeedProxy = true, ProxyServer = "127.0.0.1", ProxyPort = TdServerOnLoopback.FreePort() };

        /// <summary>Answers each request with the next of its answers (status, body) and records the paths asked.</summary>
        private sealed class Responder : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Responder(params (int Status, string Body)[] answers)
            {
                Server = "127.0.0.1:" + TdServerOnLoopback.FreePort();
                _listener.Prefixes.Add("http://" + Server + "/");
                _listener.Start();
                new Thread(() =>
                {
                    foreach (var answer in answers)
                    {
                        var context = _listener.GetContext();
                        Paths.Add(context.Request.Url.PathAndQuery);
                        var bytes = Encoding.UTF8.GetBytes(answer.Body);
                        context.Response.StatusCode = answer.Status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public string Server { get; }
            public List<string> Paths { get; } = new List<string>();
            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void RegistrationAndPollingAreRefusedByTheLicenceCheckEvenAfterTheProxyFallback()
        {
            using (new StandInFolder())
            using (var server = new TdServerOnLoopback())
            {
                Assert.Equal(HttpStatusCode.PaymentRequired,
                    Utils2.SendRegistrationRequest(Module, server.Server, false, Consts.NoProxy, "AB12CD34", false));
                Assert.Equal(HttpStatusCode.PaymentRequired,
                    Utils2.SendRegistrationRequest(Module, server.Server, false, DeadProxy(), "AB12CD34", false));

                var polling = Utils2.SendPollingRequest(Module, server.Server, server.Server, false, DeadProxy(), false, CommonUtils.GetUuid());
                Assert.Equal(HttpStatusCode.PaymentRequired, polling.HttpStatus);

                // asked over TLS, the secondary is not polled over plain HTTP: the plain server never answers
                var overTls = Utils2.SendPollingRequest(Module, server.Server, server.Server, true, Consts.NoProxy, false, CommonUtils.GetUuid());
                Assert.NotEqual(HttpStatusCode.PaymentRequired, overTls.HttpStatus);
            }
        }

        [Fact]
        public void PollingAnswersAreParsedAndAFailedPrimaryFallsBackToTheSecondary()
        {
            using (var primary = new Responder((200, "{\"DataCreation\":\"2026-12-01T09:30:00Z\",\"PollingInterval\":30,\"UploadInterval\":120}"),
                                               (204, ""), (200, "{broken"), (200, ""), (500, "")))
            using (var secondary = new Responder((200, "{\"PollingInterval\":15,\"UploadInterval\":60}")))
            {
                PollingData Poll() => Utils2.SendPollingRequest(Module, primary.Server, secondary.Server, false, Consts.NoProxy, false, "uuid-1");

                var data = Poll();
                Assert.Equal(HttpStatusCode.OK, data.HttpStatus);
                Assert.Equal(30, data.PollingInterval);
                Assert.Equal(120, data.UploadInterval);
                Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0), data.DataCreationUtc.Value.ToUniversalTime());
                Assert.Equal(primary.Server, data.RespondedServer);
                Assert.Equal("/api/polling?uuid=uuid-1", primary.Paths[0]);

                var noContent = Poll();
                Assert.Equal(HttpStatusCode.NoContent, noContent.HttpStatus);
                Assert.Equal(0, noContent.PollingInterval);

                var broken = Poll();
                Assert.Equal(HttpStatusCode.OK, broken.HttpStatus);
                Assert.Equal(int.MaxValue, broken.PollingInterval);

                var empty = Poll();
                Assert.Equal(HttpStatusCode.OK, empty.HttpStatus);
                Assert.Equal(int.MaxValue, empty.PollingInterval);

                var fallback = Poll();
                Assert.Equal(HttpStatusCode.OK, fallback.HttpStatus);
                Assert.Equal(15, fallback.PollingInterval);
                Assert.Equal(secondary.Server, fallback.RespondedServer);
            }
        }

        [Fact]
        public void ReceivedPolicyIsStoredEncryptedUnderPolicyData()
        {
            using (new StandInFolder())
            using (var server = new TdServerOnLoopback())
            {
                CommonUtils.DeleteRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePolicyData);

                var policy = Utils2.ReceivePolicyData(Module, server.Server, false, DeadProxy(), false);
                Assert.Equal("POLICY_2026_001", policy.PolicyId);
                Assert.Equal(35.6812, policy.GeoFence[0].Latitude);
                Utils2.SetPolicy(policy, Module, false);

                var stored = (byte[])CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePolicyData, null);
                var text = Encoding.UTF8.GetString(stored);
                Assert.DoesNotContain("UNLOCK-KEY-0001", text);
                Assert.Equal(0, Convert.FromBase64String(text).Length % 16);
            }

            using (var broken = new Responder((200, "{broken"), (200, "{broken")))
            {
                Assert.Null(Utils2.ReceivePolicyData(Module, broken.Server, false, Consts.NoProxy, false));
                Assert.Null(Utils2.ReceiveSmsNumber(Module, broken.Server, false, Consts.NoProxy, false));
            }
        }

        [Fact]
        public void SystemInformationSmsNumberAndActionLogReachTheServer()
        {
            using (var folder = new StandInFolder())
            using (var server = new TdServerOnLoopback())
            {
                var uuid = CommonUtils.GetUuid();
                Assert.Equal(HttpStatusCode.OK, Utils2.SendSystemInformation(Module, server.Server, false, Consts.NoProxy, false));
                var sysInfo = JObject.Parse(File.ReadAllText(folder.FileOf("sysinfo_" + uuid + ".json")));
                Assert.Equal(uuid, (string)sysInfo["UUID"]);
                Assert.Equal("EM7431", (string)sysInfo["MobileBroadbandInfo"][0]["Model"]);
                Assert.Equal(4, (int)sysInfo["VendorSpecificInfo"]["PelvitiaCSType"]);

                Assert.Equal("+818012340000", Utils2.ReceiveSmsNumber(Module, server.Server, false, Consts.NoProxy, false).SmsNumber);

                var log = folder.FileOf(Consts.ActionLogFile);
                File.WriteAllLines(log, new[]
                {
                    "2026/12/10 10:00:00,1,HID Lock,Remote Lock,35.68,139.76,10",
                    "2026/12/10 10:05:00,2,HID Unlock,Remote Unlock",
                    "not a date,3,Other,,,,",
                    "2026/12/10 10:10:00,4,System Shutdown,Lock Timeout,,,"
                });
                Assert.Equal(HttpStatusCode.OK, Utils2.UploadActionLog(server.Server, log, Consts.NoProxy, false, IPAddress.Any, Module, false));
                var rows = JArray.Parse(File.ReadAllText(folder.FileOf("actionlog_" + uuid + ".json")));
                Assert.Equal(2, rows.Count);
                Assert.Equal("HID Lock", (string)rows[0]["Content"]);
                Assert.Equal("Lock Timeout", (string)rows[1]["AdditionalInfo"]);
            }
        }

        [Fact]
        public void UnRegisterResetsTheSettingsClearsTheUninstallPasswordAndInactivates()
        {
            using (var folder = new StandInFolder())
            using (new TdServerOnLoopback())
            {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                Assert.Equal(0, TdServerOnLoopback.RunFcTool("cmd=Activate smsno=+818012340000").ExitCode);
                File.WriteAllText(folder.FileOf("fbiosuty.txt"), File.ReadAllText(folder.FileOf("fbiosuty.txt")).Replace("Status=0x81", "Status=0x80"));
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, "Registered", "true", RegistryValueKind.String);
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, "Polling", 30, RegistryValueKind.DWord);
                CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, "FjActivationSIM", "08012345678", RegistryValueKind.String);

                // as the installed program runs: its folder, with the separator that ends it, is the install directory
                var install = AppDomain.CreateDomain("install", null,
                    new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar });
                install.DoCallBack(UnRegisterActivatedPc);
                AppDomain.Unload(install);

                Assert.Equal("false", CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, "Registered", null));
                Assert.Equal(0, CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, "Polling", null));
                Assert.Equal("", CommonUtils.GetRegistryValue(Consts.RegSubKeyTdCs, "FjActivationSIM", null));
                Assert.Equal("SET CLEAR", File.ReadAllText(folder.FileOf("tdutils32.log")).Trim());
                Assert.Contains("Status=0x0140", File.ReadAllText(folder.FileOf("fbiosuty.txt")));
            }
        }

        private static void UnRegisterActivatedPc() => Utils2.UnRegister(true, Module, false);

        [Fact]
        public void ProxySettingRoundTripsThroughItsXmlFile()
        {
            var setting = new ProxySetting { NeedProxy = true, ProxyServer = "proxy.example.jp", ProxyPort = 8080 };
            Utils2.SaveProxyToXml(setting);

            var loaded = Utils2.LoadProxyFromXml();
            Assert.True(loaded.NeedProxy);
            Assert.Equal("proxy.example.jp", loaded.ProxyServer);
            Assert.Equal(8080, loaded.ProxyPort);

            File.WriteAllText(Consts.ProgramDataPath + Consts.OsProxyFile, "<broken");
            Assert.False(Utils2.LoadProxyFromXml().NeedProxy);
        }
    }
}

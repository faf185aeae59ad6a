// Stand-in for the vendor's servers: the TD server (registration, polling, policy, system info, action log,
// SMS number) and the CLEARSURE script/SMS server, one HttpListener on 127.0.0.1. Its data and what it
// stores are files in STUBS_DIR: tdserver.txt ([Server] SmsNumber, ScriptVersion), policy.json, and
// sysinfo_<uuid>.json / actionlog_<uuid>.json for what is posted.
// The licence check stays in force: every registration and every polling request is answered
// 402 PaymentRequired, always.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using StandIn;

namespace TdServer
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public StandInServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out var port))
            {
                Console.WriteLine("usage: TdServer.exe <port>");
                return 1;
            }
            using (new StandInServer(port))
            {
                Console.WriteLine("TD server stand-in on http://127.0.0.1:" + port + "/, data in " + StubData.PathOf(""));
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Reply(context.Response, HttpStatusCode.InternalServerError, e.Message);
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var server = StubData.Read("tdserver.txt").FirstOrDefault(s => s.Key == "Server").Value;
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);

            if (path == "/api/register" || path == "/api/polling")
            {
                Reply(context.Response, HttpStatusCode.PaymentRequired, "");
            }
            else if (path == "/api/unoconfig" && File.Exists(StubData.PathOf("policy.json")))
            {
                Reply(context.Response, HttpStatusCode.OK, File.ReadAllText(StubData.PathOf("policy.json")));
            }
            else if ((path.StartsWith("/api/sysinfo/") || path.StartsWith("/api/actionlog/")) && request.HttpMethod == "POST")
            {
                var parts = path.Split('/');
                File.WriteAllText(StubData.PathOf(parts[2] + "_" + Uri.UnescapeDataString(parts[3]) + ".json"), body);
                Reply(context.Response, HttpStatusCode.OK, "");
            }
            else if (path == "/api/elnotia_getsmsno" && server != null)
            {
                Reply(context.Response, HttpStatusCode.OK, new JObject { ["SMSNumber"] = server["SmsNumber"] }.ToString());
            }
            else if (path.StartsWith("/fccl/") && request.Headers["Authorization"] == null)
            {
                Reply(context.Response, HttpStatusCode.Unauthorized, "");
            }
            else if ((path == "/api/elnotia_getscript" || path == "/fccl/api/getscript") && server != null)
            {
                Reply(context.Response, HttpStatusCode.OK, GetScript(JObject.Parse(body), server["ScriptVersion"]).ToString());
            }
            else if (path == "/api/elnotia_createsms" || path == "/fccl/api/createsms")
            {
                Reply(context.Response, HttpStatusCode.OK, CreateSms(JObject.Parse(body)).ToString());
            }
            else
            {
                Reply(context.Response, HttpStatusCode.NotFound, "");
            }
        }

        /// <summary>
        /// The activation script: the SMS numbers the PC accepts commands from, its kind and PIN.
        /// </summary>
        private static JObject GetScript(JObject request, string scriptVersion)
        {
            if (string.IsNullOrEmpty((string)request["clearsure_pw"]) || string.IsNullOrEmpty((string)request["smsnumber1"]))
            {
                return new JObject { ["status_code"] = "101", ["message"] = "clearsure_pw and smsnumber1 are required." };
            }

            var script = new StringBuilder()
                .AppendLine("CLEARSURE-SCRIPT " + scriptVersion)
                .AppendLine("KIND=" + request["clearsure_kind"])
                .AppendLine("MODULE=" + request["module_name"] + " " + request["firmware_version"]);
            for (var i = 1; i <= 4; i++)
            {
                script.AppendLine("SMS" + i + "=" + request["smsnumber" + i]);
            }
            script.AppendLine("PIN=" + request["pin_number"]);

            return new JObject
            {
                ["status_code"] = "0",
                ["message"] = "OK",
                ["script_data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(script.ToString())),
                ["script_version"] = scriptVersion
            };
        }

        /// <summary>
        /// The SMS command: action, sequence and a MAC keyed with the PC's SMS encryption key.
        /// </summary>
        private static JObject CreateSms(JObject request)
        {
            var key = (string)request["sms_encryptkey"];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty((string)request["device_serial"]))
            {
                return new JObject { ["status_code"] = "201", ["message"] = "sms_encryptkey and device_serial are required." };
            }

            var command = "CS" + request["flag_a"] + request["flag_b"] + "#" + request["sequence_no"];
            using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(key)))
            {
                var mac = hmac.ComputeHash(Encoding.ASCII.GetBytes(command + request["device_serial"] + request["hdd_serial"]));
                var macText = BitConverter.ToString(mac, 0, 8).Replace("-", "");
                return new JObject { ["status_code"] = "0", ["message"] = "OK", ["sms_data"] = command + "#" + macText };
            }
        }

        private static void Reply(HttpListenerResponse response, HttpStatusCode status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = (int)status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

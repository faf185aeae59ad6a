/*
 * Talks to a management server over HTTP(S) and keeps the client's proxy and policy state on the
 * machine. Each public Send/Receive/Upload method first makes one attempt with the caller's proxy
 * setting. It makes a second, direct attempt only when a proxy was configured and the first result
 * is not accepted. Polling can go on to a secondary server as well. The private request builders
 * share one shape: pick http or https, build a URL with the client UUID, set a 15-second timeout,
 * apply or clear the proxy, and map WebException outcomes to HttpStatusCode values that the
 * wrappers branch on. Proxy settings round-trip through an XML file under ProgramDataPath, and
 * policies are stored encrypted in the registry. UnRegister resets that registry state, the
 * uninstall password and, optionally, the ClearSure activation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using Common;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using Microsoft.Win32;

namespace TDCSLib
{
    /// <summary>
    /// Utility functions for other CS applications
    /// </summary>
    public static class Utils2
    {
        /// <summary>
        /// Gets information of proxy settings in Internet Explorer
        /// </summary>
        /// <returns></returns>
        public static ProxySetting GetOsProxySetting()
        {
            // The instance created here is returned only when a proxy is found; the bypass branch
            // replaces it with the shared Consts.NoProxy value.
            ProxySetting proxy = new ProxySetting();

            // The fixed address is only a probe: the system proxy resolver is asked which proxy it
            // would use for it, and no request is sent.
            Uri uri = new Uri("http://www.google.com");
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(uri);
            // GetProxy returns the probe URI itself when the destination is bypassed or no proxy
            // is configured, and Uri's equality operator compares by value, so equality means a
            // direct connection.
            if (proxyUri == uri)
            {
                proxy = Consts.NoProxy;
            }
            else
            {
                proxy.NeedProxy = true;
                proxy.ProxyServer = proxyUri.Host.Replace(
                        "http://", string.Empty);
                proxy.ProxyPort = proxyUri.Port;
            }
            return proxy;
        }

        /// <summary>
        /// Load proxy setting from saved xml file
        /// </summary>
        /// <returns></returns>
        public static ProxySetting LoadProxyFromXml()
        {
            // The path is built by plain concatenation, so ProgramDataPath has to end with a
            // separator for the file to land inside that folder; SaveProxyToXml builds the same
            // path.
            string settingFile = Consts.ProgramDataPath + Consts.OsProxyFile;
            ProxySetting proxy;

            // A missing file is not an error; it falls through to the direct-connection default in
            // the else branch.
            if (CommonUtils.FileExists(settingFile))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ProxySetting));
                    XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
                    // With character checking off, the reader accepts characters that are not
                    // valid in XML instead of throwing on them while reading.
                    xmlReaderSettings.CheckCharacters = false;

                    using (StreamReader streamReader = new StreamReader(
                        settingFile, new UTF8Encoding(false)))
                    {
                        using (XmlReader xmlReader = XmlReader.Create(
                            streamReader, xmlReaderSettings))
                        {
                            // XmlSerializer reports malformed or mismatched content as
                            // InvalidOperationException, which is caught below; other failures,
                            // such as an I/O error while opening the file, are not caught and
                            // reach the caller.
                            proxy = (ProxySetting)serializer.Deserialize(xmlReader);
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // A file that cannot be deserialized yields the direct-connection default, so
                    // parse errors never leave the caller without a setting.
                    proxy = Consts.NoProxy;
                }
            }
            else
            {
                proxy = Consts.NoProxy;
            }
            return proxy;
        }

        /// <summary>
        /// Save proxy settings to xml file
        /// </summary>
        /// <param name="setting">Proxy settings</param>
        public static void SaveProxyToXml(ProxySetting setting)
        {
            // This is the same path LoadProxyFromXml reads, so a setting saved here is what the
            // next load returns.
            string outFile = Consts.ProgramDataPath + Consts.OsProxyFile;
            XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from writing
            // the default xsi and xsd namespace declarations on the root element.
            nameSpace.Add("", "");

            XmlSerializer serializer = new XmlSerializer(typeof(ProxySetting));

            // Passing append false overwrites any earlier file, and UTF8Encoding(false) writes no
            // byte order mark.
            using (StreamWriter streamWriter = new StreamWriter(
                outFile, false, new UTF8Encoding(false)))
            {
                serializer.Serialize(streamWriter, setting, nameSpace);
                streamWriter.Flush();
            }

            // On platforms other than Windows NT the file is still written, but its access list is
            // left as it is, because the ACL calls below are Windows-specific.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            // This grants read access to the Everyone account so processes under other accounts
            // can load the saved proxy setting. SetAccessRule replaces any existing allow rule for
            // that account instead of adding a second one.
            FileSystemAccessRule fileAccessRule = new FileSystemAccessRule(
                new NTAccount("Everyone"), FileSystemRights.Read, AccessControlType.Allow);
            FileSecurity fileSecurity = File.GetAccessControl(outFile);
            fileSecurity.SetAccessRule(fileAccessRule);

            // The modified rule takes effect only once the security object is written back to the
            // file here.
            File.SetAccessControl(outFile, fileSecurity);
        }

        /// <summary>
        /// Calls Polling methods
        /// </summary>
        /// <param name="module"></param>
        /// <param name="primaryTargetServer">Primary TDServer</param>
        /// <param name="secondaryTargetServer">Secondary TDServer</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        /// <param name="uuid"></param>
        /// <returns>Polling result(PollingData)</returns>
        public static PollingData SendPollingRequest(
            TdCsModule module, string primaryTargetServer, string secondaryTargetServer,
            bool useSsl, ProxySetting proxySetting, bool encryptDebugLog, string uuid)
        {
            // Try to connect to Primary server without specifying ip
            PollingData pollingResult = Polling(
                primaryTargetServer, proxySetting, useSsl,
                IPAddress.Any, module, encryptDebugLog, uuid);

            // The values 200, 204 and 402 count as answers from the server, and Polling reports
            // 402 for an unregistered client, so only other results lead to a retry. The direct
            // retry happens only if a proxy was used in the first place. For example, with a proxy
            // set and a first result of 408, the primary is polled again without the proxy.
            if ((proxySetting.NeedProxy) &&
                (pollingResult.HttpStatus != HttpStatusCode.OK &&
                 pollingResult.HttpStatus != HttpStatusCode.NoContent &&
                 pollingResult.HttpStatus != HttpStatusCode.PaymentRequired))
            {
                // If it was failed to connect by using proxy setting,
                // Try to connect to Primary server without proxy
                Utils.Verbose("SendPollingRequest: Failed to poll to Primary. Will try without proxy", module, encryptDebugLog);
                pollingResult = Polling(
                    primaryTargetServer, Consts.NoProxy, useSsl,
                    IPAddress.Any, module, encryptDebugLog, uuid);
            }

            // The status logged here is whichever primary attempt ran last, proxied or direct.
            Utils.Verbose("SendPollingRequest: HttpStatus(primaryServer)=" + pollingResult.HttpStatus.ToString(), 
                module, encryptDebugLog);

            // If it was failed to connect Primary Server, try connect to Secondary Server
            if (pollingResult.HttpStatus != HttpStatusCode.OK &&
                pollingResult.HttpStatus != HttpStatusCode.NoContent &&
                pollingResult.HttpStatus != HttpStatusCode.PaymentRequired)
            {
                // The secondary is first tried with the caller's own proxy setting, not with the
                // direct connection that may just have been used for the primary.
                Utils.Verbose("SendPollingRequest: Failed to poll to Primary without proxy. " +
                              "Will try to poll to Secondary.", module, encryptDebugLog);

                pollingResult = Polling(
                    secondaryTargetServer, proxySetting, useSsl,
                    IPAddress.Any, module, encryptDebugLog, uuid);

                // This check lists only 200 and 204, so a 402 from the secondary through the proxy
                // also leads to a direct retry. Worked trace: a proxy is set, the primary gives
                // 404 both times, and the secondary answers 200 through the proxy. That is three
                // Polling calls, and the result has RespondedServer set to the secondary.
                if ((proxySetting.NeedProxy) &&
                    (pollingResult.HttpStatus != HttpStatusCode.OK &&
                     pollingResult.HttpStatus != HttpStatusCode.NoContent))
                {
                    Utils.Verbose("SendPollingRequest: Failed to poll to Secondary. Will try without proxy", module, encryptDebugLog);
                    pollingResult = Polling(
                        secondaryTargetServer, Consts.NoProxy, useSsl,
                        IPAddress.Any, module, encryptDebugLog, uuid);
                }

                Utils.Verbose("SendPollingRequest: HttpStatus(secondaryServer)=" +
                              pollingResult.HttpStatus.ToString(), module, encryptDebugLog);
            }

            // The result is from whichever call ran last, so after a total failure it carries the
            // secondary's status. Up to four requests, each with a 15-second timeout, can run
            // before this returns.
            return pollingResult;
        }

        /// <summary>
        /// Calls UploadInfo methods
        /// </summary>
        /// <param name="module"></param>
        /// <param name="primaryTargetServer">Target server address</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        /// <returns>Upload result(HttpStatusCode)</returns>
        public static HttpStatusCode SendSystemInformation(
            TdCsModule module, string primaryTargetServer, bool useSsl,
            ProxySetting proxySetting, bool encryptDebugLog)
        {
            // Create information from system info
            SystemInfo sysInfo = new SystemInfo();

            // Try to send to Primary without specifying ip addr
            HttpStatusCode httpStatus = UploadInfo(
                primaryTargetServer, sysInfo, proxySetting, useSsl,
                IPAddress.Any, module, encryptDebugLog);

            // Specifying ip address by config by using proxy was failed
            if (proxySetting.NeedProxy &&
                httpStatus != HttpStatusCode.OK &&
                httpStatus != HttpStatusCode.NoContent)
            {
                // Try to Upload from Server without proxy
                httpStatus = UploadInfo(
                    primaryTargetServer, sysInfo, Consts.NoProxy,
                    useSsl, IPAddress.Any, module, encryptDebugLog);
            }

            // The same SystemInfo snapshot serves both attempts. Only 200 and 204 count as
            // success, so with a proxy configured any other status, including a 4xx from the
            // server, leads to one direct retry, and the last status is returned.
            return httpStatus;
        }

        /// <summary>
        /// Register to TD server
        /// </summary>
        /// <param name="module">TdCsModule</param>
        /// <param name="primaryTargetServer">Target server address</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="serial">CS product serial</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        /// <returns>Http status code of the registration</returns>
        public static HttpStatusCode SendRegistrationRequest(
            TdCsModule module, string primaryTargetServer, bool useSsl, 
            ProxySetting proxySetting, string serial, bool encryptDebugLog)
        {
            // Try to connect to Primary without specifying ip addr
            HttpStatusCode httpStatus = RegisterClient(
                primaryTargetServer, serial, proxySetting, useSsl,
                IPAddress.Any, module, encryptDebugLog);

            // Here 200 means registered, while 401, 404 and 402 are taken as definite server
            // answers and get no direct retry. The codes RegisterClient assigns for transport
            // failures (408, 400, 410, 502) do lead to one direct retry when a proxy was used.
            if (proxySetting.NeedProxy &&
                httpStatus != HttpStatusCode.OK &&
                httpStatus != HttpStatusCode.Unauthorized &&
                httpStatus != HttpStatusCode.NotFound &&
                httpStatus != HttpStatusCode.PaymentRequired)
            {
                // Retry to Register from Server without proxy
                httpStatus = RegisterClient(
                    primaryTargetServer, serial, Consts.NoProxy,
                    useSsl, IPAddress.Any, module, encryptDebugLog);
            }
            // The status returned is that of the last attempt made.
            return httpStatus;
        }


        /// <summary>
        /// Register to TD server
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="serialNumber">CS product serial number</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="specificAddress">Specific IP addres of source</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        /// <returns>Http status code of the registration</returns>
        private static HttpStatusCode RegisterClient(
            string targetServer, string serialNumber, ProxySetting proxySetting, bool useSsl, IPAddress specificAddress,
            TdCsModule module, bool encryptDebugLog)
        {
            // The scheme comes from useSsl, and the server string is inserted unchanged, so it may
            // carry a port, for example "host:8443".
            string httpProtocol = "http://";
            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // The UUID comes from CommonUtils.GetUuid rather than a parameter. Uri.EscapeUriString
            // escapes spaces and non-ASCII characters but leaves reserved characters such as & and
            // = as they are.
            string targetUrl = httpProtocol + targetServer +
                "/api/register?uuid=" + Uri.EscapeUriString(Common.CommonUtils.GetUuid()) + 
                "&serial=" + Uri.EscapeUriString(serialNumber);
            Utils.Verbose("RegisterClient: targetUrl=" + targetUrl, module, encryptDebugLog);

            HttpStatusCode statusCode;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(targetUrl));
            // The 15000 ms limit covers GetResponse. When it expires, the failure arrives as
            // WebExceptionStatus.Timeout and is mapped to 408 below.
            request.Timeout = 15000;

            // Binding to a chosen local address applies only when the caller passes something
            // other than IPAddress.Any.
            if (!specificAddress.Equals(IPAddress.Any))
            {
                // MaxServicePointIdleTime is a process-wide static in milliseconds, read when a
                // service point is created. At 100 ms, idle pooled connections, and the local
                // binding they carry, close soon after use.
                ServicePointManager.MaxServicePointIdleTime = 100;
                // Port 0 leaves the choice of local port to the operating system. The delegate is
                // set on the ServicePoint, which requests to the same host share.
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }
            request.Method = "GET";

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                Utils.Verbose("RegisterClient: Proxy URL=" + proxyUrl, module, encryptDebugLog);
                WebProxy proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }

            HttpWebResponse response = null;

            try
            {
                // GetResponse throws WebException for 4xx and 5xx responses, so the status read on
                // the next line is a success or redirect code.
                response = (HttpWebResponse)request.GetResponse();
                statusCode = response.StatusCode;
            }
            catch (WebException e)
            {
                Utils.Verbose("RegisterClient: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                // For transport failures such as DNS or connect errors, e.Response is null.
                // Keeping the response here lets the finally block close it when there is one.
                response = (HttpWebResponse)e.Response;

                switch (e.Status)
                {
                    // A ProtocolError carries the server's response, which is why res is used
                    // without a null check.
                    case WebExceptionStatus.ProtocolError:
                        HttpWebResponse res = (HttpWebResponse)e.Response;
                        Utils.Verbose("RegisterClient: " + res.ResponseUri, module, encryptDebugLog);
                        Utils.Verbose("RegisterClient: " + res.StatusCode + ":" + res.StatusDescription,
                            module, encryptDebugLog);
                        statusCode = res.StatusCode;
                        break;

                    // Timeout, connect and name-resolution failures get status codes assigned here
                    // rather than received from a server: 408, 400 and 410 respectively.
                    case WebExceptionStatus.Timeout:
                        statusCode = HttpStatusCode.RequestTimeout;
                        Utils.Verbose("RegisterClient: Request Timeout",
                            module, encryptDebugLog);
                        break;

                    case WebExceptionStatus.ConnectFailure:
                        Utils.Verbose("RegisterClient: Connection Failure",
                            module, encryptDebugLog);
                        statusCode = HttpStatusCode.BadRequest;
                        break;

                    case WebExceptionStatus.NameResolutionFailure:
                        Utils.Verbose("RegisterClient: Name Resolution Failure",
                            module, encryptDebugLog);
                        statusCode = HttpStatusCode.Gone;
                        break;

                    default:
                        // Any other failure, such as a TLS or proxy name error, uses the response
                        // status if one came back and otherwise 502.
                        statusCode = response != null ? response.StatusCode : HttpStatusCode.BadGateway;
                        break;
                }
            }
            finally
            {
                // Both the success response and one taken from an exception are closed here, which
                // releases the connection.
                if (response != null)
                {
                    response.Close();
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Send polling request to TDServer
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="specificAddress">Specific IP addres of source</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        /// <param name="uuid"></param>
        /// <returns>PollingData in PollingData Class format</returns>
        private static PollingData Polling(
            string targetServer, ProxySetting proxySetting, bool useSsl, IPAddress specificAddress,
            TdCsModule module, bool encryptDebugLog, string uuid)
        {
            // This starts as a fresh PollingData, and each branch fills only the fields it needs.
            // Any field not set keeps whatever the PollingData constructor gave it.
            PollingData pollingResult = new PollingData();
            string httpProtocol = "http://";

            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // Unlike the other request builders, this one receives the UUID as a parameter.
            string targetUrl = httpProtocol + targetServer + 
				"/api/polling?uuid=" + Uri.EscapeUriString(uuid);
            Utils.Verbose("Polling: targetUrl=" + targetUrl, module, encryptDebugLog);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Timeout = 15000;

            if (!specificAddress.Equals(IPAddress.Any))
            {
                ServicePointManager.MaxServicePointIdleTime = 100;
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }

            request.Method = "GET";

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                WebProxy proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }
            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
                var responseStatus = response.StatusCode;
                switch (responseStatus)
                {
                    // A 204 means the server is reachable but has nothing new. Both intervals are
                    // set to 0 and DataCreationUtc to MinValue.
                    case HttpStatusCode.NoContent:
                        // No new data are available
                        // Wait again after UploadInterval
                        pollingResult.PollingInterval = 0;
                        pollingResult.UploadInterval = 0;
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.HttpStatus = responseStatus;
                        break;

                    // A 402 is filled exactly like 204 except for the status, and
                    // SendPollingRequest treats both as a server that was reached.
                    case HttpStatusCode.PaymentRequired:
                        // Unregistered
                        // Wait again after UploadInterval
                        pollingResult.PollingInterval = 0;
                        pollingResult.UploadInterval = 0;
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.HttpStatus = responseStatus;
                        break;

                    // Only a 200 is read for a body, and RespondedServer is set only in this
                    // branch, so it stays at its default for every other outcome.
                    case HttpStatusCode.OK:
                        var responseStream = response.GetResponseStream();
                        if (responseStream != null)
                        {
                            StreamReader reader = new StreamReader(responseStream);
                            string responseString = reader.ReadToEnd();
                            // Closing the reader also closes the response stream it wraps.
                            reader.Close();

                            Utils.Verbose("Polling: " + responseString,
                                module, encryptDebugLog);

                            try
                            {
                                // DeserializeObject returns null for a body such as the JSON
                                // literal null or an empty string; the ?? throw sends that case
                                // into the same catch as malformed JSON. On success the whole
                                // object is replaced by the server's data, which is why HttpStatus
                                // and RespondedServer are assigned after this.
                                pollingResult = JsonConvert.DeserializeObject<PollingData>(responseString) ??
                                                throw new JsonSerializationException("No polling data");
                            }
                            catch
                            {
                                // If deserialization threw, pollingResult is still the fresh
                                // instance from the start. Int32.MaxValue intervals and a MinValue
                                // creation time mark it as carrying no usable data.
                                pollingResult.DataCreationUtc = DateTime.MinValue;
                                pollingResult.PollingInterval = Int32.MaxValue;
                                pollingResult.UploadInterval = Int32.MaxValue;
                            }
                        }
                        else
                        {
                            // The same no-data values apply when the response has no stream.
                            pollingResult.DataCreationUtc = DateTime.MinValue;
                            pollingResult.PollingInterval = Int32.MaxValue;
                            pollingResult.UploadInterval = Int32.MaxValue;
                        }
                        // This is assigned after deserialization, so it overrides any status value
                        // the JSON body contained.
                        pollingResult.HttpStatus = HttpStatusCode.OK;
                        pollingResult.RespondedServer = targetServer;
                        break;

                    // Any other status that GetResponse returns without throwing, such as a
                    // redirect code, gets the no-data values along with its own status.
                    default:
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.PollingInterval = Int32.MaxValue;
                        pollingResult.UploadInterval = Int32.MaxValue;
                        pollingResult.HttpStatus = responseStatus;
                        break;
                }
            }
            catch (WebException e)
            {
                Utils.Verbose("Polling: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                response = (HttpWebResponse)e.Response;

                switch (e.Status)
                {
                    // For a ProtocolError the status is copied from the server's error response.
                    // Only PollingInterval and DataCreationUtc are set, and UploadInterval keeps
                    // its constructor value in every exception branch.
                    case WebExceptionStatus.ProtocolError:
                        HttpWebResponse res = (HttpWebResponse)e.Response;
                        Utils.Verbose("Polling: " + res.ResponseUri, module, encryptDebugLog);
                        Utils.Verbose("Polling: " + res.StatusCode + ":" + res.StatusDescription,
                            module, encryptDebugLog);
                        if (res.StatusCode == HttpStatusCode.NoContent)
                        {
                            pollingResult.HttpStatus = HttpStatusCode.NoContent;
                            pollingResult.DataCreationUtc = DateTime.MinValue;
                            pollingResult.PollingInterval = Int32.MaxValue;
                        }
                        else
                        {
                            pollingResult.HttpStatus = res.StatusCode;
                            pollingResult.DataCreationUtc = DateTime.MinValue;
                            pollingResult.PollingInterval = Int32.MaxValue;
                        }
                        break;

                    // A DNS failure is reported as 404, the same code used for the unreachable and
                    // unknown cases further down.
                    case WebExceptionStatus.NameResolutionFailure:
                        pollingResult.HttpStatus = HttpStatusCode.NotFound;
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.PollingInterval = Int32.MaxValue;
                        break;

                    // For a connect failure, the result is 204 if a response with that status came
                    // back, 400 for any other response, and 404 when there is no response at all.
                    case WebExceptionStatus.ConnectFailure:
                        if (e.Response != null)
                        {
                            res = (HttpWebResponse)e.Response;
                            Utils.Verbose("Polling: " + res.ResponseUri, module, encryptDebugLog);
                            Utils.Verbose("Polling: " + res.StatusCode + ":" + res.StatusDescription,
                                module, encryptDebugLog);
                            if (res.StatusCode == HttpStatusCode.NoContent)
                            {
                                pollingResult.HttpStatus = HttpStatusCode.NoContent;
                                pollingResult.DataCreationUtc = DateTime.MinValue;
                                pollingResult.PollingInterval = Int32.MaxValue;
                            }
                            else
                            {
                                Utils.Verbose("Polling: HttpStatus=" + res.StatusCode,
                                    module, encryptDebugLog);
                                pollingResult.HttpStatus = HttpStatusCode.BadRequest;
                                pollingResult.DataCreationUtc = DateTime.MinValue;
                                pollingResult.PollingInterval = Int32.MaxValue;
                            }
                        }
                        else
                        {
                            Utils.Verbose("Polling: Could not connect to server",
                                module, encryptDebugLog);
                            pollingResult.HttpStatus = HttpStatusCode.NotFound;
                            pollingResult.DataCreationUtc = DateTime.MinValue;
                            pollingResult.PollingInterval = Int32.MaxValue;
                        }
                        break;

                    // A timeout gives 408, which SendPollingRequest counts as a failure and
                    // retries.
                    case WebExceptionStatus.Timeout:
                        pollingResult.HttpStatus = HttpStatusCode.RequestTimeout;
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.PollingInterval = Int32.MaxValue;
                        break;

                    default:
                        pollingResult.HttpStatus = HttpStatusCode.NotFound;
                        pollingResult.DataCreationUtc = DateTime.MinValue;
                        pollingResult.PollingInterval = Int32.MaxValue;
                        break;
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
            return pollingResult;
        }

        /// <summary>
        /// Upload system information to TD server
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="systemInfo">System information</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="specificAddress">Specific IP addres of source</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        /// <returns>Server return Http status code</returns>
        private static HttpStatusCode UploadInfo(
            string targetServer, SystemInfo systemInfo, ProxySetting proxySetting, bool useSsl, 
            IPAddress specificAddress, TdCsModule module, bool encryptDebugLog)
        {
            // The body is serialized before the request is built, because its UTF-8 byte length is
            // needed for ContentLength.
            string postData = JsonConvert.SerializeObject(systemInfo);
            Utils.Verbose("UploadInfo: postData=" + postData, module, encryptDebugLog);
            byte[] postArray = Encoding.UTF8.GetBytes(postData);

            string httpProtocol = "http://";
            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // Here the UUID goes in the URL path, not the query string.
            string targetUrl = httpProtocol + targetServer + 
                "/api/sysinfo/" + Uri.EscapeUriString(Common.CommonUtils.GetUuid());
            Utils.Verbose("UploadInfo: targetUrl=" + targetUrl, module, encryptDebugLog);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Timeout = 15000;

            if (!specificAddress.Equals(IPAddress.Any))
            {
                ServicePointManager.MaxServicePointIdleTime = 100;
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }
            request.Method = "POST";
            request.ContentType = "application/json";
            // ContentLength is set before the body stream is opened and has to equal the number of
            // bytes written into it later.
            request.ContentLength = postArray.Length;

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                WebProxy proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }

            try
            {
                // Opening the request stream connects to the server or proxy, so DNS and connect
                // failures surface here. Any WebException at this point returns 502 without
                // reading a response.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(postArray, 0, postArray.Length);
                }
            }
            catch (WebException)
            {
                return HttpStatusCode.BadGateway;
            }

            HttpWebResponse response = null;
            HttpStatusCode statusCode;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                statusCode = response.StatusCode;
            }
            catch (WebException e)
            {
                Utils.Verbose("UploadInfo: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                response = (HttpWebResponse)e.Response;

                switch (e.Status)
                {
                    // For a ProtocolError the server's own status is returned, for example 400 or
                    // 500.
                    case WebExceptionStatus.ProtocolError:
                        HttpWebResponse res = (HttpWebResponse)e.Response;
                        statusCode = res.StatusCode;
                        break;

                    case WebExceptionStatus.NameResolutionFailure:
                        statusCode = HttpStatusCode.NotFound;
                        break;

                    // For a connect failure, no response gives 400; otherwise a 204 response is
                    // passed through and any other status also becomes 400.
                    case WebExceptionStatus.ConnectFailure:
                        res = (HttpWebResponse)e.Response;
                        if (res == null)
                        {
                            statusCode = HttpStatusCode.BadRequest;
                            break;
                        }
                        Utils.Verbose("UploadInfo: " + res.ResponseUri, module, encryptDebugLog);
                        Utils.Verbose("UploadInfo: " + res.StatusCode + ":" + res.StatusDescription,
                            module, encryptDebugLog);
                        if (res.StatusCode == HttpStatusCode.NoContent)
                        {
                            statusCode = HttpStatusCode.NoContent;
                        }
                        else
                        {
                            Utils.Verbose("UploadInfo: HttpStatus=" + res.StatusCode,
                                module, encryptDebugLog);
                            statusCode = HttpStatusCode.BadRequest;
                        }
                        break;

                    case WebExceptionStatus.Timeout:
                        statusCode = HttpStatusCode.RequestTimeout;
                        break;

                    default:
                        // Other failures without a response return 305. SendSystemInformation
                        // treats 305 as a failure, so it triggers the direct retry when a proxy
                        // was set.
                        statusCode = response == null ? HttpStatusCode.UseProxy : response.StatusCode;
                        break;
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Get Configuration data of User
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="useSsl">True if use SSL</param>
        /// <param name="specificAddress">When outgoing address have to be specified</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        /// <returns>PolicySettings</returns>
        private static PolicySettings GetConfigData(
            string targetServer, ProxySetting proxySetting, bool useSsl, IPAddress specificAddress,
            TdCsModule module, bool encryptDebugLog)
        {
            string httpProtocol = "http://";
            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // The UUID is taken from CommonUtils.GetUuid and passed as a query value.
            string targetUrl = httpProtocol + targetServer +
                               "/api/unoconfig?uuid=" + Uri.EscapeUriString(Common.CommonUtils.GetUuid());

            Utils.Verbose("GetConfigData: targetUrl=" + targetUrl, module, encryptDebugLog);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Timeout = 15000;

            if (!specificAddress.Equals(IPAddress.Any))
            {
                ServicePointManager.MaxServicePointIdleTime = 100;
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }

            request.Method = "GET";

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                var proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }

            // This assignment replaces any delegate set in the specificAddress branch above, so
            // the request always binds to an unspecified local IPv4 address. For a remote endpoint
            // that is not IPv4, the delegate throws instead of returning an endpoint.
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
            {
                if (remoteEndPoint.AddressFamily == AddressFamily.InterNetwork)
                    return new IPEndPoint(IPAddress.Any, 0);
                throw new InvalidOperationException("no IPv4 address");
            };
                
            HttpWebResponse response = null;
            // The result stays null unless a 200 with a deserializable body arrives.
            PolicySettings policySetting = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();

                var httpStatusCode = response.StatusCode;
				// Only 200 is read; other non-exception statuses leave null but are still logged
				// below.
				if (httpStatusCode == HttpStatusCode.OK)
                {
                    var responseStream = response.GetResponseStream();
                    if (responseStream != null)
                    {
                        StreamReader reader = new StreamReader(responseStream);
                        string responseString = reader.ReadToEnd();
                        reader.Close();

                        Utils.Verbose("GetConfigData: sResponse=" + responseString,
                            module, encryptDebugLog);

                        // Deserialize.
                        policySetting = JsonConvert.DeserializeObject<PolicySettings>(responseString);
                    }
                }

                // The status is logged as its number, for example 200.
                Utils.Verbose("GetConfigData: Server returned HttpStatusCode:" +
                              ((int)httpStatusCode).ToString(),
                    module, encryptDebugLog);
            }
            catch (WebException e)
            {
                Utils.Verbose("GetConfigData: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                // Failure statuses are not mapped here. The method signals failure only by
                // returning null, which is what ReceivePolicyData checks before a direct retry.
                response = (HttpWebResponse)e.Response;
            }
            catch (JsonException e)
            {
                // A malformed body is logged and yields null. Exceptions of other types are not
                // caught here.
                Utils.Verbose("GetConfigData: JsonException Message:" + e.Message, module, encryptDebugLog);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return policySetting;
        }

        /// <summary>
        /// Sends the log file to TD server
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="logFilePath">Path of action log file</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="specificAddress">Specific IP addres of source</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        /// <returns></returns>
        public static HttpStatusCode UploadActionLog(
            string targetServer, string logFilePath, ProxySetting proxySetting, bool useSsl, 
            IPAddress specificAddress, TdCsModule module, bool encryptDebugLog)
        {
            // Each line that parses becomes one LogData entry, and the whole list is posted as a
            // single JSON array.
            List<LogData> logData = new List<LogData>();
            LogData logInfo;

            // Read log file
            try
            {
                // ReadAllLines loads the whole file at once. A file that cannot be opened is
                // caught by the outer handler and ends in the empty-list path below.
                foreach (string line in File.ReadAllLines(logFilePath))
                {
                    try
                    {
                        // Trim removes NUL characters at both ends. The split is on every comma,
                        // so a field that contains a comma changes the count and the line is
                        // skipped; for example, "ts,5,text,info,35.1,139.7,10" has exactly 7
                        // fields.
                        string[] field = line.Trim('\0').Split(',');
                        if (field.Length != 7)
                        {
                            Utils.Verbose("UploadActionLog: Incorrect format log [" + line + "]",
                                module, encryptDebugLog);
                            continue;
                        }

                        // DateTime.Parse uses the current culture. ToLocalTime treats a value
                        // without an offset as UTC, so for such input this pair keeps the clock
                        // time and only marks it as UTC; a value with an offset is converted to
                        // UTC. A non-numeric event id makes int.Parse throw FormatException.
                        logInfo = new LogData
                        {
                            TimeStamp = DateTime.Parse(field[0]).ToLocalTime().ToUniversalTime(),
                            EventId = int.Parse(field[1]),
                            Content = field[2],
                            AdditionalInfo = field[3],
                            Latitude = field[4],
                            Longitude = field[5],
                            Accuracy = field[6]
                        };
                        logData.Add(logInfo);
                    }
                    catch (FormatException e)
                    {
                        // A malformed line is logged and skipped, and the remaining lines are
                        // still read.
                        Utils.Verbose("UploadActionLog: FormatException " + e.Message +
                                      " [" + line + "]", module, encryptDebugLog);
                    }
                    catch (Exception e)
                    {
                        // Any other per-line exception, such as OverflowException for an event id
                        // beyond the int range, also skips only that line.
                        Utils.Verbose("UploadActionLog: Other Exception " + e.Message +
                                      " [" + line + "]", module, encryptDebugLog);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Verbose("UploadActionLog: Failed to read action log " + e.Message,
                    module, encryptDebugLog);
            }

            // When nothing is left to send, the method returns 200 without making a request, so
            // callers see an empty or unreadable log the same way as a successful upload.
            if (logData.Count == 0)
            {
                Utils.Verbose("UploadActionLog: No valid data in action log",
                    module, encryptDebugLog);
                return HttpStatusCode.OK;
            }

            string postData = JsonConvert.SerializeObject(logData);
            byte[] postArray = Encoding.UTF8.GetBytes(postData);

            string httpProtocol = "http://";
            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // The log file itself is neither changed nor deleted here.
            string targetUrl = httpProtocol + targetServer + "/api/actionlog/" + Uri.EscapeUriString(Common.CommonUtils.GetUuid());
            Utils.Verbose("UploadActionLog: targetUrl=" + targetUrl, module, encryptDebugLog);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Timeout = 15000;

            // This method is public, so callers may pass a real local address; then the request is
            // bound to it with an OS-chosen port.
            if (!specificAddress.Equals(IPAddress.Any))
            {
                ServicePointManager.MaxServicePointIdleTime = 100;
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = postArray.Length;

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                WebProxy proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }

            try
            {
                // As in UploadInfo, a failure while writing the body returns 502 without reading
                // any response.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(postArray, 0, postArray.Length);
                }
            }
            catch (WebException e)
            {
                Utils.Verbose("UploadActionLog: WebException " + e.Status.ToString(),
                    module, encryptDebugLog);

                return HttpStatusCode.BadGateway;
            }

            HttpWebResponse response = null;
            HttpStatusCode statusCode;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                statusCode = response.StatusCode;
            }
            catch (WebException e)
            {
                Utils.Verbose("UploadActionLog: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                response = (HttpWebResponse)e.Response;

                switch (e.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        // A ProtocolError carries the server's response, so its status is read
                        // directly.
                        statusCode = response.StatusCode;
                        break;

                    case WebExceptionStatus.NameResolutionFailure:
                        statusCode = HttpStatusCode.NotFound;
                        break;

                    case WebExceptionStatus.ConnectFailure:
                        // A connect failure always maps to 400 here, without looking at any
                        // response.
                        statusCode = HttpStatusCode.BadRequest;
                        break;

                    case WebExceptionStatus.Timeout:
                        statusCode = HttpStatusCode.RequestTimeout;
                        break;

                    default:
                        // Other failures without a response return 305, matching UploadInfo.
                        statusCode = response != null ? response.StatusCode : HttpStatusCode.UseProxy;
                        break;
                }
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return statusCode;
        }

        /// <summary>
        /// Get SMS number
        /// </summary>
        /// <param name="targetServer">Target server address</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="useSsl">True if use SSL</param>
        /// <param name="specificAddress">When outgoing address have to be specified</param>
        /// <param name="module">TdCsModule</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        /// <returns>PhoneNumber</returns>
        private static PhoneNumber GetSmsNumber(
            string targetServer, ProxySetting proxySetting, bool useSsl, IPAddress specificAddress,
            TdCsModule module, bool encryptDebugLog)
        {
            string httpProtocol = "http://";
            if (useSsl)
            {
                httpProtocol = "https://";
            }

            // This URL carries no UUID or other query values.
            string targetUrl = httpProtocol + targetServer + "/api/elnotia_getsmsno";

            Utils.Verbose("GetSmsNumber: targetUrl=" + targetUrl, module, encryptDebugLog);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUrl);
            request.Timeout = 15000;

            if (!specificAddress.Equals(IPAddress.Any))
            {
                ServicePointManager.MaxServicePointIdleTime = 100;
                request.ServicePoint.BindIPEndPointDelegate = delegate
                    { return new IPEndPoint(specificAddress, 0); };
            }

            request.Method = "GET";

            if (proxySetting.NeedProxy)
            {
                // Specific proxy setting is exist
                string proxyUrl = "http://" + proxySetting.ProxyServer + ":" + proxySetting.ProxyPort;
                var proxy = new WebProxy(proxyUrl);
                request.Proxy = proxy;
            }
            else
            {
                // Proxy mode is disable
                request.Proxy = null;
            }

            // As in GetConfigData, this replaces any earlier bind delegate and limits the request
            // to IPv4 remote endpoints.
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
            {
                if (remoteEndPoint.AddressFamily == AddressFamily.InterNetwork)
                    return new IPEndPoint(IPAddress.Any, 0);
                throw new InvalidOperationException("no IPv4 address");
            };

            HttpWebResponse response = null;
            // The result stays null unless a 200 with a deserializable body arrives;
            // ReceiveSmsNumber relies on that null.
            PhoneNumber phoneInfo = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();

                var httpStatusCode = response.StatusCode;
                if (httpStatusCode == HttpStatusCode.OK)
                {
                    var responseStream = response.GetResponseStream();
                    if (responseStream != null)
                    {
                        StreamReader reader = new StreamReader(responseStream);
                        string responseString = reader.ReadToEnd();
                        reader.Close();

                        Utils.Verbose("GetSmsNumber: sResponse=" + responseString,
                            module, encryptDebugLog);

                        // Deserialize.
                        phoneInfo = JsonConvert.DeserializeObject<PhoneNumber>(responseString);
                    }
                }

                Utils.Verbose("GetSmsNumber: Server returned HttpStatusCode:" +
                              ((int)httpStatusCode).ToString(),
                    module, encryptDebugLog);
            }
            catch (WebException e)
            {
                Utils.Verbose("GetSmsNumber: WebException " + e.Status.ToString() + 
                              " Message:" + e.Message, module, encryptDebugLog);
                // A failure status is only logged, and the method still returns null.
                response = (HttpWebResponse)e.Response;
            }
            catch (JsonException e)
            {
                // A malformed body is logged and yields null, the same as a network failure.
                Utils.Verbose("GetSmsNumber: JsonException Message:" + e.Message, module, encryptDebugLog);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return phoneInfo;
        }

        // UTF8 String writer
        private class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// Overriding Encoding makes XmlSerializer declare utf-8 in the XML header written to
            /// this writer, instead of StringWriter's default utf-16; the text itself is still a
            /// .NET string.
            /// </summary>
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the Utils2 type, so concurrent calls run one at
        /// a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static PolicySettings ReceivePolicyData(TdCsModule module, string primaryTargetServer, bool useSsl, ProxySetting proxySetting, bool encryptDebugLog)
        {
            // Get configuration for user
            // Specifying ip address was not failed
            PolicySettings config = GetConfigData(
                primaryTargetServer, proxySetting, useSsl, IPAddress.Any,
                module, encryptDebugLog);

            // A direct retry happens only when a proxy was configured and the first attempt
            // returned null. Null covers transport errors, non-200 statuses and unreadable JSON
            // alike.
            if (proxySetting.NeedProxy)
            {
                if (config == null)
                {
                    // Specifying ip address by config by using proxy was failed
                    config = GetConfigData(
                        primaryTargetServer, Consts.NoProxy, useSsl, IPAddress.Any,
                        module, encryptDebugLog);
                }
            }

            // The result can still be null when both attempts fail, so callers have to handle
            // null.
            return config;
        }


        /// <summary>
        /// Get SMS number
        /// </summary>
        /// <param name="module"></param>
        /// <param name="primaryTargetServer">Target server address</param>
        /// <param name="useSsl">True if use https</param>
        /// <param name="proxySetting">Proxy settings</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        /// <returns>PhoneNumber</returns>
        public static PhoneNumber ReceiveSmsNumber(
            TdCsModule module, string primaryTargetServer, bool useSsl,
            ProxySetting proxySetting, bool encryptDebugLog)
        {
            // Specifying ip address was not failed
            PhoneNumber phoneNumber = GetSmsNumber(
                primaryTargetServer, proxySetting, useSsl, IPAddress.Any,
                module, encryptDebugLog);

            // This follows the same retry rule as ReceivePolicyData: one direct attempt, only when
            // a proxy was set and the first result is null.
            if (proxySetting.NeedProxy)
            {
                if (phoneNumber == null)
                {
                    // Specifying ip address by config by using proxy was failed
                    phoneNumber = GetSmsNumber(
                        primaryTargetServer, Consts.NoProxy, useSsl, IPAddress.Any,
                        module, encryptDebugLog);
                }
            }

            // The result is null when every attempt failed.
            return phoneNumber;
        }

        

        /// <summary>
        /// Sets the values of policies in registory.
        /// </summary>
        /// <param name="setting">PolicySettings</param>
        /// <param name="tdCsModule">TdCsModule</param>
        /// <param name="encryptDebugLog">Encrypt debuglog if true</param>
        public static void SetPolicy(PolicySettings setting, TdCsModule tdCsModule, bool encryptDebugLog)
        {
            string policyXml;
            XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
            // The empty namespace mapping keeps the xsi and xsd declarations out of the stored
            // XML.
            nameSpace.Add("", "");
            XmlSerializer serializer = new XmlSerializer(typeof(PolicySettings));
            // Utils.Utf8StringWriter is declared in Utils, not the nested class in this file;
            // either way, the XML header declares utf-8.
            using (Utils.Utf8StringWriter textWriter = new Utils.Utf8StringWriter())
            {
                serializer.Serialize(textWriter, setting, nameSpace);
                textWriter.Flush();

                policyXml = textWriter.ToString();
            }
            Utils.Verbose("SetPolicy: " + policyXml, tdCsModule, encryptDebugLog);

            // The whole XML string is encrypted with Consts.EncPass, and the result's UTF-8 bytes
            // are stored as a binary value. Reading it back means decoding UTF-8, decrypting with
            // the same key and deserializing PolicySettings.
            string res = Common.Encryption.EncryptString(policyXml, Consts.EncPass);
            byte[] resByte = Encoding.UTF8.GetBytes(res);

            Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePolicyData, resByte,
                Microsoft.Win32.RegistryValueKind.Binary);
        }

        /// <summary>
        /// Sets the values of policies to their default values.
        /// </summary>
        private static void SetNullPolicy(TdCsModule tdCsModule, bool encryptDebugLog)
        {
            // The defaults are written through SetPolicy, so they are stored in the same encrypted
            // format as server-supplied policies.
            PolicySettings setting = PolicyUtils.GetDefaultPalams();

            SetPolicy(setting, tdCsModule, encryptDebugLog);
        }

        /// <summary>
        /// Resets policies and registration state, and calls DeactivateClearSure if activated.
        /// </summary>
        /// <param name="csActivated">True if ClearSure was activated</param>
        /// <param name="moduleName">TdCsModule</param>
        /// <param name="encryptDebugLog">True if encrypted verbose log</param>
        public static void UnRegister(bool csActivated, TdCsModule moduleName, bool encryptDebugLog)
        {
            // Default policies are written first, then the registration flags are reset, the
            // uninstall password is cleared, and ClearSure is deactivated last, only if it was
            // active.
            SetNullPolicy(moduleName, encryptDebugLog);

            // The polling and update values are set to DWORD 0.
            Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNamePolling,
                                                0, RegistryValueKind.DWord);
            Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameUpdateInfo,
                                                0, RegistryValueKind.DWord);

            Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameRegistered,
                "false", RegistryValueKind.String);
            // The invariant "G" format gives MM/dd/yyyy HH:mm:ss no matter what the machine's
            // culture is.
            Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameLastPolling,
                DateTime.UtcNow.ToString("G", CultureInfo.InvariantCulture),
                RegistryValueKind.String);
            // An empty string takes the replacement path in SetUninstallPassword.
            SetUninstallPassword(string.Empty);

            if (csActivated)
            {
                // The deactivation return code is only logged; the activation value below is
                // cleared whatever it is.
                int retDeactivate = CsUtils.DeactivateClearSure();
                Utils.Verbose("UnRegister: Deactivation result = " + retDeactivate, moduleName, encryptDebugLog);
                Common.CommonUtils.SetRegistryValue(Consts.RegSubKeyTdCs, Consts.ValueNameFjActivationSim,
                                                    string.Empty, RegistryValueKind.String);
            }

            Utils.Verbose("UnRegister: Succeeded to un-register this system", moduleName, encryptDebugLog);
        }

        /// <summary>
        /// Sets the Uninstall password for TD utility
        /// </summary>
        /// <param name="uninstallPass">Uninstall password</param>
        public static void SetUninstallPassword(string uninstallPass)
        {
            ProcessStartInfo psi;
            // A null or empty password is replaced by the literal word CLEAR before it is passed
            // to the tool.
            string pass = string.IsNullOrEmpty(uninstallPass) ? "CLEAR" : uninstallPass;

            // CreateNoWindow takes effect only with UseShellExecute false. The tool path is built
            // by concatenation, so InstallDirectory has to end with a separator.
            psi = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = Consts.InstallDirectory + "TDUtils32.exe",
                Arguments = "SET " + pass
            };

            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // The call blocks with no timeout until the tool exits, and the exit code is not
                // read.
                process.WaitForExit();
            }
        }
    }
}

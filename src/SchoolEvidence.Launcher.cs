/*
 * Runs a single-instance Windows tray launcher that serves a local web app from a loopback-only
 * HTTP server and gates that app behind a device-bound license. Main builds a device id from the
 * machine GUID, loads any stored license, starts the listener thread, then shows a tray icon and
 * opens a browser window. Each accepted connection goes to the thread pool and is parsed by a
 * small hand-written HTTP reader. While no license is held, files come from the license-ui folder,
 * and a POST to /__license/activate forwards an activation code to a remote server; the RSA-signed
 * token it returns is verified, encrypted per user and saved, and after that the app folder is
 * served instead. The static fields deviceId and activeLicense are shared by all request threads
 * and decide which root is served.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SchoolEvidenceLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Must agree with the port inside AppUrl: the listener binds Port, while the browser
        /// window and the self-test connect through AppUrl.
        /// </summary>
        private const int Port = 41738;
        private const string AppUrl = "http://127.0.0.1:41738/";
        /// <summary>
        /// RSA public key parts as base64url text, decoded by Base64UrlDecode into RSAParameters in
        /// VerifyLicenseToken; only tokens signed with the matching private key pass.
        /// </summary>
        private const string PublicModulus = "2_HDOpcxGISb7mEDIwNX-LqlqkC_ZL9zfpjlDGatmPS_hJeJ5QhTHgjKgtJWEL3Zq8a938qtTgcu5fMLUVseWXS8_fJdo0hVkRmMWXiDQNU6e_Z1wrYyQgjC-yh-Mz8mqCf1Sa1ggl5CRPM527lIVAoeGUeiO_dCa29dF1D2ZRxfzi0EeO4MiQbOLnZWw4Oinhe4Vb2Lm9yzDr7j8-wcJAwYDKUt1gH671PXJtk_ssG4nq4FZjCsHlYQ71sireq_d3KTtJ4557LtdzN7CKh_i2mG1T6BDxC2Nj8RxN95cUD-I5O0A7yCmjk5ALOxV4hOpGig0RE_2IUfm0o8rJnNBJ2NaF8RBEp9utKTl2dGZNzzs1Af7urcpqerbFt15QUW1qxKmZ2-Wowibr0TlddnEyhUoK2N9oFjq2-GiEoLsjwmWi-D7VTlTCSMC-oVvIAp7RKkzxc_FPgAiaOk3lUZiKGjGJvgde0QGpltziHOXLLr9TRZIHthpLKrpAUNBUN5";
        private const string PublicExponent = "AQAB";
        private static readonly string AppRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        private static readonly string LicenseUiRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-ui");
        /// <summary>
        /// Static initializers run in textual order, so LicenseDirectory is resolved, including its
        /// environment override, before LicensePath is combined from it.
        /// </summary>
        private static readonly string LicenseDirectory = ResolveLicenseDirectory();
        private static readonly string LicensePath = Path.Combine(LicenseDirectory, "license.dat");
        private static readonly string ServerUrlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-server.url");
        /// <summary>
        /// Passed to both Protect and Unprotect; changing it makes existing license files
        /// undecryptable, which LoadStoredLicense treats as unlicensed.
        /// </summary>
        private static readonly byte[] LicenseEntropy = Encoding.UTF8.GetBytes("SchoolEvidence-Permanent-License-v1");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 };
        private static TcpListener listener;
        private static NotifyIcon trayIcon;
        private static Mutex singleInstance;
        /// <summary>
        /// Volatile because ServeLoop reads it on the background thread while Main's finally block
        /// clears it on the UI thread.
        /// </summary>
        private static volatile bool running = false;
        /// <summary>
        /// Set once in Main before any verification; VerifyLicenseToken compares the token's
        /// deviceId against it, so it must be filled first.
        /// </summary>
        private static string deviceId;
        /// <summary>
        /// Null means unlicensed; written by StoreLicense on a pool thread and read by every
        /// request, where it selects the served root.
        /// </summary>
        private static LicensePayload activeLicense = null;

        [STAThread]
        private static void Main(string[] args)
        {
            // In self-test mode no message boxes appear and failure is reported through exit code
            // 1 and, for exceptions, self-test-error.txt.
            bool selfTest = Array.IndexOf(args, "--self-test") >= 0;
            bool createdNew;
            // The named mutex is owned only when createdNew is true; a second launch shows a
            // notice and exits before touching the port the first instance holds.
            singleInstance = new Mutex(true, "Local_School_Evidence_PWA_Launcher", out createdNew);
            if (!createdNew)
            {
                if (!selfTest) MessageBox.Show("التطبيق يعمل بالفعل. ابحث عن أيقونته بجانب الساعة.", "إدارة شواهد التقويم المدرسي", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Both roots need index.html because ServeFile falls back to it for the root path in
            // whichever folder the license state selects.
            if (!File.Exists(Path.Combine(AppRoot, "index.html")) || !File.Exists(Path.Combine(LicenseUiRoot, "index.html")))
            {
                if (selfTest) { Environment.ExitCode = 1; return; }
                MessageBox.Show("ملفات التطبيق غير مكتملة. يجب إبقاء مجلدي app وlicense-ui بجانب ملف التشغيل.", "تعذر التشغيل", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Order matters: the device id must exist before the stored license is verified,
                // and the license must be loaded before the server starts so the first request
                // sees the right root.
                deviceId = BuildDeviceId();
                activeLicense = LoadStoredLicense();
                StartLocalServer();
                if (selfTest)
                {
                    RunSelfTest();
                    return;
                }
                CreateTrayIcon();
                // --no-open starts the server and tray icon without launching a browser window.
                if (Array.IndexOf(args, "--no-open") < 0) OpenAppWindow();
                // Message loop with no main form; it returns after the tray menu calls
                // Application.Exit, then the finally block shuts everything down.
                Application.Run();
            }
            catch (Exception exception)
            {
                if (selfTest)
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-error.txt"), exception.ToString(), Encoding.UTF8);
                    Environment.ExitCode = 1;
                    return;
                }
                MessageBox.Show("تعذر تشغيل التطبيق المحلي.\n\n" + exception.Message, "تعذر التشغيل", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clearing the flag before Stop makes ServeLoop treat the resulting socket
                // exception as shutdown and leave its loop.
                running = false;
                if (listener != null) listener.Stop();
                if (trayIcon != null) trayIcon.Dispose();
                // Reached only when this process created and so owns the mutex, because the
                // not-created case returns before the try block.
                if (singleInstance != null) singleInstance.ReleaseMutex();
            }
        }

        /// <summary>
        /// Fetches the root page and the status endpoint over the real loopback socket; the page
        /// must contain the text activation-form and the status JSON the deviceId key, otherwise it
        /// throws into Main's self-test error path.
        /// </summary>
        private static void RunSelfTest()
        {
            string errorFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-error.txt");
            // Removes a stale error file so that one exists afterwards only if this run failed.
            if (File.Exists(errorFile)) File.Delete(errorFile);
            using (WebClient client = new WebClient())
            {
                string html = client.DownloadString(AppUrl);
                string status = client.DownloadString(AppUrl + "__license/status");
                if (!html.Contains("activation-form") || !status.Contains("deviceId")) throw new InvalidOperationException("Offline commercial package validation failed.");
            }
            // Confirms from the bound endpoint itself that the listener accepts loopback
            // connections only.
            IPEndPoint endpoint = listener.LocalEndpoint as IPEndPoint;
            if (endpoint == null || !IPAddress.Loopback.Equals(endpoint.Address)) throw new InvalidOperationException("Launcher is not restricted to loopback.");
        }

        /// <summary>
        /// Reads MachineGuid from the 64-bit registry view first, then the 32-bit view, so a 32-bit
        /// process still finds it. The GUID is trimmed and upper-cased before hashing, so case or
        /// whitespace differences give the same id. The result is "DEV-" followed by 64 uppercase
        /// hex digits: BitConverter renders the 32 SHA-256 bytes as dash-separated pairs and the
        /// dashes are removed.
        /// </summary>
        private static string BuildDeviceId()
        {
            string machineGuid = null;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    if (value != null) { machineGuid = value.ToString(); break; }
                }
            }
            // Without a GUID no license can be matched, so startup fails here and Main reports the
            // error.
            if (String.IsNullOrWhiteSpace(machineGuid)) throw new InvalidOperationException("تعذر قراءة هوية جهاز Windows.");
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes("SchoolEvidence.Device.v1|" + machineGuid.Trim().ToUpperInvariant()));
                return "DEV-" + BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// A non-blank SCHOOL_EVIDENCE_LICENSE_DIRECTORY is made absolute and used; otherwise the
        /// per-user local application data folder is used. This runs during static initialization.
        /// </summary>
        private static string ResolveLicenseDirectory()
        {
            string overridden = Environment.GetEnvironmentVariable("SCHOOL_EVIDENCE_LICENSE_DIRECTORY");
            if (!String.IsNullOrWhiteSpace(overridden)) return Path.GetFullPath(overridden);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SchoolEvidence", "License");
        }

        /// <summary>
        /// Any failure yields null and so an unlicensed start: a missing file, data protected for
        /// another Windows user, a bad signature or a token for another device. A damaged file
        /// therefore never blocks startup.
        /// </summary>
        private static LicensePayload LoadStoredLicense()
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                byte[] encrypted = File.ReadAllBytes(LicensePath);
                // CurrentUser scope means only the same Windows account can decrypt the file.
                byte[] plain = ProtectedData.Unprotect(encrypted, LicenseEntropy, DataProtectionScope.CurrentUser);
                return VerifyLicenseToken(Encoding.UTF8.GetString(plain));
            }
            catch { return null; }
        }

        /// <summary>
        /// Verifies first, so an invalid token throws before anything is written. Writing to a .new
        /// file and then replacing or moving it leaves the old file whole if the write is
        /// interrupted. activeLicense is set last, so requests switch to the app root only after
        /// the file is saved.
        /// </summary>
        private static void StoreLicense(string token)
        {
            LicensePayload payload = VerifyLicenseToken(token);
            Directory.CreateDirectory(LicenseDirectory);
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), LicenseEntropy, DataProtectionScope.CurrentUser);
            string temporary = LicensePath + ".new";
            File.WriteAllBytes(temporary, encrypted);
            if (File.Exists(LicensePath)) File.Replace(temporary, LicensePath, null);
            else File.Move(temporary, LicensePath);
            activeLicense = payload;
        }

        /// <summary>
        /// A token is "payload.signature", both base64url. The signature covers the ASCII bytes of
        /// the still-encoded payload text, checked with SHA-256 and PKCS#1 v1.5 padding, which
        /// RSACryptoServiceProvider uses for VerifyData.
        /// </summary>
        private static LicensePayload VerifyLicenseToken(string token)
        {
            // Null becomes an empty string, which splits into one part and fails the count check;
            // tokens with extra dots fail it too.
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 2) throw new InvalidOperationException("صيغة الترخيص غير صالحة.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Base64UrlDecode(PublicModulus), Exponent = Base64UrlDecode(PublicExponent) });
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), CryptoConfig.MapNameToOID("SHA256"), Base64UrlDecode(parts[1])))
                    throw new InvalidOperationException("توقيع الترخيص غير صالح.");
            }
            LicensePayload payload = Json.Deserialize<LicensePayload>(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
            // The decoded payload must be version 1, marked permanent, issued for this device id
            // and carry a non-blank licenseId; anything else throws.
            if (payload == null || payload.version != 1 || !payload.permanent || payload.deviceId != deviceId || String.IsNullOrWhiteSpace(payload.licenseId))
                throw new InvalidOperationException("الترخيص لا يطابق هذا الجهاز.");
            return payload;
        }

        /// <summary>
        /// Converts base64url to standard base64 by mapping '-' and '_' back and restoring padding.
        /// A 22-character input gets (4 - 22 % 4) % 4 = 2 '=' signs; the 4-character exponent
        /// "AQAB" gets none.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            string text = value.Replace('-', '+').Replace('_', '/');
            text += new string('=', (4 - text.Length % 4) % 4);
            return Convert.FromBase64String(text);
        }

        /// <summary>
        /// Start binds synchronously, so a port already in use throws into Main's catch before the
        /// tray icon appears. The background thread does not keep the process alive once Main ends.
        /// </summary>
        private static void StartLocalServer()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            running = true;
            Thread serverThread = new Thread(ServeLoop);
            serverThread.IsBackground = true;
            serverThread.Name = "SchoolPwaLoopbackServer";
            serverThread.Start();
        }

        /// <summary>
        /// Each client is handed to the thread pool so that one slow request never blocks further
        /// accepts. A socket error while running causes a 100 ms pause and a retry; after Stop the
        /// cleared flag ends the loop.
        /// </summary>
        private static void ServeLoop()
        {
            while (running)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(HandleClient, client);
                }
                catch (SocketException)
                {
                    if (running) Thread.Sleep(100);
                }
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>
        /// Serves exactly one request per connection: every response sends Connection: close and
        /// the using blocks close the socket. The receive timeout of 8 s limits how long a silent
        /// client holds a pool thread.
        /// </summary>
        private static void HandleClient(object state)
        {
            using (TcpClient client = (TcpClient)state)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    client.ReceiveTimeout = 8000;
                    client.SendTimeout = 20000;
                    HttpRequestData request = ReadHttpRequest(stream);
                    // A client that closed before finishing its headers gets no response at all.
                    if (request == null || String.IsNullOrWhiteSpace(request.RequestLine)) return;
                    string[] parts = request.RequestLine.Split(' ');
                    if (parts.Length < 2) { WriteError(stream, 400, "Bad Request"); return; }
                    string method = parts[0];
                    // The query string is dropped, so routing and file lookup use the path alone.
                    string rawUrl = parts[1].Split('?')[0];
                    if (rawUrl == "/__license/status" && method == "GET")
                    {
                        // Answers whether licensed or not, giving the license page the device id
                        // to show.
                        WriteJson(stream, 200, new LicenseStatus {
                            licensed = activeLicense != null,
                            deviceId = deviceId,
                            licenseId = activeLicense == null ? null : activeLicense.licenseId,
                            schoolName = activeLicense == null ? null : activeLicense.schoolName
                        });
                        return;
                    }
                    if (rawUrl == "/__license/activate" && method == "POST")
                    {
                        HandleActivation(stream, request.Body);
                        return;
                    }
                    if (method != "GET" && method != "HEAD") { WriteError(stream, 405, "Method Not Allowed"); return; }
                    // The root is chosen per request from the current license state; extensionless
                    // fallback to index.html applies only to the licensed app.
                    ServeFile(stream, method, rawUrl, activeLicense == null ? LicenseUiRoot : AppRoot, activeLicense != null);
                }
                catch
                {
                    // The stream may be broken or a response partly written, so this last attempt
                    // swallows its own failure.
                    try { WriteError(stream, 500, "Local Server Error"); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time until CRLF CRLF. matched counts consecutive marker bytes; a
        /// mismatch resets it to 1 when the byte is CR, else 0. Tracing "\r\n\r\r\n\r\n": after
        /// "\r\n\r" matched is 3, the next CR resets it to 1, and "\n\r\n" brings it to 4. Bytes
        /// past the headers are left in the stream for the body read.
        /// </summary>
        private static HttpRequestData ReadHttpRequest(Stream stream)
        {
            List<byte> headerBytes = new List<byte>();
            int matched = 0;
            byte[] marker = new byte[] { 13, 10, 13, 10 };
            while (matched < marker.Length)
            {
                int value = stream.ReadByte();
                if (value < 0) return null;
                headerBytes.Add((byte)value);
                matched = value == marker[matched] ? matched + 1 : value == marker[0] ? 1 : 0;
                // Caps headers at 32 KB; the exception becomes a 500 in HandleClient.
                if (headerBytes.Count > 32768) throw new InvalidOperationException("Request headers are too large.");
            }
            string text = Encoding.ASCII.GetString(headerBytes.ToArray());
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                int colon = lines[index].IndexOf(':');
                if (colon > 0) headers[lines[index].Substring(0, colon).Trim()] = lines[index].Substring(colon + 1).Trim();
            }
            int contentLength = 0;
            string headerValue;
            // A missing Content-Length means an empty body; a non-numeric, negative or over-16 KB
            // value throws.
            if (headers.TryGetValue("Content-Length", out headerValue) && !int.TryParse(headerValue, out contentLength))
                throw new InvalidOperationException("Invalid content length.");
            if (contentLength < 0 || contentLength > 16 * 1024) throw new InvalidOperationException("Request body is too large.");
            byte[] bodyBytes = new byte[contentLength];
            int offset = 0;
            // Read may return fewer bytes than asked, so it loops; a zero read means the peer
            // closed before sending the declared length.
            while (offset < contentLength)
            {
                int read = stream.Read(bodyBytes, offset, contentLength - offset);
                if (read <= 0) throw new EndOfStreamException("Incomplete request body.");
                offset += read;
            }
            return new HttpRequestData { RequestLine = lines[0], Body = Encoding.UTF8.GetString(bodyBytes) };
        }

        /// <summary>
        /// A device already licensed gets 200 with its license id without contacting the server.
        /// Missing code or school name gives 400. Malformed JSON makes Deserialize throw, which the
        /// last catch reports as 502, as it does for any token that fails verification in
        /// StoreLicense. A fresh activation answers 201.
        /// </summary>
        private static void HandleActivation(Stream stream, string body)
        {
            try
            {
                if (activeLicense != null)
                {
                    WriteJson(stream, 200, new ActivationResult { success = true, licenseId = activeLicense.licenseId });
                    return;
                }
                ActivationForm form = Json.Deserialize<ActivationForm>(body);
                if (form == null || String.IsNullOrWhiteSpace(form.activationCode) || String.IsNullOrWhiteSpace(form.schoolName))
                {
                    WriteJson(stream, 400, new ApiError { error = "INVALID_ACTIVATION_REQUEST" });
                    return;
                }
                RemoteActivationResponse response = RequestPermanentLicense(form);
                if (response == null || String.IsNullOrWhiteSpace(response.licenseToken)) throw new InvalidOperationException("لم يصل ترخيص صالح من خادم التفعيل.");
                StoreLicense(response.licenseToken);
                WriteJson(stream, 201, new ActivationResult { success = true, licenseId = activeLicense.licenseId });
            }
            catch (RemoteActivationException exception)
            {
                // Passes the remote server's status and error code through to the local page
                // unchanged.
                WriteJson(stream, exception.StatusCode, new ApiError { error = exception.Code });
            }
            catch
            {
                WriteJson(stream, 502, new ApiError { error = "ACTIVATION_SERVICE_UNAVAILABLE" });
            }
        }

        /// <summary>
        /// POSTs JSON to the configured endpoint with 15 s timeouts; the activation code is trimmed
        /// and upper-cased, the school name trimmed, and a missing principal name sent as empty.
        /// Setting SecurityProtocol is process-wide.
        /// </summary>
        private static RemoteActivationResponse RequestPermanentLicense(ActivationForm form)
        {
            Uri endpoint = ReadActivationEndpoint();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            byte[] outbound = Encoding.UTF8.GetBytes(Json.Serialize(new RemoteActivationRequest
            {
                activationCode = form.activationCode.Trim().ToUpperInvariant(),
                schoolName = form.schoolName.Trim(),
                principalName = (form.principalName ?? "").Trim(),
                deviceId = deviceId,
                appVersion = "1.1.0"
            }));
            request.ContentLength = outbound.Length;
            try
            {
                using (Stream requestStream = request.GetRequestStream()) requestStream.Write(outbound, 0, outbound.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return Json.Deserialize<RemoteActivationResponse>(reader.ReadToEnd());
            }
            catch (WebException exception)
            {
                HttpWebResponse response = exception.Response as HttpWebResponse;
                // No HTTP response means a network-level failure, reported as 503.
                if (response == null) throw new RemoteActivationException(503, "ACTIVATION_SERVICE_UNAVAILABLE");
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // An error body that parses to null gives ACTIVATION_FAILED; a non-JSON body
                    // makes Deserialize throw, which HandleActivation turns into 502.
                    ApiError error = Json.Deserialize<ApiError>(reader.ReadToEnd());
                    throw new RemoteActivationException((int)response.StatusCode, error == null ? "ACTIVATION_FAILED" : error.error);
                }
            }
        }

        /// <summary>
        /// Reads license-server.url beside the executable, trims whitespace and trailing slashes,
        /// and requires an absolute URI using HTTPS unless it points to a loopback host.
        /// "/v1/activate" is appended, so a base ending in "/api/" becomes ".../api/v1/activate".
        /// </summary>
        private static Uri ReadActivationEndpoint()
        {
            if (!File.Exists(ServerUrlPath)) throw new InvalidOperationException("عنوان خادم التفعيل غير موجود.");
            string text = File.ReadAllText(ServerUrlPath, Encoding.UTF8).Trim().TrimEnd('/');
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri)) throw new InvalidOperationException("عنوان خادم التفعيل غير صالح.");
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new InvalidOperationException("يجب استخدام HTTPS لخادم التفعيل.");
            return new Uri(uri.ToString().TrimEnd('/') + "/v1/activate");
        }

        /// <summary>
        /// Percent-decodes the path, turns slashes into separators and strips leading ones; an
        /// empty result becomes index.html. The combined path is normalized with GetFullPath and
        /// must start with the root plus a separator, so ".." segments or a sibling folder such as
        /// "app2" get 403.
        /// </summary>
        private static void ServeFile(Stream stream, string method, string rawPath, string root, bool spaFallback)
        {
            string relative = Uri.UnescapeDataString(rawPath).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            if (String.IsNullOrWhiteSpace(relative)) relative = "index.html";
            string fullPath = Path.GetFullPath(Path.Combine(root, relative));
            string rootWithSeparator = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)) { WriteError(stream, 403, "Forbidden"); return; }
            // When licensed, a missing path without an extension serves index.html so client-side
            // routes load; missing files with an extension still get 404.
            if (!File.Exists(fullPath) && spaFallback && String.IsNullOrEmpty(Path.GetExtension(relative))) fullPath = Path.Combine(root, "index.html");
            if (!File.Exists(fullPath)) { WriteError(stream, 404, "Not Found"); return; }
            FileInfo file = new FileInfo(fullPath);
            string contentType;
            // Lookup is case-insensitive; unknown extensions are sent as application/octet-stream.
            if (!MimeTypes.TryGetValue(file.Extension, out contentType)) contentType = "application/octet-stream";
            // Nothing is cached while unlicensed, and sw.js, the manifest and HTML pages are never
            // cached; other licensed assets are cached for a year as immutable.
            bool noStore = activeLicense == null || file.Name.Equals("sw.js", StringComparison.OrdinalIgnoreCase) || file.Extension.Equals(".webmanifest", StringComparison.OrdinalIgnoreCase) || file.Extension.Equals(".html", StringComparison.OrdinalIgnoreCase);
            StringBuilder header = new StringBuilder();
            // Content-Length comes from the file size read before streaming.
            header.Append("HTTP/1.1 200 OK\r\nContent-Type: ").Append(contentType).Append("\r\nContent-Length: ").Append(file.Length).Append("\r\n");
            header.Append("Cache-Control: ").Append(noStore ? "no-store" : "public, max-age=31536000, immutable").Append("\r\n");
            header.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data: blob:; font-src 'self'; connect-src 'self'; media-src 'self' blob:; frame-src 'self' blob:; worker-src 'self' blob:; manifest-src 'self'; object-src 'none'; base-uri 'self'; form-action 'self'; frame-ancestors 'none'\r\n");
            header.Append("Referrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nPermissions-Policy: camera=(), microphone=(), geolocation=(), payment=(), usb=()\r\nService-Worker-Allowed: /\r\nConnection: close\r\n\r\n");
            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            stream.Write(headerBytes, 0, headerBytes.Length);
            // HEAD receives the same headers but no body.
            if (method == "GET") { using (FileStream input = File.OpenRead(fullPath)) input.CopyTo(stream); }
        }

        /// <summary>
        /// Holds the request line and body; headers are consumed inside ReadHttpRequest.
        /// </summary>
        private sealed class HttpRequestData { public string RequestLine { get; set; } public string Body { get; set; } }
        /// <summary>
        /// Property names are lower-case because JavaScriptSerializer matches JSON keys to property
        /// names, so these are also the wire field names.
        /// </summary>
        private class ActivationForm { public string activationCode { get; set; } public string schoolName { get; set; } public string principalName { get; set; } }
        /// <summary>
        /// Inherits the three form fields, so the outbound JSON carries five fields.
        /// </summary>
        private sealed class RemoteActivationRequest : ActivationForm { public string deviceId { get; set; } public string appVersion { get; set; } }
        private sealed class LicensePayload { public int version { get; set; } public string licenseId { get; set; } public string schoolName { get; set; } public string principalName { get; set; } public string deviceId { get; set; } public string issuedAt { get; set; } public bool permanent { get; set; } }
        private sealed class LicenseStatus { public bool licensed { get; set; } public string deviceId { get; set; } public string licenseId { get; set; } public string schoolName { get; set; } }
        private sealed class RemoteActivationResponse { public string licenseToken { get; set; } public string licenseId { get; set; } public string activatedAt { get; set; } public bool alreadyActivated { get; set; } }
        private sealed class ActivationResult { public bool success { get; set; } public string licenseId { get; set; } }
        private sealed class ApiError { public string error { get; set; } }
        /// <summary>
        /// Carries the status and code that HandleActivation returns to the local page.
        /// </summary>
        private sealed class RemoteActivationException : Exception
        {
            public int StatusCode { get; private set; }
            public string Code { get; private set; }
            public RemoteActivationException(int statusCode, string code) { StatusCode = statusCode; Code = code; }
        }
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" }, { ".css", "text/css; charset=utf-8" }, { ".json", "application/json; charset=utf-8" },
            { ".webmanifest", "application/manifest+json; charset=utf-8" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".webp", "image/webp" }, { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" }
        };

        /// <summary>
        /// Content-Length is the UTF-8 byte count, not the character count; JSON replies are never
        /// cached.
        /// </summary>
        private static void WriteJson(Stream stream, int status, object payload)
        {
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + StatusText(status) + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Codes not listed get the phrase "Error", so a 401 becomes "HTTP/1.1 401 Error".
        /// </summary>
        private static string StatusText(int status)
        {
            if (status == 200) return "OK";
            if (status == 201) return "Created";
            if (status == 400) return "Bad Request";
            if (status == 404) return "Not Found";
            if (status == 409) return "Conflict";
            if (status == 413) return "Payload Too Large";
            if (status == 429) return "Too Many Requests";
            if (status == 502) return "Bad Gateway";
            if (status == 503) return "Service Unavailable";
            return "Error";
        }

        /// <summary>
        /// The message is both the reason phrase and the plain-text body; the header is
        /// ASCII-encoded, so non-ASCII characters would become '?'.
        /// </summary>
        private static void WriteError(Stream stream, int status, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + message + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The menu is right-to-left for its Arabic labels. "Open" launches another browser window,
        /// and "close" ends Application.Run so Main's finally block stops the server and removes
        /// the icon.
        /// </summary>
        private static void CreateTrayIcon()
        {
            ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            menu.Items.Add("فتح التطبيق", null, delegate { OpenAppWindow(); });
            menu.Items.Add("إغلاق المشغّل", null, delegate { Application.Exit(); });
            trayIcon = new NotifyIcon { Icon = System.Drawing.SystemIcons.Shield, Text = "إدارة شواهد التقويم المدرسي", ContextMenuStrip = menu, Visible = true };
            trayIcon.DoubleClick += delegate { OpenAppWindow(); };
        }

        /// <summary>
        /// Uses the --app switch for a window without browser chrome when FindEdge locates the
        /// executable, otherwise hands the URL to the default handler; on failure the URL is shown
        /// for opening by hand.
        /// </summary>
        private static void OpenAppWindow()
        {
            try
            {
                string edge = FindEdge();
                if (edge != null)
                    Process.Start(new ProcessStartInfo(edge, "--app=\"" + AppUrl + "\" --start-maximized") { UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo(AppUrl) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                MessageBox.Show("تعذر فتح المتصفح. افتح يدويًا:\n" + AppUrl + "\n\n" + exception.Message, "تعذر فتح التطبيق", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks three install locations in order and returns the first that exists; null sends
        /// OpenAppWindow to the default browser.
        /// </summary>
        private static string FindEdge()
        {
            string[] candidates = new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            foreach (string candidate in candidates) if (File.Exists(candidate)) return candidate;
            return null;
        }
    }
}

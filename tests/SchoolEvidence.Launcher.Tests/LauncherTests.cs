/*
 * Exercises the launcher in two ways: as a mono child process on the fixed port 41738, spoken to
 * in raw HTTP/1.1 over TCP, and in-process by reflecting into the private static members of its
 * Program type. Start sets the registry path and the licence directory through environment
 * variables. WithLauncher waits until the port accepts connections, runs the checks and then kills
 * the process whether or not they pass. Send reads until the server closes the connection, so each
 * reply holds the status line, headers and body in one string. The licensed-app test changes
 * shared static fields and restores them in its finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace SchoolEvidenceLauncher.Tests
{
    // The launcher's port is fixed, so every test that starts it stays in this one class, whose
    // tests xunit runs one at a time.
    public class LauncherTests
    {
        /// <summary>
        /// Status replies must carry exactly this device id, so it has to equal what the launcher
        /// computes under the environment that Start sets up.
        /// </summary>
        private const string StandInDeviceId = "DEV-6AF1D1C587300E805EB2B297A99EFAD3E5B95206B35A87944C8E3628B10AD13F";
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Launcher = Path.Combine(Here, "SchoolEvidence.Launcher.exe");
        /// <summary>
        /// Passing throwOnError true makes a missing launcher type fail class setup instead of
        /// leaving a null.
        /// </summary>
        private static readonly Type Program = Type.GetType("SchoolEvidenceLauncher.Program, SchoolEvidence.Launcher", true);
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        [Fact]
        public void SelfTestPassesOnThePackageAndFailsWithoutTheActivationPage()
        {
            // The full package must pass its self-test. The copy holds only the app page and the
            // executable, with no license-ui folder, so its self-test must exit with 1.
            Assert.Equal(0, Run(Launcher, "--self-test"));
            string copy = NewFolder();
            Directory.CreateDirectory(Path.Combine(copy, "app"));
            File.Copy(Path.Combine(Here, "app", "index.html"), Path.Combine(copy, "app", "index.html"));
            File.Copy(Launcher, Path.Combine(copy, "SchoolEvidence.Launcher.exe"));
            Assert.Equal(1, Run(Path.Combine(copy, "SchoolEvidence.Launcher.exe"), "--self-test"));
        }

        [Fact]
        public void UnlicensedStartServesTheStatusAndTheActivationPage()
        {
            WithLauncher(NewFolder(), delegate
            {
                // An empty licence directory must report licensed:false.
                Assert.Contains("{\"licensed\":false,\"deviceId\":\"" + StandInDeviceId + "\"", Send("GET /__license/status HTTP/1.1\r\n\r\n"));
                Assert.Contains("id=\"activation-form\"", Send("GET / HTTP/1.1\r\n\r\n"));
            });
        }

        [Fact]
        public void ActivationAnswersByTheLicenceServersOutcome()
        {
            WithLauncher(NewFolder(), delegate
            {
                // A school name of only a space is refused with 400. No licence server is running
                // yet, so a valid form must get 503.
                Assert.Contains("400 Bad Request", Post("/__license/activate", "{\"activationCode\":\"AB-12\",\"schoolName\":\" \"}"));
                string form = "{\"activationCode\":\" ab-12 \",\"schoolName\":\"S\"}";
                Assert.StartsWith("HTTP/1.1 503", Post("/__license/activate", form));
                Process server = Start(Path.Combine(Here, "LicenseServer.exe"), "license-server.url", null);
                try
                {
                    // The stub and the launcher both read license-server.url from Here, which is
                    // the launcher's working directory.
                    WaitForPort(new Uri(File.ReadAllText(Path.Combine(Here, "license-server.url")).Trim()).Port);
                    string refusal = Post("/__license/activate", form);
                    Assert.StartsWith("HTTP/1.1 403", refusal);
                    // The launcher passes the server's 403 status and its body through unchanged.
                    Assert.EndsWith("{\"error\":\"ACTIVATION_CODE_REJECTED\"}", refusal);
                }
                finally { server.Kill(); }
                // The stub's output is read after Kill. It shows the launcher sent the device id,
                // version 1.1.0, and the code " ab-12 " trimmed and upper-cased to "AB-12".
                Assert.Contains("\"deviceId\":\"" + StandInDeviceId + "\",\"appVersion\":\"1.1.0\",\"activationCode\":\"AB-12\"", server.StandardOutput.ReadToEnd());
            });
        }

        [Fact]
        public void UnreadableLicenseFileLeavesTheLauncherUnlicensed()
        {
            string licenseDirectory = NewFolder();
            // Arbitrary bytes in license.dat must leave the launcher running but unlicensed.
            File.WriteAllBytes(Path.Combine(licenseDirectory, "license.dat"), Encoding.UTF8.GetBytes("not a protected token"));
            WithLauncher(licenseDirectory, delegate { Assert.Contains("\"licensed\":false", Send("GET /__license/status HTTP/1.1\r\n\r\n")); });
        }

        [Fact]
        public void LocalServerRules()
        {
            WithLauncher(NewFolder(), delegate
            {
                // Percent-encoded dot segments must be refused, not resolved to a path outside the
                // served folder.
                Assert.StartsWith("HTTP/1.1 403", Send("GET /%2e%2e/%2e%2e/etc/passwd HTTP/1.1\r\n\r\n"));
                Assert.StartsWith("HTTP/1.1 405", Send("DELETE /index.html HTTP/1.1\r\n\r\n"));
                string head = Send("HEAD / HTTP/1.1\r\n\r\n");
                // The HEAD reply gives the activation page's length but ends at the blank line, so
                // no body is sent.
                Assert.Contains("Content-Length: " + new FileInfo(Path.Combine(Here, "license-ui", "index.html")).Length, head);
                Assert.EndsWith("\r\n\r\n", head);
                // A declared length one byte over 16384 gets 500 even though no body follows.
                Assert.StartsWith("HTTP/1.1 500", Send("POST /__license/activate HTTP/1.1\r\nContent-Length: 16385\r\n\r\n"));
            });
        }

        [Fact]
        public void LicenceTokensMustBeTwoSegmentsSignedByTheIssuer()
        {
            // Three segments fail the format check. Two segments with a 512-character filler
            // signature fail the signature check.
            Assert.Equal("صيغة الترخيص غير صالحة.", Rejection("a.b.c"));
            Assert.Equal("توقيع الترخيص غير صالح.", Rejection("eyJ2ZXJzaW9uIjoxfQ." + new string('A', 512)));
        }

        [Fact]
        public void LicensedServerServesTheApp()
        {
            // A LicensePayload is built through its non-public constructor with only licenseId
            // set, so StartLocalServer runs as licensed inside this process.
            object license = Activator.CreateInstance(Program.GetNestedType("LicensePayload", BindingFlags.NonPublic), true);
            license.GetType().GetProperty("licenseId").SetValue(license, "LIC-1");
            Program.GetField("activeLicense", Private).SetValue(null, license);
            Program.GetMethod("StartLocalServer", Private).Invoke(null, null);
            try
            {
                // An extensionless route falls back to app/index.html, sent with no-store.
                string route = Send("GET /reports/1 HTTP/1.1\r\n\r\n");
                Assert.Contains("Cache-Control: no-store", route);
                Assert.EndsWith(File.ReadAllText(Path.Combine(Here, "app", "index.html")), route);
                Assert.StartsWith("HTTP/1.1 404", Send("GET /missing.js HTTP/1.1\r\n\r\n"));
                // Once licensed, activation returns 200 with the current licence even for an empty
                // JSON body.
                string activation = Post("/__license/activate", "{}");
                Assert.StartsWith("HTTP/1.1 200", activation);
                Assert.Contains("\"licenseId\":\"LIC-1\"", activation);
            }
            finally
            {
                // Clearing running and stopping the listener ends the serve loop. Resetting
                // activeLicense keeps it out of later in-process tests.
                Program.GetField("running", Private).SetValue(null, false);
                ((TcpListener)Program.GetField("listener", Private).GetValue(null)).Stop();
                Program.GetField("activeLicense", Private).SetValue(null, null);
            }
        }

        private static string Rejection(string token)
        {
            // Invoke wraps thrown exceptions, so the launcher's own message is the inner one.
            return Assert.Throws<TargetInvocationException>(() => Program.GetMethod("VerifyLicenseToken", Private).Invoke(null, new object[] { token })).InnerException.Message;
        }

        private static string NewFolder()
        {
            // Each call makes a fresh GUID-named temp folder, which is never deleted.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private static Process Start(string program, string arguments, string licenseDirectory)
        {
            // Standard output is redirected so the stub's request log can be read later.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Here };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Here, "registry");
            info.EnvironmentVariables["SCHOOL_EVIDENCE_LICENSE_DIRECTORY"] = licenseDirectory;
            return Process.Start(info);
        }

        private static int Run(string program, string arguments)
        {
            using (Process process = Start(program, arguments, NewFolder()))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static void WithLauncher(string licenseDirectory, Action body)
        {
            Process launcher = Start(Launcher, "--no-open", licenseDirectory);
            try
            {
                WaitForPort(41738);
                body();
            }
            finally { launcher.Kill(); launcher.WaitForExit(); }
        }

        private static void WaitForPort(int port)
        {
            // The loop makes up to 101 attempts 200 ms apart, about 20 seconds, then rethrows the
            // last SocketException.
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { if (attempt == 100) throw; System.Threading.Thread.Sleep(200); }
            }
        }

        private static string Post(string path, string json)
        {
            // Content-Length counts UTF-8 bytes, which for non-ASCII JSON differs from the
            // character count.
            return Send("POST " + path + " HTTP/1.1\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\n\r\n" + json);
        }

        private static string Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 41738))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only when the server closes the connection, because requests
                // send no Connection header and the reader has no other end marker.
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }
    }
}

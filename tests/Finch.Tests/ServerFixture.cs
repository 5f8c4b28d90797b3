using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Finch.Tests
{
    /// <summary>
    /// The server stand-in (stubs/FinchServer) for the tests of the collection "server": builds
    /// and starts the server on 127.0.0.1 unless one already answers on its port, points the
    /// add-in at it (environment "local") and stops it at the end. The machine must trust its
    /// certificate (README).
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const int Port = 5443;
        public const string BaseUrl = "https://localhost:5443";

        private readonly Process process;

        public ServerFixture()
        {
            Properties.Settings.Default.Environment = "local";
            if (Answers())
            {
                return;
            }
            var project = Path.Combine(RepoRoot(), "stubs", "FinchServer");
            var dll = Path.Combine(project, "bin", "Release", "net10.0", "FinchServer.dll");
            var build = Start($"build \"{project}\" -c Release");
            build.WaitForExit();
            if (build.ExitCode != 0)
            {
                throw new InvalidOperationException("Building the server stand-in failed with exit code " + build.ExitCode);
            }
            process = Start($"\"{dll}\" --port {Port}");
            for (var i = 0; i < 300 && !Answers(); i++)
            {
                Thread.Sleep(200);
            }
            if (!Answers())
            {
                Dispose();
                throw new InvalidOperationException("The server stand-in did not start on port " + Port);
            }
        }

        /// <summary>
        /// Signs the user in as the pane does, the browser being played by Browse; returns the
        /// code that was used.
        /// </summary>
        public async Task<string> SignInAsync(string email)
        {
            AuthHelper.SignoutUser();
            Browse(AuthHelper.InitiateSSOLogin() + "&login_hint=" + Uri.EscapeDataString(email));
            var code = await SyncHelper.PollSSO();
            await AuthHelper.LogInWithSSOCode(code);
            return code;
        }

        /// <summary>
        /// Opens the URL as a browser would, following redirects.
        /// </summary>
        public static void Browse(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = true;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Posts JSON to a route of the stand-in (e.g. the test-only /test/features).
        /// </summary>
        public static void Post(string path, string json)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.UploadString(BaseUrl + path, json);
            }
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        private static bool Answers()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static Process Start(string dotnetArguments)
        {
            var info = new ProcessStartInfo("dotnet", dotnetArguments) { UseShellExecute = false };
            // Variables of the test host's own MSBuild would mislead a nested build.
            foreach (var key in info.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                info.Environment.Remove(key);
            }
            return Process.Start(info);
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "FinchServer", "FinchServer.csproj")))
            {
                dir = dir.Parent;
            }
            return dir?.FullName ?? throw new DirectoryNotFoundException("stubs/FinchServer not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}

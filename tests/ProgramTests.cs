using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AzureDevOpsVariableChecking
{
    // Starts the stubs/ server once on a free 127.0.0.1 port and runs the built program against it.
    public class ServerFixture : IDisposable
    {
        public Process Server;
        public string BaseUrl;

        public ServerFixture()
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so the server can bind
            // that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end in a slash, and the stub strips this path to find the
            // project segment.
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/org/";
            probe.Stop();
            Server = Start("ReleaseServer.dll", BaseUrl + " definitions.json secret");
            // The stub prints its first line only after listener.Start, so waiting for that line
            // keeps tests from connecting too early.
            Server.StandardOutput.ReadLine();
        }

        public static Process Start(string dll, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", dll + " " + arguments);
            // Both dlls are resolved against the test output directory.
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        public void Dispose()
        {
            Server.Kill();
        }
    }

    public class ProgramTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ProgramTests(ServerFixture server)
        {
            this.server = server;
        }

        private string Run(string arguments, out int exitCode)
        {
            Process program = ServerFixture.Start("Program.dll", arguments.Replace("URL", server.BaseUrl));
            // Reading all output before WaitForExit avoids blocking on a full pipe buffer.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            exitCode = program.ExitCode;
            return output;
        }

        [Fact]
        public void ReportsEachMissingVariableWithExitCode160()
        {
            int exitCode;
            string output = Run("Shop 1 secret me URL", out exitCode);
            Assert.Contains("CdnUrl is not scoped in Dev", output);
            Assert.Contains("DbName is not scoped in Test", output);
            Assert.Contains("CdnUrl is not scoped in Test", output);
            Assert.Contains("ApiUrl is not scoped in Prod", output);
            Assert.Equal(160, exitCode);

            output = Run("Shop 2 secret me URL", out exitCode);
            Assert.Contains("Processing 2 environments", output);
            Assert.DoesNotContain("is not scoped", output);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void IgnoredEnvironmentIsNotReported()
        {
            int exitCode;
            string output = Run("Shop 1 secret me URL Test", out exitCode);
            Assert.Contains("Ignoring the Environment Test", output);
            Assert.DoesNotContain("is not scoped in Test", output);
            Assert.Contains("ApiUrl is not scoped in Prod", output);
            Assert.Equal(160, exitCode);
        }

        [Fact]
        public void UnreadableAnswerPrintsItsBodyButNotThePat()
        {
            int exitCode;
            // Any PAT other than "secret", the one the fixture gave the stub, gets a 401 answer.
            string output = Run("Shop 1 wrong-pat-42 me URL", out exitCode);
            Assert.Contains("Unauthorized: the personal access token is not valid.", output);
            Assert.DoesNotContain("wrong-pat-42", output);
            Assert.DoesNotContain("Processing", output);
            Assert.Equal(1, exitCode);

            // The stub answers 404 when the file holds no definition 9 for Shop.
            output = Run("Shop 9 secret me URL", out exitCode);
            Assert.Contains("No release definition 9 in project Shop.", output);
            Assert.DoesNotContain("Processing", output);
            Assert.Equal(1, exitCode);
        }
    }
}

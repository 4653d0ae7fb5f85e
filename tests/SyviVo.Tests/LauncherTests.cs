using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class UpdateCheckTests {
    [Fact]
    public void InstalledVersionIsCurrent() {
        using (LauncherRun run = new LauncherRun(new LauncherConfig { Manifest = "manifest.json" })) {
            run.Write("client-version.txt", "1.2.3");
            // The manifest carries the same version as client-version.txt, so the CHECK line must
            // report update=False.
            run.WritePackage("1.2.3", null);
            run.Start("");
            Assert.Contains("CHECK local=1.2.3 remote=1.2.3 update=False maintenance=False", run.WaitForLog("SyviVo.log", "CHECK"));
        }
    }

    [Fact]
    public void MaintenanceInstallsNothingEvenWithInstallUpdate() {
        using (LauncherRun run = new LauncherRun(new LauncherConfig { Manifest = "manifest.json" })) {
            // The manifest is written by hand with only a version and maintenance fields. With no
            // client-version.txt, the local version is logged as 0.0.0.
            run.WriteJson("manifest.json", new { version = "2.0.0", maintenance = true, maintenanceMessage = "Volvemos pronto." });
            run.Start("--install-update");
            Assert.Contains("CHECK local=0.0.0 remote=2.0.0 update=True maintenance=True", run.WaitForLog("SyviVo.log", "CHECK"));
            // Gives the launcher two seconds in which it could start an update; none may be logged
            // and no version file may appear.
            Thread.Sleep(2000);
            Assert.DoesNotContain("UPDATE", run.Log("SyviVo.log"));
            Assert.False(File.Exists(run.PathOf("client-version.txt")));
        }
    }

    /// <summary>
    /// In each row, a null manifest also omits the config. The second manifest lacks a version, and
    /// the third lacks a sha256.
    /// </summary>
    [Theory]
    [InlineData(null, "Falta launcher-config.json.")]
    [InlineData("{\"packageUrl\":\"client-update.zip\",\"sha256\":\"00\"}", "El manifest del servidor está incompleto.")]
    [InlineData("{\"version\":\"2.0.0\",\"packageUrl\":\"client-update.zip\"}", "El manifest no contiene paquete o SHA-256.")]
    public void CheckFails(string manifest, string error) {
        using (LauncherRun run = new LauncherRun(manifest == null ? null : new LauncherConfig { Manifest = "manifest.json" })) {
            if (manifest != null) run.Write("manifest.json", manifest);
            run.Start("");
            Assert.Contains(error, run.WaitForLog("SyviVo.log", "CHECK ERROR"));
        }
    }
}

public class InstallTests {
    [Fact]
    public void InstallUpdateThenRelayClientThroughGate() {
        // The listener stands in for the game server: it accepts one connection, reads one line
        // and answers "eco: " plus that line.
        TcpListener upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        int up = ((IPEndPoint)upstream.LocalEndpoint).Port, local = LauncherRun.FreePort();
        string received = null;
        Thread server = new Thread(delegate() {
            using (TcpClient c = upstream.AcceptTcpClient()) {
                received = new StreamReader(c.GetStream()).ReadLine();
                StreamWriter w = new StreamWriter(c.GetStream());
                w.WriteLine("eco: " + received);
                w.Flush();
            }
        });
        // A background thread cannot keep the test process alive if the accept never returns.
        server.IsBackground = true;
        server.Start();
        try {
            using (LauncherRun run = new LauncherRun(LauncherRun.GateConfig(up, local))) {
                string config = run.Read("launcher-config.json");
                string entry = "<127.0.0.1><" + up + ">";
                run.Write("client-version.txt", "1.0.0");
                run.WritePackage("2.0.0", null, "TorvevexLegendsBeta.exe", null,
                    "server.txt", entry + "Torvevex\nsegunda", "servers.txt", entry + "A\n" + entry + "B",
                    "SyviVo.exe", "otro", "launcher-config.json", "{}", "client-version.txt", "9.9.9");
                run.Start("--install-update");
                // Allows 60 seconds for the install, the client run and the gate shutdown, and
                // shows the launcher log if it times out.
                Assert.True(run.Process.WaitForExit(60000), run.Log("SyviVo.log"));
                Assert.Contains("eco: hola desde el cliente", run.Process.StandardOutput.ReadToEnd());
                Assert.Equal("hola desde el cliente", received);
                Assert.Equal("2.0.0", run.Read("client-version.txt"));
                // Only the first entry is moved to the local gate port: "segunda" in server.txt
                // and the second entry in servers.txt keep their values.
                Assert.Equal("<127.0.0.1><" + local + ">Torvevex\nsegunda", run.Read("server.txt"));
                Assert.Equal("<127.0.0.1><" + local + ">A\n" + entry + "B", run.Read("servers.txt"));
                Assert.Equal(config, run.Read("launcher-config.json"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyviVo.exe")), File.ReadAllBytes(run.PathOf("SyviVo.exe")));
                Assert.Contains("LOCAL GATE STOP", run.Log("SyviVo.log"));
            }
        } finally {
            // The listener is stopped even when an assertion fails.
            upstream.Stop();
        }
    }

    [Fact]
    public void WrongSha256InstallsNothing() {
        using (LauncherRun run = new LauncherRun(new LauncherConfig { Manifest = "manifest.json" })) {
            run.Write("client-version.txt", "1.0.0");
            // Sixty-four zeros do not match the package's hash, so nothing may be extracted and
            // the version file must stay at 1.0.0.
            run.WritePackage("2.0.0", new string('0', 64), "TorvevexLegendsBeta.exe", null);
            run.Start("--install-update");
            Assert.Contains("El SHA-256 del paquete no coincide.", run.WaitForLog("SyviVo.log", "UPDATE ERROR"));
            Assert.False(File.Exists(run.PathOf("TorvevexLegendsBeta.exe")));
            Assert.Equal("1.0.0", run.Read("client-version.txt"));
        }
    }

    [Fact]
    public void FailureAfterCopyRollsBack() {
        using (LauncherRun run = new LauncherRun(LauncherRun.GateConfig(LauncherRun.FreePort(), LauncherRun.FreePort()))) {
            run.Write("client-version.txt", "1.0.0");
            run.Write("data.txt", "viejo");
            // The package has no servers.txt while the gate is enabled, so the install fails after
            // files are copied. The rollback must restore data.txt and remove the new files.
            run.WritePackage("2.0.0", null, "TorvevexLegendsBeta.exe", null, "data.txt", "nuevo", "server.txt", "<127.0.0.1><1>Torvevex");
            run.Start("--install-update");
            string log = run.WaitForLog("SyviVo.log", "UPDATE ERROR");
            Assert.Contains("Falta servers.txt.", log);
            Assert.Contains("ROLLBACK END", log);
            Assert.False(File.Exists(run.PathOf("TorvevexLegendsBeta.exe")));
            Assert.False(File.Exists(run.PathOf("server.txt")));
            Assert.Equal("viejo", run.Read("data.txt"));
            Assert.Equal("1.0.0", run.Read("client-version.txt"));
        }
    }
}

public class PrivateGateWatchTests {
    [Fact]
    public void WrongHashIsRejectedOnceAndGateStaysClosed() {
        int local = LauncherRun.FreePort();
        using (LauncherRun run = new LauncherRun(LauncherRun.GateConfig(LauncherRun.FreePort(), local))) {
            run.Write("server.txt", "<127.0.0.1><1>Torvevex");
            run.Write("servers.txt", "<127.0.0.1><1>Torvevex\n<127.0.0.1><1>PvP");
            // A copy of /bin/sleep under the watched name runs for 60 seconds. Its hash is not the
            // client's, so the launcher should reject that process.
            File.Copy("/bin/sleep", run.PathOf("TorvevexLegendsBetaX.exe"));
            ProcessStartInfo psi = new ProcessStartInfo(run.PathOf("TorvevexLegendsBetaX.exe"), "60");
            psi.UseShellExecute = false;
            Process x = Process.Start(psi);
            try {
                run.Start("--private-gate-watch");
                // The trailing space keeps a pid such as 12 from matching a line for pid 123.
                run.WaitForLog("TorvevexXGate.log", "REJECT pid=" + x.Id + " ");
                Thread.Sleep(2000);
                string log = run.Log("TorvevexXGate.log");
                // After two more seconds there must still be exactly one REJECT for this pid, so a
                // running process is not rejected again on each pass.
                Assert.Single(Regex.Matches(log, "REJECT pid=" + x.Id + " path=\\S+ hash="));
                // server.txt and the first entry of servers.txt point at the local port even
                // though the gate never opens, and the PvP entry keeps port 1.
                Assert.Equal("<127.0.0.1><" + local + ">Torvevex", run.Read("server.txt"));
                Assert.Equal("<127.0.0.1><" + local + ">Torvevex\n<127.0.0.1><1>PvP", run.Read("servers.txt"));
                Assert.False(LauncherRun.IsListening(local));
            } finally {
                // Kills the sleep copy even when an assertion fails.
                x.Kill();
            }
        }
    }
}

public class LocalTcpProxyTests {
    [Fact]
    public void RelaysBothWaysAndClosesOnStop() {
        TcpListener upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        int local = LauncherRun.FreePort();
        LocalTcpProxy proxy = new LocalTcpProxy("127.0.0.1", ((IPEndPoint)upstream.LocalEndpoint).Port, local);
        proxy.Start();
        try {
            // AcceptTcpClient only returns once the proxy has connected upstream for this client,
            // so the test expects that connection to be made as soon as the client connects.
            using (TcpClient client = new TcpClient("127.0.0.1", local))
            using (TcpClient server = upstream.AcceptTcpClient()) {
                // Ten-second timeouts make a stalled relay fail the test instead of hanging it.
                client.ReceiveTimeout = server.ReceiveTimeout = 10000;
                StreamWriter toServer = new StreamWriter(client.GetStream());
                toServer.WriteLine("arriba");
                toServer.Flush();
                Assert.Equal("arriba", new StreamReader(server.GetStream()).ReadLine());
                StreamWriter toClient = new StreamWriter(server.GetStream());
                toClient.WriteLine("abajo");
                toClient.Flush();
                Assert.Equal("abajo", new StreamReader(client.GetStream()).ReadLine());
            }
        } finally {
            proxy.Stop();
            upstream.Stop();
        }
        // After Stop, nothing may still be accepting on the local port.
        Assert.False(LauncherRun.IsListening(local));
    }
}

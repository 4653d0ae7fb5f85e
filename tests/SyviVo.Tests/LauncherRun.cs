/*
 * Gives each launcher test its own copy of SyviVo.exe in a new temp folder, with an optional
 * config written beside it. Start runs that copy under mono with XDG_DATA_HOME pointing inside the
 * folder, and Log and WaitForLog read the log files the launcher writes there. WritePackage builds
 * the update zip and its manifest. The static helpers pick ports and probe listeners. Callers
 * construct the run, write any files, call Start, then poll the logs; Dispose kills the process
 * and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// SyviVo.exe copied into a temp folder and started with mono on the current DISPLAY, with
// XDG_DATA_HOME (Mono's LocalApplicationData) inside that folder so that its logs are read there.
public class LauncherRun : IDisposable {
    public readonly string Dir;
    public Process Process;

    public LauncherRun(object config) {
        // The GUID in "N" form is 32 hex digits with no hyphens, so each run gets a folder no
        // other run shares.
        Dir = Path.Combine(Path.GetTempPath(), "syvivo-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyviVo.exe"), Path.Combine(Dir, "SyviVo.exe"));
        // A null config leaves launcher-config.json unwritten, which is how the missing-config
        // case is produced.
        if (config != null) WriteJson("launcher-config.json", config);
    }

    public string PathOf(string name) { return Path.Combine(Dir, name); }
    public string Read(string name) { return File.ReadAllText(PathOf(name)); }
    public void Write(string name, string text) { File.WriteAllText(PathOf(name), text); }
    public void WriteJson(string name, object value) { Write(name, new JavaScriptSerializer().Serialize(value)); }

    /// <summary>
    /// Standard output is redirected so tests can read what the launcher and the client it starts
    /// print. XDG_DATA_HOME moves the log folder under Dir/xdg.
    /// </summary>
    public void Start(string args) {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "SyviVo.exe " + args);
        psi.WorkingDirectory = Dir;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = PathOf("xdg");
        Process = Process.Start(psi);
    }

    /// <summary>
    /// Returns an empty string while the file does not exist yet, so polling callers just retry
    /// instead of throwing.
    /// </summary>
    public string Log(string file) {
        string path = Path.Combine(PathOf("xdg"), "Torvevex1320", "Launcher", file);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// Polls up to 300 times, 100 ms apart, which is about 30 seconds, then fails with the log as
    /// it stands.
    /// </summary>
    public string WaitForLog(string file, string text) {
        for (int i = 0; i < 300; i++) {
            string log = Log(file);
            if (log.Contains(text)) return log;
            Thread.Sleep(100);
        }
        throw new Exception("No apareció \"" + text + "\" en " + file + ":\n" + Log(file));
    }

    // Writes client-update.zip with the given entries (name, then content, or null for the client
    // stand-in) and manifest.json with its SHA-256, or with the given one.
    public void WritePackage(string version, string sha256, params string[] entries) {
        using (FileStream fs = File.Create(PathOf("client-update.zip")))
        using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create)) {
            // Entries are read in pairs: the name at i and the content at i + 1, so the array must
            // have an even length.
            for (int i = 0; i < entries.Length; i += 2) {
                if (entries[i + 1] == null) {
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorvevexLegendsBeta.exe"), entries[i]);
                } else {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
                }
            }
        }
        // The hash is read back only after the archive is disposed, so it covers the finished
        // file. BitConverter gives "AB-01" for bytes 0xAB 0x01, and removing the hyphens leaves
        // "AB01".
        if (sha256 == null) {
            using (FileStream fs = File.OpenRead(PathOf("client-update.zip")))
            using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }
        WriteJson("manifest.json", new UpdateManifest { version = version, packageUrl = "client-update.zip", sha256 = sha256 });
    }

    public static LauncherConfig GateConfig(int upstreamPort, int localPort) {
        return new LauncherConfig { Manifest = "manifest.json", UseLocalGate = true, UpstreamHost = "127.0.0.1", UpstreamPort = upstreamPort, LocalPort = localPort };
    }

    public static int FreePort() {
        // Port 0 lets the system choose. The listener is stopped at once, so the port is only
        // reported, not held.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// A completed connect means something is listening, and a SocketException means nothing is.
    /// </summary>
    public static bool IsListening(int port) {
        try {
            using (TcpClient c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; }
        } catch (SocketException) {
            return false;
        }
    }

    public void Dispose() {
        // Every error is swallowed so cleanup cannot fail a test. Kill comes first so the folder
        // is no longer in use when it is deleted.
        try { if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); } } catch {}
        try { Directory.Delete(Dir, true); } catch {}
    }
}

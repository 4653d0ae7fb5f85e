/*
 * Runs one background watcher per session that, every 750 ms, looks for processes with a fixed
 * name and accepts one only if its executable sits beside this program and its SHA-256 matches a
 * fixed value. While at least one accepted process runs, it keeps a loopback TCP relay open to the
 * upstream host named in launcher-config.json. When none runs, it closes the relay. Before each
 * relay start it rewrites the server list files in the same folder to point at the loopback port.
 * Hashes are cached per file state, and each rejected process id is logged once.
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
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The watcher reads only UseLocalGate, UpstreamHost, UpstreamPort and LocalPort from these
/// settings.
/// </summary>
public class LauncherConfig
{
    public string ProductName { get; set; }
    public string GameExe { get; set; }
    public string Manifest { get; set; }
    public string LocalVersionFile { get; set; }
    public bool AutoLaunchWhenCurrent { get; set; }
    public bool TestMode { get; set; }
    public bool UseLocalGate { get; set; }
    public string UpstreamHost { get; set; }
    public int UpstreamPort { get; set; }
    public int LocalPort { get; set; }
}

public class UpdateManifest
{
    public string version { get; set; }
    public string packageUrl { get; set; }
    public string url { get; set; }
    public string sha256 { get; set; }
    public string packageRoot { get; set; }
    public bool mandatory { get; set; }
    public bool maintenance { get; set; }
    public string maintenanceMessage { get; set; }
    public string notes { get; set; }
}

/// <summary>
/// Relays each connection accepted on the loopback port to one upstream endpoint, with two pumps
/// per connection. The volatile running flag is shared by the accept thread and every pump so that
/// Stop is seen across threads.
/// </summary>
public class LocalTcpProxy
{
    private readonly string upstreamHost;
    private readonly int upstreamPort;
    private readonly int localPort;
    private TcpListener listener;
    private Thread acceptThread;
    private volatile bool running;

    public LocalTcpProxy(string upstreamHost, int upstreamPort, int localPort)
    {
        this.upstreamHost = upstreamHost;
        this.upstreamPort = upstreamPort;
        this.localPort = localPort;
    }

    public void Start()
    {
        // Start is a no-op while running; after Stop it binds a fresh listener.
        if (running) return;
        listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Start();
        running = true;
        acceptThread = new Thread(AcceptLoop);
        acceptThread.IsBackground = true;
        acceptThread.Name = "TorvevexLocalGate";
        acceptThread.Start();
    }

    private void AcceptLoop()
    {
        while (running)
        {
            // Declared outside the try so the catch can close a client whose hand-off failed.
            TcpClient accepted = null;
            try
            {
                accepted = listener.AcceptTcpClient();
                // Each client is handled on the thread pool, so a slow upstream connect does not
                // hold up later accepts.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    HandleClient(accepted);
                });
            }
            catch
            {
                if (accepted != null) { try { accepted.Close(); } catch { } }
                // Stop makes AcceptTcpClient throw; with running cleared the loop exits, otherwise
                // it pauses briefly so a recurring error does not spin.
                if (!running) break;
                Thread.Sleep(100);
            }
        }
    }

    private void HandleClient(TcpClient localClient)
    {
        TcpClient remote = null;
        try
        {
            // Connect blocks; if the upstream is unreachable the catch closes the local client and
            // the game sees the connection drop.
            remote = new TcpClient();
            remote.Connect(upstreamHost, upstreamPort);
            NetworkStream localStream = localClient.GetStream();
            NetworkStream remoteStream = remote.GetStream();
            // Client-to-upstream runs on its own thread and upstream-to-client on this one; once
            // the latter ends, closing both sockets breaks the other pump's read before the
            // one-second join.
            Thread up = new Thread(delegate() { Pump(localStream, remoteStream); });
            up.IsBackground = true;
            up.Start();
            Pump(remoteStream, localStream);
            try { localClient.Close(); } catch { }
            try { remote.Close(); } catch { }
            try { up.Join(1000); } catch { }
        }
        catch
        {
            try { localClient.Close(); } catch { }
            if (remote != null) { try { remote.Close(); } catch { } }
        }
    }

    /// <summary>
    /// Copies chunks until Read returns 0, an exception occurs, or running is found false between
    /// reads; each chunk is flushed immediately.
    /// </summary>
    private void Pump(Stream input, Stream output)
    {
        byte[] buffer = new byte[65536];
        try
        {
            while (running)
            {
                int n = input.Read(buffer, 0, buffer.Length);
                if (n <= 0) break;
                output.Write(buffer, 0, n);
                output.Flush();
            }
        }
        catch { }
    }

    public void Stop()
    {
        // Cleared before stopping the listener so the accept loop reads the resulting exception as
        // shutdown.
        running = false;
        if (listener != null) { try { listener.Stop(); } catch { } }
        if (acceptThread != null && acceptThread.IsAlive)
        {
            try { acceptThread.Join(1000); } catch { }
        }
    }
}

public class PrivateGateWatcher
{
    private const string PrivateExeName = "TorvevexLegendsBetaX.exe";
    private const string PrivateProcessName = "TorvevexLegendsBetaX";
    private const string ExpectedSha256 = "F52C9831FAE5A512F6CE73F39BA0E2910F985EC63F2C357E27F97BC40C397FA2";
    private readonly string baseDir;
    private readonly string configPath;
    private LauncherConfig cfg;
    private LocalTcpProxy proxy;
    private string cachedPath;
    private long cachedLength;
    private DateTime cachedWriteUtc;
    private string cachedHash;
    /// <summary>
    /// Process ids already logged as rejected, pruned each pass to those still running, so a reused
    /// id is logged again.
    /// </summary>
    private readonly HashSet<int> rejectedPids = new HashSet<int>();

    public PrivateGateWatcher()
    {
        baseDir = Path.GetDirectoryName(Application.ExecutablePath);
        configPath = Path.Combine(baseDir, "launcher-config.json");
    }

    /// <summary>
    /// The named mutex limits this to one instance; config errors propagate out, and Loop never
    /// returns, so the mutex is held for the life of the process.
    /// </summary>
    public static void Run()
    {
        bool createdNew;
        using (Mutex mutex = new Mutex(true, "Torvevex1320PrivateXGateWatch", out createdNew))
        {
            if (!createdNew) return;
            PrivateGateWatcher w = new PrivateGateWatcher();
            w.LoadConfig();
            w.EnsureGuardedServerFiles();
            w.Log("WATCH START expected=" + ExpectedSha256);
            w.Loop();
        }
    }

    private void LoadConfig()
    {
        if (!File.Exists(configPath)) throw new Exception("Falta launcher-config.json.");
        JavaScriptSerializer ser = new JavaScriptSerializer();
        cfg = ser.Deserialize<LauncherConfig>(File.ReadAllText(configPath, Encoding.UTF8));
        if (cfg == null || !cfg.UseLocalGate) throw new Exception("El acceso local protegido no está configurado.");
        if (String.IsNullOrWhiteSpace(cfg.UpstreamHost)) throw new Exception("Falta UpstreamHost.");
        // Example: with both ports unset or zero, UpstreamPort becomes 3724 and LocalPort then
        // copies it, giving 3724 as well.
        if (cfg.UpstreamPort <= 0) cfg.UpstreamPort = 3724;
        if (cfg.LocalPort <= 0) cfg.LocalPort = cfg.UpstreamPort;
    }

    private void Loop()
    {
        while (true)
        {
            bool anyAllowed = false;
            Process[] procs = new Process[0];
            // A failed process query counts as no processes, which closes the relay.
            try { procs = Process.GetProcessesByName(PrivateProcessName); } catch { }
            HashSet<int> activePids = new HashSet<int>();
            foreach (Process p in procs)
            {
                activePids.Add(p.Id);
                string path = null;
                // MainModule can throw for processes this one cannot inspect; the path then stays
                // null and the process is rejected.
                try { path = p.MainModule.FileName; } catch { }
                // The process must run the exact file beside this program, compared after
                // normalisation and without regard to case.
                if (String.IsNullOrWhiteSpace(path) || !PathEquals(path, Path.Combine(baseDir, PrivateExeName)))
                {
                    LogRejectOnce(p.Id, path, "path");
                    continue;
                }
                string hash = null;
                try { hash = Sha256Cached(path); }
                catch (Exception ex) { LogRejectOnce(p.Id, path, "hash-error " + ex.Message); continue; }
                if (!String.Equals(hash, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    LogRejectOnce(p.Id, path, "hash=" + hash);
                    continue;
                }
                anyAllowed = true;
            }
            // Keeps rejectedPids limited to ids seen in this pass.
            rejectedPids.RemoveWhere(delegate(int pid) { return !activePids.Contains(pid); });

            if (anyAllowed)
            {
                // If a start attempt failed, proxy is still null, so the next pass retries.
                if (proxy == null) TryStartProxy();
            }
            else
            {
                StopProxy();
            }
            Thread.Sleep(750);
        }
    }

    private void TryStartProxy()
    {
        try
        {
            // Server files are rewritten before the listener opens; a failure here is logged as
            // WAIT and retried on the next pass.
            EnsureGuardedServerFiles();
            LocalTcpProxy p = new LocalTcpProxy(cfg.UpstreamHost, cfg.UpstreamPort, cfg.LocalPort);
            p.Start();
            // Published only after Start succeeds, so a failed bind leaves proxy null.
            proxy = p;
            Log("PRIVATE X GATE START 127.0.0.1:" + cfg.LocalPort + " -> " + cfg.UpstreamHost + ":" + cfg.UpstreamPort);
        }
        catch (Exception ex)
        {
            if (proxy != null) { try { proxy.Stop(); } catch { } proxy = null; }
            Log("PRIVATE X GATE WAIT " + ex.Message);
        }
    }

    private void StopProxy()
    {
        if (proxy == null) return;
        try { proxy.Stop(); } catch { }
        proxy = null;
        Log("PRIVATE X GATE STOP");
    }

    private void EnsureGuardedServerFiles()
    {
        GuardServerFile(Path.Combine(baseDir, "server.txt"));
        GuardServerFile(Path.Combine(baseDir, "servers.txt"));
    }

    private void GuardServerFile(string path)
    {
        if (!File.Exists(path)) return;
        string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
        int a = raw.IndexOf('<');
        int b = raw.IndexOf('>', a + 1);
        int c = raw.IndexOf('<', b + 1);
        int d = raw.IndexOf('>', c + 1);
        // Bad shapes give -1 or misordered indexes, which return here before Substring.
        if (a != 0 || b <= a || c < 0 || d <= c) return;
        string desired = "<127.0.0.1><" + cfg.LocalPort + ">" + raw.Substring(d + 1);
        // Writes only when the content differs, as UTF-8 without a byte-order mark.
        if (!String.Equals(raw, desired, StringComparison.Ordinal))
        {
            File.WriteAllText(path, desired, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Single-entry cache: the file is rehashed only when its full path, length or last write time
    /// differs from the last hashed file. The result is uppercase hex, 64 characters long.
    /// </summary>
    private string Sha256Cached(string path)
    {
        FileInfo fi = new FileInfo(path);
        if (String.Equals(cachedPath, fi.FullName, StringComparison.OrdinalIgnoreCase) &&
            cachedLength == fi.Length &&
            cachedWriteUtc == fi.LastWriteTimeUtc &&
            !String.IsNullOrWhiteSpace(cachedHash))
        {
            return cachedHash;
        }
        using (FileStream fs = File.OpenRead(fi.FullName))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] bytes = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            cachedPath = fi.FullName;
            cachedLength = fi.Length;
            cachedWriteUtc = fi.LastWriteTimeUtc;
            cachedHash = sb.ToString();
            // Logged only when a hash is actually computed, not on cache hits.
            Log("PRIVATE X HASH " + cachedHash);
            return cachedHash;
        }
    }

    /// <summary>
    /// Compares full paths with trailing separators removed and case ignored; a path that cannot be
    /// normalised counts as unequal.
    /// </summary>
    private bool PathEquals(string a, string b)
    {
        try
        {
            string fa = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
            string fb = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
            return String.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void LogRejectOnce(int pid, string path, string reason)
    {
        if (rejectedPids.Contains(pid)) return;
        rejectedPids.Add(pid);
        Log("PRIVATE X REJECT pid=" + pid + " path=" + (path == null ? "<unknown>" : path) + " " + reason);
    }

    /// <summary>
    /// Appends a timestamped line under local application data; any failure is swallowed so logging
    /// never stops the watch loop.
    /// </summary>
    private void Log(string line)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torvevex1320", "Launcher");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "TorvevexXGate.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }
}

/*
 * A Windows Forms launcher that, once shown, reads a JSON config beside its executable, fetches an
 * update manifest from an http(s) URL or a local path, and compares the installed version text
 * with the manifest's version. A mismatch makes installing mandatory: the package is downloaded or
 * copied to a temp folder, checked against the manifest's SHA-256, extracted, and copied over the
 * install directory, with a backup used to roll back if copying fails. When the client is current,
 * the game executable is started, optionally behind a local TCP relay whose loopback port is
 * written into server.txt and servers.txt. Checks and installs run on BackgroundWorker threads and
 * report to the UI through BeginInvoke, while the busy flag blocks closing and repeated actions. A
 * named mutex stops a second launcher window from opening.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public class LauncherForm : Form {
    /// <summary>
    /// Main sets this from --install-update; when a check then finds an update, the install starts
    /// without a click, which is how the elevated relaunch continues the work.
    /// </summary>
    public static bool ForceInstallUpdate = false;
    PictureBox logo;
    Label mode, status, detail, versionLabel;
    ProgressBar progress;
    Button action, close;
    /// <summary>
    /// These paths are filled by LoadState on the worker thread. localVersion stays "0.0.0" until
    /// read, and "0.0.0" is also used when the version file is missing, so a fresh install differs
    /// from any manifest version other than "0.0.0".
    /// </summary>
    string baseDir, configPath, gamePath, versionPath, manifestLocation, localVersion = "0.0.0";
    LauncherConfig cfg;
    UpdateManifest manifest;
    /// <summary>
    /// Set by LoadState as a case-insensitive string inequality, not a numeric comparison, so an
    /// older remote version counts as an update just like a newer one.
    /// </summary>
    bool updateAvailable = false;
    /// <summary>
    /// True while a check or an install runs; OnAction, LaunchGame, the close button and
    /// FormClosing all refuse to act while it is set.
    /// </summary>
    bool busy = false;
    /// <summary>
    /// Non-null only between a successful StartLocalGate and StopLocalGate; StartLocalGate uses it
    /// to avoid opening the port twice.
    /// </summary>
    LocalTcpProxy proxy;
    Process gameProcess;

    public LauncherForm() {
        baseDir = Path.GetDirectoryName(Application.ExecutablePath);
        configPath = Path.Combine(baseDir, "launcher-config.json");
        Text = "Torvevex 1320 Legends";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 430);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        BackColor = Color.FromArgb(12, 14, 18);
        ForeColor = Color.White;
        // A failed icon extraction is ignored and the default form icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        logo = new PictureBox();
        logo.Location = new Point(35, 18);
        logo.Size = new Size(690, 174);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.BackColor = Color.Transparent;
        try {
            // A missing resource yields null and leaves the picture box empty rather than failing
            // the form.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyviVoLogo.png");
            if (s != null) logo.Image = Image.FromStream(s);
        } catch {}

        mode = new Label();
        mode.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        mode.ForeColor = Color.FromArgb(190, 195, 205);
        mode.Location = new Point(39, 193);
        mode.Size = new Size(680, 22);
        mode.TextAlign = ContentAlignment.MiddleLeft;

        status = new Label();
        status.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        status.ForeColor = Color.White;
        status.Location = new Point(39, 226);
        status.Size = new Size(680, 34);
        status.Text = "Comprobando actualizaciones...";

        detail = new Label();
        detail.Font = new Font("Segoe UI", 9);
        detail.ForeColor = Color.FromArgb(190, 195, 205);
        detail.Location = new Point(39, 263);
        detail.Size = new Size(680, 47);

        versionLabel = new Label();
        versionLabel.Font = new Font("Segoe UI", 8);
        versionLabel.ForeColor = Color.FromArgb(135, 145, 160);
        versionLabel.Location = new Point(39, 312);
        versionLabel.Size = new Size(680, 20);

        progress = new ProgressBar();
        progress.Location = new Point(42, 337);
        progress.Size = new Size(676, 18);
        progress.Minimum = 0;
        progress.Maximum = 100;
        progress.Value = 0;

        action = new Button();
        action.Text = "COMPROBAR ACTUALIZACIÓN";
        action.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        action.Location = new Point(42, 372);
        action.Size = new Size(470, 40);
        action.FlatStyle = FlatStyle.Flat;
        action.FlatAppearance.BorderColor = Color.FromArgb(100, 105, 115);
        action.BackColor = Color.FromArgb(38, 41, 48);
        action.ForeColor = Color.White;
        // Every button state (check, retry, install, launch) goes through OnAction, which picks
        // the step from the current fields rather than from the button text.
        action.Click += delegate { OnAction(); };

        close = new Button();
        close.Text = "CERRAR";
        close.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        close.Location = new Point(528, 372);
        close.Size = new Size(190, 40);
        close.FlatStyle = FlatStyle.Flat;
        close.FlatAppearance.BorderColor = Color.FromArgb(75, 80, 88);
        close.BackColor = Color.FromArgb(27, 29, 34);
        close.ForeColor = Color.White;
        // Clicks are ignored while busy; StartUpdate also disables the button, but BeginCheck
        // leaves it enabled, so this check is what protects a running check.
        close.Click += delegate { if(!busy) Close(); };

        // Cancels closing while a check or install runs. Otherwise it stops the relay so the local
        // port is released, including when OnGameExited closes the form after the game ends.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (busy) {
                e.Cancel = true;
                MessageBox.Show("La actualización está en proceso. Espera a que termine.", "Torvevex 1320 Legends", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else {
                StopLocalGate();
            }
        };
        Controls.Add(logo);
        Controls.Add(mode);
        Controls.Add(status);
        Controls.Add(detail);
        Controls.Add(versionLabel);
        Controls.Add(progress);
        Controls.Add(action);
        Controls.Add(close);
        // The check starts only after the window is shown, because LoadState calls BeginInvoke,
        // which needs the form's window handle to exist.
        Shown += delegate { BeginCheck(); };
    }

    /// <summary>
    /// Runs LoadState on a background thread. The completion handler runs on the UI thread and
    /// picks one of four outcomes: error, maintenance, mandatory update or current client.
    /// </summary>
    void BeginCheck() {
        busy = true;
        action.Enabled = false;
        close.Enabled = true;
        progress.Value = 8;
        SetStatus("Comprobando actualizaciones...", "Conectando con el servidor de Torvevex 1320 Legends.");
        BackgroundWorker w = new BackgroundWorker();
        w.DoWork += delegate { LoadState(); };
        w.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            busy = false;
            if (e.Error != null) {
                // Any exception from LoadState lands here: a missing config, a network failure,
                // bad JSON or an incomplete manifest. The launch is withheld and the button offers
                // a retry.
                Log("CHECK ERROR: " + e.Error);
                progress.Value = 0;
                SetStatus("No se pudo comprobar la actualización.", "No se iniciará el cliente hasta poder verificar su versión.\r\n" + e.Error.Message);
                versionLabel.Text = "";
                action.Text = "REINTENTAR";
                action.Enabled = true;
                return;
            }
            // Maintenance is checked before updateAvailable, so it blocks both install and launch
            // even when the versions differ.
            if (manifest.maintenance) {
                progress.Value = 0;
                SetStatus("SERVIDOR EN MANTENIMIENTO", string.IsNullOrWhiteSpace(manifest.maintenanceMessage)
                    ? "El servidor no está disponible temporalmente."
                    : manifest.maintenanceMessage);
                versionLabel.Text = "Versión instalada: " + localVersion;
                action.Text = "REINTENTAR";
                action.Enabled = true;
                return;
            }
            if (updateAvailable) {
                progress.Value = 28;
                SetStatus("ACTUALIZACIÓN OBLIGATORIA", "Hay una versión nueva del cliente. Debes instalarla antes de jugar." + (string.IsNullOrWhiteSpace(manifest.notes) ? "" : "\r\n" + manifest.notes));
                versionLabel.Text = "Instalada: " + localVersion + "     Disponible: " + manifest.version;
                action.Text = "INSTALAR ACTUALIZACIÓN";
                action.Enabled = true;
                // Queued with BeginInvoke so OnAction runs after this handler returns; busy is
                // already false here, so OnAction does not reject the call.
                if (ForceInstallUpdate) BeginInvoke((MethodInvoker)delegate { OnAction(); });
            } else {
                progress.Value = 100;
                SetStatus("CLIENTE ACTUALIZADO", "La versión instalada está autorizada por el servidor.");
                versionLabel.Text = "Versión: " + localVersion;
                action.Text = "INICIAR TORVEVEX";
                action.Enabled = true;
                // A one-shot 900 ms timer stops and disposes itself before launching, so
                // LaunchGame runs once and the "current" status is visible briefly.
                if (cfg.AutoLaunchWhenCurrent) { Timer t = new Timer(); t.Interval = 900; t.Tick += delegate { t.Stop(); t.Dispose(); LaunchGame(); }; t.Start(); }
            }
        };
        w.RunWorkerAsync();
    }

    /// <summary>
    /// Runs on the worker thread and fills cfg, the resolved paths, localVersion, manifest and
    /// updateAvailable, which the completion handler reads afterwards. Each validation failure
    /// throws an exception whose message is shown to the user.
    /// </summary>
    void LoadState() {
        if (!File.Exists(configPath)) throw new Exception("Falta launcher-config.json.");
        JavaScriptSerializer js = new JavaScriptSerializer();
        cfg = js.Deserialize<LauncherConfig>(File.ReadAllText(configPath, Encoding.UTF8));
        if (cfg == null) throw new Exception("La configuración del launcher no es válida.");
        if (string.IsNullOrWhiteSpace(cfg.GameExe)) cfg.GameExe = "TorvevexLegendsBeta.exe";
        if (string.IsNullOrWhiteSpace(cfg.LocalVersionFile)) cfg.LocalVersionFile = "client-version.txt";
        if (cfg.UseLocalGate) {
            if (string.IsNullOrWhiteSpace(cfg.UpstreamHost)) throw new Exception("Falta UpstreamHost para el acceso protegido.");
            // With neither port set, both end up 3724; with only UpstreamPort set to 8085, the
            // relay also listens on 8085.
            if (cfg.UpstreamPort <= 0) cfg.UpstreamPort = 3724;
            if (cfg.LocalPort <= 0) cfg.LocalPort = cfg.UpstreamPort;
        }
        gamePath = ResolveLocal(cfg.GameExe);
        versionPath = ResolveLocal(cfg.LocalVersionFile);
        manifestLocation = ResolveLocalOrUrl(cfg.Manifest);
        // After whitespace trimming, any U+FEFF marks left at either end are stripped, so a marked
        // "1.2.0" still compares equal to the manifest's "1.2.0".
        localVersion = File.Exists(versionPath) ? File.ReadAllText(versionPath, Encoding.UTF8).Trim().Trim('\uFEFF') : "0.0.0";
        string txt = ReadTextLocation(manifestLocation);
        manifest = js.Deserialize<UpdateManifest>(txt);
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.version)) throw new Exception("El manifest del servidor está incompleto.");
        // Older manifests can name the package in url; packageUrl takes precedence when both are
        // present.
        if (string.IsNullOrWhiteSpace(manifest.packageUrl)) manifest.packageUrl = manifest.url;
        if (!manifest.maintenance) {
            // The package location and hash are required only outside maintenance, since
            // maintenance never installs anything.
            if (string.IsNullOrWhiteSpace(manifest.packageUrl) || string.IsNullOrWhiteSpace(manifest.sha256)) throw new Exception("El manifest no contiene paquete o SHA-256.");
        }
        // Example: local "1.0.9" and remote "1.0.10" give true, and so do local "1.1.0" and remote
        // "1.0.0"; "1.2.0" against "1.2.0" gives false.
        updateAvailable = !string.Equals(localVersion, manifest.version, StringComparison.OrdinalIgnoreCase);
        // The label is a UI control, so the update is marshalled to the UI thread from this
        // worker.
        BeginInvoke((MethodInvoker)delegate {
            mode.Text = (cfg.TestMode ? "MODO DE PRUEBA   •   " : "") + (string.IsNullOrWhiteSpace(cfg.ProductName) ? "Torvevex 1320 Legends" : cfg.ProductName);
        });
        Log("CHECK local=" + localVersion + " remote=" + manifest.version + " update=" + updateAvailable + " maintenance=" + manifest.maintenance);
    }

    /// <summary>
    /// Precedence: a missing state or maintenance re-runs the check, a current client launches, and
    /// only then is an install attempted, elevated first if needed.
    /// </summary>
    void OnAction() {
        if (busy) return;
        if (cfg == null || manifest == null) { BeginCheck(); return; }
        if (manifest.maintenance) { BeginCheck(); return; }
        if (!updateAvailable) { LaunchGame(); return; }
        // The install writes into baseDir. If the probe fails and the process is not elevated, the
        // launcher restarts itself with a request for admin rights instead of installing.
        if (!CanWriteInstallDirectory() && !IsAdministrator()) {
            RelaunchElevatedForUpdate();
            return;
        }
        StartUpdate();
    }

    /// <summary>
    /// Disables closing for the whole install, runs ApplyZipUpdate on a worker, then updates the UI
    /// from the completion handler.
    /// </summary>
    void StartUpdate() {
        busy = true;
        action.Enabled = false;
        close.Enabled = false;
        progress.Value = 32;
        SetStatus("Preparando actualización...", "El cliente no podrá abrirse hasta terminar la instalación.");
        BackgroundWorker w = new BackgroundWorker();
        w.DoWork += delegate { ApplyZipUpdate(); };
        w.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            busy = false;
            close.Enabled = true;
            if (e.Error != null) {
                Log("UPDATE ERROR: " + e.Error);
                progress.Value = 0;
                // Errors raised before any file is copied (download, hash, extraction) leave the
                // install untouched; errors during copying reach here after ApplyZipUpdate's
                // rollback.
                SetStatus("NO SE PUDO INSTALAR LA ACTUALIZACIÓN", "El cliente anterior fue restaurado.\r\n" + e.Error.Message);
                action.Text = "REINTENTAR ACTUALIZACIÓN";
                action.Enabled = true;
                return;
            }
            // The in-memory state is updated so LaunchGame's updateAvailable check passes. The
            // launch after 1100 ms happens regardless of AutoLaunchWhenCurrent.
            updateAvailable = false;
            localVersion = manifest.version;
            progress.Value = 100;
            SetStatus("ACTUALIZACIÓN COMPLETADA", "Versión " + manifest.version + " instalada y verificada correctamente.");
            versionLabel.Text = "Versión: " + manifest.version;
            action.Text = "INICIAR TORVEVEX";
            action.Enabled = true;
            Log("UPDATE COMPLETE version=" + manifest.version);
            Timer t = new Timer(); t.Interval = 1100; t.Tick += delegate { t.Stop(); t.Dispose(); LaunchGame(); }; t.Start();
        };
        w.RunWorkerAsync();
    }

    /// <summary>
    /// Order matters: download, hash check, extraction and the payload check all finish before the
    /// game is stopped or any installed file is touched.
    /// </summary>
    void ApplyZipUpdate() {
        string tempRoot = Path.Combine(Path.GetTempPath(), "Torvevex1320Launcher");
        string zip = Path.Combine(tempRoot, "client-update.zip");
        string staging = Path.Combine(tempRoot, "staging");
        string backup = Path.Combine(tempRoot, "backup");
        // Wiping the temp root first stops a stale zip, staging or backup from an earlier run from
        // mixing in; ExtractToDirectory would also throw on existing files.
        SafeDeleteDirectory(tempRoot);
        Directory.CreateDirectory(tempRoot);

        string packageSource = ResolvePackageLocation(manifestLocation, manifest.packageUrl);
        SetProgress(38, "Descargando actualización...", "Obteniendo el paquete oficial de Torvevex 1320 Legends.");
        DownloadOrCopy(packageSource, zip);

        SetProgress(52, "Verificando actualización...", "Comprobando la integridad SHA-256 del paquete.");
        // Sha256 returns uppercase hex and NormalizeHash strips spaces and dashes, so a manifest
        // value written as "ab cd-ef..." still matches.
        string actual = Sha256(zip);
        string expected = NormalizeHash(manifest.sha256);
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
            throw new Exception("El SHA-256 del paquete no coincide. La instalación fue cancelada.");
        }

        SetProgress(60, "Extrayendo archivos...", "Preparando la nueva versión del cliente.");
        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(zip, staging);
        // If the package has no folder matching the manifest's packageRoot or the game executable,
        // the install stops here before the game is closed.
        string payloadRoot = FindPayloadRoot(staging);
        if (!Directory.Exists(payloadRoot)) throw new Exception("No se encontró la carpeta del cliente dentro del paquete.");
        string payloadGame = Path.Combine(payloadRoot, cfg.GameExe);
        if (!File.Exists(payloadGame)) throw new Exception("El paquete no contiene " + cfg.GameExe + ".");

        // The running client is closed before copying so its files are not locked when they are
        // overwritten.
        StopGameProcess();

        SetProgress(72, "Instalando actualización...", "Guardando una copia de seguridad de los archivos que serán reemplazados.");
        Directory.CreateDirectory(backup);
        List<string> created = new List<string>();
        List<string> replaced = new List<string>();
        try {
            string[] files = Directory.GetFiles(payloadRoot, "*", SearchOption.AllDirectories);
            // Math.Max keeps the progress division from dividing by zero when the payload has no
            // files.
            int total = Math.Max(files.Length, 1);
            int index = 0;
            foreach (string src in files) {
                index++;
                // Relative path of the file inside the payload, used for both the install
                // destination and the backup location.
                string rel = src.Substring(payloadRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The launcher's own executable, its config and the version file are never copied
                // from the package. The version file is written only after every copy succeeds, so
                // a failed install keeps the old version and the next check still asks for the
                // update.
                if (string.Equals(rel, "SyviVo.exe", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(rel, "launcher-config.json", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(rel, cfg.LocalVersionFile, StringComparison.OrdinalIgnoreCase)) continue;
                string dest = Path.Combine(baseDir, rel);
                string destDir = Path.GetDirectoryName(dest);
                if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                // Only files that already exist are backed up; new files are listed in created so
                // a rollback can delete them.
                if (File.Exists(dest)) {
                    string bkp = Path.Combine(backup, rel);
                    string bkDir = Path.GetDirectoryName(bkp);
                    if (!Directory.Exists(bkDir)) Directory.CreateDirectory(bkDir);
                    File.Copy(dest, bkp, true);
                    replaced.Add(rel);
                } else {
                    created.Add(rel);
                }
                File.Copy(src, dest, true);
                // Copying spans 72 to 92 percent: with 10 files, the fifth file gives 72 + 20*5/10
                // = 82, and the last file gives 92.
                int p = 72 + (int)(20.0 * index / total);
                SetProgress(Math.Min(92, p), "Instalando actualización...", "Copiando archivos del cliente.");
            }
            // gamePath comes from the config, not the payload, so this confirms the copy actually
            // produced the executable the launcher will start.
            if (!File.Exists(gamePath)) throw new Exception("El ejecutable principal no quedó instalado.");
            // Missing or malformed server files throw here, which triggers the rollback even
            // though every file was copied.
            if (cfg.UseLocalGate) EnsureGuardedServerFiles();
            Directory.CreateDirectory(Path.GetDirectoryName(versionPath));
            // Written without a byte order mark; this marks the install as complete for the next
            // check.
            File.WriteAllText(versionPath, manifest.version, new UTF8Encoding(false));
            SetProgress(95, "Finalizando...", "Eliminando copias temporales de la versión anterior.");
            SafeDeleteDirectory(backup);
            SafeDeleteDirectory(tempRoot);
            Log("UPDATE OK version=" + manifest.version + " packageSha256=" + actual);
        } catch {
            Log("ROLLBACK START");
            foreach (string rel in created) {
                try {
                    string p = Path.Combine(baseDir, rel);
                    if (File.Exists(p)) File.Delete(p);
                } catch {}
            }
            foreach (string rel in replaced) {
                try {
                    string bkp = Path.Combine(backup, rel);
                    string dest = Path.Combine(baseDir, rel);
                    string destDir = Path.GetDirectoryName(dest);
                    if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                    if (File.Exists(bkp)) File.Copy(bkp, dest, true);
                } catch (Exception rex) { Log("ROLLBACK FILE ERROR " + rel + ": " + rex.Message); }
            }
            Log("ROLLBACK END");
            throw;
        }
    }

    /// <summary>
    /// Uses the manifest's packageRoot (forward slashes allowed) when that folder exists. Otherwise
    /// it unwraps a single top-level folder, for example a zip holding only "Client/...", and falls
    /// back to the staging folder itself.
    /// </summary>
    string FindPayloadRoot(string staging) {
        if (!string.IsNullOrWhiteSpace(manifest.packageRoot)) {
            string exact = Path.Combine(staging, manifest.packageRoot.Replace('/', Path.DirectorySeparatorChar));
            if (Directory.Exists(exact)) return exact;
        }
        string[] dirs = Directory.GetDirectories(staging);
        string[] files = Directory.GetFiles(staging);
        if (dirs.Length == 1 && files.Length == 0) return dirs[0];
        return staging;
    }

    bool CanWriteInstallDirectory() {
        // A random file name avoids clashing with a probe left over from an earlier failed run.
        string probe = Path.Combine(baseDir, ".launcher-write-test-" + Guid.NewGuid().ToString("N"));
        try {
            File.WriteAllText(probe, "test");
            File.Delete(probe);
            return true;
        } catch {
            try { if (File.Exists(probe)) File.Delete(probe); } catch {}
            return false;
        }
    }

    /// <summary>
    /// Any failure while querying the identity counts as not elevated.
    /// </summary>
    bool IsAdministrator() {
        try {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(id);
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Starts a copy of this executable with --install-update and the runas verb so Windows asks
    /// for elevation, then closes this window.
    /// </summary>
    void RelaunchElevatedForUpdate() {
        try {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Application.ExecutablePath;
            psi.Arguments = "--install-update";
            psi.WorkingDirectory = baseDir;
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            Process.Start(psi);
            Log("RELAUNCH ELEVATED");
            Close();
        } catch (Win32Exception wx) {
            // Error 1223 gets a message saying admin permission is required for the mandatory
            // update; any other start failure shows its own message. The window stays open in both
            // cases.
            if (wx.NativeErrorCode == 1223) {
                MessageBox.Show("La actualización es obligatoria. Debes aceptar el permiso de administrador para instalarla.", "Torvevex 1320 Legends", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else {
                MessageBox.Show(wx.Message, "Torvevex 1320 Legends", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Finds processes by the game executable's name without extension and skips the launcher's own
    /// process. Each one gets a polite close and 4 seconds to exit, then a kill and up to 3 more
    /// seconds; errors for a process are ignored.
    /// </summary>
    void StopGameProcess() {
        string name = Path.GetFileNameWithoutExtension(gamePath);
        Process[] procs = Process.GetProcessesByName(name);
        foreach (Process proc in procs) {
            try {
                if (proc.Id == Process.GetCurrentProcess().Id) continue;
                SetProgress(66, "Cerrando cliente anterior...", "Esperando a que Torvevex Legends se cierre.");
                if (!proc.HasExited) {
                    proc.CloseMainWindow();
                    if (!proc.WaitForExit(4000)) {
                        proc.Kill();
                        proc.WaitForExit(3000);
                    }
                }
            } catch {}
        }
    }

    void EnsureGuardedServerFiles() {
        // Both files must exist and be well formed when the relay is enabled; GuardServerFile
        // throws otherwise.
        if (cfg == null || !cfg.UseLocalGate) return;
        GuardServerFile(Path.Combine(baseDir, "server.txt"));
        GuardServerFile(Path.Combine(baseDir, "servers.txt"));
    }

    void GuardServerFile(string path) {
        if (!File.Exists(path)) throw new Exception("Falta " + Path.GetFileName(path) + ".");
        string raw = File.ReadAllText(path, Encoding.UTF8).Trim();
        int a = raw.IndexOf('<');
        int b = raw.IndexOf('>', a + 1);
        int c = raw.IndexOf('<', b + 1);
        int d = raw.IndexOf('>', c + 1);
        // a must be 0, so the text must start with '<'. b <= a also catches a missing '>', and c <
        // 0 means there is no second field.
        if (a != 0 || b <= a || c < 0 || d <= c) throw new Exception("Formato inválido en " + Path.GetFileName(path) + ".");
        string guarded = "<127.0.0.1><" + cfg.LocalPort + ">" + raw.Substring(d + 1);
        if (!string.Equals(raw, guarded, StringComparison.Ordinal))
            File.WriteAllText(path, guarded, new UTF8Encoding(false));
    }

    /// <summary>
    /// Rewrites the server files before opening the port so the client connects to the relay. On a
    /// start failure the half-built relay is stopped and cleared, and the port error is rethrown
    /// for LaunchGame to show.
    /// </summary>
    void StartLocalGate() {
        if (cfg == null || !cfg.UseLocalGate) return;
        if (proxy != null) return;
        EnsureGuardedServerFiles();
        proxy = new LocalTcpProxy(cfg.UpstreamHost, cfg.UpstreamPort, cfg.LocalPort);
        try {
            proxy.Start();
            Log("LOCAL GATE START 127.0.0.1:" + cfg.LocalPort + " -> " + cfg.UpstreamHost + ":" + cfg.UpstreamPort);
        } catch {
            try { proxy.Stop(); } catch {}
            proxy = null;
            throw new Exception("No se pudo abrir el acceso local del juego en el puerto " + cfg.LocalPort + ". Cierra cualquier otra copia de Torvevex e inténtalo nuevamente.");
        }
    }

    void StopLocalGate() {
        if (proxy != null) {
            try { proxy.Stop(); } catch {}
            proxy = null;
            Log("LOCAL GATE STOP");
        }
    }

    /// <summary>
    /// Raised from the process's Exited event, not on the UI thread, so closing is marshalled with
    /// BeginInvoke. The catch covers a form whose handle is already gone.
    /// </summary>
    void OnGameExited() {
        StopLocalGate();
        try {
            BeginInvoke((MethodInvoker)delegate {
                ShowInTaskbar = true;
                Close();
            });
        } catch {}
    }

    /// <summary>
    /// Re-checks maintenance and the update flag because a timer or a click can reach here. The
    /// relay starts before the game so the port is already listening when the client connects.
    /// </summary>
    void LaunchGame() {
        if (busy) return;
        try {
            if (manifest != null && manifest.maintenance) {
                SetStatus("SERVIDOR EN MANTENIMIENTO", string.IsNullOrWhiteSpace(manifest.maintenanceMessage)
                    ? "El servidor no está disponible temporalmente."
                    : manifest.maintenanceMessage);
                return;
            }
            if (updateAvailable) {
                MessageBox.Show("Debes instalar la actualización obligatoria antes de iniciar Torvevex.", "Torvevex 1320 Legends", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!File.Exists(gamePath)) throw new Exception("No se encontró " + cfg.GameExe + ".");
            StartLocalGate();
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = gamePath;
            psi.WorkingDirectory = Path.GetDirectoryName(gamePath);
            psi.UseShellExecute = true;
            gameProcess = Process.Start(psi);
            if (gameProcess == null) throw new Exception("Windows no pudo iniciar el cliente.");
            gameProcess.EnableRaisingEvents = true;
            gameProcess.Exited += delegate { OnGameExited(); };
            Log("LAUNCH " + gamePath);
            // The form is hidden rather than closed so the Exited handler still has a form to
            // close, which ends Application.Run.
            Hide();
            ShowInTaskbar = false;
        } catch (Exception ex) {
            // Stops the relay on a failed launch so the port is not left open with no client.
            StopLocalGate();
            Log("LAUNCH ERROR: " + ex);
            MessageBox.Show(ex.Message, "No se pudo iniciar Torvevex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Relative config paths resolve against the launcher's folder, not the current working
    /// directory.
    /// </summary>
    string ResolveLocal(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new Exception("Ruta vacía en la configuración.");
        if (Path.IsPathRooted(value)) return Path.GetFullPath(value);
        return Path.GetFullPath(Path.Combine(baseDir, value));
    }

    string ResolveLocalOrUrl(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new Exception("No se configuró el manifest de actualización.");
        Uri u;
        // Only http and https count as URLs; every other value is treated as a file path.
        if (Uri.TryCreate(value, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) return u.AbsoluteUri;
        return ResolveLocal(value);
    }

    /// <summary>
    /// With an http(s) manifest, relative package names resolve against the manifest URL: a
    /// manifest at .../updates/manifest.json with packageUrl "client.zip" gives
    /// .../updates/client.zip, and an absolute URL replaces the base. With a local manifest,
    /// relative names resolve against the manifest's folder.
    /// </summary>
    string ResolvePackageLocation(string manifestLoc, string value) {
        Uri baseUri;
        if (Uri.TryCreate(manifestLoc, UriKind.Absolute, out baseUri) && (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps)) {
            return new Uri(baseUri, value).AbsoluteUri;
        }
        if (Path.IsPathRooted(value)) return Path.GetFullPath(value);
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifestLoc), value));
    }

    string ReadTextLocation(string location) {
        Uri u;
        if (Uri.TryCreate(location, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) {
            using (WebClient c = new WebClient()) {
                // Asks intermediate caches for a fresh manifest so a new version is seen right
                // away.
                c.Headers.Add("Cache-Control", "no-cache");
                return c.DownloadString(u);
            }
        }
        return File.ReadAllText(location, Encoding.UTF8);
    }

    void DownloadOrCopy(string source, string destination) {
        Uri u;
        if (Uri.TryCreate(source, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) {
            using (WebClient c = new WebClient()) {
                c.Headers.Add("Cache-Control", "no-cache");
                c.DownloadFile(u, destination);
            }
        } else {
            File.Copy(source, destination, true);
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, the form NormalizeHash gives the expected value.
    /// </summary>
    string Sha256(string path) {
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }

    string NormalizeHash(string value) {
        return (value ?? "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Errors are swallowed, so leftovers can remain; ApplyZipUpdate deletes the temp root again
    /// before its next use.
    /// </summary>
    void SafeDeleteDirectory(string path) {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch {}
    }

    /// <summary>
    /// Called from the worker thread, so the update is marshalled to the UI thread. The value is
    /// clamped to 0..100 because ProgressBar throws outside its Minimum and Maximum.
    /// </summary>
    void SetProgress(int value, string main, string sub) {
        if (IsDisposed) return;
        BeginInvoke((MethodInvoker)delegate {
            progress.Value = Math.Max(0, Math.Min(100, value));
            SetStatus(main, sub);
        });
    }
    void SetStatus(string main, string sub) { status.Text = main; detail.Text = sub; }

    /// <summary>
    /// Appends timestamped lines under the user's local application data; any failure is ignored so
    /// logging never interrupts a check, an install or a launch.
    /// </summary>
    void Log(string line) {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Torvevex1320", "Launcher");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "SyviVo.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8);
        } catch {}
    }

    [STAThread]
    public static void Main(string[] args) {
        // --install-update comes from RelaunchElevatedForUpdate and makes the next check start the
        // install automatically.
        foreach (string a in args ?? new string[0]) if (string.Equals(a, "--install-update", StringComparison.OrdinalIgnoreCase)) ForceInstallUpdate = true;
        bool gateWatchMode = false;
        foreach (string a in args ?? new string[0]) if (string.Equals(a, "--private-gate-watch", StringComparison.OrdinalIgnoreCase)) gateWatchMode = true;
        // In --private-gate-watch mode, PrivateGateWatcher.Run replaces the whole launcher and its
        // errors are discarded; no mutex or window is created.
        if (gateWatchMode) {
            try { PrivateGateWatcher.Run(); } catch {}
            return;
        }
        try {
            // WebClient needs TLS 1.2 enabled here to reach https servers that require it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        } catch {}
        bool created;
        // The mutex is held for the lifetime of Application.Run; a second launcher that finds it
        // already owned shows a message and exits.
        using (Mutex mutex = new Mutex(true, "Torvevex1320LegendsLauncher", out created)) {
            if (!created) {
                MessageBox.Show("SyviVo ya está abierto.", "Torvevex 1320 Legends", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}

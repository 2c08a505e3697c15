/*
 * Hosts a borderless WebView2 window that shows an embedded index.html page and runs a game
 * launcher driven by messages from that page. The constructor builds the WebView, then
 * InitializeAsync creates the CMLauncher, loads the page with the saved username and RAM filled
 * in, and subscribes to web messages. A "launch-game" message saves those settings and calls
 * LaunchGame, which pulls and extracts an optional patch archive, picks a version, starts the
 * game, and hides the window until the game exits. Status and progress go back to the page as JSON
 * through SendStatus and SendProgress, which run on the UI thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection; 
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CmlLib.Core;
using CmlLib.Core.Auth;

namespace WebViewLauncher;

public partial class Form1 : Form
{
    private WebView2 webView;
    /// <summary>
    /// Null until InitializeAsync assigns it, so LaunchGame relies on that assignment having
    /// happened before any launch message arrives.
    /// </summary>
    private CMLauncher launcher;

    public Form1()
    {
        InitializeCustomComponent();
        this.Text = "Survival Project Launcher";
        this.Width = 1000;
        this.Height = 650;

        // 1. SET BORDERLESS & CENTER
        this.FormBorderStyle = FormBorderStyle.None;
        this.StartPosition = FormStartPosition.CenterScreen;
        
        this.MouseDown += Form1_MouseDown;

        // InitializeAsync is async void and not awaited, so the constructor returns before the
        // page is loaded or the message handler is attached.
        InitializeAsync();
    }

    // WINDOW DRAG CODE
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern int SendMessage(nint hWnd, int Msg, int wParam, int lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    public const int WM_NCLBUTTONDOWN = 0xA1;
    public const int HT_CAPTION = 0x2;

    /// <summary>
    /// Releasing capture and posting a non-client left-button-down on the caption lets Windows drag
    /// the borderless window as if its title bar were grabbed.
    /// </summary>
    private void Form1_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            ReleaseCapture();
            SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }
    }

    private void InitializeCustomComponent()
    {
        this.webView = new Microsoft.Web.WebView2.WinForms.WebView2();
        this.SuspendLayout();

        // Fill docking makes the WebView cover the whole client area regardless of Location.
        this.webView.Dock = DockStyle.Fill;
        this.webView.Location = new System.Drawing.Point(0, 0);
        this.webView.Name = "webView";
        this.webView.TabIndex = 0;

        this.Controls.Add(this.webView);
        this.ResumeLayout(false);
    }

    private async void InitializeAsync()
    {
        // 1. Force High Speed Downloads
        ServicePointManager.DefaultConnectionLimit = 256;

        // 2. Initialize Engine
        var path = new MinecraftPath();
        launcher = new CMLauncher(path);

        // CoreWebView2 is null until this completes, so every later use of it must come after this
        // await.
        await webView.EnsureCoreWebView2Async();
        
        // LOAD INDEX.HTML
        string htmlContent = "";
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first manifest resource whose name ends with "index.html"; if there is none
        // the name is null and the null-forgiving operators below do not prevent the read from
        // throwing.
        string? resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("index.html"));

        using (Stream? stream = assembly.GetManifestResourceStream(resourceName!))
        using (StreamReader reader = new StreamReader(stream!))
        {
            htmlContent = reader.ReadToEnd();
        }

        // LOAD CONFIG (Username/RAM)
        string savedUser = "Player";
        string savedRam = "4";
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string configDir = Path.Combine(appData, ".minecraft");
        string configPath = Path.Combine(configDir, "launcher_config.txt");

        if (File.Exists(configPath))
        {
            // The file holds the username on its first line and the RAM in GB on its second, the
            // same order WebView_WebMessageReceived writes; with fewer than two lines the defaults
            // stay.
            string[] lines = File.ReadAllLines(configPath);
            if (lines.Length >= 2) {
                savedUser = lines[0];
                savedRam = lines[1];
            }
        }

        // Saved values only appear if the page contains these exact default attributes,
        // value="Player" and value="4".
        htmlContent = htmlContent.Replace("value=\"Player\"", $"value=\"{savedUser}\"");
        htmlContent = htmlContent.Replace("value=\"4\"", $"value=\"{savedRam}\"");

        webView.CoreWebView2.NavigateToString(htmlContent);
        webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
    }

    /// <summary>
    /// Expects a JSON object with "command"; "launch-game" also needs a string "username" and an
    /// integer "memory" in GB. A missing property or wrong type throws and is reported to the page
    /// as an ERROR status; unknown commands do nothing.
    /// </summary>
    private async void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string json = e.WebMessageAsJson;
            JsonElement data = JsonSerializer.Deserialize<JsonElement>(json);
            string? command = data.GetProperty("command").GetString();

            if (command == "launch-game")
            {
                string username = data.GetProperty("username").GetString()!;
                int ram = data.GetProperty("memory").GetInt32();

                // Save
                string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "launcher_config.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                File.WriteAllLines(configPath, new[] { username, ram.ToString() });

                // Launch
                await LaunchGame(username, ram);
            }
            else if (command == "close") Close();
            else if (command == "minimize") WindowState = FormWindowState.Minimized;
        }
        catch (Exception ex)
        {
            SendStatus("ERROR: " + ex.Message);
        }
    }

    private async Task LaunchGame(string username, int memoryGB)
    {
        try
        {
            // Forwards each file event from the launcher to the page as a progress message.
            launcher.FileChanged += (e) =>
            {
                SendProgress(e.TotalFileCount, e.ProgressedFileCount, "Downloading: " + e.FileName);
            };

            SendStatus("กำลังเตรียมไฟล์เกม (Preparing files)...");

            // 1. MOD SYNC
            try
            {
                // Any failure in this patch step, such as an unreachable server or a bad archive,
                // is caught below and the launch continues without it.
                string url = "http://localhost:8000/patch.zip";
                string mcPath = launcher.MinecraftPath.BasePath;
                string zipPath = Path.Combine(mcPath, "patch.zip");

                SendStatus("กำลังตรวจสอบ/ดาวน์โหลดอัปเดต (Syncing Mods)...");

                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);
                    // A non-success status skips the patch without any message to the page.
                    if (response.IsSuccessStatusCode)
                    {
                        // Download
                        using (var fs = new FileStream(zipPath, FileMode.Create))
                        {
                            await response.Content.CopyToAsync(fs);
                        }

                        SendStatus("กำลังติดตั้งม็อด (Installing mods)...");

                        // Unzip
                        using (var archive = ZipFile.OpenRead(zipPath))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // Entries resolving outside the base directory are skipped; the
                                // appended separator stops a sibling such as base "C:\g" passing
                                // for entry "..\gx\a", which resolves to "C:\gx\a" and fails the
                                // "C:\g\" prefix test.
                                var destinationPath = Path.GetFullPath(Path.Combine(mcPath, entry.FullName));
                                if (!destinationPath.StartsWith(Path.GetFullPath(mcPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) // Outside .minecraft
                                {
                                    continue;
                                }
                                // An empty Name means the entry is a directory, so only the folder
                                // is created.
                                if (string.IsNullOrEmpty(entry.Name)) // It's a folder
                                {
                                    Directory.CreateDirectory(destinationPath);
                                }
                                else
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                                    entry.ExtractToFile(destinationPath, true);
                                }
                            }
                        }
                        // Reached only after every entry is extracted; if extraction throws, the
                        // archive stays and FileMode.Create overwrites it next time.
                        File.Delete(zipPath);
                    }
                }
            }
            catch (Exception zipEx)
            {
                // If zip fails, just log it and continue launching so the user isn't stuck
                Console.WriteLine("Mod update skipped: " + zipEx.Message);
            }

            // 2. FIND FORGE VERSION
            string targetVersion = "1.20.1";
            var versions = await launcher.GetAllVersionsAsync();
            foreach (var v in versions)
            {
                // Takes the first name containing "forge" in any case and "1.20.1"; if none
                // matches, the plain "1.20.1" version is launched.
                if (v.Name.ToLower().Contains("forge") && v.Name.Contains("1.20.1"))
                {
                    targetVersion = v.Name;
                    break;
                }
            }

            // 3. LAUNCH
            var process = await launcher.CreateProcessAsync(targetVersion, new MLaunchOption
            {
                MaximumRamMb = memoryGB * 1024,
                Session = MSession.GetOfflineSession(username)
            });

            SendStatus("กำลังรันตัวเกม (Launching)...");

            process.Start();

            this.Invoke(new Action(() => {
                this.Hide();
            }));

            // Wait in background
            await Task.Run(() => process.WaitForExit());

            // After the game exits the window is shown again and restored from any minimized
            // state.
            this.Invoke(new Action(() => {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                SendStatus("พร้อมเข้าเกม (Ready to Play)");
            }));

        }
        catch (Exception ex)
        {
            SendStatus("เกิดข้อผิดพลาด: " + ex.Message);
        }
    }

    private void SendStatus(string text)
    {
        // Invoke needs a live window handle, so messages sent before the handle exists or after
        // disposal are dropped.
        if (this.IsDisposed || !this.IsHandleCreated) return;
        
        // Run on the UI thread safely
        this.Invoke(new Action(() => 
        {
            // The page tells status and progress messages apart by the "type" field.
            var msg = new { type = "status", message = text };
            string json = JsonSerializer.Serialize(msg);
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }));
    }

    private void SendProgress(int total, int progressed, string taskName)
    {
        if (this.IsDisposed || !this.IsHandleCreated) return;
        
        this.Invoke(new Action(() => 
        {
            // For example total 200 and current 50 lets the page show 25 percent alongside the
            // file name.
            var msg = new { type = "progress", total = total, current = progressed, task = taskName };
            string json = JsonSerializer.Serialize(msg);
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }));
    }
}

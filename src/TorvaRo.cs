using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}

namespace TorvaRo
{
    internal static class Program
    {
        private const string InstanceMutexName = @"Local\TorvaRo-SingleInstance";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            // CatchException sends UI-thread exceptions to ThreadException. The AppDomain handler
            // only gets to report exceptions from other threads before the process ends.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => ShowFatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                ShowFatal(e.ExceptionObject as Exception);
            // initiallyOwned is true, so the first instance holds the mutex for its whole run. The
            // Local\ prefix limits the check to the current user session.
            using var mutex = new Mutex(true, InstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                ActivateRunningInstance();
                return;
            }

            Application.Run(new MainForm());
            // The mutex must be released on the thread that acquired it, which is this one after
            // Run returns.
            mutex.ReleaseMutex();
        }

        private static void ActivateRunningInstance()
        {
            try
            {
                int current = Process.GetCurrentProcess().Id;
                // The lookup depends on the process name matching "TorvaRo". Instances with no
                // main window yet are skipped, and if none is found the new instance exits
                // silently.
                var other = Process.GetProcessesByName("TorvaRo")
                    .FirstOrDefault(p => p.Id != current && p.MainWindowHandle != IntPtr.Zero);
                if (other is null)
                {
                    return;
                }

                ShowWindow(other.MainWindowHandle, 9);
                SetForegroundWindow(other.MainWindowHandle);
            }
            catch
            {
            }
        }

        private static void ShowFatal(Exception? ex)
        {
            MessageBox.Show(
                "صار خطأ غير متوقع بالتطبيق.\n\n" + (ex?.Message ?? "سبب غير معروف"),
                "QUATALIX",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    internal sealed class MainForm : Form
    {
        private const string HomeUrl = "https://www.accounting-portal.example/admin/login";
        private static readonly string[] AllowedHosts =
            { "accounting-portal.example", "www.accounting-portal.example" };
        private const string WindowStateFile = "window.json";

        private readonly WebView2 _web;
        private readonly Label _status;
        private readonly ToolStripStatusLabel _clock;
        private readonly ToolStripStatusLabel _urlLabel;
        private readonly StatusStrip _bar;
        private readonly System.Windows.Forms.Timer _refreshTimer;
        private readonly System.Windows.Forms.Timer _clockTimer;
        private Settings _settings;
        private RefreshGuard? _guard;
        private DateTime _lastLoaded;
        private bool _reloadBusy;

        public MainForm()
        {
            _web = new WebView2 { Dock = DockStyle.Fill };
            _status = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(120, 120, 120),
                Visible = false,
            };
            _clock = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleRight };
            _urlLabel = new ToolStripStatusLabel
            {
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _bar = new StatusStrip { SizingGrip = false };
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
            _clockTimer = new System.Windows.Forms.Timer { Interval = 1_000 };
            _settings = new Settings();
            // MinValue makes the page count as overdue until the first successful load sets a real
            // time.
            _lastLoaded = DateTime.MinValue;

            Text = "QUATALIX — النخبة للمحاسبة";
            Icon = LoadIcon();
            BackColor = Color.FromArgb(248, 248, 255);
            MinimumSize = new Size(1100, 700);

            BuildSupportBar(_bar);

            Controls.Add(_web);
            Controls.Add(_status);
            Controls.Add(_bar);
            _status.BringToFront();
            _bar.BringToFront();

            Load += async (_, _) => await StartAsync();
            FormClosing += (_, e) =>
            {
                _refreshTimer.Stop();
                _clockTimer.Stop();
                SaveWindow();
            };
            KeyPreview = true;
            KeyDown += OnShortcut;
            _refreshTimer.Tick += async (_, _) => await RefreshTickAsync();
            Activated += async (_, _) => await RefreshOnFocusAsync();
            UpdateClock();
            _clockTimer.Tick += (_, _) => UpdateClock();
            _clockTimer.Start();
        }

        /// <summary>البار السفلي: اسم البرنامج والإصدار والساعة،
        /// وزر الدعم الفني عل اليمين</summary>
        private void BuildSupportBar(StatusStrip bar)
        {
            bar.BackColor = Color.FromArgb(248, 248, 255);
            bar.ForeColor = Color.FromArgb(120, 120, 120);
            bar.Font = new Font("Segoe UI", 9f);
            bar.Padding = new Padding(6, 2, 6, 2);
            bar.ImageScalingSize = new Size(24, 24);
            bar.ShowItemToolTips = true;

            bar.Items.Add(new ToolStripStatusLabel("QUATALIX — النخبة للمحاسبة")
            {
                ForeColor = Color.FromArgb(120, 120, 132),
            });
            bar.Items.Add(new ToolStripStatusLabel("·")
            {
                ForeColor = Color.FromArgb(190, 190, 195),
            });
            bar.Items.Add(new ToolStripStatusLabel("الإصدار 1.1")
            {
                ForeColor = Color.FromArgb(165, 165, 172),
            });
            bar.Items.Add(_urlLabel);

            _clock.ForeColor = Color.FromArgb(95, 95, 108);
            _clock.Font = new Font("Segoe UI", 9.5f);
            _clock.BorderSides = ToolStripStatusLabelBorderSides.Left;
            _clock.BorderStyle = Border3DStyle.Etched;
            _clock.Padding = new Padding(10, 0, 12, 0);
            bar.Items.Add(_clock);

            var support = new ToolStripDropDownButton("دعم فني")
            {
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                Image = SupportIcons.Create(24),
                TextImageRelation = TextImageRelation.ImageBeforeText,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 105, 180),
                ToolTipText = "اختر طريقة التواصل مع الدعم الفني",
                Padding = new Padding(9, 2, 2, 2),
                AutoSize = true,
                ShowDropDownArrow = true,
            };
            support.DropDown.ImageScalingSize = new Size(22, 22);
            support.DropDown.Font = new Font("Segoe UI", 10f);
            var whatsApp = new ToolStripMenuItem("واتساب — رد مباشر")
            {
                Image = SupportIcons.WhatsApp(22),
                ToolTipText = "محادثة واتساب مع الدعم الفني",
            };
            whatsApp.Click += (_, _) => SupportLink.TryOpenWhatsApp();
            support.DropDownItems.Add(whatsApp);
            var telegram = new ToolStripMenuItem("تليغرام — البوت")
            {
                Image = SupportIcons.Telegram(22),
                ToolTipText = "محادثة تليغرام مع بوت المؤسسة",
            };
            telegram.Click += (_, _) => SupportLink.TryOpenTelegram();
            support.DropDownItems.Add(telegram);
            support.DropDownOpening += (_, _) =>
            {
                if (!SupportLink.HasWhatsApp)
                {
                    // Index 0 is the WhatsApp item because it is added first. Reordering the items
                    // breaks this check.
                    support.DropDownItems[0].Enabled = false;
                    support.DropDownItems[0].ToolTipText = "رقم الواتساب غير مضبوط";
                }
            };
            bar.Items.Add(support);
        }

        private void UpdateClock()
        {
            _clock.Text = DateTime.Now.ToString(
                "dddd، d MMMM yyyy  HH:mm",
                System.Globalization.CultureInfo.CurrentCulture);
        }

        private async Task StartAsync()
        {
            RestoreWindow();
            try
            {
                // This folder keeps the browser profile between runs, which is what keeps logins.
                // It also holds window.json and error.log.
                string dataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorvaRo");
                var env = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: dataFolder);
                await _web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Any failure while creating the environment is reported as a missing runtime.
                // Returning here leaves the refresh timer stopped and no page loaded.
                ShowMissingRuntime();
                LogText(ex.Message);
                return;
            }

            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.IsPasswordAutosaveEnabled = true;

            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += (_, e) =>
            {
                // Marking it handled stops a separate popup window. An allowed target opens in
                // this same view and any other target is dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && IsAllowed(uri))
                {
                    core.Navigate(e.Uri);
                }
            };
            core.DownloadStarting += OnDownloadStarting;
            core.PermissionRequested += (_, e) =>
            {
                // Permission requests from other origins are left in their default state.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var origin) && IsAllowed(origin))
                {
                    e.State = CoreWebView2PermissionState.Allow;
                }
            };
            core.ProcessFailed += (_, e) =>
            {
                _status.Text = "انقطع الاتصال بالتطبيق";
                _status.Visible = true;
                LogText($"ProcessFailed: kind={e.ProcessFailedKind}");
                if (MessageBox.Show(
                        "انقطع الاتصال بالتطبيق.\n\nتعيد تشغيله الآن؟",
                        "QUATALIX",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try
                    {
                        Application.Restart();
                    }
                    catch
                    {
                    }
                }
                // The form closes whether or not the restart was chosen.
                Close();
            };
            // رجوع الشبكة بعد فصلها يعني العودة من المودال، فنفكر فحص
            // الصفحة حتى لو الساعة الخاملة ما اكتملت بعد
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged
                += (_, _) =>
                {
                    try
                    {
                        if (System.Net.NetworkInformation.NetworkInterface
                            .GetIsNetworkAvailable())
                        {
                            // NetworkAddressChanged is raised off the UI thread, so the WebView2
                            // call is marshalled back with BeginInvoke. The catches swallow the
                            // failure if the form's handle is gone.
                            BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    var current = _web.CoreWebView2;
                                    if (current is not null && !_reloadBusy)
                                    {
                                        _ = ReloadIfSafeAsync(current, "رجوع الشبكة");
                                    }
                                }
                                catch
                                {
                                }
                            }));
                        }
                    }
                    catch
                    {
                    }
                };
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    return;
                }
                // Only successful loads restart the refresh period, so a failed load leaves the
                // previous time in place.
                _lastLoaded = DateTime.Now;
                // A full navigation gives the page a fresh window and drops the watcher's globals,
                // so it is re-armed after every successful load. The script's own __quatalixWatch
                // flag makes a repeat call in the same document a no-op.
                _ = _guard?.ArmAsync();
            };

            // The guard exists before the first navigation, so its first load can arm the watcher.
            _settings = Settings.Load();
            _guard = new RefreshGuard(core, _settings);
            ConfigureTimer();
            _refreshTimer.Start();

            core.Navigate(HomeUrl);
        }

        private void ConfigureTimer()
        {
            // فحص كل 30 ثانية، والتحديث نفسه بيصير بس لما تكون الصفحة
            // خاملة حسب إعداد "انتظر قبل تحديث الصفحة"
            _refreshTimer.Interval = 30_000;
        }

        private async Task RefreshTickAsync()
        {
            var core = _web.CoreWebView2;
            // RefreshMinutes of zero or less turns off both the periodic and the focus-return
            // refresh.
            if (core is null || _reloadBusy || _settings.RefreshMinutes <= 0)
            {
                return;
            }
            // The timer ticks every 30 s, so a reload lands up to 30 s after the period ends. For
            // example, with 5 minutes and a load at 10:00:00, a tick at 10:04:30 skips and the one
            // at 10:05:00 proceeds.
            if (DateTime.Now - _lastLoaded < TimeSpan.FromMinutes(_settings.RefreshMinutes))
            {
                return;
            }
            await ReloadIfSafeAsync(core, "تحديث دوري");
        }

        private async Task RefreshOnFocusAsync()
        {
            var core = _web.CoreWebView2;
            if (core is null || _reloadBusy)
            {
                return;
            }
            if (!_settings.RefreshOnFocus || _settings.RefreshMinutes <= 0)
            {
                return;
            }
            if (DateTime.Now - _lastLoaded < TimeSpan.FromMinutes(_settings.RefreshMinutes))
            {
                return;
            }
            await ReloadIfSafeAsync(core, "رجوع للتطبيق");
        }

        /// <summary>الشرط الأساسي: ما يتحدث الصحفة وفي شخص مستخدمها (كتابة
        /// بحقل، نافذة مفتوحة، أو لسّا جايي من نقرة) ولا بطلب/استلام بيانات
        /// (الحركة من صحفة للصحفة أو الرجوع)</summary>
        private async Task ReloadIfSafeAsync(CoreWebView2 core, string reason)
        {
            // Set across the probe as well, so a tick, a window activation or the network's return
            // that arrive while it is awaited don't both go on to reload.
            _reloadBusy = true;
            string? blockedBy;
            try
            {
                blockedBy = await _guard!.ShouldSkipAsync();
            }
            finally
            {
                _reloadBusy = false;
            }
            if (blockedBy is not null)
            {
                // ما بنعيد الفحص كل 30 ثانية، نأجل للفترة الجاية
                _lastLoaded = DateTime.Now;
                LogText($"تحديث متأجل ({reason}): {blockedBy}");
                return;
            }
            // While set, the timer and focus paths return early instead of entering a second
            // reload.
            _reloadBusy = true;
            try
            {
                LogText($"تحديث ({reason})");
                core.Reload();
                _lastLoaded = DateTime.Now;
            }
            catch (Exception ex)
            {
                LogText("فشل التحديث: " + ex.Message);
            }
            finally
            {
                _reloadBusy = false;
            }
        }

        private void OnNavigationStarting(object? sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            // Only a URI that parses as absolute and falls outside the allowed hosts is cancelled.
            // The label shows every URI that gets through.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && !IsAllowed(uri))
            {
                e.Cancel = true;
                return;
            }
            _urlLabel.Text = e.Uri;
        }

        private void OnDownloadStarting(object? sender,
            CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // Only the file name is kept from WebView2's proposed path. Every download goes to
                // the user's Downloads folder.
                string name = Path.GetFileName(e.ResultFilePath);
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = "quatalix-file";
                }
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");
                Directory.CreateDirectory(folder);
                e.ResultFilePath = Unique(folder, name);
            }
            catch (Exception ex)
            {
                LogText(ex.Message);
            }
        }

        private static string Unique(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            if (!File.Exists(path))
            {
                return path;
            }
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            // Copies are numbered from 2, so "report.pdf" becomes "report (2).pdf". After 498
            // taken names, a timestamp suffix in the form stem-yyyyMMddHHmmss is used instead.
            for (int i = 2; i < 500; i++)
            {
                string candidate = Path.Combine(folder, $"{stem} ({i}){ext}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.Combine(folder, $"{stem}-{DateTime.Now:yyyyMMddHHmmss}{ext}");
        }

        /// <summary>
        /// The scheme must be https and the host must match a listed name exactly, ignoring case.
        /// Other subdomains are rejected and the port is not checked.
        /// </summary>
        private static bool IsAllowed(Uri uri) =>
            uri.Scheme == Uri.UriSchemeHttps &&
            Array.Exists(AllowedHosts, h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase));

        private void OnShortcut(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.F5:
                case Keys.F6:
                case Keys.R when e.Control:
                    _web.CoreWebView2?.Reload();
                    // A manual reload restarts the period and skips the guard, so a periodic
                    // reload doesn't follow right after.
                    _lastLoaded = DateTime.Now;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    break;
                case Keys.F11:
                    WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal
                        : FormWindowState.Maximized;
                    e.Handled = true;
                    break;
            }
        }

        private void ShowMissingRuntime()
        {
            _status.Visible = false;
            MessageBox.Show(
                "هذا الجهاز ناقصه Microsoft Edge WebView2، وهو المحرك الذي يفتح الموقع.\r\n\r\n" +
                "نزّل التحديث المجاني من:\r\n" +
                "https://developer.microsoft.com/microsoft-edge/webview2/\r\n\r\n" +
                "وبعد التثبيت افتح التطبيق مرة ثانية.",
                "QUATALIX",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private string StatePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorvaRo",
            WindowStateFile);

        private void RestoreWindow()
        {
            try
            {
                if (!File.Exists(StatePath))
                {
                    StartPosition = FormStartPosition.CenterScreen;
                    return;
                }
                var saved = JsonSerializer.Deserialize<SavedWindow>(
                    File.ReadAllText(StatePath));
                // Sizes under 600×400 are treated as unusable. Anything accepted is then raised to
                // MinimumSize, so a saved 800×500 opens at 1100×700.
                if (saved is null || saved.W < 600 || saved.H < 400)
                {
                    StartPosition = FormStartPosition.CenterScreen;
                    return;
                }
                // لازم النافذة تطلع على شاشة موجودة. عند تبديل شاشتين مثلاً
                // ممكن الإحداثيات المحفوظة تصير خارج المساحة الظاهرة فنرجعها
                saved.W = Math.Max(saved.W, MinimumSize.Width);
                saved.H = Math.Max(saved.H, MinimumSize.Height);
                var screen = Screen.FromRectangle(new Rectangle(saved.X, saved.Y, saved.W, saved.H))
                    .WorkingArea;
                // The clamp keeps the whole window inside the chosen screen's working area. With
                // the area at 0–1920 and W = 1200, a saved X of 1500 becomes 720. Math.Max stops
                // the range from inverting when the window is wider than the screen, which pins it
                // to the left edge.
                int left = Math.Clamp(saved.X, screen.Left,
                    Math.Max(screen.Left, screen.Right - saved.W));
                int top = Math.Clamp(saved.Y, screen.Top,
                    Math.Max(screen.Top, screen.Bottom - saved.H));
                Bounds = new Rectangle(left, top, saved.W, saved.H);
                if (saved.Max)
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            catch
            {
                StartPosition = FormStartPosition.CenterScreen;
            }
        }

        private void SaveWindow()
        {
            try
            {
                bool maximized = WindowState == FormWindowState.Maximized;
                // RestoreBounds holds the normal size while maximized or minimized. Saving it means
                // the next restore gets a real window size rather than the full-screen or minimized
                // one.
                var rect = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(new SavedWindow
                {
                    X = rect.X,
                    Y = rect.Y,
                    W = rect.Width,
                    H = rect.Height,
                    Max = maximized,
                }));
            }
            catch
            {
            }
        }

        private sealed class SavedWindow
        {
            [JsonPropertyName("x")] public int X { get; set; }
            [JsonPropertyName("y")] public int Y { get; set; }
            /// <summary>
            /// These defaults apply when the JSON omits w or h.
            /// </summary>
            [JsonPropertyName("w")] public int W { get; set; } = 1200;
            [JsonPropertyName("h")] public int H { get; set; } = 800;
            [JsonPropertyName("max")] public bool Max { get; set; }
        }

        private static void LogText(string message)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TorvaRo");
                Directory.CreateDirectory(dir);
                // Logging failures are ignored so that writing the log can never raise an error of
                // its own.
                File.AppendAllText(Path.Combine(dir, "error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        private static Icon? LoadIcon()
        {
            try
            {
                string path = Path.Combine(AppContext.BaseDirectory, "app.ico");
                // With no icon file, null leaves the default form icon.
                return File.Exists(path) ? new Icon(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>يمنع التحديث اللي يضيع شغل العميل: بنكشف الكتابة الحقيقية
    /// بحقل وفتح نافذة مودال بمساحة الصفحة، ونضيف شرط الهدوء الزمني اللي
    /// يغطي الحالات اللي ما بنكتشفها</summary>
    internal sealed class RefreshGuard
    {
        // الواجهة مبنية على Ant Design، الأصناف هاي لوحدها تكفي
        private const string ProbeScript = """
            (function(){
              var last = window.__quatalixActive || 0;
              var idle = last ? Math.round((Date.now() - last) / 1000) : 9999;
              var el = document.activeElement;
              var typing = !!el && (
                el.tagName === 'INPUT' || el.tagName === 'TEXTAREA' ||
                el.tagName === 'SELECT' || el.isContentEditable === true);
              // الواجهة مبنية على Ant Design، فهذه أصناف النوافذ المنبثقة
              var modal = !!document.querySelector(
                '.ant-modal-wrap:not([style*="display: none"]), .ant-drawer-open, .ant-dropdown:not(.ant-dropdown-hidden)');
              var ready = document.readyState;
              return JSON.stringify({ idle: idle, typing: typing, modal: modal, ready: ready,
                                      last: window.__quatalixLast || 'none' });
            })();
            """;

        private readonly CoreWebView2 _web;
        private readonly Settings _settings;

        public RefreshGuard(CoreWebView2 web, Settings settings)
        {
            _web = web;
            _settings = settings;
        }

        public async Task ArmAsync()
        {
            try
            {
                await _web.ExecuteScriptAsync(WatchScript);
            }
            catch
            {
            }
        }

        // سكربت راصد النشاط: بيرصد بس أحداث المستخدم الحقيقية وبالمرحلة
        // الالتقاطية عشان ما ينحجز بمنطق الصفحة، وبيحدث طابع النشاط
        private const string WatchScript = """
            (function(){
              if (window.__quatalixWatch) { return 'already'; }
              window.__quatalixWatch = true;
              window.__quatalixActive = Date.now();
              var mark = function(e){
                // isTrusted بتضمن إنو هحدث إنسان حقيقي مش سكربت الصفحة
                if (e.isTrusted) {
                  window.__quatalixActive = Date.now();
                  window.__quatalixLast = e.type;
                }
              };
              ['click','keydown','keyup','input','change','scroll','wheel'].forEach(function(ev){
                document.addEventListener(ev, mark, true);
              });
              return 'armed';
            })();
            """;

        /// <summary>يرجع null إذا الفحص مش مفعل أو الصفحة خاملة وبتقدر
        /// تنحدث، وإلا رسالة توضح للعميل ليش الصفحة ما اتحدثت</summary>
        public async Task<string?> ShouldSkipAsync()
        {
            // With SmartRefresh off, the page is never probed and every reload attempt goes ahead.
            if (!_settings.SmartRefresh)
            {
                return null;
            }
            string result;
            try
            {
                result = await _web.ExecuteScriptAsync(ProbeScript);
            }
            catch
            {
                // A failed probe blocks the reload instead of allowing it, so a page that can't be
                // inspected is never refreshed by the guard.
                return "الصفحة مش جاهزة بعد";
            }
            // A JSON string literal needs at least its two quote characters, so anything shorter
            // cannot be unwrapped.
            if (result.Length < 2)
            {
                return "رد غير مفهوم من الصفحة";
            }
            try
            {
                // ExecuteScriptAsync returns the script's result JSON-encoded. The probe returns a
                // string from JSON.stringify, so the raw result is a quoted JSON string literal
                // and has to be parsed twice: once here to unquote it, then into the object below.
                result = ScriptResult.Unwrap(result);
            }
            catch
            {
                return "تعذّر قراءة حالة الصفحة";
            }
            using var doc = JsonDocument.Parse(result);
            var probe = doc.RootElement;
            // The checks run in this order and the first one that fails supplies the message. A
            // page still loading is reported before typing, modal or activity.
            if (probe.GetProperty("ready").GetString() != "complete")
            {
                return "الصفحة لسّا بتحمّل";
            }
            if (probe.GetProperty("typing").GetBoolean())
            {
                return "المستخدم عم يكتب بحقل";
            }
            if (probe.GetProperty("modal").GetBoolean())
            {
                return "في نافذة مفتوحة";
            }
            // Idle is 9999 when no trusted event has been recorded yet, so a page nobody has
            // touched passes any QuietSeconds below that.
            if (probe.GetProperty("idle").GetInt32() < _settings.QuietSeconds)
            {
                return $"آخر نشاط ({probe.GetProperty("last").GetString()}) قبل {probe.GetProperty("idle").GetInt32()} ثانية";
            }
            return null;
        }
    }

    internal static class ScriptResult
    {
        public static string Unwrap(string quoted)
        {
            using var doc = JsonDocument.Parse(quoted);
            // A JSON null result holds no page state, so it fails like any other unreadable one.
            return doc.RootElement.GetString() ?? throw new JsonException("null result");
        }
    }
}

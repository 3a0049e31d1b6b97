using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace QuataDor {
/// <summary>
/// Compile-time settings read by Program and LauncherWindow. Host and Port build the connect link,
/// the status URL and the direct-launch arguments.
/// </summary>
internal static class Cfg {
    public const string ServerName = "OBTABEX";
    public const string Host = "play.gameserver.example";
    // Your fxserver WEB port. If it is not 30120, change it here.
    public const int Port = 30120;
    /// <summary>
    /// Shown as the player maximum until a status poll returns sv_maxclients, and kept when the
    /// poll fails.
    /// </summary>
    public const int MaxPlayersFallback = 48;
    public const string Discord = "https://discord.gg/example";
    public const string Site = "https://gameserver.example";
    public const string NewsUrl = ""; // optional JSON [{tag,title,text}]

    // Official FiveM client; launching is a single fivem:// link.
    public const string FiveMDownload = "https://fivem.net/";
    public const string Version = "2.0.0";

    public static string ConnectUrl { get { return "fivem://connect/" + Host + ":" + Port; } }
}

/// <summary>
/// One news card; LoadNews fills its fields from JSON keys with the same names.
/// </summary>
internal class News { public string tag, title, text; public News(string tag, string title, string text){this.tag=tag;this.title=title;this.text=text;} }

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        // Sets the protocol used by later HTTPS requests made through ServicePointManager, such as
        // a news download from an https URL.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // Closing the launcher window ends the process; Run blocks until then.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var w = new LauncherWindow(args);
        app.Run(w);
    }
}

internal class LauncherWindow : Window {
    FrameworkElement root;
    /// <summary>
    /// Looks up a named element in the loaded XAML tree. It returns null when the name is missing
    /// or the type differs, so callers that dereference the result throw on a mismatched name.
    /// </summary>
    T F<T>(string n) where T : class { return root.FindName(n) as T; }
    /// <summary>
    /// Per-user registry key holding closeOnPlay and fivem_path; it is opened in the constructor
    /// and used for the window's lifetime.
    /// </summary>
    RegistryKey own;
    string[] args;
    /// <summary>
    /// Set to the latest up/down result each time ShowServer runs.
    /// </summary>
    bool online;

    public LauncherWindow(string[] a) {
        args = a;
        Title = "ObtaBex Launcher";
        // With no system title bar, the Header drag handler and the BtnMin and BtnClose buttons
        // provide moving, minimizing and closing.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanMinimize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Every F lookup depends on element names in UI.xaml, so the tree must be loaded before
        // any of the wiring below.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("UI.xaml"))
            root = (FrameworkElement)XamlReader.Load(s);
        Content = root;

        // own zone for everything we create — the game's Rockstar settings are never touched
        own = Registry.CurrentUser.CreateSubKey(@"Software\ObtaBex\Launcher");

        F<FrameworkElement>("Header").MouseLeftButtonDown += (o, e) => {
            // DragMove is only valid while the left button is held, which this check guards.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        F<Button>("BtnMin").Click += (o, e) => WindowState = WindowState.Minimized;
        F<Button>("BtnClose").Click += (o, e) => Close();

        F<Button>("NavHome").Click += (o, e) => ShowPage(false);
        F<Button>("NavSettings").Click += (o, e) => ShowPage(true);
        F<Button>("BtnDiscord").Click += (o, e) => Open(Cfg.Discord);
        F<Button>("BtnSite").Click += (o, e) => Open(Cfg.Site.Length > 0 ? Cfg.Site : Cfg.Discord);
        // When Site is empty, the site button opens the Discord link instead and its caption
        // changes.
        if (Cfg.Site.Length == 0) F<Button>("BtnSite").Content = "Правила";

        F<Button>("BtnGetRage").Click += (o, e) => Open(Cfg.FiveMDownload);
        F<Button>("BtnOpenRage").Click += (o, e) => ClearCache();
        F<Button>("BtnRagePath").Click += (o, e) => PickFiveM();
        F<Button>("BtnCopy").Click += (o, e) => {
            // If the clipboard cannot be set, the exception is swallowed and no hint is shown.
            try { Clipboard.SetText("connect " + Cfg.Host); Hint("Скопійовано. У FiveM натисни F8, встав і натисни Enter.", true); } catch { }
        };
        F<Button>("BtnPlay").Click += (o, e) => Play();
        var chk = F<CheckBox>("ChkClose");
        // Stored as the string "1" or "0"; a missing value defaults to "1", so the box starts
        // checked on first run.
        chk.IsChecked = ((string)own.GetValue("closeOnPlay", "1")) == "1";
        // Click fires after IsChecked has toggled, so the new state is the one saved.
        chk.Click += (o, e) => own.SetValue("closeOnPlay", chk.IsChecked == true ? "1" : "0");

        F<TextBlock>("ServerName").Text = Cfg.ServerName;
        F<TextBlock>("ServerAddr").Text = Cfg.Host + " · FiveM";
        F<TextBlock>("OnlineMax").Text = " / " + Cfg.MaxPlayersFallback;
        F<TextBlock>("VersionText").Text = "ObtaBex Launcher v" + Cfg.Version;
        F<TextBox>("ConnectBox").Text = "connect " + Cfg.Host;
        // Sets the Play button caption and the hint from FiveM detection; the built-in news stays
        // until LoadNews replaces it.
        RefreshPaths();
        BuildNews(DefaultNews());

        // Deferred to Loaded, when the layout has run and the status bar's track has a measured
        // width for ShowServer.
        Loaded += (o, e) => OnLoaded();
    }

    void OnLoaded() {
        root.Opacity = 0;
        root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350)));
        PollServer();
        // Keeps polling for the window's lifetime; each tick runs on the UI thread and queues a
        // new background request.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        t.Tick += (o, e) => PollServer();
        t.Start();
        // Remote news is fetched only when NewsUrl is set; otherwise the default cards remain.
        if (Cfg.NewsUrl.Length > 0) LoadNews();

        if (args.Length >= 2 && args[0] == "--shot") {
            if (args.Length >= 3 && args[2] == "settings") ShowPage(true);
            var dt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
            dt.Tick += (o, e) => {
                dt.Stop();
                // Removes the fade animation so the local Opacity of 1 takes effect even if the
                // fade had not finished.
                root.BeginAnimation(OpacityProperty, null);
                root.Opacity = 1;
                root.UpdateLayout();
                // 96 DPI maps one device-independent unit to one pixel; the size is the truncated
                // actual size of root.
                var rtb = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(root);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(args[1])) png.Save(fs);
                Close();
            };
            dt.Start();
        }
    }

    // ---------- page / window ----------
    void ShowPage(bool settings) {
        // Exactly one page is visible. The active nav button gets Tag "on" and the other gets
        // null.
        F<FrameworkElement>("PageHome").Visibility = settings ? Visibility.Collapsed : Visibility.Visible;
        F<FrameworkElement>("PageSettings").Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        F<Button>("NavHome").Tag = settings ? null : "on";
        F<Button>("NavSettings").Tag = settings ? "on" : null;
    }

    // ---------- FiveM client detection (the launcher needs nothing else) ----------
    string FiveMDir() {
        string own = (string)this.own.GetValue("fivem_path", "");
        if (own.Length > 0 && File.Exists(Path.Combine(own, "FiveM.exe"))) return own;
        string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM");
        if (File.Exists(Path.Combine(def, "FiveM.exe"))) return def;
        try {
            using (var k = Registry.ClassesRoot.OpenSubKey(@"fivem\shell\open\command")) {
                var cmd = k == null ? null : k.GetValue("") as string;
                if (cmd != null) {
                    // For a command such as "C:\Games\FiveM\FiveM.exe" "%1", the group captures
                    // C:\Games\FiveM\FiveM.exe and the method returns C:\Games\FiveM.
                    var m = Regex.Match(cmd, "\"?([^\"]+FiveM\\.exe)\"?", RegexOptions.IgnoreCase);
                    if (m.Success && File.Exists(m.Groups[1].Value)) return Path.GetDirectoryName(m.Groups[1].Value);
                }
            }
        } catch { }
        return "";
    }

    /// <summary>
    /// Runs the full detection again on every call.
    /// </summary>
    bool FiveMOk() { return FiveMDir().Length > 0; }

    void RefreshPaths() {
        F<TextBox>("RagePathBox").Text = FiveMOk() ? FiveMDir() : "не знайдено";
        var play = F<Button>("BtnPlay");
        if (!FiveMOk()) {
            play.Content = "ВСТАНОВИТИ FIVEM"; play.FontSize = 17;
            Hint("Для гри потрібен безкоштовний клієнт FiveM і ліцензійна GTA 5. Встанови FiveM, потім натисни ГРАТИ.", false);
        } else {
            play.Content = "ГРАТИ"; play.FontSize = 22;
            Hint("Усе готово. Натисни ГРАТИ — FiveM запуститься і одразу підключиться до сервера.", true);
        }
    }

    void Hint(string text, bool ok) {
        var h = F<TextBlock>("Hint");
        h.Text = text;
        // A true ok gives a muted beige; a false ok gives orange for warnings.
        h.Foreground = new SolidColorBrush(ok ? Color.FromRgb(168, 156, 140) : Color.FromRgb(233, 138, 92));
    }

    void PickFiveM() {
        var d = new Forms.FolderBrowserDialog();
        d.Description = "Обери папку, куди встановлено FiveM (там є FiveM.exe)";
        string cur = FiveMDir();
        // An empty result fails Directory.Exists, leaving the dialog's default folder.
        if (Directory.Exists(cur)) d.SelectedPath = cur;
        if (d.ShowDialog() != Forms.DialogResult.OK) return;
        // Nothing is saved unless the chosen folder holds FiveM.exe.
        if (!File.Exists(Path.Combine(d.SelectedPath, "FiveM.exe"))) {
            Hint("У цій папці немає FiveM.exe. Зазвичай FiveM стоїть у %LOCALAPPDATA%\\FiveM.", false);
            return;
        }
        // From now on this path takes precedence in FiveMDir.
        own.SetValue("fivem_path", d.SelectedPath);
        RefreshPaths();
    }

    // FiveM keeps downloaded server resources + asset cache.
    void ClearCache() {
        string fivem = FiveMDir();
        if (fivem.Length == 0) { Hint("FiveM не знайдено.", false); return; }
        // Refuses while any process name starts with "FiveM", ignoring case. Reading ProcessName
        // can throw for a process that has exited, and such processes are skipped.
        foreach (var p in Process.GetProcesses()) {
            string pn; try { pn = p.ProcessName; } catch { continue; }
            if (pn.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)) {
                Hint("Спершу закрий FiveM і гру, потім очищай кеш.", false);
                return;
            }
        }
        if (MessageBox.Show("Очистити кеш FiveM? Наступний вхід на сервер буде довшим — ресурси завантажаться заново.",
            "ObtaBex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int cleared = 0;
        // Each existing folder that deletes without error raises cleared by one; a failed delete
        // is skipped silently.
        foreach (var sub in new[] { @"FiveM.app\data\cache", @"FiveM.app\data\server-cache", @"FiveM.app\data\server-cache-priv" }) {
            string dir = Path.Combine(fivem, sub);
            try { if (Directory.Exists(dir)) { Directory.Delete(dir, true); cleared++; } } catch { }
        }
        // When no folder existed or every delete failed, the message reports the cache as already
        // empty.
        Hint(cleared > 0 ? "Кеш очищено. Тепер натисни ГРАТИ." : "Кеш уже порожній.", true);
    }

    // Nothing is installed or patched: the launcher hands the click to FiveM via a
    // fivem:// link. No FiveM yet? Send them to the official download instead.
    void Play() {
        if (!FiveMOk()) {
            Open(Cfg.FiveMDownload);
            Hint("Відкрили сайт FiveM. Завантаж, встанови (потрібна ліцензійна GTA 5) і повернись сюди.", false);
            return;
        }
        // The link goes through explorer.exe instead of ShellExecute, so an elevated
        // launcher does not pass its integrity level on to the user's FiveM.exe.
        try {
            // The URL is quoted so explorer.exe receives it as one argument; UseShellExecute false
            // starts explorer.exe itself.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Cfg.ConnectUrl + "\"") { UseShellExecute = false });
        } catch (Exception) {
            // When elevated, the direct FiveM.exe fallback is skipped and the user is told to
            // start the launcher normally. Otherwise FiveM.exe is started with +connect host:port.
            if (IsElevated()) { Hint("Запусти лаунчер звичайним подвійним кліком, не «від імені адміністратора».", false); return; }
            try {
                Process.Start(new ProcessStartInfo(Path.Combine(FiveMDir(), "FiveM.exe"), "+connect " + Cfg.Host + ":" + Cfg.Port) { UseShellExecute = true });
            } catch (Exception e) { Hint("Не вдалося запустити FiveM: " + e.Message, false); return; }
        }
        var play = F<Button>("BtnPlay");
        // Disabled so a second click cannot launch again during the 6-second wait.
        play.IsEnabled = false;
        play.Content = "ЗАПУСКАЄМО…";
        Hint("Запускаємо FiveM і підключаємося до " + Cfg.Host + ". Перший вхід довший — завантажуються ресурси сервера.", true);

        // give FiveM a head-start, then get out of the way
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        t.Tick += (o, e) => {
            t.Stop();
            // The checkbox is read when the timer fires, so a change made during the wait still
            // counts.
            if (F<CheckBox>("ChkClose").IsChecked == true) Close();
            else { play.IsEnabled = true; play.Content = "ГРАТИ"; WindowState = WindowState.Minimized; }
        };
        t.Start();
    }

    // ---------- tiny utils ----------
    static bool IsRunning(string name) { return Process.GetProcessesByName(name).Length > 0; }

    static bool IsElevated() {
        // Any failure while checking the role counts as not elevated.
        try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>
    /// Errors from opening the URL are ignored.
    /// </summary>
    static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

    // ---------- server status (FiveM dynamic.json) ----------
    void PollServer() {
        // Network work runs on the thread pool. Results go back through Dispatcher.BeginInvoke
        // because WPF elements may only be touched on the UI thread.
        ThreadPool.QueueUserWorkItem(delegate {
            // A players value of -1 means the count is unknown.
            int players = -1, max = Cfg.MaxPlayersFallback;
            bool up = false;
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://" + Cfg.Host + ":" + Cfg.Port + "/dynamic.json");
                req.Timeout = 4000; req.ReadWriteTimeout = 4000; req.UserAgent = "ObtaBex-Launcher";
                string body;
                using (var rs = req.GetResponse()) using (var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
                // The JSON must hold clients and sv_maxclients. A failed request, a missing key or
                // a non-numeric value throws, which leaves up false.
                var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                players = Convert.ToInt32(j["clients"]);
                max = Convert.ToInt32(j["sv_maxclients"]);
                up = true;
            } catch { }
            // When the JSON route fails, a bare TCP connect to the same port decides the online
            // state.
            if (!up) up = TcpAlive(Cfg.Host, Cfg.Port, 3000);
            Dispatcher.BeginInvoke(new Action(() => ShowServer(up, players, max)));
        });
    }

    /// <summary>
    /// Waits up to ms milliseconds. On timeout it returns false, and disposing the client abandons
    /// the pending connect.
    /// </summary>
    static bool TcpAlive(string host, int port, int ms) {
        try {
            using (var c = new System.Net.Sockets.TcpClient()) {
                var iar = c.BeginConnect(host, port, null, null);
                if (!iar.AsyncWaitHandle.WaitOne(ms)) return false;
                c.EndConnect(iar);
                return true;
            }
        } catch { return false; }
    }

    void ShowServer(bool up, int players, int max) {
        online = up;
        F<System.Windows.Shapes.Ellipse>("StatusDot").Fill = new SolidColorBrush(up ? Color.FromRgb(88, 214, 141) : Color.FromRgb(226, 87, 76));
        F<TextBlock>("StatusText").Text = up ? "Сервер онлайн" : "Сервер недоступний";
        // Three states: count known, up with an unknown count, or offline.
        F<TextBlock>("OnlineNum").Text = players >= 0 ? players.ToString() : (up ? "Працює" : "Офлайн");
        F<TextBlock>("OnlineMax").Text = players >= 0 ? " / " + max : "";
        F<TextBlock>("OnlineLabel").Text = players >= 0 ? "гравців онлайн" : (up ? "сервер приймає гравців" : "спробуй трохи пізніше");
        var bar = F<Border>("OnlineBar");
        var track = (FrameworkElement)bar.Parent;
        // For example, 12 of 48 players fills 0.25 of the track. Zero players still shows a 0.03
        // sliver, and Max(1, max) avoids dividing by zero. With an unknown count the bar is full
        // when up and empty when down.
        double t = players >= 0 ? Math.Max(0.03, (double)players / Math.Max(1, max)) : (up ? 1.0 : 0.0);
        bar.BeginAnimation(FrameworkElement.WidthProperty,
            new DoubleAnimation(track.ActualWidth * t, TimeSpan.FromMilliseconds(900)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    // ---------- news ----------
    static List<News> DefaultNews() {
        // Three built-in cards shown until remote news arrives.
        return new List<News> {
            new News("ОНОВЛЕННЯ", "ObtaBex на FiveM", "Сервер переїхав на FiveM: стабільніше, більше контенту, нові машини та інтер'єри."),
            new News("ГРА", "Як зайти", "Встанови FiveM, натисни ГРАТИ — лаунчер сам підключить до " + Cfg.Host + "."),
            new News("ФРАКЦІЇ", "Набір у держструктури", "LSPD, EMS та FIB шукають людей. Заявки — у нашому Discord."),
        };
    }

    void LoadNews() {
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                var wc = new WebClient { Encoding = Encoding.UTF8 };
                // Expects a JSON array of objects. A non-object element causes a cast exception,
                // which is caught, so the current cards stay; an empty array also leaves them
                // unchanged.
                var arr = new JavaScriptSerializer().Deserialize<ArrayList>(wc.DownloadString(Cfg.NewsUrl));
                var list = new List<News>();
                foreach (Dictionary<string, object> d in arr) list.Add(new News(Str(d, "tag"), Str(d, "title"), Str(d, "text")));
                if (list.Count > 0) Dispatcher.BeginInvoke(new Action(() => BuildNews(list)));
            } catch { }
        });
    }
    /// <summary>
    /// Returns "" for a missing or null key; any other value is converted with ToString.
    /// </summary>
    static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }

    void BuildNews(List<News> list) {
        var grid = F<Grid>("NewsGrid");
        grid.Children.Clear();
        // Shows at most three cards, placed in grid columns 0, 2 and 4.
        for (int i = 0; i < Math.Min(3, list.Count); i++) {
            var it = list[i];
            // Brushes and fonts come from resource keys in UI.xaml; a missing key makes
            // FindResource throw.
            var card = new Border { CornerRadius = new CornerRadius(16), Background = (Brush)root.FindResource("S1"),
                BorderBrush = (Brush)root.FindResource("Line"), BorderThickness = new Thickness(1), Padding = new Thickness(20, 18, 20, 18) };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = it.tag, FontFamily = (FontFamily)root.FindResource("Disp"), FontSize = 11, Foreground = (Brush)root.FindResource("Gold") });
            sp.Children.Add(new TextBlock { Text = it.title, FontFamily = (FontFamily)root.FindResource("Disp"), FontSize = 17,
                Margin = new Thickness(0, 8, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis });
            sp.Children.Add(new TextBlock { Text = it.text, FontSize = 12.5, Foreground = (Brush)root.FindResource("Mut"),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 52, TextTrimming = TextTrimming.WordEllipsis });
            card.Child = sp;
            // Hovering switches the border to the Gold brush, and leaving restores Line.
            card.MouseEnter += (o, e) => { card.BorderBrush = (Brush)root.FindResource("Gold"); };
            card.MouseLeave += (o, e) => { card.BorderBrush = (Brush)root.FindResource("Line"); };
            Grid.SetColumn(card, i * 2);
            grid.Children.Add(card);
        }
    }
}
}

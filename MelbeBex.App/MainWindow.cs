/*
 * Shows a four-tab WPF status window for a protection service and keeps it up to date. Refresh
 * loads detections, the feature matrix and partner notices from ServerClient and local state from
 * AppData into fields, then RenderTabs rebuilds the active tab from those fields. A 12-second
 * timer repeats Refresh while the window is visible, and a 250 ms timer polls a running scan or
 * update until TickScan moves it from running to done to idle. Closing the window hides it
 * instead, and balloon messages go through the public Tray field, which this class only reads.
 * Helpers draw bar and donut charts and a vector emblem that also becomes the window and tray
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MelbeBex.App;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Parses a "#rrggbb" hex string into a new solid brush; a malformed string throws from
    /// ColorConverter, so only literal colour strings are passed in.
    /// </summary>
    static SolidColorBrush SB(string h) => new((Color)ColorConverter.ConvertFromString(h));
    static Color Col(string h) => (Color)ColorConverter.ConvertFromString(h);
    /// <summary>
    /// Same colour as Col but with an explicit alpha byte; for example alpha 34 out of 255 gives
    /// about 13% opacity, which RenderTabs uses to tint the edition badge with its own colour.
    /// </summary>
    static SolidColorBrush SBa(string h, byte a) => new(Color.FromArgb(a, Col(h).R, Col(h).G, Col(h).B));
    static Thickness M(double l, double t, double r, double b) => new(l, t, r, b);
    /// <summary>
    /// Shared palette for the whole window. These brushes are static and reused by every rebuilt
    /// tab, so changing one recolours every element that uses it.
    /// </summary>
    static readonly Brush Bg = SB("#0b1220"), Panel = SB("#111c30"), Panel2 = SB("#16223a"), Line = SB("#26344f"),
        Head = SB("#0e1830"), Txt = SB("#e8eef9"), Muted = SB("#8aa0c0"), Green = SB("#22c55e"), Amber = SB("#f59e0b"),
        Blue = SB("#3b82f6"), Red = SB("#ef4444"), Lock = SB("#46566f");

    /// <summary>
    /// Source of detections, the feature matrix, notices and logo bytes; every call to it in
    /// Refresh is wrapped so a failing server only empties that piece of data.
    /// </summary>
    readonly ServerClient _srv = new();
    /// <summary>
    /// One clickable border per tab, indexed like _active (0 to 3); RenderTabs restyles them by
    /// index.
    /// </summary>
    readonly Border[] _tabBtns = new Border[4];
    readonly Border _tabHost = new();
    /// <summary>
    /// Index of the visible tab. StartScan and StartUpdate force it back to 0 so the progress card
    /// is on screen.
    /// </summary>
    int _active = 0;
    /// <summary>
    /// _ed is the edition key read from config (defaults to "free" until the first Refresh);
    /// _online and _rtOn drive the status text on the first tab, and _rtChecked is the file count
    /// shown next to the realtime state.
    /// </summary>
    string _ed = "free"; bool _online, _rtOn; int _rtChecked;
    List<QItem> _qua = new(); List<Detection> _det = new();
    /// <summary>
    /// _scan is the last scan-result JSON and _mx the server feature matrix, both null when
    /// unavailable; _defs stays -1 until a definition count is read, which the first tab shows as a
    /// dash.
    /// </summary>
    JsonElement? _scan, _mx; int _defs = -1;
    /// <summary>
    /// Partner contact details from the server notices. _pLogoUrl records which URL _pLogo was
    /// downloaded from, so Refresh only downloads the logo again when the URL changes.
    /// </summary>
    string _pName = "", _pContact = "", _pLogoUrl = "", _pWebsite = "", _pEmail = "";
    byte[] _pLogo = null;
    readonly TextBlock _badge = new() { FontSize = 11, FontWeight = FontWeights.Bold };
    /// <summary>
    /// Rounded container around the edition badge; RenderTabs sets its background, border and text
    /// colour from EdMeta on every render.
    /// </summary>
    readonly Border _badgeBox = new();
    /// <summary>
    /// "Refreshing" indicator in the header, shown while Refresh waits for the server and hidden
    /// again when it finishes.
    /// </summary>
    readonly TextBlock _busy = new() { Text = "verversen…", FontSize = 10, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,10,0), Visibility = Visibility.Collapsed };
    public System.Windows.Forms.NotifyIcon Tray;

    // Scan-voortgang
    string _scanPhase = "idle"; // idle | running | done
    /// <summary>
    /// _scanKind selects the busy flag, time limit and texts used by TickScan; _scanFull only
    /// matters for scans and picks the longer time limit.
    /// </summary>
    string _scanKind = "scan";  // scan | update
    bool _scanFull = false;
    /// <summary>
    /// Status and detail text for the progress card; they live in fields so the card keeps its text
    /// when Tab1 is rebuilt.
    /// </summary>
    string _scanStatus = "", _scanSub = "";
    DateTime _scanStart, _scanDoneAt;
    /// <summary>
    /// Set once the service reports busy during the current run, so a run that briefly reports busy
    /// and then idle can be treated as finished early.
    /// </summary>
    bool _scanSeenBusy;
    /// <summary>
    /// Text blocks of the progress card currently on screen; TickScan writes the elapsed time into
    /// _scanSubTb on each tick instead of rebuilding the whole tab.
    /// </summary>
    TextBlock _scanStatusTb, _scanSubTb;
    /// <summary>
    /// Scan poller: started by StartScan or StartUpdate, it runs TickScan every 250 ms and stops
    /// itself once the phase returns to idle.
    /// </summary>
    readonly DispatcherTimer _scanTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Background refresh interval; its handler skips Refresh while the window is hidden in the
    /// tray.
    /// </summary>
    readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Builds the fixed frame once (header with emblem, name, busy indicator and edition badge, a
    /// row of four tabs, and a scrolling tab host). Only the tab host's content is replaced later,
    /// by RenderTabs.
    /// </summary>
    public MainWindow()
    {
        Title = "IxnoDex Security — Anti Virus";
        Width = 780; Height = 820; MinWidth = 700; MinHeight = 620;
        ResizeMode = ResizeMode.CanResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Bg;
        // The emblem is rendered to a bitmap for the window icon; any rendering failure is ignored
        // and the window keeps the default icon.
        try { Icon = RenderEmblem(64, 64); } catch { }

        var root = new DockPanel();

        // Header-balk: embleem + naam + statuspil
        var head = new Border { Background = Head, BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(14, 10, 14, 10) };
        var hg = new Grid();
        hg.ColumnDefinitions.Add(new() { Width = GridLength.Auto });   // embleem
        hg.ColumnDefinitions.Add(new() { Width = GridLength.Auto });   // naam
        // The star column takes the free space between the name and the badge, which pushes the
        // busy indicator (placed in it, right-aligned) up against the badge.
        hg.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        hg.ColumnDefinitions.Add(new() { Width = GridLength.Auto });   // pill

        var logoWrap = new Border { VerticalAlignment = VerticalAlignment.Center, Child = Emblem(24, 28) };
        Grid.SetColumn(logoWrap, 0); hg.Children.Add(logoWrap);

        var nameP = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        nameP.Children.Add(new TextBlock { Text = "IxnoDex Security", Foreground = Txt, FontSize = 14, FontWeight = FontWeights.Bold });
        nameP.Children.Add(new TextBlock { Text = "ANTI VIRUS", Foreground = Muted, FontSize = 9 });
        Grid.SetColumn(nameP, 1); hg.Children.Add(nameP);

        Grid.SetColumn(_busy, 2); hg.Children.Add(_busy);
        _badgeBox.CornerRadius = new CornerRadius(20);
        _badgeBox.Padding = new Thickness(12, 4, 12, 4);
        _badgeBox.VerticalAlignment = VerticalAlignment.Center;
        _badgeBox.Child = _badge;
        Grid.SetColumn(_badgeBox, 3);
        hg.Children.Add(_badgeBox);
        head.Child = hg;
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // Tabs
        var tabsG = new UniformGrid { Rows = 1, Columns = 4, Background = SB("#0d1729") };
        string[] names = { "🛡 Je bent beschermd", "📊 Detectie & Quarantaine", "🧩 Bescherming", "ℹ Over IxnoDex" };
        // Creates the four tab buttons in the same order as the switch in RenderTabs, so index i
        // here must match case i there.
        for (int i = 0; i < 4; i++)
        {
            // A C# for loop shares one variable across iterations, so the click handler needs its
            // own copy; without it every tab would switch to index 4 and fall through to the
            // fourth tab.
            int idx = i;
            var b = new Border { Cursor = Cursors.Hand, BorderThickness = new Thickness(0, 0, 0, 2), BorderBrush = Brushes.Transparent, Padding = new Thickness(8, 11, 8, 11) };
            b.Child = new TextBlock { Text = names[i], FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Muted, TextAlignment = TextAlignment.Center };
            b.MouseLeftButtonUp += (_, _) => { _active = idx; RenderTabs(); };
            _tabBtns[i] = b;
            tabsG.Children.Add(b);
        }
        DockPanel.SetDock(tabsG, Dock.Top);
        root.Children.Add(tabsG);

        _tabHost.Background = Panel;
        _tabHost.Padding = new Thickness(18, 18, 18, 18);
        // The tab host sits inside a ScrollViewer added last to the DockPanel, so it fills the
        // remaining space and long tabs scroll vertically.
        root.Children.Add(new ScrollViewer { Content = _tabHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Panel });

        Content = root;

        // Cancelling Closing keeps the window object alive and only hides it, so ShowApp can show
        // the same instance again from the tray.
        Closing += (s, e) => { e.Cancel = true; Hide(); }; // sluiten = naar tray
        // The first data load happens once the window is loaded; until then the tabs render with
        // the default field values.
        Loaded += (_, _) => Refresh();
        _scanTimer.Tick += (_, _) => TickScan();
        // Polls only while the window is visible; a hidden window is refreshed again when ShowApp
        // is called.
        _refreshTimer.Tick += (_, _) => { if (IsVisible) Refresh(); };
        _refreshTimer.Start();
        // First render with the default fields, so the frame is never empty before data arrives.
        RenderTabs();
    }

    /// <summary>
    /// Restores a minimised or hidden window, brings it to the front and reloads the data straight
    /// away instead of waiting for the next 12-second tick.
    /// </summary>
    public void ShowApp() { Show(); WindowState = WindowState.Normal; Activate(); Refresh(); }

    /// <summary>
    /// Shows a balloon message through the tray icon for 3.5 seconds; it does nothing when Tray is
    /// null and swallows any error from the tray.
    /// </summary>
    void Toast(string msg)
    {
        try { Tray?.ShowBalloonTip(3500, "IxnoDex Security", msg, System.Windows.Forms.ToolTipIcon.Info); } catch { }
    }

    /// <summary>
    /// Runs an action once after the given delay on the dispatcher thread. The timer stops itself
    /// before running the action, so the action is never repeated.
    /// </summary>
    void After(int ms, Action a)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }

    /// <summary>
    /// Reloads all data and then re-renders. Each server call is awaited in its own try, so one
    /// failing call resets only its own field: detections become an empty list, the matrix becomes
    /// null, and partner info keeps its previous values. The local AppData reads that follow run
    /// even when the server is unreachable.
    /// </summary>
    async void Refresh()
    {
        try { _busy.Visibility = Visibility.Visible; } catch { }
        try { _det = await _srv.Detections(); } catch { _det = new(); }
        try { _mx = await _srv.Matrix(); } catch { _mx = null; }
        try
        {
            var n = await _srv.Notices();
            if (n != null)
            {
                _pName = n.Name; _pContact = n.Contact; _pWebsite = n.Website; _pEmail = n.Email;
                // The logo is only downloaded again when the URL changes; an empty or blank URL
                // clears the logo. A failed download keeps the old logo and URL, so the next
                // refresh tries again.
                if (n.LogoUrl != _pLogoUrl)
                {
                    // A blank URL gives null straight away; otherwise the bytes are downloaded.
                    // Example: switching from URL A to an empty URL sets both the URL and the logo
                    // to empty, while a download of URL B that returns null keeps A and its logo.
                    var logo = string.IsNullOrWhiteSpace(n.LogoUrl) ? null : await _srv.DownloadBytes(n.LogoUrl);
                    if (logo != null || string.IsNullOrWhiteSpace(n.LogoUrl)) { _pLogoUrl = n.LogoUrl; _pLogo = logo; }
                }
            }
        }
        catch { }
        // Local state is read after the server calls finish. The edition falls back to "free" when
        // the config has no value.
        _ed = AppData.Cfg("edition", "free");
        _online = AppData.ServerOnline();
        _rtOn = AppData.RealtimeActive();
        _rtChecked = AppData.RealtimeChecked();
        _qua = AppData.Quarantine();
        _scan = AppData.ReadJson("scan-result.json");
        _defs = AppData.DefsCount();
        try
        {
            // Hiding the busy indicator and re-rendering are done through the dispatcher so they
            // always run on the window's thread; any failure is swallowed, leaving the previous
            // render in place.
            Dispatcher.Invoke(() =>
            {
                _busy.Visibility = Visibility.Collapsed;
                RenderTabs();
            });
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the active tab from scratch on every call. It restyles the header badge for the
    /// current edition, highlights the active tab button and replaces the tab host's content, so no
    /// UI state survives between renders except what is kept in fields.
    /// </summary>
    void RenderTabs()
    {
        // EdMeta's note is ignored here; Tab1 receives the full tuple separately so it can show
        // the note.
        var (label, color, _) = EdMeta(_ed);
        _badge.Text = label;
        _badge.Foreground = SB(color);
        _badgeBox.Background = SBa(color, 34);
        _badgeBox.BorderBrush = SB(color);
        _badgeBox.BorderThickness = new Thickness(1);

        for (int i = 0; i < 4; i++)
        {
            bool on = (i == _active);
            _tabBtns[i].BorderBrush = on ? Blue : Brushes.Transparent;
            _tabBtns[i].Background = on ? Panel : Brushes.Transparent;
            ((TextBlock)_tabBtns[i].Child).Foreground = on ? Txt : Muted;
        }
        // Any index outside 0 to 2 falls through to the fourth tab.
        _tabHost.Child = _active switch
        {
            0 => Tab1(EdMeta(_ed)),
            1 => Tab2(),
            2 => Tab3(),
            _ => Tab4(),
        };
    }

    // ---------------- scan-voortgang ----------------
    public void StartScan(string label)
    {
        // Only one scan or update can run at a time; a second request while one is running is
        // dropped without a message.
        if (_scanPhase == "running") return;
        // The kind is taken from the button label: a label containing "Volledig"
        // (case-insensitive) asks for a full scan, anything else for a quick scan.
        bool full = label.Contains("Volledig", StringComparison.OrdinalIgnoreCase);
        // When the request cannot be passed on, the user gets a toast and the phase stays
        // unchanged, so no progress card appears.
        if (!AppData.RequestScan(full ? "full" : "quick")) { Toast("Scanverzoek kon niet worden doorgegeven aan de service."); return; }
        _scanKind = "scan"; _scanFull = full;
        // Resets the busy flag for the new run so a previous run's state cannot end this one
        // early.
        _scanStart = DateTime.Now; _scanPhase = "running"; _scanSeenBusy = false;
        _scanStatus = label + " bezig…";
        _scanSub = full ? "Volledige scan van alle schijven — dit kan lang duren…" : "Bezig met controleren van bestanden…";
        // Jumps to the first tab and re-renders so the progress card for the new phase is shown
        // straight away.
        _active = 0; RenderTabs();
        _scanTimer.Start();
    }

    /// <summary>
    /// Same flow as StartScan but asks AppData for a sync; TickScan then uses the sync busy flag
    /// and a 90-second limit.
    /// </summary>
    public void StartUpdate()
    {
        if (_scanPhase == "running") return;
        if (!AppData.RequestSync()) { Toast("Bijwerkverzoek kon niet worden doorgegeven aan de service."); return; }
        _scanKind = "update";
        _scanStart = DateTime.Now; _scanPhase = "running"; _scanSeenBusy = false;
        _scanStatus = "Bescherming bijwerken…";
        _scanSub = "Bezig met verbinden en bijwerken…";
        _active = 0; RenderTabs();
        _scanTimer.Start();
    }

    /// <summary>
    /// Runs every 250 ms. While running it updates the elapsed time and decides whether the run is
    /// over; once done it keeps the result card up for 9 seconds before returning to idle and
    /// stopping the timer.
    /// </summary>
    void TickScan()
    {
        if (_scanPhase == "running")
        {
            // Elapsed seconds since the request, shown with one decimal in the detail line, for
            // example "12.3s".
            double el = (DateTime.Now - _scanStart).TotalSeconds;
            string what = _scanKind == "update" ? "Bijwerken" : "Scannen";
            _scanSub = $"Bezig met {what.ToLowerInvariant()}…  {el:0.0}s verstreken";
            // Updates the text in place so the card does not have to be rebuilt on every tick; the
            // field is null when the first tab is not rendered.
            if (_scanSubTb != null) _scanSubTb.Text = _scanSub;

            // An update watches the sync busy flag and a scan watches the scan busy flag, both
            // read from AppData.
            bool busy = _scanKind == "update" ? AppData.SyncBusy() : AppData.ScanBusy();
            if (busy) _scanSeenBusy = true;
            // Hard limits in seconds: 90 for an update, 300 for a quick scan and 14400 (four
            // hours) for a full scan, after which the run counts as finished even if the service
            // still reports busy.
            double maxSec = _scanKind == "update" ? 90 : (_scanFull ? 14400 : 300);
            // Finished means not busy, at least 1.2 s elapsed, and either busy was seen earlier or
            // 3 s have passed; or the hard limit is reached. Example: busy at 0.5 s and idle at
            // 1.5 s ends at 1.5 s, while a run never seen busy ends at the first tick at or after
            // 3 s.
            bool finished = (!busy && (_scanSeenBusy || el >= 3) && el >= 1.2) || el >= maxSec;
            if (finished)
            {
                _scanPhase = "done"; _scanDoneAt = DateTime.Now;
                if (_scanKind == "update")
                {
                    _scanStatus = "Bijgewerkt";
                    _scanSub = "Bescherming, definities en blokkeerlijst gecontroleerd.";
                }
                else
                {
                    // The result is read from the scan-result file at the moment the run ends; a
                    // missing file or missing property counts as 0 files and 0 threats.
                    var r = AppData.ReadJson("scan-result.json");
                    int th = r.HasValue && r.Value.TryGetProperty("threats", out var thp) ? thp.GetInt32() : 0;
                    int fs = r.HasValue && r.Value.TryGetProperty("filesScanned", out var fsp) ? fsp.GetInt32() : 0;
                    // The file count is only mentioned when it is above zero, for example 12,345
                    // files gives "12,345 bestanden gescand — " in front of the detail text.
                    string filesTxt = fs > 0 ? $"{fs:N0} bestanden gescand — " : "";
                    if (th > 0) { _scanStatus = $"Scan voltooid — {th} bedreiging(en) gevonden"; _scanSub = $"{filesTxt}{th} item(s) in quarantaine. Zie tab 'Detectie & Quarantaine'."; }
                    else { _scanStatus = "Scan voltooid — geen bedreigingen gevonden"; _scanSub = filesTxt + "geen bedreigingen. Je apparaat is schoon."; }
                }
                // Reloads the data so the counters and quarantine list include the new results,
                // re-renders to show the done card, and shows the final status as a toast.
                Refresh(); RenderTabs(); Toast(_scanStatus);
            }
        }
        else if (_scanPhase == "done")
        {
            // The done card stays on screen for 9 seconds; after that the phase goes back to idle
            // and the re-render removes the card.
            if ((DateTime.Now - _scanDoneAt).TotalSeconds >= 9) { _scanTimer.Stop(); _scanPhase = "idle"; RenderTabs(); }
        }
        else _scanTimer.Stop();
    }

    // ---------------- helpers ----------------
    static TextBlock TB(string t, double size, Brush b, bool bold = false) => new()
    { Text = t, FontSize = size, Foreground = b, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Rounded panel used for every card; callers change margin, padding or border afterwards as
    /// needed.
    /// </summary>
    static Border Card() => new()
    { Background = Panel2, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(13) };

    /// <summary>
    /// Small upper-case grey heading with 10 units of space below it, placed at the top of a card.
    /// </summary>
    static TextBlock CardTitle(string t)
    {
        var tb = TB(t.ToUpperInvariant(), 11, Muted);
        tb.FontWeight = FontWeights.SemiBold;
        tb.Margin = M(0, 0, 0, 10);
        return tb;
    }

    /// <summary>
    /// Clickable border that works as a button: a blue gradient when primary, otherwise an outlined
    /// panel. Hovering lowers the opacity, and releasing the left mouse button inside it runs
    /// onClick.
    /// </summary>
    Border FlatBtn(string text, bool primary, Action onClick)
    {
        var b = new Border { Cursor = Cursors.Hand, CornerRadius = new CornerRadius(8), Padding = M(0, 11, 0, 11) };
        if (primary)
        {
            var lg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            lg.GradientStops.Add(new GradientStop(Col("#1d4ed8"), 0)); lg.GradientStops.Add(new GradientStop(Col("#0ea5e9"), 1));
            b.Background = lg;
        }
        else { b.Background = Panel2; b.BorderBrush = Line; b.BorderThickness = new Thickness(1); }
        var tb = new TextBlock { Text = text, FontSize = 12, Foreground = Txt, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        b.Child = tb;
        b.MouseEnter += (_, _) => b.Opacity = 0.88;
        b.MouseLeave += (_, _) => b.Opacity = 1;
        b.MouseLeftButtonUp += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Maps an edition key to its badge label, hex colour and an optional notice. The key is
    /// compared in lower case, and any unknown key, including "free", gets the green "Gratis" entry
    /// with no notice.
    /// </summary>
    static (string label, string color, string note) EdMeta(string ed) => ed.ToLowerInvariant() switch
    {
        "plus" => ("Gratis Plus", "#3b82f6", "Gratis Plus actief — 30 dagen gratis. Daarna automatisch Gratis."),
        "activeplus" => ("Actieve Plus", "#0ea5e9", null),
        "trial" => ("Trial (30 dagen)", "#a855f7", "Trial actief — volledige bescherming. Daarna automatisch Gratis."),
        "active" => ("Vol Versie", "#e3c25e", null),
        _ => ("Gratis", "#22c55e", null),
    };

    // ---------------- TAB 1 ----------------
    UIElement Tab1((string label, string color, string note) meta)
    {
        // Builds the main status tab: a hero with protection state and realtime toggle, license or
        // edition notices, four counter cards, the scan or update progress card when one is
        // active, and the three action buttons.
        var root = new StackPanel();

        // Realtime-status live uit matrix (na licentie-check) — niet uit de cache
        var (liveOnCount, liveTotal) = AppData.FeatureCounts();
        // Counts read live from AppData win over the cached matrix; only when the live total is 0
        // do the counters fall back to the matrix. Protection counts as stopped only when features
        // exist and none of them is on.
        bool liveStopped = liveTotal > 0 && liveOnCount == 0;
        int enabled = liveTotal > 0 ? liveOnCount : MatrixOnCount();
        int total = liveTotal > 0 ? liveTotal : MatrixCount();
        // Protected requires both a server connection and at least one live feature; otherwise the
        // hero turns amber.
        bool protectedNow = _online && !liveStopped;

        var hero = new StackPanel { Orientation = Orientation.Horizontal, Margin = M(0, 0, 0, 14) };
        var heroBadge = new Border { Width = 74, Height = 74, CornerRadius = new CornerRadius(37), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        heroBadge.Background = protectedNow ? SB("#0e2a1a") : SB("#2a210a");
        heroBadge.BorderBrush = protectedNow ? Green : Amber;
        heroBadge.Child = Emblem(44, 52);
        hero.Children.Add(heroBadge);

        var heroL = new StackPanel { Margin = M(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Checked in order: no server connection comes first, then stopped protection, then the
        // protected text.
        string statusText = !_online ? "Verbinden met server…"
            : liveStopped ? "Bescherming gestopt"
            : "Je bent beschermd";
        heroL.Children.Add(TB(statusText, 19, protectedNow ? Txt : Amber, true));
        heroL.Children.Add(new TextBlock { Text = $"Editie {meta.label} · {enabled} van {total} modules aan", FontSize = 12, Foreground = Muted, Margin = M(0, 3, 0, 0) });
        var rtRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = M(0, 4, 0, 0) };
        rtRow.Children.Add(new TextBlock { Text = _rtOn ? $"✓ Realtime bescherming actief · {_rtChecked} bestand(en) gecontroleerd" : "⚠ Realtime niet actief — alleen handmatige scans", FontSize = 11.5, Foreground = _rtOn ? Green : Amber, VerticalAlignment = VerticalAlignment.Center });
        // Toggles realtime protection to the opposite of the last read state and reports the
        // result as a toast. It refreshes at once and again after 2.8 seconds, so the state the
        // service reports a moment later is picked up.
        var rtBtn = FlatBtn(_rtOn ? "Uitzetten" : "Aanzetten", false, () =>
        {
            bool want = !_rtOn;
            Toast(!AppData.SetRealtime(want) ? "Realtime bescherming kon niet worden omgezet."
                : want ? "Realtime bescherming wordt gestart…" : "Realtime bescherming wordt uitgezet…");
            Refresh();
            After(2800, Refresh);
        });
        rtBtn.Margin = M(10, 0, 0, 0); rtBtn.Padding = new Thickness(9, 3, 9, 3); rtBtn.VerticalAlignment = VerticalAlignment.Center;
        rtRow.Children.Add(rtBtn);
        heroL.Children.Add(rtRow);
        hero.Children.Add(heroL);
        root.Children.Add(hero);

        // The stopped-license warning replaces the edition notice; the two are never shown
        // together.
        if (liveStopped)
        {
            var warn = new Border { Background = SB("#2a0d0d"), BorderBrush = Red, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(13, 9, 13, 9), Margin = new Thickness(0, 0, 0, 14) };
            warn.Child = TB("⛔ Je licentie is gestopt — de bescherming is uitgeschakeld. Neem contact op met je beheerder.", 12, SB("#fca5a5"));
            root.Children.Add(warn);
        }

        if (meta.note != null && !liveStopped)
        {
            var trial = new Border { Background = SB("#2a210a"), BorderBrush = Amber, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(13, 9, 13, 9), Margin = new Thickness(0, 0, 0, 14) };
            trial.Child = TB("⏳ " + meta.note, 12, SB("#fcd34d"));
            root.Children.Add(trial);
        }

        // Counts detections whose timestamp lies within the last 24 hours of local time;
        // timestamps that fail to parse are not counted.
        int today = _det.Count(d => { try { return (DateTime.Now - DateTime.Parse(d.Ts, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime()).TotalHours <= 24; } catch { return false; } });
        // Label, large value and caption for the four cards. Definitions show a dash with "nog
        // niet geladen" while _defs is still -1.
        var cards = new (string label, string big, string small)[] { ("Bedreigingen", _det.Count.ToString(), "totaal"), ("In quarantaine", _qua.Count.ToString(), "items"), ("Laatste 24u", today.ToString(), "detecties"), ("Definities", _defs >= 0 ? _defs.ToString("N0") : "—", _defs >= 0 ? "handtekeningen" : "nog niet geladen") };
        var cardsG = new UniformGrid { Rows = 1, Columns = 4 };
        for (int i = 0; i < 4; i++)
        {
            var c = Card();
            // Only the first three cards get a right margin, so the row has gaps between cards but
            // none after the last.
            if (i < 3) c.Margin = M(0, 0, 10, 0);
            var sp = new StackPanel();
            sp.Children.Add(TB(cards[i].label.ToUpperInvariant(), 9.5, Muted));
            var bb = TB(cards[i].big, 16, Txt, true); bb.Margin = M(0, 3, 0, 0); sp.Children.Add(bb);
            sp.Children.Add(TB(cards[i].small, 9.5, Muted));
            c.Child = sp;
            cardsG.Children.Add(c);
        }
        root.Children.Add(cardsG);

        // Voortgang (scan / update)
        _scanStatusTb = null; _scanSubTb = null;
        // The progress card is built only while a run is active or in its 9-second done period; it
        // has a blue border while running and a green one when done.
        if (_scanPhase != "idle")
        {
            var prog = Card();
            prog.Margin = M(0, 16, 0, 0);
            prog.BorderBrush = _scanPhase == "running" ? Blue : Green;
            prog.BorderThickness = new Thickness(1);
            var ps = new StackPanel();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            string ico = _scanPhase == "running" ? (_scanKind == "update" ? "⬇" : "🔍") : "✓";
            row.Children.Add(TB(ico, 15, _scanPhase == "running" ? Blue : Green));
            var stTb = TB(_scanStatus, 13.5, Txt, true);
            stTb.Margin = M(8, 0, 0, 0); stTb.VerticalAlignment = VerticalAlignment.Center;
            _scanStatusTb = stTb;
            row.Children.Add(stTb);
            ps.Children.Add(row);
            if (_scanPhase == "running")
            {
                // Indeterminate bar, because the service reports only busy or idle and gives no
                // percentage.
                var bar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = M(0, 11, 0, 0), Background = SB("#0b1426"), Foreground = Blue, BorderThickness = new Thickness(0) };
                ps.Children.Add(bar);
            }
            var subTb = TB(_scanSub, 11, Muted);
            subTb.Margin = M(0, 9, 0, 0);
            _scanSubTb = subTb;
            ps.Children.Add(subTb);
            prog.Child = ps;
            root.Children.Add(prog);
        }

        var acts = new UniformGrid { Rows = 1, Columns = 3, Margin = M(0, 16, 0, 0) };
        // Labels passed to StartScan decide the scan kind; "Volledige scan" contains "Volledig"
        // and so asks for a full scan.
        var a1 = FlatBtn("⚡ Snelle scan", true, () => StartScan("Snelle scan"));
        a1.Margin = M(0, 0, 10, 0);
        var a2 = FlatBtn("🔍 Volledige scan", false, () => StartScan("Volledige scan"));
        a2.Margin = M(0, 0, 10, 0);
        var a3 = FlatBtn("⬇ Nu bijwerken", false, () => StartUpdate());
        acts.Children.Add(a1); acts.Children.Add(a2); acts.Children.Add(a3);
        root.Children.Add(acts);
        return root;
    }

    // ---------------- TAB 2 ----------------
    UIElement Tab2()
    {
        // Builds the detection tab: a last-scan summary card, bar and donut charts, the detection
        // table and the quarantine list with restore and delete actions per item.
        var root = new StackPanel();

        var last = Card();
        last.Margin = M(0, 0, 0, 14);
        var lastp = new StackPanel();
        lastp.Children.Add(CardTitle("Laatste scan"));
        // The summary is shown only when the scan-result JSON exists and has "scannedAt"; other
        // fields default to 0 when missing.
        if (_scan is JsonElement s && s.TryGetProperty("scannedAt", out var at))
        {
            int fs = s.TryGetProperty("filesScanned", out var fse) ? fse.GetInt32() : 0;
            int th = s.TryGetProperty("threats", out var the) ? the.GetInt32() : 0;
            long dur = s.TryGetProperty("durationMs", out var dure) ? dure.GetInt64() : 0;
            string dt = at.GetString() ?? "";
            // The timestamp is parsed as round-trip ISO and shown in local time as day-month-year
            // hours:minutes; if parsing fails the raw string is shown as it is.
            try { var d0 = DateTime.Parse(dt, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime(); dt = d0.ToString("dd-MM-yyyy HH:mm"); } catch { }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = M(0, 2, 0, 6) };
            row.Children.Add(Stat(fs.ToString("N0"), "bestanden gescand", Txt));
            row.Children.Add(Stat(th.ToString(), "bedreigingen", th > 0 ? Amber : Green));
            // Duration is stored in milliseconds and shown in seconds with one decimal, for
            // example 12345 ms becomes 12.3 s.
            row.Children.Add(Stat((dur / 1000.0).ToString("0.0") + "s", "scanduur", Txt));
            lastp.Children.Add(row);
            // Only a scope value of exactly "full" is shown as a full scan; any other or missing
            // scope is described as a quick scan.
            bool wasFull = s.TryGetProperty("scope", out var sc) && sc.GetString() == "full";
            lastp.Children.Add(TB("Laatste scan: " + dt + "   ·   " + (wasFull ? "Volledige scan van alle schijven." : "Snelle scan van Bureaublad, Documenten en Downloads."), 11, Muted));
            lastp.Children.Add(TB("Motor: ClamAV", 11, Muted));
        }
        else
        {
            lastp.Children.Add(TB("Nog geen scan uitgevoerd op dit apparaat.", 12.5, Txt, true));
            lastp.Children.Add(TB("Klik op 'Snelle scan' op het tabblad 'Je bent beschermd'.", 11, Muted));
        }
        last.Child = lastp;
        root.Children.Add(last);

        var chartsG = new Grid { Margin = M(0, 0, 0, 14) };
        // The bar chart column is 1.4 times as wide as the donut column.
        chartsG.ColumnDefinitions.Add(new() { Width = new GridLength(1.4, GridUnitType.Star) });
        chartsG.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        var barsCard = Card();
        barsCard.Margin = M(0, 0, 7, 0);
        var barsP = new StackPanel();
        barsP.Children.Add(CardTitle("Detecties — laatste 7 dagen"));
        barsP.Children.Add(Bars());
        barsCard.Child = barsP;
        Grid.SetColumn(barsCard, 0);
        chartsG.Children.Add(barsCard);

        var donutCard = Card();
        donutCard.Margin = M(7, 0, 0, 0);
        var donutP = new StackPanel();
        donutP.Children.Add(CardTitle("Type detectie"));
        donutP.Children.Add(Donut());
        donutCard.Child = donutP;
        Grid.SetColumn(donutCard, 1);
        chartsG.Children.Add(donutCard);
        root.Children.Add(chartsG);

        var dq = Card();
        dq.Margin = M(0, 0, 0, 14);
        var dqp = new StackPanel();
        dqp.Children.Add(CardTitle("Detecties & quarantaine"));
        // The table scrolls on its own once it is taller than 260 units, so a long detection list
        // does not push the quarantine card far down the page.
        var thrWrap = new ScrollViewer { MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        thrWrap.Content = ThreatTable();
        dqp.Children.Add(thrWrap);
        dq.Child = dqp;
        root.Children.Add(dq);

        var qCard = Card();
        var qp = new StackPanel();
        qp.Children.Add(CardTitle($"In quarantaine — {_qua.Count} item(s)"));
        if (_qua.Count == 0) qp.Children.Add(TB("Geen bestanden in quarantaine.", 11, Muted));
        // Each item gets its own pair of buttons; both lambdas capture the item, so the request
        // carries the Id of the row that was clicked.
        foreach (var it in _qua)
        {
            var row = new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 8, 0, 8) };
            var g = new Grid();
            g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(TB(System.IO.Path.GetFileName(it.Original), 11.5, Txt, true));
            left.Children.Add(TB(it.Signature + "   ·   " + it.At, 10.5, Muted));
            left.Children.Add(TB(it.Original, 9.5, Muted));
            Grid.SetColumn(left, 0); g.Children.Add(left);
            // The toast reports whether the request was handed to the service; the list is
            // reloaded 1.5 seconds later so the outcome shows up afterwards.
            var restore = FlatBtn("Terugzetten", false, () => { Toast(AppData.QuarantineAction("restore", it.Id) ? "Bestand teruggezet uit quarantaine." : "Verzoek kon niet worden doorgegeven aan de service."); After(1500, Refresh); });
            restore.Margin = M(8, 0, 8, 0); restore.Padding = new Thickness(10, 5, 10, 5); restore.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(restore, 1); g.Children.Add(restore);
            var del = FlatBtn("Verwijderen", false, () => { Toast(AppData.QuarantineAction("delete", it.Id) ? "Bestand definitief verwijderd." : "Verzoek kon niet worden doorgegeven aan de service."); After(1500, Refresh); });
            del.Padding = new Thickness(10, 5, 10, 5); del.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(del, 2); g.Children.Add(del);
            row.Child = g;
            qp.Children.Add(row);
        }
        qCard.Child = qp;
        root.Children.Add(qCard);

        return root;
    }

    /// <summary>
    /// Large value over a small caption, with 34 units of space to the right so several stats can
    /// sit side by side in a horizontal row.
    /// </summary>
    static StackPanel Stat(string big, string label, Brush b)
    {
        var sp = new StackPanel { Margin = M(0, 0, 34, 0) };
        sp.Children.Add(TB(big, 24, b, true));
        sp.Children.Add(TB(label, 11, Muted));
        return sp;
    }

    // Primair: versie uit version.txt, anders de bestandsversie van de assembly
    static string RunningVersion()
    {
        // The version comes from a trimmed version.txt in the data folder when it exists and is
        // non-empty; otherwise the file version of the running assembly is used, and "?" when both
        // are unavailable.
        try
        {
            string p = System.IO.Path.Combine(AppData.DataDir, "version.txt");
            if (File.Exists(p))
            {
                string t = File.ReadAllText(p).Trim();
                if (!string.IsNullOrEmpty(t)) return t;
            }
        }
        catch { }
        try
        {
            var fv = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            if (!string.IsNullOrEmpty(fv)) return fv;
        }
        catch { }
        return "?";
    }

    /// <summary>
    /// Four-column grid of at most 60 detections in list order. Row 0 holds the headers; when there
    /// are no detections a single message row spanning all columns is added and the method returns
    /// early.
    /// </summary>
    UIElement ThreatTable()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(110) });
        var rows = _det.Take(60).ToList();
        // At least one data row is reserved, so the empty-list message always has a row: 0
        // detections give 2 rows and 5 detections give 6.
        int total = 1 + Math.Max(1, rows.Count);
        for (int r = 0; r < total; r++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        string[] headers = { "Doelwit", "Type", "Datum", "Status" };
        for (int c = 0; c < 4; c++)
        {
            var h = new Border { Background = Head, Padding = new Thickness(8, 6, 8, 6), Child = TB(headers[c], 11, Muted) };
            Grid.SetRow(h, 0); Grid.SetColumn(h, c); grid.Children.Add(h);
        }
        if (rows.Count == 0)
        {
            var none = new Border { Padding = new Thickness(8, 8, 8, 8), Child = TB("Nog geen detecties — je systeem is schoon.", 11, Muted), BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(none, 1); Grid.SetColumn(none, 0); Grid.SetColumnSpan(none, 4);
            grid.Children.Add(none);
            return grid;
        }
        int r2 = 1;
        foreach (var d in rows)
        {
            // The target falls back to the name and the signature falls back to the type, so a
            // detection with only a type still fills both columns.
            string target = !string.IsNullOrEmpty(d.Target) ? d.Target : d.Name;
            string sig = !string.IsNullOrEmpty(d.Name) ? d.Name : d.Type;
            string when = "";
            // The date is shown as day-month hours:minutes in local time; a timestamp that fails
            // to parse leaves the cell empty.
            try { var dd = DateTime.Parse(d.Ts, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime(); when = dd.ToString("dd-MM HH:mm"); } catch { }
            string act = (d.Action ?? "").ToLowerInvariant();
            // Mail detections are recognised by source or type and get an envelope prefix in amber
            // plus a "mail" tag in the type column.
            bool isMail = d.Source == "mail" || d.Type == "mail";
            // Doelwit (met mail-icoon bij mail) · Type (met mail-tag bij mail) · Datum · Status
            UIElement c0 = isMail ? TB("✉  " + target, 11, Amber) : TB(target, 11, Txt);
            UIElement c1;
            if (isMail)
            {
                var tag = new StackPanel { Orientation = Orientation.Horizontal };
                tag.Children.Add(Pill("mail"));
                var sigTb = TB(" " + sig, 11, Txt);
                sigTb.VerticalAlignment = VerticalAlignment.Center;
                tag.Children.Add(sigTb);
                c1 = tag;
            }
            else c1 = TB(sig, 11, Txt);
            UIElement[] cells = { c0, c1, TB(when, 11, Muted), Pill(act) };
            for (int c = 0; c < 4; c++)
            {
                var cell = new Border { Padding = new Thickness(8, 6, 8, 6), BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = cells[c] };
                Grid.SetRow(cell, r2); Grid.SetColumn(cell, c); grid.Children.Add(cell);
            }
            r2++;
        }
        return grid;
    }

    /// <summary>
    /// Maps an action key to a Dutch label and colour set: quarantine is amber, blocked is red,
    /// mail is blue, and anything else shows the raw key in green, with a dash for an empty key.
    /// </summary>
    static Border Pill(string act)
    {
        string label; Brush col;
        if (act == "quarantine") { label = "in quarantaine"; col = SB("#fcd34d"); }
        else if (act == "blocked") { label = "geblokkeerd"; col = SB("#fca5a5"); }
        else if (act == "mail") { label = "mailbijlage"; col = SB("#93c5fd"); }
        else { label = string.IsNullOrEmpty(act) ? "—" : act; col = SB("#86efac"); }

        var pill = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 2, 7, 2), HorizontalAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(1) };
        Brush bg, border;
        // Background and border follow the same four cases as the label above, so a new action has
        // to be added to both chains.
        if (act == "quarantine") { bg = SB("#2a210a"); border = Amber; }
        else if (act == "blocked") { bg = SB("#2a0d0d"); border = Red; }
        else if (act == "mail") { bg = SB("#0c1f33"); border = Blue; }
        else { bg = SB("#0e2a1a"); border = Green; }
        pill.Background = bg; pill.BorderBrush = border;
        pill.Child = TB(label, 9, col, true);
        return pill;
    }

    /// <summary>
    /// Counts detections per local calendar day for the last seven days, today included, and draws
    /// one bar per day with today on the right.
    /// </summary>
    UIElement Bars()
    {
        string[] nl = { "Ma", "Di", "Wo", "Do", "Vr", "Za", "Zo" };
        var counts = new int[7];
        var today = DateTime.Today;
        foreach (var d in _det)
        {
            try
            {
                var dt = DateTime.Parse(d.Ts, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().Date;
                // Days back from today using local dates: today gives 0 and lands in slot 6,
                // yesterday in slot 5, and six days ago in slot 0; future or older detections and
                // unparseable timestamps are skipped.
                int diff = (int)(today - dt).TotalDays;
                if (diff >= 0 && diff < 7) counts[6 - diff]++;
            }
            catch { }
        }
        var labels = new string[7];
        for (int i = 0; i < 7; i++)
        {
            // Slot i shows the date 6 - i days ago. DayOfWeek counts from Sunday as 0, so Monday
            // (1) maps to "Ma" and Sunday maps to the last entry, "Zo".
            var d = today.AddDays(-(6 - i));
            int dow = (int)d.DayOfWeek; // zondag=0
            labels[i] = nl[dow == 0 ? 6 : dow - 1];
        }
        // Bars scale to the busiest day; the floor of 1 avoids dividing by zero when the week has
        // no detections.
        int max = Math.Max(1, counts.Max());
        var wrap = new UniformGrid { Rows = 1, Columns = 7, Height = 120 };
        for (int i = 0; i < 7; i++)
        {
            var col = new Grid { Margin = M(4, 0, 4, 0) };
            col.RowDefinitions.Add(new() { Height = GridLength.Auto });
            col.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            col.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var top = TB(counts[i].ToString(), 9, Txt, true);
            top.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(top, 0); col.Children.Add(top);

            var lg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            lg.GradientStops.Add(new GradientStop(Col("#3b82f6"), 0));
            lg.GradientStops.Add(new GradientStop(Col("#1d4ed8"), 1));
            // Height is proportional on a scale of 90 units, for example counts of 1 and 5 give
            // heights of 18 and 90. Any non-zero day gets at least 3 units so it stays visible.
            int h = (int)Math.Round(90.0 * counts[i] / max);
            if (counts[i] > 0 && h < 3) h = 3;
            var bar = new Border { Background = lg, VerticalAlignment = VerticalAlignment.Bottom, Height = h, CornerRadius = new CornerRadius(5, 5, 0, 0) };
            Grid.SetRow(bar, 1); col.Children.Add(bar);

            var lbl = TB(labels[i], 9, Muted);
            lbl.HorizontalAlignment = HorizontalAlignment.Center;
            lbl.Margin = M(0, 5, 0, 0);
            Grid.SetRow(lbl, 2); col.Children.Add(lbl);

            wrap.Children.Add(col);
        }
        return wrap;
    }

    /// <summary>
    /// Groups detections by lower-case type (empty types become "overig") and draws a ring with one
    /// segment per type plus a legend with rounded percentages. With no detections it shows a plain
    /// grey ring and "geen data".
    /// </summary>
    UIElement Donut()
    {
        var colors = new Dictionary<string, string> { ["malware"] = "#ef4444", ["mail"] = "#3b82f6", ["pua"] = "#f59e0b", ["phishing"] = "#a855f7", ["blocklist"] = "#3b82f6", ["virus"] = "#ef4444", ["overig"] = "#64748b", ["other"] = "#64748b" };
        var counts = new Dictionary<string, int>();
        foreach (var d in _det)
        {
            // Type keys are lower-cased so that "Malware" and "malware" share a slice and match
            // the colour table.
            var t = string.IsNullOrEmpty(d.Type) ? "overig" : d.Type.ToLowerInvariant();
            counts[t] = counts.GetValueOrDefault(t) + 1;
        }
        int total = _det.Count;

        var dockP = new StackPanel { Orientation = Orientation.Horizontal };
        var canvas = new Canvas { Width = 120, Height = 120 };
        // Ring centred at (60,60) on the 120-unit canvas, with outer radius 58 and inner radius
        // 34, so the ring is 24 units thick.
        double cx = 60, cy = 60, ro = 58, ri = 34;
        if (total <= 0)
        {
            // The empty ring is a single stroked ellipse whose stroke is centred on the mean
            // radius 46, so a stroke 24 wide covers exactly radii 34 to 58.
            double avg = (ro + ri) / 2.0;
            var ring = new Ellipse { Width = avg * 2, Height = avg * 2, Stroke = SB("#1e293b"), StrokeThickness = ro - ri };
            Canvas.SetLeft(ring, cx - avg); Canvas.SetTop(ring, cy - avg);
            canvas.Children.Add(ring);
        }
        else
        {
            // Segments are laid out one after another as fractions of the total. Example: 3
            // malware and 1 pua give 0–270° and 270–360°.
            double a0 = 0;
            foreach (var kv in counts)
            {
                double frac = kv.Value / (double)total;
                double a1 = a0 + frac;
                // Types missing from the colour table are drawn in grey.
                DonutSeg(canvas, cx, cy, ro, ri, a0 * 360, a1 * 360, SB(colors.GetValueOrDefault(kv.Key, "#64748b")));
                a0 = a1;
            }
        }
        dockP.Children.Add(canvas);

        var legend = new StackPanel { Margin = M(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        if (total <= 0)
        {
            legend.Children.Add(TB("geen data", 11, Muted));
        }
        else
        {
            foreach (var kv in counts)
            {
                // Each percentage is rounded on its own, so the legend can add up to slightly more
                // or less than 100, for example three equal types show 33% each.
                int pct = (int)Math.Round(kv.Value / (double)total * 100);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = M(0, 0, 0, 6) };
                var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = SB(colors.GetValueOrDefault(kv.Key, "#64748b")), Margin = M(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
                row.Children.Add(dot);
                row.Children.Add(TB(kv.Key, 11, Muted));
                row.Children.Add(TB($"  {pct}%", 11, Txt, true));
                legend.Children.Add(row);
            }
        }
        dockP.Children.Add(legend);
        return dockP;
    }

    /// <summary>
    /// Point on a circle with 0° at the top and angles increasing clockwise in screen coordinates,
    /// where y grows downward: 90° lies at (cx + r, cy).
    /// </summary>
    static (double x, double y) Pt(double cx, double cy, double r, double deg)
    {
        double rad = Math.PI * deg / 180.0;
        return (cx + r * Math.Sin(rad), cy - r * Math.Cos(rad));
    }

    /// <summary>
    /// Adds one ring segment from angle a0 to a1 as a path made of the outer arc clockwise, a line
    /// inward, the inner arc back counter-clockwise, and a close.
    /// </summary>
    static void DonutSeg(Canvas cv, double cx, double cy, double ro, double ri, double a0, double a1, Brush fill)
    {
        // An arc whose start and end points coincide draws nothing, so a segment of a full circle
        // (one detection type) is split into two half-rings.
        if (a1 - a0 >= 359.999) { DonutSeg(cv, cx, cy, ro, ri, a0, a0 + 180, fill); DonutSeg(cv, cx, cy, ro, ri, a0 + 180, a1, fill); return; }
        var p0 = Pt(cx, cy, ro, a0);
        var p1 = Pt(cx, cy, ro, a1);
        var p2 = Pt(cx, cy, ri, a1);
        var p3 = Pt(cx, cy, ri, a0);
        // The large-arc flag is needed for segments over 180°; without it the arc would take the
        // short way round and draw the wrong part of the ring.
        bool large = (a1 - a0) > 180;
        // Invariant culture keeps a dot as the decimal separator; under a culture that uses commas
        // the path string would not parse.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Arc syntax is radius x,radius y, rotation, large-arc flag, sweep flag, end point. Sweep
        // 1 goes clockwise along the outer edge, and sweep 0 comes back along the inner edge.
        string d = $"M {p0.x.ToString(inv)},{p0.y.ToString(inv)} A {ro.ToString(inv)},{ro.ToString(inv)} 0 {(large ? 1 : 0)} 1 {p1.x.ToString(inv)},{p1.y.ToString(inv)} L {p2.x.ToString(inv)},{p2.y.ToString(inv)} A {ri.ToString(inv)},{ri.ToString(inv)} 0 {(large ? 1 : 0)} 0 {p3.x.ToString(inv)},{p3.y.ToString(inv)} Z";
        cv.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(d), Fill = fill });
    }

    // ---------------- TAB 3: matrix ----------------
    UIElement Tab3()
    {
        // Builds the feature comparison grid: a name column and three edition columns with the
        // user's edition highlighted, group header rows, and a check or lock per feature from the
        // server matrix.
        var root = new StackPanel();
        root.Children.Add(new TextBlock
        {
            Text = "Overzicht van álle edities. De gemarkeerde kolom is jouw editie. 🔒 = beschikbaar in een hogere editie.",
            FontSize = 11, Foreground = Muted, Margin = M(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
        });

        var card = Card();
        card.Padding = new Thickness(0);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        for (int c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // Matrix keys for the three columns; the third column, headed "Volledig", reads the
        // "trial" key.
        string[] eds = { "free", "plus", "trial" };
        string[] hdrs = { "Gratis", "Gratis Plus", "Volledig" };
        // Column index (1 to 3) of the user's edition. The full, active-plus and trial editions
        // all map to the third column, and unknown editions map to the free column.
        int userCol = _ed.ToLowerInvariant() switch { "plus" => 2, "activeplus" => 3, "trial" => 3, "active" => 3, _ => 1 };

        int row = 0;
        AddRow(grid, row);
        HeaderCell(grid, "Functie", 0, row, false);
        for (int c = 0; c < 3; c++) HeaderCell(grid, hdrs[c] + (c + 1 == userCol ? " ●" : ""), c + 1, row, c + 1 == userCol);
        row++;

        // Needs both "features" and "matrix" in the server JSON; otherwise only the header row is
        // shown, with a message that the matrix is unavailable.
        if (_mx is JsonElement mx && mx.TryGetProperty("features", out var feats) && mx.TryGetProperty("matrix", out var matrix))
        {
            string curGroup = null;
            foreach (var f in feats.EnumerateArray())
            {
                string id = f.GetProperty("id").GetString() ?? "";
                string grp = f.TryGetProperty("group", out var g) ? g.GetString() : "";
                string name = f.TryGetProperty("name", out var n) ? n.GetString() : id;
                string desc = f.TryGetProperty("desc", out var de) ? de.GetString() : "";
                // A group header is inserted whenever the group differs from the previous
                // feature's group, so features must arrive sorted by group for each group to
                // appear once.
                if (grp != curGroup)
                {
                    curGroup = grp;
                    AddRow(grid, row);
                    GroupCell(grid, grp ?? "", row);
                    row++;
                }
                AddRow(grid, row);
                var nameC = new StackPanel { Margin = M(8, 6, 8, 6) };
                nameC.Children.Add(TB(name ?? id, 11, Txt));
                nameC.Children.Add(TB(desc ?? "", 9, Muted));
                Grid.SetColumn(nameC, 0); Grid.SetRow(nameC, row); grid.Children.Add(nameC);

                for (int c = 0; c < 3; c++)
                {
                    // A feature counts as available only when matrix[id][edition] is JSON true;
                    // false, missing or any other value shows a lock.
                    bool on = matrix.TryGetProperty(id, out var ms) && ms.TryGetProperty(eds[c], out var v) && v.ValueKind == JsonValueKind.True;
                    var cell = new Border { Padding = new Thickness(6, 6, 6, 6), Background = (c + 1 == userCol) ? SB("#13233f") : Brushes.Transparent };
                    cell.Child = new TextBlock { Text = on ? "✓" : "🔒", FontSize = 12, Foreground = on ? Green : Lock, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                    Grid.SetColumn(cell, c + 1); Grid.SetRow(cell, row); grid.Children.Add(cell);
                }
                row++;
            }
        }
        else
        {
            root.Children.Add(TB("Matrix niet beschikbaar (server offline?).", 11, Muted));
        }

        card.Child = grid;
        root.Children.Add(card);
        return root;
    }

    /// <summary>
    /// Grows the row definitions until index r exists, so callers can add rows by index without
    /// counting them.
    /// </summary>
    static void AddRow(Grid g, int r) { while (g.RowDefinitions.Count <= r) g.RowDefinitions.Add(new() { Height = GridLength.Auto }); }

    /// <summary>
    /// Header cell: the first column is left-aligned and the rest are centred, and the highlighted
    /// flag gives the user's edition column a tinted background.
    /// </summary>
    static void HeaderCell(Grid g, string t, int col, int row, bool hl)
    {
        var c = new Border { Background = hl ? SB("#13233f") : Head, Padding = new Thickness(8, 8, 8, 8), Child = new TextBlock { Text = t, FontSize = 11, Foreground = Muted, TextAlignment = col == 0 ? TextAlignment.Left : TextAlignment.Center, HorizontalAlignment = col == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center } };
        Grid.SetColumn(c, col); Grid.SetRow(c, row); g.Children.Add(c);
    }

    /// <summary>
    /// Upper-case group label spanning all four columns of its row.
    /// </summary>
    static void GroupCell(Grid g, string t, int row)
    {
        var c = new Border { Background = Head, Padding = new Thickness(8, 5, 8, 5), Child = TB(t.ToUpperInvariant(), 10, Muted, true) };
        Grid.SetColumn(c, 0); Grid.SetColumnSpan(c, 4); Grid.SetRow(c, row); g.Children.Add(c);
    }

    // ---------------- TAB 4: over ----------------
    UIElement Tab4()
    {
        // Builds the about tab: device and account info with version, a description of the
        // scanning engine, and the partner contact card with website and mail buttons.
        var root = new StackPanel();
        // Blank config values fall back to the computer name for the device and a dash for the
        // account.
        var name = AppData.Cfg("name", ""); if (string.IsNullOrEmpty(name)) name = Environment.MachineName;
        var email = AppData.Cfg("email", ""); if (string.IsNullOrEmpty(email)) email = "—";
        var agent = AppData.Cfg("agentId", "");
        // True for every paid or trial edition; it picks the mail subject and the footer text on
        // the contact card.
        bool aboutPlus = _ed.ToLowerInvariant() is "active" or "activeplus" or "plus" or "trial";

        // Over-kaart (embleem + nuttige info)
        var aboutCard = Card();
        aboutCard.Margin = M(0, 0, 0, 13);
        var ap = new StackPanel();
        ap.Children.Add(CardTitle("Over IxnoDex Security"));
        var aboutRow = new StackPanel { Orientation = Orientation.Horizontal };
        var embBig = new Border(); embBig.Child = Emblem(50, 60); embBig.VerticalAlignment = VerticalAlignment.Top;
        aboutRow.Children.Add(embBig);
        var aboutL = new StackPanel { Margin = M(14, 0, 0, 0) };
        aboutL.Children.Add(TB("IxnoDex Security — Anti Virus", 12, Txt, true));
        aboutL.Children.Add(TB("Zakelijke en gratis bescherming op basis van een doorlopend bijgewerkte virusdatabase.", 11.5, Muted));
        aboutL.Children.Add(TB("Website: ixnodex.example   ·   Support: support@ixnodex.example", 11.5, Muted));
        aboutL.Children.Add(TB("Apparaat: " + name + "   ·   Account: " + email, 11.5, Muted));
        aboutL.Children.Add(TB("Agent-ID: " + agent, 11.5, Muted));
        aboutL.Children.Add(TB("Versie " + RunningVersion() + "   ·   Originele Nederlandse Database", 11.5, Muted));
        aboutRow.Children.Add(aboutL);
        ap.Children.Add(aboutRow);
        aboutCard.Child = ap;
        root.Children.Add(aboutCard);

        // Onze antivirus
        var avCard = Card();
        avCard.Margin = M(0, 0, 0, 13);
        var ap2 = new StackPanel();
        ap2.Children.Add(CardTitle("Onze antivirus"));
        ap2.Children.Add(TB("IxnoDex Security gebruikt voor de virusscan ClamAV, een gerenommeerde open-source antivirus-engine. ClamAV is gratis en vrij te downloaden via clamav.net.", 11.5, Muted));
        var why = TB("Waarom dan IxnoDex Security?", 11.5, Txt, true);
        why.Margin = M(0, 9, 0, 2);
        ap2.Children.Add(why);
        ap2.Children.Add(TB("Rondom deze engine hebben wij een eigen, overzichtelijke applicatie gebouwd die helder laat zien wat de software doet, en we hebben de scanner uitgebreid met onze eigen virusdefinities.", 11.5, Muted));
        var rest = TB("Daarnaast bevat IxnoDex Security eigen technologie van IxnoDex en haar partners: firewall-integratie, netwerk- en webbescherming en advertentieblokkering tegen opdringerige, terugkerende advertenties.", 11.5, Muted);
        rest.Margin = M(0, 6, 0, 0);
        ap2.Children.Add(rest);
        avCard.Child = ap2;
        root.Children.Add(avCard);

        // Contactgegevens van de partner der licentie
        string cName = string.IsNullOrWhiteSpace(_pName) ? "IxnoDex Security" : _pName;
        // With no partner contact text, a default line is shown, and the e-mail search below then
        // runs on that default line.
        string cLine = string.IsNullOrWhiteSpace(_pContact) ? "Telefoon: 088 - 000 00 00   ·   E-mail: support@ixnodex.example" : _pContact;
        // Zoek een e-mailadres in de vrijetekst, anders support@
        var em = System.Text.RegularExpressions.Regex.Match(cLine, @"[\w.\-+]+@[\w.\-]+\.\w+");
        // Mail address precedence: the partner e-mail field, then the first address found in the
        // contact text, then the default support address.
        string cMail = !string.IsNullOrWhiteSpace(_pEmail) ? _pEmail.Trim() : (em.Success ? em.Value : "support@ixnodex.example");
        var contactC = Card();
        var cp = new StackPanel();
        cp.Children.Add(CardTitle("Onze contactgegevens"));
        var cRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Logo of pictogram
        var logoWrap = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
        // The logo falls back to a building icon when there are no bytes or the bytes cannot be
        // decoded as an image.
        bool gotLogo = false;
        if (_pLogo != null)
        {
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap
                // read-only so it can be shared.
                bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(_pLogo); bmp.EndInit(); bmp.Freeze();
                logoWrap.Background = SB("#ffffff");
                logoWrap.Child = new Image { Source = bmp, Stretch = Stretch.Uniform, Margin = M(4, 4, 4, 4) };
                gotLogo = true;
            }
            catch { gotLogo = false; }
        }
        if (!gotLogo)
        {
            var fallbackBg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            fallbackBg.GradientStops.Add(new GradientStop(Col("#334155"), 0)); fallbackBg.GradientStops.Add(new GradientStop(Col("#1e293b"), 1));
            logoWrap.Background = fallbackBg; logoWrap.Child = new TextBlock { Text = "🏢", FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        cRow.Children.Add(logoWrap);
        var cText = new StackPanel { Margin = M(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        cText.Children.Add(TB(cName, 12, Txt, true));
        cText.Children.Add(TB(cLine, 11.5, Muted));
        cRow.Children.Add(cText);
        cp.Children.Add(cRow);

        // The subjects are already URL-encoded (%20 for spaces) because they are put straight into
        // the mailto link.
        string subjectCode = aboutPlus ? "IxnoDex%20Security%20-%20Vraag" : "IxnoDex%20Security%20-%20Actieve%20Licentie";
        string mailto = "mailto:" + cMail + "?subject=" + subjectCode;
        string site = (_pWebsite ?? "").Trim();
        if (site.Length > 0 && !site.StartsWith("http", StringComparison.OrdinalIgnoreCase)) site = "https://" + site;
        var actRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = M(0, 12, 0, 0) };
        if (site.Length > 0)
        {
            // UseShellExecute opens the URL with the system's default handler; any launch error is
            // ignored.
            var siteBtn = FlatBtn("Bezoek website →", true, () => { try { Process.Start(new ProcessStartInfo(site) { UseShellExecute = true }); } catch { } });
            siteBtn.Padding = new Thickness(16, 8, 16, 8);
            siteBtn.Margin = M(0, 0, 10, 0);
            actRow.Children.Add(siteBtn);
        }
        var mailBtn = FlatBtn("✉ Stuur een mail", true, () => { try { Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true }); } catch { } });
        mailBtn.Padding = new Thickness(16, 8, 16, 8);
        actRow.Children.Add(mailBtn);
        cp.Children.Add(actRow);
        var foot = aboutPlus
            ? TB("✓ Je hebt volledige bescherming actief. Vragen of hulp nodig? Neem gerust contact op.", 10.5, Green)
            : TB("Wil je alle volledige functies? Neem contact op voor een Actieve Licentie.", 10.5, Muted);
        foot.Margin = M(0, 8, 0, 0);
        cp.Children.Add(foot);

        contactC.Child = cp;
        root.Children.Add(contactC);
        return root;
    }

    /// <summary>
    /// Number of matrix features enabled for the user's edition, used by Tab1 when no live feature
    /// counts are available; it returns 0 without a matrix.
    /// </summary>
    int MatrixOnCount()
    {
        int on = 0;
        // Maps the edition to its matrix key in the same way as the columns in Tab3: the full and
        // active-plus editions read the "trial" column.
        string ed = _ed.ToLowerInvariant() switch { "active" => "trial", "activeplus" => "trial", "plus" => "plus", "trial" => "trial", _ => "free" };
        if (!(_mx is JsonElement mx) || !mx.TryGetProperty("features", out var feats) || !mx.TryGetProperty("matrix", out var matrix)) return 0;
        foreach (var f in feats.EnumerateArray())
        {
            string id = f.GetProperty("id").GetString() ?? "";
            if (matrix.TryGetProperty(id, out var ms) && ms.TryGetProperty(ed, out var v) && v.ValueKind == JsonValueKind.True) on++;
        }
        return on;
    }
    /// <summary>
    /// Total feature count from the matrix, or 0 without one; Tab1 uses it as the fallback for "van
    /// N modules".
    /// </summary>
    int MatrixCount()
    {
        if (_mx is JsonElement mx && mx.TryGetProperty("features", out var f)) return f.GetArrayLength();
        return 0;
    }

    // Embleem als vector: gouden kroon, blauw schild en een knuppel met gouden ring —
    // getekend in WPF, scherp op alle resoluties.
    static Viewbox Emblem(double w, double h)
    {
        // Local helpers for the drawing: a rounded rectangle with optional opacity, a circle given
        // by its centre and radius, and a line with round caps.
        static void Rc(Canvas r, double x, double y, double rw, double rh, double rx, Brush fill, double? op)
        {
            var rect = new Rectangle { Width = rw, Height = rh, RadiusX = rx, RadiusY = rx, Fill = fill };
            if (op.HasValue) rect.Opacity = op.Value;
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
            r.Children.Add(rect);
        }
        static void Ci(Canvas cv, double cx, double cy, double rr, Brush fill)
        {
            var e = new Ellipse { Width = rr * 2, Height = rr * 2, Fill = fill };
            Canvas.SetLeft(e, cx - rr); Canvas.SetTop(e, cy - rr);
            cv.Children.Add(e);
        }
        static void L(Canvas c, double x1, double y1, double x2, double y2, Brush stroke, double sw)
        {
            c.Children.Add(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = sw, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }

        // All drawing uses a fixed 140×168 coordinate space, and the Viewbox scales it uniformly
        // to the requested size, so the same drawing serves the header, hero, about card and
        // icons.
        var vb = new Viewbox { Width = w, Height = h, Stretch = Stretch.Uniform };
        var canvas = new Canvas { Width = 140, Height = 168 };

        var goldG = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        goldG.GradientStops.Add(new GradientStop(Col("#f6e3a1"), 0));
        goldG.GradientStops.Add(new GradientStop(Col("#e3c25e"), 0.5));
        goldG.GradientStops.Add(new GradientStop(Col("#bb8e2a"), 1));
        var navyG = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        navyG.GradientStops.Add(new GradientStop(Col("#1b3f78"), 0));
        navyG.GradientStops.Add(new GradientStop(Col("#0a2350"), 1));
        var gloss = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(46, 255, 255, 255), 0));
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.5));
        var bandDark = SB("#7a5a16");

        // Kroon bovenaan
        AddPath(canvas, "M44 22 L52 6 L60 17 L70 3 L80 17 L88 6 L96 22 Z", goldG, null, 0, null);
        Rc(canvas, 44, 22, 52, 8, 3, goldG, null);
        Ci(canvas, 52, 6, 3.6, goldG); Ci(canvas, 70, 3, 3.8, goldG); Ci(canvas, 88, 6, 3.6, goldG);
        Rc(canvas, 50, 25, 40, 2.4, 1, SB("#0a2350"), 0.5);

        // Schild (gouden rand + diepblauw vlak + glans)
        AddPath(canvas, "M70 33 L118 47 L118 92 C118 126 97 148 70 160 C43 148 22 126 22 92 L22 47 Z", navyG, goldG, 3.5, null);
        // The gloss overlay covers only the right half of the shield, from the top point down to
        // the bottom tip.
        AddPath(canvas, "M70 33 L118 47 L118 92 C118 126 97 148 70 160 Z", gloss, null, 0, null);
        AddPath(canvas, "M70 41 L111 53 L111 91 C111 121 92 141 70 152 C48 141 29 121 29 91 L29 53 Z", null, goldG, 1, 0.55);

        // ---- knuppel met gouden ring ----
        var clubC = new Canvas { Width = 140, Height = 168 };
        // The club is drawn around its own origin, partly at negative coordinates, then scaled by
        // 0.82 and moved by (86,96), so the club's origin ends up at (86,96) on the shield.
        var clubT = new TransformGroup();
        clubT.Children.Add(new ScaleTransform(0.82, 0.82));
        clubT.Children.Add(new TranslateTransform(86, 96));
        clubC.RenderTransform = clubT;
        AddPath(clubC, "M16 18 C32 12 40 -6 30 -22 C44 -16 46 8 24 20 C34 20 38 27 31 32 C33 26 24 26 16 24 Z", goldG, bandDark, 0.7, null);
        AddPath(clubC, "M6 4 C20 2 28 18 24 36 C22 48 18 58 18 68 L27 72 L7 72 C2 62 1 48 2 36 C-3 26 -3 12 6 4 Z", goldG, bandDark, 0.7, null);
        AddPath(clubC, "M-24 -16 C-12 -26 6 -22 14 -4 C19 9 14 24 0 24 C-13 24 -24 12 -27 -3 C-28 -9 -29 -12 -24 -16 Z", goldG, bandDark, 0.7, null);
        AddPath(clubC, "M-18 2 C-20 18 -18 36 -18 54 L-9 58 L-26 58 C-32 56 -30 40 -28 28 C-26 16 -28 8 -18 2 Z", goldG, bandDark, 0.7, null);
        AddPath(clubC, "M-18 -10 C-26 -16 -36 -24 -42 -34 C-45 -39 -39 -43 -35 -38 C-28 -30 -20 -23 -12 -19 Z", goldG, bandDark, 0.7, null);
        AddPath(clubC, "M-42 -34 l-6 -2 m5 -3 l-6 -1 m5 -4 l-6 0", null, bandDark, 1.6, null);              // nerven
        AddPath(clubC, "M-12 -16 C-22 -18 -28 -16 -33 -23 C-37 -21 -42 -24 -41 -30 L-51 -32 L-42 -35 C-44 -42 -39 -47 -33 -45 C-35 -52 -27 -56 -21 -52 C-21 -59 -11 -59 -10 -51 C-3 -54 2 -47 -2 -41 C5 -41 7 -32 0 -30 C6 -26 3 -16 -7 -16 Z", goldG, bandDark, 0.7, null); // ring
        Ci(clubC, -30, -36, 2.2, SB("#0a2350"));                                        // gat in de ring
        AddPolygon(clubC, new[] { (-49.0, -31.0), (-57.0, -30.0), (-51.0, -27.0) }, SB("#ff7a1a")); // oranje spijker
        AddPolygon(clubC, new[] { (-12.0, -49.0), (-9.0, -56.0), (-5.0, -49.0) }, goldG);
        AddPolygon(clubC, new[] { (-2.0, -43.0), (4.0, -47.0), (5.0, -40.0) }, goldG);
        AddPolygon(clubC, new[] { (3.0, -31.0), (10.0, -32.0), (7.0, -25.0) }, goldG);
        AddPolygon(clubC, new[] { (3.0, -19.0), (10.0, -17.0), (5.0, -14.0) }, goldG);
        // Children paint in the order they are added, so the club lies over the shield and the
        // ribbon drawn next lies over both.
        canvas.Children.Add(clubC);

        // Lint over het schild
        L(canvas, 70, 50, 70, 140, SB("#eef2fa"), 4);
        L(canvas, 70, 50, 70, 140, SB("#b9c6dc"), 1.4);
        AddPolygon(canvas, new[] { (70.0, 46.0), (66.0, 56.0), (74.0, 56.0) }, SB("#eef2fa"));
        Rc(canvas, 56, 60, 28, 5, 2.5, goldG, null);
        Ci(canvas, 70, 140, 5, goldG);
        Ci(canvas, 70, 63, 3.4, SB("#ff7a1a"));

        vb.Child = canvas;
        return vb;
    }

    /// <summary>
    /// Adds a path from path markup. A null fill or stroke is skipped, so a path can be
    /// outline-only or fill-only, and the opacity is set only when given.
    /// </summary>
    internal static void AddPath(Canvas c, string d, Brush fill, Brush stroke, double sw, double? op)
    {
        var p = new System.Windows.Shapes.Path { Data = Geometry.Parse(d) };
        if (fill != null) p.Fill = fill;
        if (stroke != null) { p.Stroke = stroke; p.StrokeThickness = sw; p.StrokeLineJoin = PenLineJoin.Round; }
        if (op.HasValue) p.Opacity = op.Value;
        c.Children.Add(p);
    }

    /// <summary>
    /// Adds a filled polygon through the given points, in order.
    /// </summary>
    internal static void AddPolygon(Canvas c, (double X, double Y)[] pts, Brush fill)
    {
        var pc = new PointCollection();
        foreach (var p in pts) pc.Add(new Point(p.X, p.Y));
        c.Children.Add(new Polygon { Points = pc, Fill = fill });
    }

    /// <summary>
    /// Renders the emblem to a frozen bitmap of w×h pixels at 96 DPI, so one layout unit equals one
    /// pixel.
    /// </summary>
    internal static System.Windows.Media.Imaging.RenderTargetBitmap RenderEmblem(int w, int h)
    {
        var v = Emblem(w, h);
        // The Viewbox is not part of any window, so it has to be measured and arranged by hand;
        // without that it would have no size and render blank.
        v.Measure(new Size(w, h));
        v.Arrange(new Rect(0, 0, w, h));
        v.UpdateLayout();
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(v);
        rtb.Freeze();
        return rtb;
    }

    // Embleem als pictogram voor het systeemvak
    public static System.Drawing.Icon EmblemTrayIcon(int px)
    {
        // The frozen bitmap is encoded as PNG and loaded back through the System.Drawing types,
        // because the tray icon needs an icon handle rather than a WPF image.
        var bmp = RenderEmblem(px, px);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms); ms.Position = 0;
        using var bitmap = new System.Drawing.Bitmap(ms);
        // GetHicon creates a new icon handle from the bitmap, so the icon stays valid after the
        // bitmap and stream are disposed at the end of this method.
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}

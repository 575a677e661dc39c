/*
 * Starts the tray-resident desktop app once per session, or with --make-ico only writes the emblem
 * as an icon file and exits. In normal mode it builds the main window and attaches a notify icon
 * whose menu and double-click show the window and start scans or updates. It then runs the WPF
 * loop with explicit shutdown, so hiding the window doesn't end the process.
 */
using System.Windows;
using WFIcon = System.Drawing.Icon;
using Drawing = System.Drawing;

namespace MelbeBex.App;

public static class Program
{
    /// <summary>
    /// WPF windows and the WinForms tray icon both need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Verborgen: --make-ico <pad> rendert het logo-embleem naar een multi-size .ico.
        if (args.Length >= 2 && args[0] == "--make-ico") { MakeIco(args[1]); return; }
        // The named session-local mutex allows one instance per session; a second start in the same
        // session exits at once.
        using var mutex = new System.Threading.Mutex(true, "Local\\MelbeBexFreeApp", out var created);
        if (!created) return; // app draait al
        // With OnExplicitShutdown, closing or hiding the window doesn't end Run; Run only returns
        // once Shutdown is called.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        var win = new MainWindow();

        WFIcon tray;
        // Falls back to the stock shield icon if rendering the emblem fails, so the tray icon
        // always has an image.
        try { tray = MainWindow.EmblemTrayIcon(32); } catch { tray = Drawing.SystemIcons.Shield; }
        var ni = new System.Windows.Forms.NotifyIcon { Icon = tray, Visible = true, Text = "IxnoDex Security" };
        win.Tray = ni;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Openen", null, (_, _) => win.ShowApp());
        menu.Items.Add("Snelle scan", null, (_, _) => { win.ShowApp(); win.StartScan("Snelle scan"); });
        menu.Items.Add("Nu bijwerken", null, (_, _) => { win.ShowApp(); win.StartUpdate(); });
        menu.Items.Add("Venster verbergen", null, (_, _) => win.Hide());
        ni.ContextMenuStrip = menu;
        ni.DoubleClick += (_, _) => win.ShowApp();

        win.ShowApp(); // toon het hoofdvenster bij het starten
        app.Run();
        // Disposing after Run returns removes the icon from the tray instead of leaving a stale
        // one behind.
        ni.Dispose();
    }

    // Renders the emblem to a multi-size .ico.
    static void MakeIco(string path)
    {
        // Each size is rendered and PNG-encoded separately; the ICO entries below follow this same
        // order.
        int[] sizes = { 16, 32, 48, 64, 128, 256 };
        var pngs = new List<byte[]>();
        foreach (var s in sizes)
        {
            var rtb = MainWindow.RenderEmblem(s, s);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using var ms = new System.IO.MemoryStream(); enc.Save(ms); pngs.Add(ms.ToArray());
        }
        using var fs = new System.IO.FileStream(path, System.IO.FileMode.Create);
        using var bw = new System.IO.BinaryWriter(fs);
        // Header: reserved 0, type 1 for icon, then the number of images.
        bw.Write((short)0); bw.Write((short)1); bw.Write((short)sizes.Length); // ICONDIR
        // Image data starts after the 6-byte header and one 16-byte entry per size, so with 6
        // sizes the first PNG is at 6 + 96 = 102. Each later offset advances by the previous PNG's
        // length.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            // A width or height byte of 0 means 256 in ICO, so the 256 size is stored as 0.
            int s = sizes[i]; bw.Write((byte)(s >= 256 ? 0 : s)); bw.Write((byte)(s >= 256 ? 0 : s));
            // No palette, a reserved byte, one colour plane and 32 bits per pixel.
            bw.Write((byte)0); bw.Write((byte)0); bw.Write((short)1); bw.Write((short)32);
            bw.Write(pngs[i].Length); bw.Write(offset); offset += pngs[i].Length;
        }
        // The PNGs are written in entry order, so each one starts at the offset recorded for it.
        foreach (var p in pngs) bw.Write(p);
    }
}

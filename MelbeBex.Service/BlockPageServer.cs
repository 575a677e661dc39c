using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeBex.Service;

// Eigen blokpagina-server op poort 80 + 443 (met lokaal aangemaakt, zelfondertekend certificaat).
// Toont de blokpagina en stuurt deblokkeringsverzoeken door naar de beheerkant.
public sealed class BlockPageServer : IDisposable
{
    /// <summary>
    /// Supplies the server URL for HttpApi and the agent id sent with unblock requests.
    /// </summary>
    private readonly AgentConfig _cfg;
    private HttpListener? _l;
    private Task? _t;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Contact line shown on the block page. LoadConfig replaces it with the server's message, or
    /// with a sentence built from the support email; if the fetch fails, this default stays.
    /// </summary>
    private string _contact = "Neem contact op met uw IT-beheerder voor deblokkering.";
    /// <summary>
    /// Controls whether the block page shows the unblock form. Only an explicit JSON false from the
    /// server turns it off.
    /// </summary>
    private bool _allowReq = true;

    public BlockPageServer(AgentConfig cfg) { _cfg = cfg; }

    /// <summary>
    /// Running depends only on the listener reference, which Stop and a failed Start set back to
    /// null, so Start can be called again afterwards.
    /// </summary>
    public bool Running => _l != null;

    public void Start()
    {
        if (Running) return;
        // The page text loads in parallel with starting the listener, so the first requests may
        // still get the default contact text and form setting.
        _ = Task.Run(LoadConfig);
        try
        {
            // The binding is done before the listener is built; if it fails, only the http prefix
            // is registered.
            bool has443 = CertHelper.BindPort443();
            _l = new HttpListener();
            _l.Prefixes.Add("http://+:80/");
            // A failure to add the https prefix is swallowed so that port 80 still serves.
            if (has443) { try { _l.Prefixes.Add("https://+:443/"); } catch { } }
            _l.Start();
            _cts = new CancellationTokenSource();
            // One loop handles requests one after another: the next GetContextAsync starts only
            // after the current response has been written.
            _t = Task.Run(() => Loop(_cts.Token));
            Log.Write("Blokpagina-server actief (poort 80" + (has443 ? " + 443" : "") + ")");
        }
        catch (Exception ex) { Log.Write("blokpagina starten mislukt (poort 80/443 bezet?): " + ex.Message); _l = null; }
    }

    public void Stop()
    {
        // Cancelling first means that when Stop makes the pending GetContextAsync throw, the
        // loop's catch sees the cancelled token and breaks instead of looping again.
        try { _cts?.Cancel(); _l?.Stop(); _l?.Close(); } catch { }
        // Clearing _l also makes the loop condition false.
        _l = null; _t = null;
        // Runs even if 443 was never bound; netsh failures are ignored.
        CertHelper.Unbind443();
        Log.Write("Blokpagina-server gestopt");
    }

    /// <summary>
    /// Reads config.webProtection.blockPage with a blocking call on a pool thread. A missing level,
    /// a null document or any exception leaves the defaults unchanged.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            using var api = new HttpApi(_cfg);
            using var doc = api.GetAsync("/api/antivirus/free/config").GetAwaiter().GetResult();
            if (doc != null && doc.RootElement.TryGetProperty("config", out var c)
                && c.TryGetProperty("webProtection", out var wp) && wp.TryGetProperty("blockPage", out var bp))
            {
                // Values that are not JSON strings count as empty.
                string msg = bp.TryGetProperty("message", out var m2) && m2.ValueKind == JsonValueKind.String ? (m2.GetString() ?? "") : "";
                string mail = bp.TryGetProperty("supportEmail", out var m) && m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "") : "";
                // Any value other than false keeps the form. For example, allowRequest "no" or
                // null still shows it.
                if (bp.TryGetProperty("allowRequest", out var ar)) _allowReq = ar.ValueKind != JsonValueKind.False;
                // The message takes precedence over supportEmail. For example, an empty message
                // with supportEmail x gives "Neem contact op met x voor deblokkering.", and if
                // both are empty the default stays.
                if (!string.IsNullOrWhiteSpace(msg)) _contact = msg;
                else if (!string.IsNullOrWhiteSpace(mail)) _contact = "Neem contact op met " + mail + " voor deblokkering.";
            }
        }
        catch { }
    }

    private async Task Loop(CancellationToken ct)
    {
        // The loop also ends when Stop clears _l or the listener stops listening.
        while (_l != null && _l.IsListening && !ct.IsCancellationRequested)
        {
            // A failure in one request is swallowed and the loop goes on to the next one, unless
            // cancellation was requested. This includes the rethrow after Abort.
            try
            {
                var ctx = await _l.GetContextAsync();
                // Drops the port from the Host header, so "example.com:8080" becomes
                // "example.com". The fallbacks are the URL host, then an empty string.
                string host = (ctx.Request.UserHostName ?? ctx.Request.Url?.Host ?? "").Split(':')[0];
                // The full URL goes into the hidden form field, while only the host is shown on
                // the page.
                string full = ctx.Request.Url?.ToString() ?? host;
                string path = ctx.Request.Url?.AbsolutePath ?? "/";

                string html;
                // Only POST to exactly /__unblock is handled as a request. Any other method or
                // path, including GET /__unblock, gets the block page.
                if (ctx.Request.HttpMethod == "POST" && path == "/__unblock")
                {
                    string body = "";
                    // If reading the body fails, it stays empty and the request is still forwarded
                    // with an empty url and reason.
                    try { using var rd = new System.IO.StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding); body = await rd.ReadToEndAsync(ct); } catch { }
                    var form = ParseForm(body);
                    // Fields that are missing default to empty strings.
                    string url = form.GetValueOrDefault("url", ""), reason = form.GetValueOrDefault("reason", "");
                    bool sent = false;
                    try
                    {
                        using var api = new HttpApi(_cfg);
                        // The Windows user and machine name of the service process are sent along
                        // with the requested URL.
                        using var resp = await api.PostJsonAsync("/api/antivirus/free/agents/unblock-request", new
                        {
                            agentId = _cfg.AgentId,
                            domain = url,
                            reason,
                            type = "blocklist",
                            user = Environment.UserName,
                            device = Environment.MachineName,
                            time = DateTime.UtcNow.ToString("o"),
                        });
                        // The request counts as sent when the server returned JSON that has no
                        // ok:false. For example, {} gives true, {"ok":false} gives false, and an
                        // empty body (null document) gives false.
                        sent = resp != null && (!resp.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.False);
                    }
                    catch (Exception ex) { Log.Write("deblokkering doorsturen mislukt: " + ex.Message); }
                    html = ConfirmPage(url, sent);
                }
                else
                {
                    // Every other request, whatever its path, gets the block page.
                    html = BlockPage(host, full);
                }

                // The body is encoded once so that ContentLength64 matches the exact byte count.
                var bytes = Encoding.UTF8.GetBytes(html);
                // Both the block page and the confirmation page are answered with status 200.
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                // A write that fails, for example because the client went away, aborts the
                // response so its connection is released.
                try { await ctx.Response.OutputStream.WriteAsync(bytes, ct); ctx.Response.OutputStream.Close(); }
                catch { ctx.Response.Abort(); throw; }
            }
            catch { if (ct.IsCancellationRequested) break; }
        }
    }

    private static Dictionary<string, string> ParseForm(string body)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in body.Split('&'))
        {
            // Splits only at the first '=' so that a value containing '=' stays whole.
            var kv = part.Split('=', 2);
            if (kv.Length == 2) d[kv[0]] = WebUtility.UrlDecode(kv[1]);
        }
        return d;
    }

    /// <summary>
    /// Treats null as an empty string; used for every variable text placed in page content or
    /// attribute values.
    /// </summary>
    private static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// The stylesheet that Head embeds inline in every page, so the pages need no other requests.
    /// </summary>
    private const string Css = "*{box-sizing:border-box}body{margin:0;font-family:\"Segoe UI\",Roboto,Arial,sans-serif;background:linear-gradient(135deg,#0f172a,#1e293b);min-height:100vh;display:flex;align-items:center;justify-content:center;padding:24px}\n"
        + ".card{background:#fff;max-width:560px;width:100%;border-radius:16px;box-shadow:0 20px 60px rgba(0,0,0,.35);padding:40px 36px;text-align:center}\n"
        + ".logo{display:inline-flex;align-items:baseline;gap:9px;font-size:21px;font-weight:700;letter-spacing:.3px;color:#0f172a}.logo .ac{color:#2563eb}.logo .xl{font-size:1.18em}.shield{width:27px;height:27px;align-self:center}\n"
        + ".tagline{margin:7px auto 0;font-size:11px;font-weight:600;letter-spacing:1.5px;text-transform:uppercase;color:#64748b}\n"
        + ".divider{width:48px;height:3px;background:#2563eb;border-radius:2px;margin:14px auto 20px}\n"
        + ".badge{display:inline-flex;gap:6px;background:#fef2f2;color:#b91c1c;border:1px solid #fecaca;border-radius:20px;padding:5px 14px;font-size:12px;font-weight:600;margin-bottom:18px}\n"
        + "h1{font-size:22px;margin:0 0 12px;color:#0f172a}.reason{font-size:15px;color:#334155;line-height:1.55;margin:0 auto 16px;max-width:430px}\n"
        + ".url{display:inline-block;background:#f1f5f9;border:1px solid #e2e8f0;border-radius:8px;padding:8px 14px;font-family:monospace;font-size:13px;color:#0f172a;word-break:break-all;margin-bottom:18px}\n"
        + ".note{font-size:13px;color:#64748b;margin:6px auto 14px;max-width:430px}.foot{margin-top:28px;font-size:11px;color:#94a3b8}\n"
        + "textarea{width:100%;max-width:430px;min-height:64px;border:1px solid #e2e8f0;border-radius:8px;padding:9px 11px;font-size:13px;font-family:inherit;margin-bottom:10px}\n"
        + ".btn{display:inline-block;background:#2563eb;color:#fff;border:none;text-decoration:none;font-size:14px;font-weight:600;padding:11px 24px;border-radius:9px;cursor:pointer}";

    /// <summary>
    /// Closes the card div and the document that Head opened.
    /// </summary>
    private const string Foot = "<div class=\"foot\">Beveiligd door IT GarteFen Security</div></div></body></html>";
    /// <summary>
    /// Opens the html, body and card div, which Foot closes. The title is inserted as is, and the
    /// callers pass only constants.
    /// </summary>
    private static string Head(string title) => $"<!DOCTYPE html><html lang=\"nl\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{title}</title><style>{Css}</style></head><body><div class=\"card\"><div class=\"logo\"><svg class=\"shield\" viewBox=\"0 0 24 24\" fill=\"#2563eb\"><path d=\"M12 2 4 5v6c0 5 3.4 9.2 8 11 4.6-1.8 8-6 8-11V5l-8-3z\"/></svg><span>IT&nbsp;De<span class=\"ac\"><span class=\"xl\">X</span>t</span>&nbsp;Security</span></div><div class=\"tagline\">Bescherming &middot; Veilig internet</div><div class=\"divider\"></div>";

    private string BlockPage(string host, string full)
    {
        // The form posts the full blocked URL back in a hidden field, so the unblock request
        // carries what was actually requested.
        string form = _allowReq
            ? "<form method=\"post\" action=\"/__unblock\"><input type=\"hidden\" name=\"url\" value=\"" + Enc(full) + "\"><textarea name=\"reason\" placeholder=\"Reden van uw aanvraag (optioneel)\"></textarea><button class=\"btn\" type=\"submit\">Deblokkering aanvragen</button></form>"
            : "";
        return Head("Geblokkeerd - IT GarteFen Security")
             + "<div class=\"badge\">&#9940; Toegang geblokkeerd</div><h1>Deze website is geblokkeerd</h1>"
             + "<p class=\"reason\">Deze website staat op de <b>blokkeerlijst van IT GarteFen Security</b> en is daarom niet toegankelijk. Dit beschermt uw apparaat en gegevens.</p>"
             + $"<div class=\"url\">{Enc(host)}</div><p class=\"note\">{Enc(_contact)}</p>"
             + form + Foot;
    }

    /// <summary>
    /// The badge, heading and text depend only on whether forwarding succeeded. The URL is shown
    /// HTML-encoded in both cases.
    /// </summary>
    private static string ConfirmPage(string url, bool sent)
    {
        string result = sent
            ? "<div class=\"badge\">&#10003; Verzoek verstuurd</div><h1>Deblokkering aangevraagd</h1>"
              + "<p class=\"reason\">Uw verzoek is naar de beheerder gestuurd. U krijgt bericht zodra het is beoordeeld.</p>"
            : "<div class=\"badge\">&#9888; Mislukt</div><h1>Kon verzoek niet versturen</h1>"
              + "<p class=\"reason\">Probeer het later opnieuw of neem contact op met uw beheerder.</p>";
        return Head("Deblokkering - IT GarteFen Security")
             + result
             + "<p class=\"note\">" + Enc(url) + "</p>" + Foot;
    }

    /// <summary>
    /// Disposing also removes the 443 binding, through Stop.
    /// </summary>
    public void Dispose() => Stop();
}

// Regelt certificaat + Windows-443-binding voor de blokpagina-server.
public static class CertHelper
{
    /// <summary>
    /// The same subject is used both to create the certificate and to find it again in the store.
    /// </summary>
    private const string Subject = "CN=ITGarteFen Security Blokkering";
    private const string AppId = "{6b1d8f1a-1551-4c2e-9b3a-1a2b3c4d5e6f}";

    /// <summary>
    /// Returns true only when a certificate is available and netsh add exits with 0. Any other
    /// outcome is logged and returns false, so Start falls back to HTTP only.
    /// </summary>
    public static bool BindPort443()
    {
        try
        {
            string? thumb = EnsureCert();
            if (thumb == null) return false;
            Netsh("http delete sslcert ipport=0.0.0.0:443");
            // certstorename=MY matches the LocalMachine My store that EnsureCert uses.
            int rc = Netsh($"http add sslcert ipport=0.0.0.0:443 certhash={thumb} appid={AppId} certstorename=MY");
            if (rc != 0) { Log.Write("443-sslcert binden mislukt (rc=" + rc + ")"); return false; }
            Log.Write("HTTPS-blokcertificaat gebonden aan 0.0.0.0:443");
            return true;
        }
        catch (Exception ex) { Log.Write("443-binding mislukt: " + ex.Message); return false; }
    }

    public static void Unbind443() { try { Netsh("http delete sslcert ipport=0.0.0.0:443"); } catch { } }

    /// <summary>
    /// Reuses the first certificate that has this subject, has a private key and is valid for more
    /// than 30 more days. Otherwise it creates and stores a new self-signed RSA 2048 certificate
    /// valid for 10 years.
    /// </summary>
    private static string? EnsureCert()
    {
        using var store = new X509Store(StoreName.My,
            StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (var c in store.Certificates)
            if (c.Subject == Subject && c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(30)) return c.Thumbprint;
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(Subject, rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        // Setting NotBefore one day back makes the certificate already valid on a clock that runs
        // slightly behind.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Eerst exporteren+laden (uit geheugen) en pas daarna in de Windows-store toevoegen.
        var pfx = cert.Export(X509ContentType.Pfx);
        // MachineKeySet and PersistKeySet keep the private key in the machine key store after the
        // in-memory objects are gone.
        var flags = X509KeyStorageFlags.MachineKeySet
            | X509KeyStorageFlags.Exportable
            | X509KeyStorageFlags.PersistKeySet;
        var loaded = X509CertificateLoader.LoadPkcs12(pfx, null, flags);
        store.Add(loaded);
        store.Close();
        Log.Write("HTTPS-blokcertificaat aangemaakt");
        // Returns the thumbprint, which BindPort443 passes to netsh as certhash.
        return loaded.Thumbprint;
    }

    /// <summary>
    /// Returns netsh's exit code, or -1 if the process can't be started. If netsh has not exited
    /// within 15 s, reading ExitCode throws, and that also returns -1.
    /// </summary>
    private static int Netsh(string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = System.Diagnostics.Process.Start(psi); if (p == null) return -1;
            p.WaitForExit(15000); return p.ExitCode;
        }
        catch { return -1; }
    }
}

/*
 * Seeds the shared app state and several view models with a fixed two-server farm, without
 * contacting a server, and then captures the main window's pages and dialogs as PNG files. Seed
 * fills AppState.Current (servers and certificate inventory), the health, URL, request and ACME
 * view models, and the log. CaptureAsync then walks the pages, which read what Seed left, such as
 * the first inventory group it selects. Each shot navigates to a page, applies optional extra
 * data, waits in Settle, and is written by Save, which renders the window's content into an
 * off-screen bitmap.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Helpers;

/// <summary>
/// A guided tour for the project site. Launch with --demo and the app seeds itself with realistic-looking data
/// and never touches a server.
///
/// Scripted rather than recorded by hand so there's exactly one take of it and it's the same every time. The
/// app only knows whether a folder argument was given.
/// </summary>
public static class DemoMode
{
    /// <summary>
    /// Command-line switch values, exposed as constants so other code can compare against them.
    /// </summary>
    public const string DemoArgument = "--demo";
    public const string ScreenshotArgument = "--screenshots";

    /// <summary>
    /// Fill the inventory, the health review and the virtual directory automation with a believable two-server
    /// farm, with a few problems on it so every screenshot has something on it to look at.
    /// </summary>
    public static void Seed(MainViewModel main)
    {
        // Clears the log first, so the log only holds the scripted lines written at the end of
        // Seed.
        Log.Entries.Clear();
        // Enters demo mode with a fixed connection label before any servers or certificates are
        // added to the shared state.
        AppState.Current.EnterDemo("ex01.ad.contoso.com · CONTOSO\\jdoe");

        var ex01 = new ExchangeServerInfo { Name = "EX01", Fqdn = "ex01.ad.contoso.com", Version = "Version 15.2 (Build 2562.17)", Roles = "Mailbox" };
        var ex02 = new ExchangeServerInfo { Name = "EX02", Fqdn = "ex02.ad.contoso.com", Version = "Version 15.2 (Build 2562.17)", Roles = "Mailbox" };
        // The same ex01 instance is later assigned to the request page's Server, so the request
        // form points at an entry in this list.
        AppState.Current.Servers.Add(ex01);
        AppState.Current.Servers.Add(ex02);

        // Captured once so every certificate's dates come from one reference point and stay
        // consistent with each other.
        var now = DateTime.Now;
        // Builds one install of a certificate on one server. A cn that already starts with "CN="
        // is used as the full subject, otherwise an organisation suffix is appended. days is the
        // number of days until expiry, and validity always spans 365 days: days 214 gives
        // NotBefore 151 days ago and NotAfter 214 days ahead, while -18 gives an expiry 18 days
        // ago and a NotBefore 383 days ago. Self-signed installs are marked non-exportable, and
        // every install has a private key.
        ServerCertificate Install(string server, string thumb, string cn, string issuer, string friendly, int days, string services, string[] domains, bool selfSigned = false, string status = "Valid") => new()
        {
            Server = server,
            Thumbprint = thumb,
            Subject = cn.StartsWith("CN=") ? cn : $"CN={cn}, O=Contoso Ltd, L=Edinburgh, C=GB",
            Issuer = issuer,
            FriendlyName = friendly,
            NotBefore = now.AddDays(days - 365),
            NotAfter = now.AddDays(days),
            Domains = domains.ToList(),
            Services = services,
            Status = status,
            IsSelfSigned = selfSigned,
            HasPrivateKey = true,
            PrivateKeyExportable = !selfSigned
        };

        // One issuer string shared by the current and the expired mail certificate, so both look
        // like the same CA chain.
        var issuer = "CN=DigiCert Global G2 TLS RSA SHA256 2020 CA1, O=DigiCert Inc, C=US";
        // The first entry doubles as the request's common name, and Skip(1) below leaves the other
        // four as its extra names.
        var everyName = new[] { "mail.contoso.com", "autodiscover.contoso.com", "owa.contoso.com", "ex01.ad.contoso.com", "ex02.ad.contoso.com" };

        // Five groups, each keyed by the thumbprint its installs repeat. They are one certificate
        // on both servers with different services, a wildcard only on EX01, the auth certificate
        // on both, an expired one, and a pending request (days 0, so NotAfter is now).
        var groups = new List<CertificateGroup>
        {
            new()
            {
                Thumbprint = "7A3F1C9E42B8D05E6A1F3C7B9D2E4F6A8B0C1D2E",
                Installs =
                [
                    Install("EX01", "7A3F1C9E42B8D05E6A1F3C7B9D2E4F6A8B0C1D2E", "mail.contoso.com", issuer, "Exchange mail.contoso.com 2026", 214, "IMAP, POP, IIS, SMTP", everyName),
                    Install("EX02", "7A3F1C9E42B8D05E6A1F3C7B9D2E4F6A8B0C1D2E", "mail.contoso.com", issuer, "Exchange mail.contoso.com 2026", 214, "IIS, SMTP", everyName)
                ]
            },
            new()
            {
                Thumbprint = "1D2C3B4A59687F6E5D4C3B2A1908F7E6D5C4B3A2",
                Installs = [Install("EX01", "1D2C3B4A59687F6E5D4C3B2A1908F7E6D5C4B3A2", "*.contoso.com", "CN=R11, O=Let's Encrypt, C=US", "Let's Encrypt *.contoso.com", 41, "None", ["*.contoso.com", "contoso.com"])]
            },
            new()
            {
                Thumbprint = "9F8E7D6C5B4A39281706F5E4D3C2B1A098765432",
                IsAuthCertificate = true,
                Installs =
                [
                    Install("EX01", "9F8E7D6C5B4A39281706F5E4D3C2B1A098765432", "CN=Microsoft Exchange Server Auth Certificate", "CN=Microsoft Exchange Server Auth Certificate", "Microsoft Exchange Server Auth Certificate", 41, "SMTP", [], true),
                    Install("EX02", "9F8E7D6C5B4A39281706F5E4D3C2B1A098765432", "CN=Microsoft Exchange Server Auth Certificate", "CN=Microsoft Exchange Server Auth Certificate", "Microsoft Exchange Server Auth Certificate", 41, "SMTP", [], true)
                ]
            },
            new()
            {
                Thumbprint = "0B1C2D3E4F5061728394A5B6C7D8E9F001122334",
                // Expired but still installed on EX01 - the health review offers to remove it.
                Installs = [Install("EX01", "0B1C2D3E4F5061728394A5B6C7D8E9F001122334", "mail.contoso.com", issuer, "Exchange mail.contoso.com 2025", -18, "None", everyName)]
            },
            new()
            {
                Thumbprint = "55AA66BB77CC88DD99EE00FF11AA22BB33CC44DD",
                Installs = [Install("EX01", "55AA66BB77CC88DD99EE00FF11AA22BB33CC44DD", "mail.contoso.com", "CN=mail.contoso.com", "Exchange mail.contoso.com 2027 (renewal)", 0, "None", everyName, false, "PendingRequest")]
            }
        };
        // Added one at a time to the existing shared collection rather than replacing it.
        foreach (var group in groups) AppState.Current.Inventory.Add(group);

        // Cleared before adding so seeding twice doesn't duplicate rows.
        main.Health.Items.Clear();
        // The seven findings are fixed text rather than the output of a real check. Only the
        // connector and auth-certificate items carry a Fix action.
        foreach (var item in new[]
        {
            new HealthItem(HealthSeverity.Error, "Client access", "EX02",
                "mail.contoso.com doesn't cover all configured URLs",
                "Not on the certificate: legacy.contoso.com. Either add these names at renewal or change the virtual directory URLs."),
            new HealthItem(HealthSeverity.Error, "Mail flow", "EX01",
                "Send connector 'Outbound to Office 365 - 3f8a' points at a certificate that isn't installed",
                "TlsCertificateName is <I>CN=DigiCert Global G2 TLS RSA SHA256 2020 CA1, O=DigiCert Inc, C=US<S>CN=mail.contoso.com, O=Contoso Limited. Point it at the current certificate. Hybrid connectors are the usual culprit.")
                { Fix = new HealthFix(HealthFixKind.UpdateConnectorCertificate, "Update connector…") },
            new HealthItem(HealthSeverity.Warning, "Auth certificate", "",
                "The Exchange Auth certificate expires in 41 days",
                "Renew it before it expires; staged renewal takes 49 hours to go live. Re-run the Hybrid Configuration Wizard afterwards if you're hybrid. No next certificate is staged.")
                { Fix = new HealthFix(HealthFixKind.RenewAuthCertificate, "Renew…") },
            new HealthItem(HealthSeverity.Warning, "Consistency", "EX02",
                "*.contoso.com isn't on every server",
                "Behind a load balancer, clients hitting these servers get a different certificate. Use Deploy to copy it across."),
            new HealthItem(HealthSeverity.Info, "Clean-up", "EX01",
                "Expired, unused: mail.contoso.com",
                "Thumbprint 0B1C2D3E4F5061728394A5B6C7D8E9F001122334. Safe to remove once you've checked nothing references it."),
            new HealthItem(HealthSeverity.Info, "Clean-up", "EX01", "1 pending request(s)", "Complete them with the CA response, or remove them if they were abandoned."),
            new HealthItem(HealthSeverity.Ok, "Client access", "EX01", "Certificate covers every configured URL", "mail.contoso.com covers autodiscover.contoso.com, ex01.ad.contoso.com, mail.contoso.com, owa.contoso.com.")
        })
            main.Health.Items.Add(item);
        // Hand-written to match the items above, which have two Error and two Warning rows. It
        // isn't computed, so it must be edited if the items change.
        main.Health.Summary = "2 problem(s) to fix and 2 warning(s).";
        // Stamped with the same now as the certificates, so the review appears to have just run.
        main.Health.LastRun = now;

        // EX01 gets internal and external URLs. EX02 gets an empty external host, so its External
        // values stay blank.
        var vdirEntries = new List<VdirEntry>();
        foreach (var (server, fqdn, external) in new[] { ("EX01", "ex01.ad.contoso.com", "mail.contoso.com"), ("EX02", "ex02.ad.contoso.com", "") })
        {
            // One entry per URL kind the service defines. Identity is the server plus the first
            // segment of the kind's path: a path of "/a/b" trims to "a/b" and yields "a (Default
            // Web Site)".
            foreach (var kind in VirtualDirectoryService.UrlKinds)
            {
                vdirEntries.Add(new VdirEntry
                {
                    Server = server,
                    Kind = kind.Key,
                    Label = kind.Label,
                    Identity = $"{server}\\{kind.Path.Trim('/').Split('/')[0]} (Default Web Site)",
                    Internal = $"https://{fqdn}{kind.Path}",
                    External = external.Length == 0 ? "" : $"https://{external}{kind.Path}"
                });
            }
            // Outlook Anywhere stores bare hostnames, so Internal and External are the FQDN and
            // external host without a scheme or path.
            vdirEntries.Add(new VdirEntry
            {
                Server = server,
                Kind = "Outlook Anywhere",
                Label = "Outlook Anywhere (hostnames)",
                Identity = $"{server}\\Rpc (Default Web Site)",
                Internal = fqdn,
                External = external
            });
            // The SCP entry sets only Internal, and its Identity is just the server name.
            vdirEntries.Add(new VdirEntry
            {
                Server = server,
                Kind = "Autodiscover",
                Label = "Autodiscover (internal SCP)",
                Identity = server,
                Internal = $"https://{fqdn}/Autodiscover/Autodiscover.xml"
            });
        }
        // OnShown is called before Load, and the preview command runs only after the entries are
        // loaded, keeping the page's normal call order.
        main.Urls.OnShown();
        main.Urls.Load(vdirEntries);
        main.Urls.PreviewCommand.Execute(null);

        main.Request.Server = ex01;
        main.Request.CommonName = "mail.contoso.com";
        // Four names, one per line, using the platform newline. The ACME domain list below uses a
        // literal "\n" instead.
        main.Request.DomainsText = string.Join(Environment.NewLine, everyName.Skip(1));
        main.Request.FriendlyName = "Exchange mail.contoso.com 2027";
        main.Request.Organisation = "Contoso Ltd";
        main.Request.City = "Edinburgh";
        main.Request.Country = "GB";
        // A truncated, fixed sample shown as text in the request page; it is not generated from
        // the fields above.
        main.Request.Csr = "-----BEGIN NEW CERTIFICATE REQUEST-----\nMIIDBjCCAe4CAQAwZDELMAkGA1UEBhMCR0IxEjAQBgNVBAcTCUVkaW5idXJnaDEU\nMBIGA1UEChMLQ29udG9zbyBMdGQxGTAXBgNVBAMTEG1haWwuY29udG9zby5jb20w\nggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQC7vbqajDw4o6gJy8UtmIbk\n...\n-----END NEW CERTIFICATE REQUEST-----";

        main.Acme.Email = "jdoe@contoso.com";
        main.Acme.DomainsText = "mail.contoso.com\nautodiscover.contoso.com\nowa.contoso.com";
        // Written in order after the clear at the start, so the log reads as a plausible session
        // with one warning at the end.
        foreach (var (level, text) in new[] {
            (LogLevel.Info, "Exchange Certificate Manager started on EX01"),
            (LogLevel.Success, "Connected to ex01.ad.contoso.com as CONTOSO\\jdoe"),
            (LogLevel.Info, $"> Get-ExchangeServer"),
            (LogLevel.Info, $"> Get-ExchangeCertificate -Server 'EX01'"),
            (LogLevel.Info, $"> Get-ExchangeCertificate -Server 'EX02'"),
            (LogLevel.Info, $"5 certificates on 2 server(s)"),
            (LogLevel.Warning, $"Get-MapiVirtualDirectory on EX02: The operation couldn't be performed because object 'EX02\\mapi' couldn't be found.")})
        {
            Log.Write(level, text);
        }
    }

    /// <summary>
    /// Walk the window through every page, the row detail, the module guide and the about box, saving a PNG of
    /// each into <paramref name="folder"/> - 13 shots. The window captures itself rather than the screen, so it
    /// doesn't matter what's on top of it and a run is reproducible.
    /// </summary>
    public static async Task CaptureAsync(Window window, MainViewModel main, string folder)
    {
        // Creates the folder if it is missing; existing files with the same names are overwritten
        // by Save.
        Directory.CreateDirectory(folder);
        // Each tuple holds a page key, an output file name and an optional step run after
        // navigation. File names are numbered for display order, not capture order, and the about
        // box (11) is captured separately after the loop. The loop writes twelve files and the
        // about box one more.
        var pages = new[]
        {
            ("inventory", "02-certificates.png", new Action(() => main.Inventory.Selected = AppState.Current.Inventory.FirstOrDefault())),
            ("health", "03-health.png", null),
            ("urls", "09-virtual-directories.png", null),
            ("urls", "10-virtual-directories-preview.png", new Action(() =>
            {
                // The page is scrollable and the preview sits below the weigh-in, past the fold.
                (window.FindName("PageScroll") as ScrollViewer)?.ScrollToBottom();
            })),
            ("request", "04-request.png", null),
            ("complete", "05-complete.png", null),
            ("import", "06-import.png", new Action(() =>
            {
                // Sets the import page's fields directly, so the screenshot shows a loaded file
                // without any file being read.
                main.Import.FilePath = @"C:\Certs\wildcard-contoso-2026.pfx";
                main.Import.Details = "Subject: CN=*.contoso.com\nNames: *.contoso.com, contoso.com\nIssuer: CN=Sectigo RSA Domain Validation Secure Server CA\nValid until: 14 Aug 2027 (284 days left)\nThumbprint: 3E4F5A6B7C8D9E0F1A2B3C4D5E6F7A8B9C0D1E2F\nChain certificates in file: 2";
                main.Import.DetailsState = "Ok";
                main.Import.FriendlyName = "Sectigo *.contoso.com 2026";
            })),
            ("deploy", "07-deploy.png", null),
            ("acme", "08-lets-encrypt.png", new Action(() =>
            {
                // Two renewals with expiry dates relative to the current time, 71 and 58 days out.
                // Only the second sets a challenge type, matching the page-level choice set below.
                main.Acme.Renewals.Add(new AcmeRenewal { Domains = ["mail.contoso.com", "autodiscover.contoso.com"], Servers = ["EX01", "EX02"], NotAfter = System.DateTime.Now.AddDays(71), LastResult = "Issued 4C5D6E7F8091A2B3C4D5E6F708192A3B4C5D6E7F" });
                main.Acme.Renewals.Add(new AcmeRenewal { Domains = ["*.contoso.com", "contoso.com"], Servers = ["EX01", "EX02"], Challenge = AcmeChallengeType.Dns01Cloudflare, NotAfter = System.DateTime.Now.AddDays(58), LastResult = "Issued 9A8B7C6D5E4F30211A2B3C4D5E6F708192A3B4C" });
                main.Acme.Challenge = AcmeChallengeType.Dns01Cloudflare;
                main.Acme.CloudflareStatus = "Token saved. It can edit: contoso.com.";
                main.Acme.TaskStatus = "The daily renewal task is registered. It renews anything within 30 days of expiry.";
            })),
            ("domains", "12-accepted-domains.png", new Action(() =>
            {
                // A farm with the usual two convergence problems on it: a drop domain and a policy that still
                // stamps it. The screenshot should show a page with something to weigh in on, not an empty scan.
                main.DomainsPage.Load(
                [
                    new() { Name = "contoso.com", DomainName = "contoso.com", DomainType = "Authoritative", Default = true },
                    new() { Name = "ad.contoso.com", DomainName = "ad.contoso.com", DomainType = "Authoritative" },
                    new() { Name = "fabrikam.com", DomainName = "fabrikam.com", DomainType = "Authoritative" },
                    new() { Name = "contoso.mail.onmicrosoft.com", DomainName = "contoso.mail.onmicrosoft.com", DomainType = "Authoritative" }
                ],
                [
                    new() { Name = "Fabrikam staff", Priority = "1", Templates = new() { "SMTP:%m@fabrikam.com", "smtp:%m@contoso.com" }, RecipientFilter = "Company -eq 'Fabrikam'" },
                    new() { Name = "Default Policy", Priority = "Lowest", Templates = new() { "SMTP:%m@ad.contoso.com", "smtp:%m@contoso.mail.onmicrosoft.com" } }
                ]);
                // The plan preview is executed after Load and the target and drop settings, so it
                // runs on the loaded domains and policies with these options.
                main.DomainsPage.TargetDomain = "contoso.com";
                main.DomainsPage.DropDomain = "ad.contoso.com";
                main.DomainsPage.KeepOldAsSecondary = false;
                main.DomainsPage.PreviewPlanCommand.Execute(null);
            })),
            ("alerts", "13-alerts.png", new Action(() => main.Alerts.LoadDemo())),
            ("connect", "01-connect.png", null)
        };

        // For every page: navigate, reset the scroll, set the log panel, then run prepare. prepare
        // comes after the scroll reset so the URL preview's ScrollToBottom isn't undone.
        foreach (var (key, file, prepare) in pages)
        {
            main.Navigate(key);
            if (window.FindName("PageScroll") is ScrollViewer scroller) scroller.ScrollToTop();
            // The log panel is shown only for the inventory shot and hidden for every other page.
            main.ShowLog = key == "inventory";
            prepare?.Invoke();
            // Captures only after layout, bindings and the prepare step's changes have had time to
            // render.
            await Settle(window);
            Save(window, Path.Combine(folder, file));
        }

        // Shown modelessly with Show rather than ShowDialog, so the method can continue to await,
        // capture and close it.
        var about = new AboutWindow { Owner = window, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        about.Show();
        await Settle(about);
        Save(about, Path.Combine(folder, "11-about.png"));
        about.Close();
    }

    /// <summary>Just the splash, for the screenshot that doesn't need the whole farm seeded first.</summary>
    public static async Task CaptureSplashAsync(SplashWindow splash, string folder)
    {
        // Also creates the folder, so the splash can be captured on its own without CaptureAsync
        // having run.
        Directory.CreateDirectory(folder);
        await Settle(splash);
        Save(splash, Path.Combine(folder, "00-splash.png"));
    }

    /// <summary>
    /// Let layout, bindings and images land before rendering: an idle dispatcher pass, a short delay, then
    /// another idle pass.
    /// </summary>
    private static async Task Settle(Window window)
    {
        // Forces a layout pass before the waits, so ActualWidth and ActualHeight are current when
        // Save reads them.
        window.UpdateLayout();
        // An empty callback at ApplicationIdle completes only after the dispatcher has worked
        // through higher-priority queued work such as layout, binding and rendering.
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // A fixed 600 ms pause for content that arrives later. The second idle pass then flushes
        // anything that pause queued.
        await Task.Delay(600);
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Writes one PNG of the window at its current DPI and prints the saved path to the console.
    /// </summary>
    private static void Save(Window window, string path)
    {
        // Render the content itself rather than PrintWindow - it doesn't need the window to be on top,
        // foreground or on the right monitor.
        FrameworkElement surface = window;
        // DPI is read from the window before surface is possibly switched to its content.
        var dpi = VisualTreeHelper.GetDpi(surface);
        // A window with standard chrome captures only its Content, leaving out the title bar and
        // border. A borderless window (WindowStyle.None) is captured whole at its own size.
        var size = window.WindowStyle != WindowStyle.None && window.Content is FrameworkElement content
            ? new Size(content.ActualWidth, content.ActualHeight)
            : new Size(window.ActualWidth, window.ActualHeight);
        if (window.WindowStyle != WindowStyle.None && window.Content is FrameworkElement capture) surface = capture;

        // Drawing the element through a VisualBrush with an absolute Viewbox at the top-left
        // places it at the bitmap's origin, whatever its offset inside the window.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(surface) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(size) }, null, new Rect(size));

        // Pixel size is the size in device-independent units times the DPI scale, rounded up. For
        // example, 1200 by 800 at 150 percent gives 1800 by 1200 pixels at 144 pixels per inch.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX), (int)Math.Ceiling(size.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file at this path.
        using var stream = File.Create(path);
        encoder.Save(stream);
        Console.WriteLine($"Saved {path}");
    }
}

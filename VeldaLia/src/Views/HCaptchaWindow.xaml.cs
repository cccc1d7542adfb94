/*
 * Shows an hCaptcha challenge in a WebView2 control inside a modal dialog and returns the solved
 * token, or null if the dialog closes without one. Each load or retry builds a fresh browser under
 * a new attempt number. Every event handler first checks IsCurrent, so callbacks from a disposed
 * or failed browser are ignored. Requests for ChallengePage are answered with HTML built in memory
 * by CreatePage. That page reports its progress through postMessage. TryReadMessage parses those
 * messages, and a token message sets DialogResult, which closes the dialog.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace VeldaLia.Views;

public partial class HCaptchaWindow : Window
{
    /// <summary>
    /// The one document address the browser may show; while an attempt is current, requests for it
    /// are answered locally rather than loaded from the network.
    /// </summary>
    internal const string ChallengePage = "https://app.vpnservice.example/windows-vpn-captcha";
    private const string RuntimeDownloadPage = "https://developer.microsoft.com/microsoft-edge/webview2/#download-section";

    private Microsoft.Web.WebView2.Wpf.WebView2? _browser;
    /// <summary>
    /// Generation counter bumped on every start and on close; callbacks compare their captured
    /// value against it to detect they are stale.
    /// </summary>
    private int _attempt;
    private bool _closed;
    private bool _completed;
    /// <summary>
    /// Set by ShowFailure so later events from the same attempt, such as NavigationCompleted after
    /// ProcessFailed, cannot overwrite the first failure message.
    /// </summary>
    private bool _attemptFailed;
    private string? _token;

    public HCaptchaWindow()
    {
        InitializeComponent();

        Loaded += async (_, _) => await StartChallengeAsync();
        // Bumping _attempt here makes any StartChallengeAsync still awaiting WebView2 setup fail
        // its IsCurrent check and stop.
        Closed += (_, _) =>
        {
            _closed = true;
            _attempt++;
            DisposeBrowser();
        };
    }

    public static Task<string?> ShowChallengeAsync()
    {
        var window = new HCaptchaWindow
        {
            Owner = Application.Current.MainWindow,
        };
        // ShowDialog blocks until the window closes, so the returned task is already complete; the
        // token counts only if DialogResult was set to true.
        return Task.FromResult(window.ShowDialog() == true ? window._token : null);
    }

    private async Task StartChallengeAsync()
    {
        if (_closed || _completed)
        {
            return;
        }

        // The new number invalidates handlers from the previous browser before that browser is
        // disposed.
        var attempt = ++_attempt;
        _attemptFailed = false;
        DisposeBrowser();

        LoadingIndicator.Visibility = Visibility.Visible;
        RetryButton.Visibility = Visibility.Collapsed;
        RuntimeButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "Loading verification...";
        StatusText.SetResourceReference(ForegroundProperty, "TextSecondaryBrush");

        var background = TryFindResource("BgPrimaryBrush") as System.Windows.Media.SolidColorBrush;
        // Falls back to white when the resource is missing or is not a solid brush; the same
        // colour drives the page's background and hCaptcha theme.
        var chromeBackground = background?.Color ?? System.Windows.Media.Colors.White;
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(
                chromeBackground.A,
                chromeBackground.R,
                chromeBackground.G,
                chromeBackground.B),
        };
        _browser = browser;
        BrowserHost.Children.Add(browser);

        try
        {
            // Throws WebView2RuntimeNotFoundException when no runtime is installed, which routes
            // to the catch that offers the download button.
            CoreWebView2Environment.GetAvailableBrowserVersionString();

            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VeldaLia",
                "CaptchaWebView");

            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder);
            // The window may have closed or a retry may have started during the await; continuing
            // would configure a browser nobody shows.
            if (!IsCurrent(browser, attempt))
            {
                return;
            }

            var options = environment.CreateCoreWebView2ControllerOptions();
            // InPrivate mode keeps cookies and storage out of the shared data folder between
            // challenges.
            options.IsInPrivateModeEnabled = true;
            await browser.EnsureCoreWebView2Async(environment, options);
            if (!IsCurrent(browser, attempt))
            {
                return;
            }

            var core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;

            var html = CreatePage(chromeBackground);
            // Only top-level document requests for the exact challenge address reach the handler
            // below; script and other subresources load normally.
            core.AddWebResourceRequestedFilter(
                ChallengePage,
                CoreWebView2WebResourceContext.Document,
                CoreWebView2WebResourceRequestSourceKinds.Document);
            core.WebResourceRequested += (_, e) =>
            {
                // A stale attempt leaves e.Response unset, so the request is not served from the
                // generated HTML.
                if (!IsCurrent(browser, attempt) || !IsChallengePage(e.Request.Uri))
                {
                    return;
                }

                e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(html)),
                    200,
                    "OK",
                    "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n");
            };

            core.NavigationStarting += (_, e) =>
            {
                // Only the challenge page may load in place; anything else is cancelled, and just
                // user clicks are handed to the system browser.
                if (IsCurrent(browser, attempt) && IsChallengePage(e.Uri))
                {
                    return;
                }

                e.Cancel = true;
                if (IsCurrent(browser, attempt) && e.IsUserInitiated)
                {
                    OpenExternal(e.Uri);
                }
            };
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (IsCurrent(browser, attempt) && e.IsUserInitiated)
                {
                    OpenExternal(e.Uri);
                }
            };
            // Downloads are cancelled and every permission prompt is denied without asking the
            // user.
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;

            core.NavigationCompleted += (_, e) =>
            {
                if (IsCurrent(browser, attempt) && !e.IsSuccess)
                {
                    ShowFailure(
                        browser,
                        attempt,
                        "Could not load verification. Check your connection and try again.");
                }
            };
            core.ProcessFailed += (_, _) =>
            {
                if (IsCurrent(browser, attempt))
                {
                    ShowFailure(
                        browser,
                        attempt,
                        "Verification stopped unexpectedly. Please try again.");
                }
            };
            core.WebMessageReceived += (_, e) =>
            {
                if (!IsCurrent(browser, attempt)
                    || !TryReadMessage(e.Source, e.WebMessageAsJson, out var kind, out var messageValue))
                {
                    return;
                }

                switch (kind)
                {
                    case "ready":
                        LoadingIndicator.Visibility = Visibility.Collapsed;
                        StatusText.Text = "Complete the verification above.";
                        break;
                    case "token":
                        // Setting _completed before the deferred close makes IsCurrent false at
                        // once, so later messages such as expired cannot replace the token.
                        _completed = true;
                        _token = messageValue;
                        // DialogResult is set later on the dispatcher; setting it closes the
                        // dialog, and the _closed check skips the case where the user already
                        // closed it.
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (!_closed)
                            {
                                DialogResult = true;
                            }
                        });
                        break;
                    default:
                        // TryReadMessage accepts only ready, token, expired and error, so this
                        // branch shows the friendly text it supplied for expired or error.
                        ShowFailure(browser, attempt, messageValue, false);
                        break;
                }
            };

            core.Navigate(ChallengePage);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowFailure(
                browser,
                attempt,
                "Microsoft Edge WebView2 Runtime is required for verification. Install it from Microsoft's download page, then retry.",
                true);
        }
        catch
        {
            ShowFailure(browser, attempt, "Could not start verification. Please try again.");
        }
    }

    /// <summary>
    /// True only for the live browser of the newest attempt while the window is open, unsolved and
    /// not failed.
    /// </summary>
    private bool IsCurrent(Microsoft.Web.WebView2.Wpf.WebView2 browser, int attempt) =>
        !_closed && !_completed && !_attemptFailed && attempt == _attempt && ReferenceEquals(browser, _browser);

    private void ShowFailure(
        Microsoft.Web.WebView2.Wpf.WebView2 browser,
        int attempt,
        string message,
        bool runtimeMissing = false)
    {
        if (!IsCurrent(browser, attempt))
        {
            return;
        }

        // The browser is hidden here but not disposed; the next retry or the Closed handler
        // disposes it.
        _attemptFailed = true;
        browser.Visibility = Visibility.Collapsed;
        LoadingIndicator.Visibility = Visibility.Collapsed;
        StatusText.Text = message;
        StatusText.SetResourceReference(ForegroundProperty, "AccentDangerBrush");
        RuntimeButton.Visibility = runtimeMissing ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Visible;
    }

    private void DisposeBrowser()
    {
        var browser = _browser;
        // Clearing the field first makes IsCurrent false for this browser before Dispose can raise
        // any further events.
        _browser = null;
        BrowserHost.Children.Clear();
        browser?.Dispose();
    }

    private void OpenExternal(string address)
    {
        // Only absolute http or https addresses are opened; for example, a mailto or relative link
        // is silently ignored.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the user's default browser rather than trying to
            // run it as a program.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // This message does not set _attemptFailed, so the challenge stays usable.
            StatusText.Text = "Could not open your browser. Please try again.";
            StatusText.SetResourceReference(ForegroundProperty, "AccentDangerBrush");
        }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e) =>
        await StartChallengeAsync();

    private void Runtime_Click(object sender, RoutedEventArgs e) => OpenExternal(RuntimeDownloadPage);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        // The close is queued rather than done inside the key handler, and the _closed check
        // avoids closing twice.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
            {
                Close();
            }
        });
    }

    internal static bool IsChallengePage(string source) =>
        string.Equals(source, ChallengePage, StringComparison.Ordinal);

    internal static bool TryReadMessage(string source, string json, out string kind, out string value)
    {
        // Out values start empty so every false return leaves them blank.
        kind = "";
        value = "";
        if (!IsChallengePage(source))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("event", out var eventElement)
                || eventElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            kind = eventElement.GetString()!;
            switch (kind)
            {
                case "ready":
                    return true;
                case "token":
                    // A token event needs a non-blank string token; for example
                    // {"event":"token","token":"  "} returns false and is ignored.
                    if (!root.TryGetProperty("token", out var tokenElement)
                        || tokenElement.ValueKind != JsonValueKind.String
                        || string.IsNullOrWhiteSpace(tokenElement.GetString()))
                    {
                        return false;
                    }

                    value = tokenElement.GetString()!;
                    return true;
                case "expired":
                    value = "Verification expired. Please try again.";
                    return true;
                case "error":
                    value = "Could not complete verification. Check your connection and try again.";
                    return true;
                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string CreatePage(System.Windows.Media.Color background)
    {
        // The weights 299, 587 and 114 sum to 1000, so luminance runs from 0 to 255000; white
        // gives 255000 and light, while RGB(30,30,30) gives 30000 and dark.
        var luminance = background.R * 299 + background.G * 587 + background.B * 114;
        var theme = luminance < 128000 ? "dark" : "light";
        return
$$"""
<!doctype html>
<html>
<head>
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <style>
    html, body { margin: 0; min-height: 100%; background: #{{background.R:X2}}{{background.G:X2}}{{background.B:X2}}; }
    body { display: flex; justify-content: center; align-items: center; min-height: 100vh; }
  </style>
</head>
<body>
  <div id="challenge"></div>
  <script>
    let ready = false;
    function post(message) { window.chrome.webview.postMessage(message); }
    function onHCaptchaLoad() {
      try {
        hcaptcha.render('challenge', {
          sitekey: 'YOUR_HCAPTCHA_SITE_KEY',
          theme: '{{theme}}',
          callback: function(token) { post({ event: 'token', token: token }); },
          'error-callback': function() { post({ event: 'error' }); },
          'expired-callback': function() { post({ event: 'expired' }); }
        });
        ready = true;
        post({ event: 'ready' });
      } catch (error) { post({ event: 'error' }); }
    }
    setTimeout(function() {
      if (!ready) post({ event: 'error' });
    }, 15000);
  </script>
  <script src="https://js.hcaptcha.com/1/api.js?onload=onHCaptchaLoad&amp;render=explicit" async defer onerror="post({ event: 'error' })"></script>
</body>
</html>
""";
    }
}

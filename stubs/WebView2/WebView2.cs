// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge browser control, Windows-only): an address
// box (Enter goes there) over the loaded page's text, fields shown with their values in [brackets].
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private readonly TextBox _address = new() { Dock = DockStyle.Top, RightToLeft = RightToLeft.No };
    private readonly TextBox _page = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

    public WebView2()
    {
        Controls.Add(_page);
        Controls.Add(_address);
        _address.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 is null) return;
            e.SuppressKeyPress = true;
            try { CoreWebView2.Navigate(_address.Text.Trim()); }
            catch (ArgumentException ex) { _page.Text = ex.Message; }
        };
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        // Completes at once, unlike the real control, whose browser starts asynchronously.
        CoreWebView2 ??= new CoreWebView2(environment, Show);
        return Task.CompletedTask;
    }

    private void Show(Uri uri, string html)
    {
        _address.Text = uri.ToString();
        // Pages are only shown as text: scripts, styles and hidden inputs are dropped, so no
        // script runs, unlike in the real control.
        var text = Regex.Replace(html, @"<(script|style)\b.*?</\1>|<input\b[^>]*\stype\s*=\s*[""']?hidden[^>]*>|<option\b(?![^>]*\sselected)[^>]*>.*?</option>", string.Empty, Ci);
        text = Regex.Replace(text, @"<input\b[^>]*>", m => $" [{Regex.Match(m.Value, @"\svalue\s*=\s*[""']([^""']*)", Ci).Groups[1].Value}] ", Ci);
        text = Regex.Replace(text, @"<option\b[^>]*>(.*?)</option>", " [$1] ", Ci);
        text = Regex.Replace(text, @"</t[dh]>", " | ", Ci);
        text = Regex.Replace(text, @"<br\s*/?>|</(tr|p|div|h\d|li|title|table)>", "\n", Ci);
        var lines = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty)).Split('\n')
            .Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
        _page.Text = string.Join(Environment.NewLine, lines);
    }
}

// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 runtime, Windows-only): an environment and a
// "browser" that loads the page it is sent to (file://, or http(s) with cookies kept per environment) and runs
// the scripts NoorGradeSheet sends against the loaded HTML: read the page, fill fields by id, click a button
// (a submit button posts its form). Any other script is refused.
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    internal HttpClient Http { get; } = new(new HttpClientHandler { CookieContainer = new CookieContainer() });

    /// <summary>
    /// Both folders are ignored and each call gives a new environment with its own cookie
    /// container, whereas WebView2 uses them to locate the runtime and to keep a user profile on
    /// disk.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2
{
    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string Quoted = @"'((?:\\.|[^'\\])*)'";
    private static readonly Regex Fill = new(@"getElementById\(" + Quoted + @"\);\s*if \(!el\) \{ missing\.push\(" + Quoted + @"\); return; \}\s*el\.value = " + Quoted + ";");
    private static readonly Regex Click = new(@"^\(function \(\) \{ var b = document\.getElementById\(" + Quoted + @"\); if \(!b\) return 'no-button'; b\.click\(\); return 'clicked'; \}\)\(\);$");

    private readonly CoreWebView2Environment _environment;
    private readonly Action<Uri, string> _loaded;
    private Task _loading = Task.CompletedTask;
    private Uri _uri = new("about:blank");
    private string _html = string.Empty;

    internal CoreWebView2(CoreWebView2Environment environment, Action<Uri, string> loaded)
    {
        _environment = environment;
        _loaded = loaded;
    }

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
            throw new ArgumentException("عنوان غير صالح: " + uri, nameof(uri));
        _loading = LoadAsync(target, null);
    }

    /// <summary>Answers as WebView2 does: the script's value JSON-encoded.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        await _loading;
        var script = javaScript.Trim();
        if (script == "document.documentElement.outerHTML")
            return JsonSerializer.Serialize(_html);

        if (Click.Match(script) is { Success: true } click)
        {
            var button = Element(Unquote(click.Groups[1].Value));
            if (button is null) return JsonSerializer.Serialize("no-button");
            // The page's own click handlers never run: only a submit button inside a form has any
            // effect, and any other button still answers clicked.
            Submit(button);
            return JsonSerializer.Serialize("clicked");
        }

        var fills = Fill.Matches(script).Cast<Match>().ToList();
        if (fills.Count == 0 || !script.Contains("JSON.stringify({ written: written, missing: missing })"))
            throw new NotSupportedException("المتصفح البديل ينفّذ سكربتات صفحة الرصد فقط (قراءة الصفحة وكتابة الخانات وزر الحفظ).");

        var missing = new List<string>();
        foreach (var fill in fills)
        {
            var element = Element(Unquote(fill.Groups[1].Value));
            if (element is null) missing.Add(Unquote(fill.Groups[2].Value));
            else SetValue(element, Unquote(fill.Groups[3].Value));
        }
        _loaded(_uri, _html);
        return JsonSerializer.Serialize(JsonSerializer.Serialize(new { written = fills.Count - missing.Count, missing }));
    }

    private async Task LoadAsync(Uri target, HttpContent? form)
    {
        try
        {
            // The loaded HTML is kept as text and its scripts are never run, so content that a
            // page builds with JavaScript is absent here, unlike in WebView2.
            if (target.IsFile)
                _html = File.ReadAllText(target.LocalPath);
            else
            {
                using var response = form is null
                    ? await _environment.Http.GetAsync(target)
                    : await _environment.Http.PostAsync(target, form);
                _html = await response.Content.ReadAsStringAsync();
                target = response.RequestMessage?.RequestUri ?? target;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            _html = $"<html><body><h1>تعذّر فتح الصفحة</h1><p>{WebUtility.HtmlEncode(target + " — " + ex.Message)}</p></body></html>";
        }
        _uri = target;
        _loaded(_uri, _html);
    }

    private Match? Element(string id)
    {
        var m = Regex.Match(_html, @"<([a-z][\w-]*)\b[^>]*\sid\s*=\s*[""']" + Regex.Escape(id) + @"[""'][^>]*>", Ci);
        return m.Success ? m : null;
    }

    private void SetValue(Match element, string value)
    {
        var tag = element.Groups[1].Value.ToLowerInvariant();
        // The value is written into the stored HTML (an input's value attribute, a select's
        // selected option), so a later outerHTML read shows it, whereas in a browser setting
        // el.value leaves the markup unchanged; other tags, such as textarea, are left as they are
        // but still count as written.
        if (tag == "input")
        {
            var plain = Regex.Replace(element.Value, @"\svalue\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", string.Empty, Ci);
            var at = plain.EndsWith("/>") ? plain.Length - 2 : plain.Length - 1;
            Replace(element.Index, element.Length, plain.Insert(at, $" value=\"{WebUtility.HtmlEncode(value)}\""));
        }
        else if (tag == "select")
        {
            var start = element.Index + element.Length;
            var end = _html.IndexOf("</select", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return;
            var options = Regex.Replace(_html.Substring(start, end - start), @"<option\b[^>]*>", o =>
            {
                var option = Regex.Replace(o.Value, @"\sselected(\s*=\s*(""[^""]*""|'[^']*'|\w+))?", string.Empty, Ci);
                return Attribute(option, "value") == value ? option.Insert(option.Length - 1, " selected") : option;
            }, Ci);
            Replace(start, end - start, options);
        }
    }

    /// <summary>A click on a submit button sends its form, as a browser does (over http only).</summary>
    private void Submit(Match button)
    {
        var type = Attribute(button.Value, "type")?.ToLowerInvariant();
        var isSubmit = button.Groups[1].Value.Equals("button", StringComparison.OrdinalIgnoreCase) ? type is null or "submit" : type is "submit" or "image";
        var form = Regex.Matches(_html.Substring(0, button.Index), @"<form\b[^>]*>", Ci).Cast<Match>().LastOrDefault();
        var formEnd = form is null ? -1 : _html.IndexOf("</form", form.Index, StringComparison.OrdinalIgnoreCase);
        if (!isSubmit || form is null || formEnd < button.Index) return;

        var target = new Uri(_uri, Attribute(form.Value, "action") ?? string.Empty);
        if (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) return;

        var body = _html.Substring(form.Index, formEnd - form.Index);
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(body, @"<input\b[^>]*>", Ci))
        {
            var name = Attribute(input.Value, "name");
            var kind = Attribute(input.Value, "type")?.ToLowerInvariant() ?? "text";
            var isChecked = Regex.IsMatch(input.Value, @"\schecked\b", Ci);
            if (name is null || kind is "submit" or "image" or "button" or "reset" or "file" || (kind is "checkbox" or "radio" && !isChecked)) continue;
            fields.Add(new(name, Attribute(input.Value, "value") ?? (kind is "checkbox" or "radio" ? "on" : string.Empty)));
        }
        foreach (Match select in Regex.Matches(body, @"(<select\b[^>]*>)(.*?)</select", Ci))
        {
            var options = Regex.Matches(select.Groups[2].Value, @"<option\b[^>]*>", Ci).Cast<Match>().ToList();
            var chosen = options.FirstOrDefault(o => Regex.IsMatch(o.Value, @"\sselected\b", Ci)) ?? options.FirstOrDefault();
            if (Attribute(select.Groups[1].Value, "name") is { } name && chosen is not null)
                fields.Add(new(name, Attribute(chosen.Value, "value") ?? string.Empty));
        }
        foreach (Match area in Regex.Matches(body, @"(<textarea\b[^>]*>)(.*?)</textarea", Ci))
            if (Attribute(area.Groups[1].Value, "name") is { } name)
                fields.Add(new(name, WebUtility.HtmlDecode(area.Groups[2].Value)));
        if (Attribute(button.Value, "name") is { } pressed)
        {
            if (type == "image") { fields.Add(new(pressed + ".x", "0")); fields.Add(new(pressed + ".y", "0")); }
            else fields.Add(new(pressed, Attribute(button.Value, "value") ?? string.Empty));
        }

        var content = new FormUrlEncodedContent(fields);
        if (string.Equals(Attribute(form.Value, "method"), "post", StringComparison.OrdinalIgnoreCase))
            _loading = LoadAsync(target, content);
        else
            _loading = LoadAsync(new UriBuilder(target) { Query = content.ReadAsStringAsync().Result }.Uri, null);
    }

    private void Replace(int index, int length, string text) => _html = _html.Substring(0, index) + text + _html.Substring(index + length);

    private static string? Attribute(string tag, string name)
    {
        var m = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", Ci);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
    }

    private static string Unquote(string js) => Regex.Replace(js, @"\\(.)", "$1");
}

/*
 * Hosts an embedded WebView2 browser on the Noor sign-in page and moves grades into the
 * grade-entry table the teacher has open there, in steps the teacher triggers. Reading the table
 * (`_sheet`) and loading a results file (`_grades`) can happen in either order. After either one,
 * `ShowMatch` pairs the two into `_match`, fills the preview grid and reports gaps.
 * `WriteGradesAsync` and `SaveInNoorAsync` each run an injected script against `_match` or the
 * live page, and each waits for the user to confirm first. `_ready` guards every browser call
 * until the WebView2 runtime has started.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using PriroNor.Controls.Theming;
using PriroNor.App.Views.Common;
using PriroNor.Services.Noor;
using PriroNor.Controls;
using PriroNor.Controls.Forms;

namespace PriroNor.App.Views;

/// <summary>
/// Writes automatic-grading results into the Noor grade-entry page, the
/// school-reporting platform where the teacher finishes the job. The teacher
/// chooses the page and signs in; this reads the rendered table, writes the
/// values, and shows what it is about to write before it touches a save button.
/// </summary>
public sealed class NoorGradesPage : SrPage
{
    private const string NoorUrl = "https://noor.moe.gov.sa/Noor/Login.aspx";

    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _browser;
    private readonly SrTextBox _markColumn;
    private readonly CheckBox _writeStatuses;
    private readonly SrLabel _status;
    private readonly SrDataGridView _preview;
    private readonly SrButton _readSheet;
    private readonly SrButton _openFile;
    private readonly SrButton _write;
    private readonly SrButton _save;

    /// <summary>
    /// `_match` is derived from `_sheet` and `_grades` and is null whenever either of them is null,
    /// so every write and save acts on the pairing last shown in the preview.
    /// </summary>
    private NoorSheetSnapshot? _sheet;
    private GradeFileSummary? _grades;
    private NoorMatchResult? _match;
    /// <summary>
    /// Stays false if the WebView2 runtime fails to start, so a later activation tries to start it
    /// again.
    /// </summary>
    private bool _ready;

    public NoorGradesPage()
    {
        PageTitle = "رصد الدرجات في نور";
        PageDescription = "كتابة نتائج التصحيح الآلي في صفحة رصد المادة";

        _markColumn = new SrTextBox
        {
            PlaceholderText = "عمود الدرجة",
            Text = NoorGradeSheet.DefaultMarkColumn.ToString(),
            Width = 110,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8),
        };
        // Drops any typed character that is neither a digit nor a control key such as Backspace.
        // Text can still arrive some other way, so `ReadSheetAsync` parses it with a fallback.
        _markColumn.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

        _writeStatuses = new CheckBox
        {
            Text = "كتابة حالات الغياب",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(0, 10, 16, 0),
        };

        var toolbar = new PageToolbar();
        var open = toolbar.AddButton("فتح نور", SrIcon.ExternalLink, SrButtonVariant.Secondary);
        toolbar.Controls.Add(_markColumn);
        _readSheet = toolbar.AddButton("قراءة الجدول", SrIcon.Refresh, SrButtonVariant.Secondary);
        _openFile = toolbar.AddButton("فتح ملف الدرجات", SrIcon.FileLines, SrButtonVariant.Secondary);
        toolbar.Controls.Add(_writeStatuses);
        _write = toolbar.AddButton("كتابة الدرجات", SrIcon.Check, SrButtonVariant.Primary);
        _save = toolbar.AddButton("حفظ في نور", SrIcon.Save, SrButtonVariant.Secondary);
        // Every action starts disabled: reading and opening a file wait for the browser, and
        // writing and saving wait for a match.
        _readSheet.Enabled = false;
        _openFile.Enabled = false;
        _write.Enabled = false;
        _save.Enabled = false;

        _browser = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        var pageCard = new SrCard { Title = "صفحة نور", Dock = DockStyle.Fill, Padding = new Padding(10, 50, 10, 10) };
        pageCard.Controls.Add(_browser);

        _preview = new SrDataGridView { Dock = DockStyle.Fill };
        _preview.AllowUserToAddRows = false;
        _preview.AllowUserToDeleteRows = false;
        _preview.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        var previewCard = new SrCard
        {
            Title = "ما سيُكتب",
            Subtitle = "راجع القائمة قبل الكتابة",
            Dock = DockStyle.Right,
            Width = 420,
            Padding = new Padding(10, 62, 10, 10),
        }; previewCard.Controls.Add(_preview);

        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Muted,
            AutoSize = false,
            Height = 52,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "افتح صفحة رصد درجات المادة في نور، ثم اضغط «قراءة الجدول».",
        };

        var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        body.Controls.Add(pageCard);
        body.Controls.Add(previewCard);

        // WinForms docks the last-added control first, so the toolbar and status bar take their
        // edges before the fill body takes the space that remains. The cards inside `body` follow
        // the same rule.
        Controls.Add(body);
        Controls.Add(_status);
        Controls.Add(toolbar);

        open.Click += (_, _) => Navigate();
        _readSheet.Click += async (_, _) => await ReadSheetAsync();
        _openFile.Click += (_, _) => OpenGradeFile();
        _writeStatuses.CheckedChanged += (_, _) => { ShowMatch(); UpdateButtons(); };
        _write.Click += async (_, _) => await WriteGradesAsync();
        _save.Click += async (_, _) => await SaveInNoorAsync();
    }

    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Startup runs once; after success, later activations do nothing.
        if (_ready) return;

        try
        {
            // A fixed user-data folder under the app's data directory keeps the browser profile,
            // such as cookies, between runs.
            var dir = Path.Combine(AppHost.DataDirectory, "WebView2");
            Directory.CreateDirectory(dir);
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: dir);
            await _browser.EnsureCoreWebView2Async(env);
            _ready = true;
            _readSheet.Enabled = true;
            _openFile.Enabled = true;
            Navigate();
        }
        catch (Exception ex)
        {
            Note("تعذّر تشغيل المتصفّح المدمج على هذا الجهاز. رصد الدرجات في نور يحتاج WebView2.\n" + ex.Message, error: true);
        }
    }

    private void Navigate()
    {
        if (!_ready) return;
        _browser.CoreWebView2.Navigate(NoorUrl);
    }

    private async Task ReadSheetAsync()
    {
        if (!_ready) return;
        // An empty or non-numeric entry falls back to the default column. For example, "" or "x"
        // reads the column `DefaultMarkColumn`.
        if (!int.TryParse(_markColumn.Text.Trim(), out var column)) column = NoorGradeSheet.DefaultMarkColumn;

        try
        {
            // `ExecuteScriptAsync` returns the script's result encoded as JSON, so a string result
            // comes back quoted and is unwrapped here. A null result becomes an empty string, and
            // a non-string result throws into the catch below.
            var json = await _browser.CoreWebView2.ExecuteScriptAsync(NoorGradeSheet.ReadPageScript);
            var html = JsonSerializer.Deserialize<string>(json) ?? string.Empty;
            var result = NoorGradeSheet.ReadSheet(html, column);
            // A failed read clears the sheet, and `ShowMatch` then also clears the match and the
            // preview, so stale rows cannot be written.
            if (result.IsFailure) { _sheet = null; ShowMatch(); Note(result.Error, error: true); UpdateButtons(); return; }

            _sheet = result.Value;
            // A freshly read table replaces the old pairing; `ShowMatch` rebuilds it against any
            // grades already loaded.
            _match = null;
            var note = $"قُرئ {_sheet.Rows.Count} طالباً من جدول الرصد."
                       + (_sheet.RowsWithoutMarkField > 0 ? $" ({_sheet.RowsWithoutMarkField} صفاً بلا خانة درجة — راجع رقم العمود.)" : string.Empty);
            Note(note, success: true);
            ShowMatch();
        }
        catch (Exception ex)
        {
            _sheet = null;
            ShowMatch();
            Note("تعذّرت قراءة الصفحة: " + ex.Message, error: true);
        }

        UpdateButtons();
    }

    private void OpenGradeFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "اختر ملف نتائج التصحيح",
            Filter = NoorGradeFile.FileFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The status checkbox is passed through to the file reader as well as to `Match`. Toggling
        // it later re-runs only the match and does not re-read the file.
        var result = NoorGradeFile.Read(dialog.FileName, _writeStatuses.Checked);
        if (result.IsFailure) { _grades = null; ShowMatch(); Note(result.Error, error: true); UpdateButtons(); return; }

        _grades = result.Value;
        var note = $"قُرئ {_grades.Entries.Count} سطراً: {_grades.WithMark} درجة، {_grades.WithStatus} حالة.";
        if (_grades.Duplicates.Count > 0) note += $" تكرّرت {_grades.Duplicates.Count} هوية — تُستعمل أول قيمة.";
        if (_grades.Issues.Count > 0) note += $" وتُخطّي {_grades.Issues.Count} سطراً.";

        Note(note, success: true);
        ShowMatch();
        UpdateButtons();
    }

    private void ShowMatch()
    {
        // The grid is emptied on every call, including the early return, so it never shows rows
        // from an earlier pairing.
        _preview.Columns.Clear();
        _preview.Rows.Clear();

        // لا مطابقة بلا صفحة وملف قائمين: تسقط معهما المطابقة السابقة.
        if (_sheet is null || _grades is null) { _match = null; return; }

        _match = NoorGradeSheet.Match(_sheet, _grades.Entries, _writeStatuses.Checked);

        _preview.Columns.Add(new DataGridViewTextBoxColumn { Name = "Student", HeaderText = "الهوية", ReadOnly = true, FillWeight = 130 });
        _preview.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "القيمة", ReadOnly = true, FillWeight = 90 });
        _preview.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "النوع", ReadOnly = true, FillWeight = 90 });

        foreach (var item in _match.Writes)
            _preview.Rows.Add(item.StudentId, item.Value, item.IsStatus ? "حالة" : "درجة");

        var notes = new List<string>();
        if (_match.MissingFromFile.Count > 0) notes.Add($"{_match.MissingFromFile.Count} طالباً في نور بلا درجة في الملف");
        if (_match.MissingFromPage.Count > 0) notes.Add($"{_match.MissingFromPage.Count} درجة في الملف بلا طالب في نور");

        var summary = $"سيُكتب {_match.MarkWrites} درجة و{_match.StatusWrites} حالة."
                      + (notes.Count > 0 ? "  تنبيه: " + string.Join("، ", notes) + "." : string.Empty);
        // Gaps on either side turn the status into a warning but do not block writing. The matched
        // values are still listed and can be written.
        Note(summary, success: notes.Count == 0, warning: notes.Count > 0);
    }

    private void UpdateButtons()
    {
        // Writing needs at least one value to write. Saving needs only a match, even one with
        // nothing to write, so a page edited by hand can still be saved from here.
        _write.Enabled = _match?.Writes is { Count: > 0 };
        _save.Enabled = _ready && _match is not null;
    }

    private async Task WriteGradesAsync()
    {
        // Repeats the button conditions so that a click which arrives while the state is changing
        // still does nothing.
        if (!_ready || _match is null || _match.Writes.Count == 0) return;

        var accepted = SrDialog.Confirm(FindForm(), "كتابة الدرجات في نور",
            $"ستُكتب {_match.MarkWrites} درجة و{_match.StatusWrites} حالة في الصفحة المعروضة.",
            "الكتابة تملأ الخانات فقط ولا تحفظ. راجع الصفحة بعينك ثم اضغط «حفظ في نور».");
        if (!accepted) return;

        try
        {
            var script = NoorGradeSheet.BuildWriteScript(_match.Writes);
            var json = await _browser.CoreWebView2.ExecuteScriptAsync(script);
            // The write script is expected to return a JSON text whose optional `missing` array
            // lists the fields it could not find. For example, with 20 writes and 3 missing, the
            // note reports 17 written and 3 failed, and success is false.
            var raw = JsonSerializer.Deserialize<string>(json) ?? string.Empty;

            var missing = 0;
            // An empty result counts as nothing missing.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("missing", out var arr)) missing = arr.GetArrayLength();
            }

            Note(missing == 0
                    ? $"كُتبت {_match.Writes.Count} قيمة. راجع الصفحة ثم اضغط «حفظ في نور»."
                    : $"كُتبت {_match.Writes.Count - missing} قيمة، وتعذّرت {missing} "
                      + "لأن خاناتها لم تعد موجودة — أعد «قراءة الجدول» ثم حاول.",
                success: missing == 0, warning: missing > 0);
        }
        catch (Exception ex)
        {
            Note("تعذّرت الكتابة: " + ex.Message, error: true);
        }
    }

    private async Task SaveInNoorAsync()
    {
        // There is no check on `_match` here because the save button acts on whatever the page
        // holds now.
        if (!_ready) return;

        var accepted = SrDialog.Confirm(FindForm(), "حفظ في نور",
            "سيُضغط زر الحفظ في صفحة نور.",
            "الحفظ يعتمد الدرجات في النظام. تأكّد أن ما في الصفحة صحيح.", danger: true);
        if (!accepted) return;

        try
        {
            var json = await _browser.CoreWebView2.ExecuteScriptAsync(NoorGradeSheet.BuildSaveScript());
            var raw = JsonSerializer.Deserialize<string>(json) ?? string.Empty;
            // Only the exact result "clicked" counts as success. Any other value, including an
            // empty one, tells the user to save manually in Noor.
            Note(raw == "clicked"
                    ? "ضُغط زر الحفظ. تابع رسالة نور في الصفحة للتأكّد."
                    : "لم يُعثر على زر الحفظ في الصفحة — احفظ يدوياً من نور.",
                success: raw == "clicked", warning: raw != "clicked");
        }
        catch (Exception ex)
        {
            Note("تعذّر الحفظ: " + ex.Message, error: true);
        }
    }

    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        // When several flags are set, error wins over warning, and warning wins over success. With
        // none set, the text uses the normal colour.
        _status.ForeColor = error ? ThemeManager.Current.Danger : warning ? ThemeManager.Current.Warning : success ? ThemeManager.Current.Success : ThemeManager.Current.TextPrimary;
    }

    protected override void Dispose(bool disposing)
    {
        // The browser is disposed explicitly before the base page, only on managed disposal.
        if (disposing) _browser.Dispose();
        base.Dispose(disposing);
    }
}

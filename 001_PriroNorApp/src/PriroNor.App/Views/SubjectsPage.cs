/*
 * Shows the subjects as a table and lets the user add, edit or delete one through a toolbar form,
 * with each outcome reported in a status line. Picking a grid row copies that subject into the
 * form and sets _editingId, which decides whether saving adds a new subject or updates the chosen
 * one. Every load, save or delete creates its own database context and a service bound to it, and
 * disposes the context when that step ends. The _binding flag stops the grid's selection events
 * from overwriting the form while the page itself rebuilds or clears the grid.
 */
using PriroNor.App.Views.Common;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Services;

namespace PriroNor.App.Views;

public sealed class SubjectsPage : SrPage
{
    /// <summary>
    /// Called once per load, save or delete; the context lives only for that call through await
    /// using.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    private readonly Func<PriroNorDbContext, SubjectService> _serviceFactory;

    private readonly SrTextBox _code;
    private readonly SrTextBox _name;
    private readonly SrTextBox _maxMark;
    private readonly SrTextBox _passMark;
    private readonly CheckBox _isActive;

    private readonly SrDataGridView _grid;
    private readonly SrLabel _status;

    /// <summary>
    /// Zero means the form holds a new subject; any other value is the Id of the subject loaded
    /// from the grid, and SaveAsync then updates it.
    /// </summary>
    private int _editingId;
    /// <summary>
    /// True while the page changes grid rows or selection itself, so LoadSelectionIntoForm ignores
    /// the SelectionChanged events this raises.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// The rows from the last load; each grid row's Tag holds one of these objects, so IndexOf
    /// finds it by reference.
    /// </summary>
    private List<SubjectRow> _subjects = [];

    public SubjectsPage(Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, SubjectService> serviceFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;

        PageTitle = "المواد";
        PageDescription = "مواد المدرسة ودرجاتها العظمى ودرجات النجاح";

        _code = NewBox("رقم المادة", 120, numeric: true);
        _name = NewBox("اسم المادة", 260);
        _maxMark = NewBox("الدرجة العظمى", 130, numeric: true);
        _passMark = NewBox("درجة النجاح", 130, numeric: true);
        // These defaults are the same values ClearForm restores and SaveAsync falls back to.
        _maxMark.Text = "100";
        _passMark.Text = "50";
        _isActive = new CheckBox
        {
            Text = "مفعّلة",
            AutoSize = true,
            Checked = true,
            Margin = new Padding(0, 10, 16, 0),
        };

        var bar = new PageToolbar();
        bar.Controls.Add(_code);
        bar.Controls.Add(_name);
        bar.Controls.Add(_maxMark);
        bar.Controls.Add(_passMark);
        bar.Controls.Add(_isActive);

        var save = bar.AddButton("حفظ", SrIcon.ListCheck, SrButtonVariant.Primary,
            accent: AccentRole.Success);
        var fresh = bar.AddButton("جديدة", SrIcon.Plus, SrButtonVariant.Secondary,
            accent: AccentRole.Primary);
        var remove = bar.AddButton("حذف", SrIcon.Trash, SrButtonVariant.Secondary,
            accent: AccentRole.Danger);

        _grid = new SrDataGridView { Dock = DockStyle.Fill };
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        var card = new SrCard
        {
            Title = "المواد",
            Subtitle = "اختر مادة من الجدول لتعديلها، أو اكتب بيانات مادة جديدة",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12),
        };
        card.Controls.Add(_grid);

        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Hint,
            AutoSize = false,
            Height = 44,
            TextAlign = ContentAlignment.MiddleRight,
            Text = "اكتب رقم المادة واسمها ثم اضغط حفظ.",
        };

        // The Fill card is added before the bottom status label and the toolbar, so WinForms docks
        // those two first and the card takes the space that is left.
        Controls.Add(card);
        Controls.Add(_status);
        Controls.Add(bar);

        save.Click += async (_, _) => await SaveAsync();
        fresh.Click += (_, _) => ClearForm();
        remove.Click += async (_, _) => await DeleteAsync();
        _grid.SelectionChanged += (_, _) => LoadSelectionIntoForm();
    }

    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Each activation reloads from the database, so the table never shows an older list.
        await ReloadAsync(ct);
    }

    // ───────────────────────────── data

    private async Task ReloadAsync(CancellationToken ct = default)
    {
        // Set before the grid is touched, since clearing and adding rows raises SelectionChanged;
        // the finally block resets it even when loading fails.
        _binding = true;
        try
        {
            await using var db = _dbFactory();
            _subjects = await _serviceFactory(db).GetAllAsync(ct);

            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "Code", HeaderText = "رقم المادة", ReadOnly = true, FillWeight = 100 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "Name", HeaderText = "اسم المادة", ReadOnly = true, FillWeight = 260 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "Max", HeaderText = "العظمى", ReadOnly = true, FillWeight = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "Pass", HeaderText = "النجاح", ReadOnly = true, FillWeight = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { Name = "Active", HeaderText = "مفعّلة", ReadOnly = true, FillWeight = 80 });

            _grid.Rows.Clear();
            foreach (var subject in _subjects)
            {
                // Rows.Add returns the new row's index; the Tag links the row back to its
                // SubjectRow without parsing cell text.
                _grid.Rows[_grid.Rows.Add(subject.Code, subject.Name, subject.MaxMark, subject.PassMark,
                    subject.IsActive ? "نعم" : "لا")].Tag = subject;
            }

            // Leaves no row selected after a reload. _editingId is not reset here, so after an
            // update the next save still targets the same subject until ClearForm runs.
            _grid.ClearSelection();
            _grid.CurrentCell = null;

            Note($"{_subjects.Count} مادة.");
        }
        catch (Exception ex)
        {
            // If GetAllAsync throws, _subjects keeps the previous list.
            Note("تعذّر تحميل المواد: " + ex.Message, error: true);
        }
        finally
        {
            _binding = false;
        }
    }

    private void LoadSelectionIntoForm()
    {
        if (_binding)
            return;

        // With no current row the Tag is null and IndexOf gives -1, so the method returns and the
        // form is left as it is.
        int index = _subjects.IndexOf(_grid.CurrentRow?.Tag as SubjectRow);
        if (index < 0 || index >= _subjects.Count)
            return;

        var subject = _subjects[index];
        _editingId = subject.Id;

        _code.Text = subject.Code.ToString();
        _name.Text = subject.Name;
        // The format "0.##" drops trailing zeros: 100.00 shows as "100" and 50.50 as "50.5".
        _maxMark.Text = subject.MaxMark.ToString("0.##");
        _passMark.Text = subject.PassMark.ToString("0.##");
        _isActive.Checked = subject.IsActive;

        Note($"تُحرَّر «{subject.Name}». اضغط «جديدة» لإضافة مادة بدل التعديل.");
    }

    private void ClearForm()
    {
        _editingId = 0;
        _code.Text = string.Empty;
        _name.Text = string.Empty;
        _maxMark.Text = "100";
        _passMark.Text = "50";
        _isActive.Checked = true;

        // Clearing the selection raises SelectionChanged; the flag keeps the handler from reacting
        // to it.
        _binding = true;
        _grid.ClearSelection();
        _grid.CurrentCell = null;
        _binding = false;
        _code.Focus();
        Note("مادة جديدة: اكتب رقمها واسمها.");
    }

    private async Task SaveAsync()
    {
        // The KeyPress filter still lets through '.' and pasted text, so "1.5" fails to parse here
        // and the save stops.
        if (!int.TryParse(_code.Text.Trim(), out int code))
        {
            Note("رقم المادة يُكتب أرقاماً.", warning: true);
            return;
        }

        // A mark that will not parse falls back without a warning: an empty box gives 100 for the
        // maximum and 50 for the pass mark.
        if (!decimal.TryParse(_maxMark.Text.Trim(), out decimal maxMark))
            maxMark = 100m;
        if (!decimal.TryParse(_passMark.Text.Trim(), out decimal passMark))
            passMark = 50m;

        await using var db = _dbFactory();
        var service = _serviceFactory(db);

        string done;
        if (_editingId == 0)
        {
            var result = await service.AddAsync(code, _name.Text, maxMark, passMark, _isActive.Checked);
            if (result.IsFailure)
            {
                Note(result.Error, error: true);
                return;
            }

            done = $"أُضيفت «{_name.Text.Trim()}».";
            // After an add the form is reset for the next new subject; after an update it keeps
            // the edited subject and its _editingId.
            ClearForm();
        }
        else
        {
            var result = await service.UpdateAsync(_editingId, code, _name.Text, maxMark,
                passMark, _isActive.Checked);
            if (result.IsFailure)
            {
                Note(result.Error, error: true);
                return;
            }

            done = $"حُفظت «{_name.Text.Trim()}».";
        }

        // The status is set after the reload, because ReloadAsync overwrites it with the subject
        // count.
        await ReloadAsync();
        Note(done, success: true);
    }

    private async Task DeleteAsync()
    {
        // Deletes the grid's current row, not the subject held in _editingId.
        int index = _subjects.IndexOf(_grid.CurrentRow?.Tag as SubjectRow);
        if (index < 0 || index >= _subjects.Count)
        {
            Note("اختر مادة من الجدول أولاً.", warning: true);
            return;
        }

        var subject = _subjects[index];
        // Cancelling returns before any database context is created.
        if (!SrDialog.Confirm(FindForm(), "حذف مادة",
            $"سيُحذف «{subject.Name}» ({subject.Code}).",
            "المواد التي لها درجات مرصودة لا تُحذف — أوقف تفعيلها بدلاً من ذلك.",
            danger: true))
        {
            return;
        }

        await using var db = _dbFactory();
        var result = await _serviceFactory(db).DeleteAsync(subject.Id);

        if (result.IsFailure)
        {
            Note(result.Error, error: true);
            return;
        }

        // ClearForm runs first so _editingId no longer holds the deleted subject's Id.
        ClearForm();
        await ReloadAsync();
        Note($"حُذفت «{subject.Name}».", success: true);
    }

    // ───────────────────────────── ui

    private static SrTextBox NewBox(string placeholder, int width, bool numeric = false)
    {
        var box = new SrTextBox
        {
            PlaceholderText = placeholder,
            Width = width,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8),
        };

        if (numeric)
        {
            // Allows digits, '.' and control keys such as Backspace, and drops every other typed
            // character; it does not limit how many dots are typed.
            box.KeyPress += (_, e) =>
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
                    e.Handled = true;
            };
        }

        return box;
    }

    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        // Error takes precedence over warning and warning over success: Note(m, success: true,
        // error: true) uses the Danger colour.
        _status.ForeColor = error
            ? ThemeManager.Current.Danger
            : warning
                ? ThemeManager.Current.Warning
                : success
                    ? ThemeManager.Current.Success
                    : ThemeManager.Current.TextPrimary;
    }
}

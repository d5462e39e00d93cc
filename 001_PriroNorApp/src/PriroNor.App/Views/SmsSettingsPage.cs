/*
 * A WinForms settings page for outgoing SMS, split into three tab panels: provider configuration,
 * editable message templates, and a log of sent messages. Each action opens its own database
 * context through _dbFactory, wraps it in an SmsService through _serviceFactory, and disposes it
 * when the action ends, so the page keeps no long-lived context. ReloadAsync runs whenever the
 * page is activated or refresh is pressed; it pushes settings into the fields through Bind and
 * fills both grids. Read turns the fields back into an SmsSettings for saving, test sending and
 * balance checks. A _binding flag mutes the preset and template-selection handlers while code
 * fills fields and grids, and every outcome is reported through one status label via Note.
 */
using System.Drawing;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Layout;
using PriroNor.Controls.Theming;
using PriroNor.Data;
using PriroNor.Domain.Abstractions;
using PriroNor.Domain.Entities;
using PriroNor.Services.Messaging;
using PriroNor.App.Views.Common;

namespace PriroNor.App.Views;

/// <summary>إعدادات رسائل الجوال: مزوّد الخدمة، القوالب، السجلّ.</summary>
public sealed class SmsSettingsPage : SrPage
{
    /// <summary>
    /// Each call yields a new context; every caller holds it with await using, so it is disposed
    /// when that one operation finishes.
    /// </summary>
    private readonly Func<PriroNorDbContext> _dbFactory;
    /// <summary>
    /// Builds a service over a given context; the service is only used while that context is alive.
    /// </summary>
    private readonly Func<PriroNorDbContext, SmsService> _serviceFactory;

    /// <summary>
    /// Tab indexes 0, 1 and 2 map to the provider, templates and log panels in ShowTabAsync, so the
    /// AddTab order below must stay in step with that method.
    /// </summary>
    private readonly SrTabStrip _tabs;
    private readonly Panel _providerTab;
    private readonly Panel _templatesTab;
    private readonly Panel _logTab;

    // مزوّد الرسائل
    private readonly CheckBox _enabled;
    private readonly SrComboBox _preset;
    private readonly SrTextBox _providerName;
    private readonly SrTextBox _sendUrl;
    private readonly SrComboBox _method;
    private readonly SrComboBox _bodyFormat;
    private readonly SrTextBox _bodyTemplate;
    private readonly SrTextBox _headers;
    private readonly SrTextBox _username;
    private readonly SrTextBox _password;
    private readonly SrTextBox _senderName;
    private readonly SrTextBox _balanceUrl;
    private readonly SrTextBox _countryCode;
    private readonly SrTextBox _successMarker;
    private readonly SrTextBox _testNumber;
    private readonly NumericUpDown _quietFrom;
    private readonly NumericUpDown _quietTo;
    private readonly SrLabel _presetNote;

    // القوالب
    private readonly SrDataGridView _templateGrid;
    private readonly SrTextBox _templateTitle;
    private readonly SrTextBox _templateBody;
    private readonly SrLabel _templatePreview;
    private readonly SrButton _saveTemplate;
    /// <summary>
    /// Zero means no template is being edited. OnTemplateSelected sets it and BindTemplates clears
    /// it, and SaveTemplateAsync refuses to save while it is zero.
    /// </summary>
    private int _editingTemplateId;

    // السجلّ
    private readonly SrDataGridView _logGrid;

    private readonly SrLabel _status;
    /// <summary>
    /// True while Bind, BindTemplates or BindLog fill controls from code. ApplyPreset and
    /// OnTemplateSelected return early while it is set, so loading a stored preset index does not
    /// overwrite loaded fields with preset defaults, and refilling the grid does not start an edit.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Grid rows carry these same instances in their Tag, which lets IndexOf find a row's template
    /// by reference. Every reload replaces the list and rebinds the grid together.
    /// </summary>
    private List<SmsTemplate> _templates = new();

    /// <summary>
    /// The constructor only builds controls, lays out the three panels and wires events. No data is
    /// loaded here; it arrives with OnActivatedAsync.
    /// </summary>
    public SmsSettingsPage(
        Func<PriroNorDbContext> dbFactory,
        Func<PriroNorDbContext, SmsService> serviceFactory)
    {
        _dbFactory = dbFactory;
        _serviceFactory = serviceFactory;

        PageTitle = "إعدادات الرسائل";
        PageDescription = "مزوّد الرسائل النصية وقوالبها وسجلّ ما أُرسل";

        _tabs = new SrTabStrip { Dock = DockStyle.Top };
        _tabs.AddTab("المزوّد", SrIcon.Mobile);
        _tabs.AddTab("القوالب", SrIcon.Pen2);
        _tabs.AddTab("السجلّ", SrIcon.List);

        // ===== لحقول المزوّد =====
        _enabled = NewCheck("تفعيل إرسال الرسائل");
        _preset = NewCombo("إعداد جاهز");
        // The combo holds the preset objects in the order of SmsProviderPresets.All, and Bind maps
        // a stored code to an index in that same sequence, so both orders must match.
        foreach (var p in SmsProviderPresets.All) _preset.Items.Add(p);

        _providerName = NewText("اسم المزوّد كما تعرفه");
        _sendUrl = NewText("https://…/sendsms?user={user}&pass={pass}&to={to}&message={msg}");
        _method = NewCombo("طريقة الطلب");
        _method.Items.AddRange(new object[] { "GET", "POST" });
        _bodyFormat = NewCombo("صيغة الجسم");
        _bodyFormat.Items.AddRange(new object[] { "حقول نموذج", "JSON" });
        _bodyTemplate = NewText("قالب جسم الطلب لـ POST");
        _bodyTemplate.Multiline = true; _bodyTemplate.Height = 64;
        _headers = NewText("ترويسات إضافية — سطر لكل ترويسة: الاسم: القيمة");
        _headers.Multiline = true; _headers.Height = 56;
        _username = NewText("اسم المستخدم لدى المزوّد");
        _password = NewText("كلمة المرور أو مفتاح الواجهة");
        _password.UseSystemPasswordChar = true;
        _senderName = NewText("اسم المرسِل المعتمد");
        _balanceUrl = NewText("رابط الاستعلام عن الرصيد (اختياري)");
        // The placeholder matches the fallback that Read stores when this field is left blank.
        _countryCode = NewText("966");
        _successMarker = NewText("نصّ يدلّ على نجاح الإرسال في ردّ المزوّد (اختياري)");
        _testNumber = NewText("05xxxxxxxx");
        _quietFrom = NewHour();
        _quietTo = NewHour();
        _presetNote = new SrLabel
        {
            Role = SrTextRole.Caption,
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "اختر إعداداً جاهزاً ثم عدّله بما في توثيق مزوّدك.",
        };

        // بطاقة المزوّد
        SrCard providerCard = BuildProviderCard();

        // بطاقة العناصر النائبة
        var hintCard = new SrCard
        {
            Title = "العناصر النائبة",
            Subtitle = "تُستبدل بقيمها لحظة الإرسال",
            Dock = DockStyle.Bottom,
            Height = 126,
            Padding = new Padding(12, 56, 12, 12),
            Margin = new Padding(0, 12, 0, 0),
        };
        var hint = new SrLabel
        {
            Dock = DockStyle.Fill,
            Role = SrTextRole.Body,
            AutoSize = false,
            Text = "في الرابط وفي جسم الطلب:"
                + "  {user} اسم المستخدم"
                + "  ·  {pass} كلمة المرور"
                + " ·  {sender} اسم المرسِل"
                + "  ·  {to} رقم الجوال"
                + "  ·  {msg} نصّ الرسالة."
                + Environment.NewLine
                + "تُرمَّز تلقائياً حين تقع داخل رابط، ولا تحتاج ترميزاً يدوياً.",
        };
        hintCard.Controls.Add(hint);

        // AutoScrollMinSize makes the panel scroll when it is shorter than 700 pixels instead of
        // squeezing the cards.
        _providerTab = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, AutoScrollMinSize = new Size(0, 700) };
        // WinForms applies docking in reverse order of the Controls collection. Adding the Fill
        // card before the Bottom card lets the hint card claim its strip first, and the provider
        // card fills what remains.
        _providerTab.Controls.Add(providerCard);
        _providerTab.Controls.Add(hintCard);

        // ===== القوالب =====
        _templateGrid = new SrDataGridView { Dock = DockStyle.Fill };
        _templateGrid.ReadOnly = true;
        _templateGrid.AllowUserToAddRows = false;
        _templateGrid.AutoSizeColumnsMode =
            DataGridViewAutoSizeColumnsMode.Fill;
        _templateGrid.MultiSelect = false;
        _templateGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        var gridCard = new SrCard
        {
            Title = "قوالب الرسائل",
            Subtitle = "اختر قالباً لتعديل نصّه",
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 64, 10, 10),
        };
        gridCard.Controls.Add(_templateGrid);

        _templateTitle = NewText("عنوان القالب");
        _templateBody = NewText("نصّ الرسالة");
        _templateBody.Multiline = true; _templateBody.Height = 96;
        _templatePreview = new SrLabel
        {
            Role = SrTextRole.Caption,
            Dock = DockStyle.Fill,
            AutoSize = false,
            Text = "معاينة الرسالة تظهر هنا.",
        };
        var editor = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 4,
            BackColor = Color.Transparent,
        };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        editor.Controls.Add(NewCaption("العنوان"), 0, 0);
        editor.Controls.Add(_templateTitle, 1, 0);
        editor.Controls.Add(NewCaption("النصّ"), 0, 1);
        editor.Controls.Add(_templateBody, 1, 1);
        editor.Controls.Add(NewCaption("المعاينة"), 0, 2);
        editor.Controls.Add(_templatePreview, 1, 2);
        _saveTemplate = new SrButton
        {
            Text = "حفظ القالب",
            Glyph = SrIcon.Save,
            Variant = SrButtonVariant.Primary,
            Role = AccentRole.Success,
            Height = 38,
            AutoSize = true,
        };
        _saveTemplate.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _saveTemplate.Padding = new Padding(16, 0, 16, 0);
        _saveTemplate.Enabled = false;
        editor.Controls.Add(_saveTemplate, 1, 3);

        var editCard = new SrCard
        {
            Title = "تحرير القالب",
            Subtitle = "استخدم العناصر النائبة نفسها: {student} {grade} {school} {date} …",
            Dock = DockStyle.Bottom,
            Height = 340,
            Padding = new Padding(12, 64, 12, 12),
            Margin = new Padding(0, 12, 0, 0),
        };
        editCard.Controls.Add(editor);

        // Starts hidden; only the provider panel shows until the user picks another tab.
        _templatesTab = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent, AutoScrollMinSize = new Size(0, 600) };
        _templatesTab.Controls.Add(gridCard);
        _templatesTab.Controls.Add(editCard);

        // ===== السجلّ =====
        _logGrid = new SrDataGridView { Dock = DockStyle.Fill };
        _logGrid.ReadOnly = true;
        _logGrid.AllowUserToAddRows = false;
        _logGrid.AutoSizeColumnsMode =
            DataGridViewAutoSizeColumnsMode.Fill;
        _logGrid.MultiSelect = false;
        _logGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        var logCard = new SrCard
        {
            Title = "سجلّ الرسائل",
            Subtitle = "ما أُرسل ونصّه وردّ المزوّد — دليل الإشعار عند الحاجة",
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 64, 10, 10),
        };
        logCard.Controls.Add(_logGrid);

        _logTab = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.Transparent };
        _logTab.Controls.Add(logCard);

        // ===== شريط الإجراءات =====
        var toolbar = new PageToolbar();
        SrButton saveButton = toolbar.AddButton("حفظ الإعدادات", SrIcon.Save, SrButtonVariant.Primary, AccentRole.Success);
        SrButton testButton = toolbar.AddButton("رسالة تجريبية", SrIcon.PaperPlane, SrButtonVariant.Primary, AccentRole.Info);
        SrButton balanceButton = toolbar.AddButton("الرصيد", SrIcon.Coins, SrButtonVariant.Ghost, AccentRole.Info);
        SrButton seedButton = toolbar.AddButton("القوالب الافتراضية", SrIcon.Wand, SrButtonVariant.Ghost, AccentRole.Accent);
        SrButton reload = toolbar.AddButton("تحديث", SrIcon.Refresh, SrButtonVariant.Outline, AccentRole.Accent);
        _status = new SrLabel
        {
            Dock = DockStyle.Bottom,
            Role = SrTextRole.Body,
            AutoSize = false,
            Height = 46,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "الإرسال معطَّل حتى تُضبط بيانات المزوّد وتُفعّله.",
        };

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        // All three panels fill the same area; ShowTabAsync makes exactly one of them visible.
        content.Controls.Add(_logTab);
        content.Controls.Add(_templatesTab);
        content.Controls.Add(_providerTab);

        // The Fill content is added first, so the status bar, toolbar and tab strip dock around
        // it. The tab strip is added last and takes the topmost position.
        Controls.Add(content);
        Controls.Add(_status);
        Controls.Add(toolbar);
        Controls.Add(_tabs);

        // The async lambda becomes a fire-and-forget event handler, which is why ShowTabAsync
        // catches its own exceptions.
        _tabs.SelectedIndexChanged += async (_, _) => await ShowTabAsync(_tabs.SelectedIndex);
        _preset.SelectedIndexChanged += (_, _) => ApplyPreset();
        // This also fires while Bind sets the method, which is harmless because UpdateFieldStates
        // only toggles Enabled.
        _method.SelectedIndexChanged += (_, _) => UpdateFieldStates();
        _templateGrid.SelectionChanged += (_, _) => OnTemplateSelected();
        // This fires when OnTemplateSelected loads a body as well as when the user types, so the
        // preview follows both.
        _templateBody.TextChanged += (_, _) => UpdateTemplatePreview();

        saveButton.Click += async (_, _) => await SaveAsync();
        testButton.Click += async (_, _) => await SendTestAsync();
        balanceButton.Click += async (_, _) => await CheckBalanceAsync();
        seedButton.Click += async (_, _) => await SeedTemplatesAsync();
        reload.Click += async (_, _) => await ReloadAsync();
        _saveTemplate.Click += async (_, _) => await SaveTemplateAsync();
    }

    public override async Task OnActivatedAsync(CancellationToken ct = default)
    {
        // Reloading on every activation discards any unsaved edits still in the fields.
        await ReloadAsync(ct);
    }

    /// <summary>بطاقة مزوّد الرسائل.</summary>
    private SrCard BuildProviderCard()
    {
        // لوحة الحقول بشبكة من أربعة أعمدة: عنوان ثابت العرض ثم حقل في كل نصف،
        // وتمتدّ الحقول الطويلة كالروابط والقوالب على عرض البطاقة.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 9,
            AutoScroll = true,
            BackColor = Color.Transparent,
        };
        // There are fixed 120-pixel caption columns at 0 and 2, and the two field columns split
        // the remaining width evenly. The nine row heights add up to 452 pixels.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));

        // الصف 0: التفعيل والإعداد الجاهز
        table.Controls.Add(_enabled, 1, 0);
        table.Controls.Add(NewCaption("إعداد جاهز"), 2, 0);
        table.Controls.Add(_preset, 3, 0);

        // الصف 1: ملاحظة الإعداد الجاهز
        table.Controls.Add(_presetNote, 1, 1);
        // A span of 3 covers columns 1 through 3, so the note runs from the first field column to
        // the right edge.
        table.SetColumnSpan(_presetNote, 3);

        // الصف 2: اسم المزوّد والمرسِل
        table.Controls.Add(NewCaption("اسم المزوّد"), 0, 2);
        table.Controls.Add(_providerName, 1, 2);
        table.Controls.Add(NewCaption("اسم المرسِل"), 2, 2);
        table.Controls.Add(_senderName, 3, 2);

        // الصف 3: رابط الإرسال
        table.Controls.Add(NewCaption("رابط الإرسال"), 0, 3);
        table.Controls.Add(_sendUrl, 1, 3);
        // Long inputs such as the URL, body template and headers span three columns for the same
        // reason.
        table.SetColumnSpan(_sendUrl, 3);

        // الصف 4: الطريقة والصيغة
        table.Controls.Add(NewCaption("طريقة الطلب"), 0, 4);
        table.Controls.Add(_method, 1, 4);
        table.Controls.Add(NewCaption("صيغة الجسم"), 2, 4);
        table.Controls.Add(_bodyFormat, 3, 4);

        // الصف 5: قالب الجسم
        table.Controls.Add(NewCaption("جسم الطلب"), 0, 5);
        table.Controls.Add(_bodyTemplate, 1, 5);
        table.SetColumnSpan(_bodyTemplate, 3);

        // الصف 6: الترويسات
        table.Controls.Add(NewCaption("ترويسات"), 0, 6);
        table.Controls.Add(_headers, 1, 6);
        table.SetColumnSpan(_headers, 3);

        // الصف 7: بيانات الدخول
        table.Controls.Add(NewCaption("اسم المستخدم"), 0, 7);
        table.Controls.Add(_username, 1, 7);
        table.Controls.Add(NewCaption("كلمة المرور"), 2, 7);
        table.Controls.Add(_password, 3, 7);

        // الصف 8: الدولة والتجربة والحظر الهادئ
        var countryAndQuietRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 8,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
        };
        // The seven fixed columns add up to 690 pixels. The test-number column, the only
        // percentage column, gets whatever width is left. For example, a 1000-pixel row leaves it
        // 310.
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        countryAndQuietRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        countryAndQuietRow.Controls.Add(NewCaption("مفتاح الدولة"), 0, 0);
        countryAndQuietRow.Controls.Add(_countryCode, 1, 0);
        countryAndQuietRow.Controls.Add(NewCaption("رقم التجربة"), 2, 0);
        countryAndQuietRow.Controls.Add(_testNumber, 3, 0);
        countryAndQuietRow.Controls.Add(NewCaption("إمساك من"), 4, 0);
        countryAndQuietRow.Controls.Add(_quietFrom, 5, 0);
        countryAndQuietRow.Controls.Add(NewCaption("إلى"), 6, 0);
        countryAndQuietRow.Controls.Add(_quietTo, 7, 0);
        table.Controls.Add(countryAndQuietRow, 0, 8);
        // The nested row spans all four outer columns, so its own eight columns set the layout
        // here instead of the caption/field grid.
        table.SetColumnSpan(countryAndQuietRow, 4);

        var card = new SrCard
        {
            Title = "مزوّد الرسائل النصية",
            Subtitle = "أدخل بيانات مزوّدك كما وردت في توثيقه، ثم جرّبها برسالة تجريبية",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 64, 12, 12),
        };
        // The table is added before the Bottom-docked balance bar, so the bar keeps its 46 pixels
        // and the table fills the rest of the card.
        card.Controls.Add(table);

        // رابط الرصيد وعلامة النجاح في شريط أسفل البطاقة
        var balanceBar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Color.Transparent,
        };
        balanceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        balanceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        balanceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        balanceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        balanceBar.Controls.Add(NewCaption("رابط الرصيد"), 0, 0);
        balanceBar.Controls.Add(_balanceUrl, 1, 0);
        balanceBar.Controls.Add(NewCaption("علامة النجاح"), 2, 0);
        balanceBar.Controls.Add(_successMarker, 3, 0);
        card.Controls.Add(balanceBar);

        return card;
    }

    // ==================== التحميل والربط ====================

    private async Task ReloadAsync(CancellationToken ct = default)
    {
        try
        {
            // A single context serves all three loads below, and it is disposed when the try block
            // exits, including on failure.
            await using var db = _dbFactory();
            SmsService service = _serviceFactory(db);
            SmsSettings s = await service.GetSettingsAsync(ct);
            // Settings are bound before templates and the log. A failure in a later load leaves
            // the provider fields filled but the grids showing their previous contents.
            Bind(s);

            _templates = await service.GetTemplatesAsync(ct);
            BindTemplates();

            // Passes 200, the same value the test-send and log-tab paths use when they refresh the
            // log.
            List<SmsLogRow> log = await service.GetLogAsync(200, ct);
            BindLog(log);

            // When the provider name is blank, FirstNonEmpty falls back to the generic label
            // inside the guillemets.
            Note(s.IsEnabled
                ? "الإرسال مفعّل عبر «" + FirstNonEmpty(s.ProviderName, "مزوّد غير مسمّى") + "»."
                : "الإرسال معطَّل. اضبط بيانات المزوّد ثم فعّله.", success: s.IsEnabled);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown while creating the context, ends up here and is
            // shown as an error.
            Note("تعذّر التحميل: " + ex.Message, warning: false, error: true);
        }
    }

    private void Bind(SmsSettings s)
    {
        _binding = true;
        try
        {
            _enabled.Checked = s.IsEnabled;
            // Matches the stored provider code against the presets. Setting SelectedIndex raises
            // ApplyPreset, which returns at once because _binding is true, so the stored fields
            // are not replaced by preset values.
            int idx = SmsProviderPresets.All.ToList().FindIndex(p => p.Code == s.ProviderCode);
            // An unknown or empty stored code gives -1 and falls back to the first preset. Only
            // the combo changes; the fields below still come from the stored settings.
            _preset.SelectedIndex = idx >= 0 ? idx : 0;
            _providerName.Text = s.ProviderName;
            _sendUrl.Text = s.SendUrl;
            // Any method other than Post shows as GET at index 0, mirroring how Read maps index 1
            // back to Post.
            _method.SelectedIndex = s.Method == SmsHttpMethod.Post ? 1 : 0;
            _bodyFormat.SelectedIndex = s.BodyFormat == SmsBodyFormat.Json ? 1 : 0;
            _bodyTemplate.Text = s.BodyTemplate ?? string.Empty;
            _headers.Text = s.Headers ?? string.Empty;
            _username.Text = s.Username ?? string.Empty;
            _password.Text = s.Password ?? string.Empty;
            _senderName.Text = s.SenderName ?? string.Empty;
            _balanceUrl.Text = s.BalanceUrl ?? string.Empty;
            _countryCode.Text = s.CountryCode;
            _successMarker.Text = s.SuccessMarker ?? string.Empty;
            _testNumber.Text = s.TestNumber ?? string.Empty;
            // NumericUpDown throws if Value lies outside Minimum to Maximum (0 to 23 from
            // NewHour), so stored hours are clamped first. For example, 25 becomes 23 and -1
            // becomes 0.
            _quietFrom.Value = Math.Clamp(s.QuietFromHour, 0, 23);
            _quietTo.Value = Math.Clamp(s.QuietToHour, 0, 23);
        }
        finally
        {
            _binding = false;
        }
        // Runs after the flag is cleared so the body-format and body-template fields are enabled
        // to match the bound method.
        UpdateFieldStates();
    }

    /// <summary>
    /// This is the inverse of Bind. Optional text fields are trimmed and blanks become null, while
    /// the provider name and send URL are only trimmed and can stay empty strings.
    /// </summary>
    private SmsSettings Read()
    {
        return new SmsSettings
        {
            IsEnabled = _enabled.Checked,
            ProviderCode = (_preset.SelectedItem as SmsProviderPreset)?.Code ?? SmsProviderPresets.CustomCode,
            ProviderName = _providerName.Text.Trim(),
            SendUrl = _sendUrl.Text.Trim(),
            Method = _method.SelectedIndex == 1 ? SmsHttpMethod.Post : SmsHttpMethod.Get,
            BodyFormat = _bodyFormat.SelectedIndex == 1 ? SmsBodyFormat.Json : SmsBodyFormat.FormFields,
            BodyTemplate = NullIfBlank(_bodyTemplate.Text),
            Headers = NullIfBlank(_headers.Text),
            Username = NullIfBlank(_username.Text),
            Password = NullIfBlank(_password.Text),
            SenderName = NullIfBlank(_senderName.Text),
            BalanceUrl = NullIfBlank(_balanceUrl.Text),
            CountryCode = NullIfBlank(_countryCode.Text) ?? "966",
            SuccessMarker = NullIfBlank(_successMarker.Text),
            TestNumber = NullIfBlank(_testNumber.Text),
            QuietFromHour = (int)_quietFrom.Value,
            QuietToHour = (int)_quietTo.Value,
        };
    }

    // ==================== الحفظ والاختبار ====================

    private async Task SaveAsync()
    {
        try
        {
            await using var db = _dbFactory();
            // The values come straight from the form, so whatever is on screen is what gets saved.
            // A failed Result shows its Error and stops.
            Result r = await _serviceFactory(db).SaveSettingsAsync(Read());
            if (r.IsFailure) { Note(r.Error, error: true); return; }
            Note(_enabled.Checked
                ? "حُفظت الإعدادات والإرسال مفعّل. جرّب «رسالة تجريبية» للتأكّد."
                : "حُفظت الإعدادات. الإرسال ما زال معطَّلاً.", success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّر الحفظ: " + ex.Message, error: true);
        }
    }

    private async Task SendTestAsync()
    {
        // Uses the current, possibly unsaved form values, so a test can try settings before they
        // are saved.
        SmsSettings s = Read();
        // If the confirmation is declined, nothing is sent. When no test number is entered, the
        // dialog shows a generic phrase instead of a number.
        if (!SrDialog.Confirm(FindForm(), "رسالة تجريبية",
            "ستُرسل رسالة فعلية إلى " + (s.TestNumber ?? "الرقم المدخل") + ".",
            "الرسالة تُحتسب من رصيدك لدى المزوّد، ويُعرض ردّه كما ورد لتتحقّق من صحة الإعدادات.")) return;

        Cursor = Cursors.WaitCursor;
        Note("جارٍ الإرسال…");
        try
        {
            await using var db = _dbFactory();
            // The test number from the form is passed as is and may be null.
            Result<string> r = await _serviceFactory(db).SendTestAsync(s, s.TestNumber);
            if (r.IsFailure) { Note("فشل الإرسال: " + r.Error, error: true); return; }
            Note("أُرسلت. ردّ المزوّد: " + r.Value, success: true);

            // Reuses the same context to refresh the log so the new entry shows at once. This runs
            // only after a successful send.
            List<SmsLogRow> log = await _serviceFactory(db).GetLogAsync(200);
            BindLog(log);
        }
        catch (Exception ex)
        {
            Note("تعذّر الإرسال: " + ex.Message, error: true);
        }
        finally
        {
            // Runs in finally, so the cursor is restored even after the early return on failure.
            Cursor = Cursors.Default;
        }
    }

    private async Task CheckBalanceAsync()
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            await using var db = _dbFactory();
            // Like the test send, this checks the balance with the unsaved form values.
            Result<string> r = await _serviceFactory(db).CheckBalanceAsync(Read());
            // A failed balance query is shown as a warning rather than an error, while a thrown
            // exception is still shown as an error.
            if (r.IsFailure) { Note(r.Error, warning: true); return; }
            Note("الرصيد لدى المزوّد: " + r.Value, success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّر الاستعلام: " + ex.Message, error: true);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private async Task SeedTemplatesAsync()
    {
        try
        {
            await using var db = _dbFactory();
            SmsService service = _serviceFactory(db);
            // The count drives the message below: zero produces the "all defaults already present"
            // text.
            int added = await service.SeedTemplatesAsync();
            _templates = await service.GetTemplatesAsync();
            // Rebinding also resets the selection and _editingTemplateId, so no template stays in
            // edit mode after seeding.
            BindTemplates();
            Note(added == 0
                ? "القوالب الافتراضية موجودة كلّها — لم يُضف شيء."
                : $"أُضيف {added} قالباً افتراضياً.", success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّرت التهيئة: " + ex.Message, error: true);
        }
    }

    // ==================== القوالب ====================

    private void BindTemplates()
    {
        _binding = true;
        try
        {
            // Columns are rebuilt on every call so repeated binds do not stack duplicate columns.
            _templateGrid.Columns.Clear();
            AddColumn(_templateGrid, "الرمز", 120);
            AddColumn(_templateGrid, "العنوان", 220);
            AddColumn(_templateGrid, "النصّ", 460);
            AddColumn(_templateGrid, "مفعّل", 80);

            _templateGrid.Rows.Clear();
            foreach (SmsTemplate t in _templates)
            {
                // Rows.Add returns the new row's index, which is used to attach the template
                // object as the row's Tag for later lookup.
                _templateGrid.Rows[_templateGrid.Rows.Add(t.Code, t.Title, t.Body, t.IsEnabled ? "نعم" : "لا")].Tag = t;
            }
            // Clearing the selection and the current cell leaves no template chosen. _binding
            // keeps the resulting SelectionChanged events from reaching OnTemplateSelected.
            _templateGrid.ClearSelection();
            _templateGrid.CurrentCell = null;
        }
        finally
        {
            _binding = false;
        }

        // The title and body boxes keep their text, but saving stays disabled until a row is
        // picked again.
        _editingTemplateId = 0;
        _saveTemplate.Enabled = false;
    }

    private void OnTemplateSelected()
    {
        if (_binding) return;

        // Resolves the row's Tag by reference in _templates. A missing current row or Tag gives
        // -1.
        int row = _templates.IndexOf(_templateGrid.CurrentRow?.Tag as SmsTemplate);
        if (row < 0 || row >= _templates.Count)
        {
            _editingTemplateId = 0;
            _saveTemplate.Enabled = false;
            return;
        }

        SmsTemplate t = _templates[row];
        _editingTemplateId = t.Id;
        _templateTitle.Text = t.Title;
        // Setting the body raises TextChanged and so refreshes the preview. The explicit call
        // below covers the case where the new body equals the old text and no event fires.
        _templateBody.Text = t.Body;
        _saveTemplate.Enabled = true;
        UpdateTemplatePreview();
    }

    private void UpdateTemplatePreview()
    {
        // Fixed sample values stand in for real data so the preview shows how placeholders will
        // look once filled.
        var tokens = new SmsTokens
        {
            Student = "سالم فهد الراشد",
            Grade = "الأول المتوسط",
            Classroom = "1",
            School = "المتوسطة النموذجية",
            Degree = "الدرجة الثالثة",
            Violation = "الاعتداء اللفظي",
            Action = "إنذار كتابي",
            Deduction = "3",
            Date = DateTime.Today.ToString("yyyy/MM/dd"),
            Days = "5",
            Message = "نصّ الرسالة",
        };
        string rendered = SmsService.Render(_templateBody.Text, tokens);
        // The count uses string Length, meaning UTF-16 code units. For example, a 70-unit result
        // is shown with "(70 حرفاً)" on a second line.
        _templatePreview.Text = rendered.Length == 0
            ? "معاينة الرسالة تظهر هنا."
            : rendered + "\n(" + rendered.Length + " حرفاً)";
    }

    private async Task SaveTemplateAsync()
    {
        // The current row is resolved again rather than relying on _editingTemplateId alone. Both
        // must point to a template before anything is saved.
        int row = _templates.IndexOf(_templateGrid.CurrentRow?.Tag as SmsTemplate);
        if (_editingTemplateId == 0 || row < 0 || row >= _templates.Count)
        {
            Note("اختر قالباً من الجدول أولاً.", warning: true);
            return;
        }

        SmsTemplate original = _templates[row];

        try
        {
            await using var db = _dbFactory();
            SmsService service = _serviceFactory(db);

            // Only Title and Body come from the editor, untrimmed. Code, IsEnabled and SortOrder
            // are copied from the loaded template so they are kept unchanged.
            var edited = new SmsTemplate
            {
                Id = _editingTemplateId,
                Code = original.Code,
                Title = _templateTitle.Text,
                Body = _templateBody.Text,
                IsEnabled = original.IsEnabled,
                SortOrder = original.SortOrder,
            };
            Result<int> r = await service.SaveTemplateAsync(edited);
            if (r.IsFailure) { Note(r.Error, error: true); return; }

            // After a successful save, templates are reloaded from the store, and the grid
            // selection and edit state are reset.
            _templates = await service.GetTemplatesAsync();
            BindTemplates();
            // The title box still holds the edited text after rebinding, so it can name the saved
            // template.
            Note("حُفظ قالب «" + _templateTitle.Text + "».", success: true);
        }
        catch (Exception ex)
        {
            Note("تعذّر الحفظ: " + ex.Message, error: true);
        }
    }

    // ==================== السجلّ ====================

    private void BindLog(List<SmsLogRow> rows)
    {
        _binding = true;
        try
        {
            _logGrid.Columns.Clear();
            AddColumn(_logGrid, "التاريخ", 130);
            AddColumn(_logGrid, "الطالب", 220);
            AddColumn(_logGrid, "الجوال", 130);
            AddColumn(_logGrid, "النصّ", 420);
            AddColumn(_logGrid, "الحالة", 90);
            AddColumn(_logGrid, "ردّ المزوّد", 260);

            _logGrid.Rows.Clear();
            foreach (SmsLogRow r in rows)
            {
                // A row with no send time shows a dash. Otherwise the UTC time is converted to
                // local time before formatting.
                string time = r.SentAtUtc is { } when ? when.ToLocalTime().ToString("yyyy/MM/dd HH:mm") : "—";
                // Any status other than Sent or Failed is shown as pending.
                string status = r.Status switch
                {
                    SmsStatus.Sent => "أُرسلت",
                    SmsStatus.Failed => "فشلت",
                    _ => "قيد الإرسال",
                };

                // Log rows get no Tag; the grid is display-only.
                _logGrid.Rows.Add(time, r.StudentName ?? "—", r.PhoneNumber, r.Body, status, r.ProviderResponse ?? "—");
            }
            _logGrid.ClearSelection();
            _logGrid.CurrentCell = null;
        }
        finally
        {
            _binding = false;
        }
    }

    // ==================== التبويبات ====================

    private async Task ShowTabAsync(int index)
    {
        // The three flags are exclusive, so exactly one panel is visible for indexes 0 to 2.
        _providerTab.Visible = index == 0;
        _templatesTab.Visible = index == 1;
        _logTab.Visible = index == 2;

        // Only the log tab fetches fresh data on each switch. The provider and template panels
        // keep whatever they already show.
        if (index != 2) return;

        try
        {
            await using var db = _dbFactory();
            List<SmsLogRow> log = await _serviceFactory(db).GetLogAsync(200);
            BindLog(log);
        }
        catch (Exception ex)
        {
            Note("تعذّر تحميل السجلّ: " + ex.Message, error: true);
        }
    }

    private void ApplyPreset()
    {
        // Returns early while Bind is setting the stored preset, so loaded values are not
        // replaced.
        if (_binding) return;

        SmsProviderPreset? p = _preset.SelectedItem as SmsProviderPreset;
        if (p is null) return;

        _presetNote.Text = p.Note;
        // The custom preset only updates the note and field states and leaves every entered value
        // in place.
        if (p.Code == SmsProviderPresets.CustomCode) { UpdateFieldStates(); return; }

        // Only the endpoint-related fields are overwritten. Username, password, sender name,
        // country code, test number and quiet hours are kept across preset changes.
        _providerName.Text = p.Name;
        _sendUrl.Text = p.SendUrl;
        // Setting the method here also raises its SelectedIndexChanged handler, so field states
        // update before the explicit call below.
        _method.SelectedIndex = p.Method == SmsHttpMethod.Post ? 1 : 0;
        _bodyFormat.SelectedIndex = p.BodyFormat == SmsBodyFormat.Json ? 1 : 0;
        _bodyTemplate.Text = p.BodyTemplate ?? string.Empty;
        _headers.Text = p.Headers ?? string.Empty;
        _balanceUrl.Text = p.BalanceUrl ?? string.Empty;
        _successMarker.Text = p.SuccessMarker ?? string.Empty;
        UpdateFieldStates();
    }

    private void UpdateFieldStates()
    {
        // The body format and body template are only editable for POST, index 1.
        bool post = _method.SelectedIndex == 1;
        _bodyFormat.Enabled = post;
        _bodyTemplate.Enabled = post;
    }

    // ==================== مساعدات ====================

    private static void AddColumn(SrDataGridView grid, string header, int width)
    {
        // In Fill mode the width acts as a relative weight. For example, in the template grid 120
        // out of 880 total gives the code column about 13.6% of the width.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = header,
            ReadOnly = true,
            FillWeight = width,
        });
    }

    private static SrTextBox NewText(string placeholder)
    {
        return new SrTextBox
        {
            PlaceholderText = placeholder,
            Dock = DockStyle.Fill,
            Height = 38,
            Margin = new Padding(0, 4, 12, 4),
        };
    }

    private static SrComboBox NewCombo(string placeholder)
    {
        return new SrComboBox
        {
            PlaceholderText = placeholder,
            Dock = DockStyle.Fill,
            Height = 38,
            Margin = new Padding(0, 4, 12, 4),
        };
    }

    private static NumericUpDown NewHour()
    {
        // The 0 to 23 range is the one Bind clamps stored hours into before assigning them.
        var n = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 23,
            Dock = DockStyle.Fill,
            Height = 34,
            Margin = new Padding(0, 6, 12, 6),
        };
        n.TextAlign = HorizontalAlignment.Center;
        return n;
    }

    private static CheckBox NewCheck(string text)
    {
        return new CheckBox
        {
            Text = text,
            AutoSize = true,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 10, 0, 0),
            BackColor = Color.Transparent,
        };
    }

    private static SrLabel NewCaption(string text)
    {
        return new SrLabel
        {
            Text = text,
            Role = SrTextRole.Caption,
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(0, 4, 8, 4),
        };
    }

    /// <summary>
    /// Trims non-blank input and turns blank input into null. For example, "  abc " becomes "abc"
    /// and "   " becomes null.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string if none qualify.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

    /// <summary>
    /// When several flags are set, error wins over warning, and warning over success. With none
    /// set, the text uses the theme's primary text color.
    /// </summary>
    private void Note(string message, bool success = false, bool warning = false, bool error = false)
    {
        _status.Text = message;
        _status.ForeColor = error ? ThemeManager.Current.Danger
            : warning ? ThemeManager.Current.Warning
            : success ? ThemeManager.Current.Success
            : ThemeManager.Current.TextPrimary;
    }
}

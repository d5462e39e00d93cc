/*
 * Tests the WinForms controls in headless form. The text box and combo box must keep their
 * placeholder out of Text and Items, the confirm dialog must return the button pressed, the tab
 * strip must raise its selection event for the first tab, and the PDF preview must draw one
 * picture per page. AnswerConfirm presses a button in the modal dialog from a WinForms timer. The
 * dialog's own message loop pumps that timer while Confirm blocks the test thread. TwoPagePdf
 * builds the bytes that the preview test writes to a temporary file.
 */
using System.Windows.Forms;
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using Xunit;

namespace PriroNor.Tests.Controls;

// WinForms under Mono: run with `xvfb-run -a dotnet test`.
public sealed class ControlsTests
{
    [Fact]
    public void Placeholder_text_is_never_read_back_as_input()
    {
        // The placeholder must not show up in Text. Text typed into InnerTextBox is what the
        // wrapper then reports.
        using var box = new SrTextBox { PlaceholderText = "ابحث بالاسم" };
        Assert.Equal(string.Empty, box.Text);
        box.InnerTextBox.Text = "أحمد";
        Assert.Equal("أحمد", box.Text);

        using var combo = new SrComboBox { PlaceholderText = "اختر الطالب" };
        combo.Items.Add("أحمد");
        // Only the item that was added is listed, and SelectedIndex stays at -1, so the
        // placeholder is neither an item nor a selection.
        Assert.Equal(new object[] { "أحمد" }, combo.Items.Cast<object>());
        Assert.Equal(-1, combo.SelectedIndex);
    }

    [Fact]
    public void Confirm_is_true_only_when_the_user_chooses_to_continue()
    {
        Assert.True(AnswerConfirm("متابعة"));
        Assert.False(AnswerConfirm("إلغاء"));
    }

    [Fact]
    public void The_first_tab_added_is_selected_with_the_selection_event()
    {
        using var tabs = new SrTabStrip();
        var shown = new List<int>();
        // The index is recorded at each event, so both the order and the number of events are
        // checked.
        tabs.SelectedIndexChanged += (_, _) => shown.Add(tabs.SelectedIndex);
        tabs.AddTab("الخيارات", PriroNor.Controls.Theming.SrIcon.Sliders);
        tabs.AddTab("المعاينة", PriroNor.Controls.Theming.SrIcon.Eye);
        tabs.SelectedIndex = 1;
        // Adding the first tab raises the event with index 0. Adding the second tab raises
        // nothing, and the explicit switch then raises index 1.
        Assert.Equal([0, 1], shown);
    }

    [Fact]
    public void Preview_shows_each_page_of_a_pdf()
    {
        // A GUID in the name keeps runs that happen at the same time from sharing one file.
        var path = Path.Combine(Path.GetTempPath(), "prironor-preview-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, TwoPagePdf());
        try
        {
            using var preview = new SrPdfPreview();
            preview.Show(path);
            Assert.True(preview.IsAvailable);
            // The test counts picture boxes that hold an image wider than zero, one for each page
            // of the two-page file.
            Assert.Equal(2, preview.Controls.OfType<PictureBox>().Count(p => p.Image is { Width: > 0 }));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>Shows the confirmation and clicks the button named <paramref name="choice"/> once it is up.</summary>
    private static bool AnswerConfirm(string choice)
    {
        // The timer is started before the modal Confirm call. Its Tick runs inside the dialog's
        // message loop, and that is how the click reaches a dialog that blocks this thread.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var ticks = 0;
        timer.Tick += (_, _) =>
        {
            var dialogs = Application.OpenForms.OfType<SrForm>().ToList();
            var button = dialogs.SelectMany(f => Descendants(f)).OfType<SrButton>().FirstOrDefault(b => b.Text == choice);
            // The timer polls every 100 ms. Ticks 1 to 49 return early, so the search gives up on
            // tick 50, about five seconds in.
            if (button is null && ++ticks < 50) return;
            timer.Stop();
            if (button is null) dialogs.ForEach(d => d.Close()); // never hang the run
            else button.PerformClick();
        };
        timer.Start();
        return SrDialog.Confirm(null, "حذف المخالفة", "ستُحذف المخالفة.", "لا يمكن التراجع.", danger: true);
    }

    /// <summary>
    /// The walk yields each child before that child's own descendants, so a button nested in panels
    /// is still found.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>A minimal two-page PDF with a cross-reference table.</summary>
    private static byte[] TwoPagePdf()
    {
        // There are four objects: the catalog, the page tree and two empty 200×100 pages. Each
        // object's number is its array index plus one, which matches the "N 0 R" references.
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] >>",
        };
        var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object is written. The output is ASCII, so character
            // length equals byte length.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head that the xref format requires, so the table holds
        // objects.Length + 1 entries.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Xref entries have a fixed width, so each offset is padded to ten digits. For example,
        // offset 9 becomes 0000000009.
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref holds the position of the "xref" keyword captured before the table was
        // appended, and /Size repeats the entry count.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
    }
}

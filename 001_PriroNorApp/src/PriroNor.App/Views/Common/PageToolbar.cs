/*
 * A top-docked strip that callers fill with a search box, filter combos, buttons and spacers, in
 * the order they call the Add methods. Each Add method creates the control with the shared
 * 38-pixel height and 8-pixel right and bottom margins, appends it, and returns it so the page can
 * wire its events and keep a reference.
 */
using PriroNor.Controls;
using PriroNor.Controls.Theming;

namespace PriroNor.App.Views.Common;

/// <summary>
/// A clean filter bar that sits above every page's content, left-to-right flow.
/// </summary>
public sealed class PageToolbar : FlowLayoutPanel, IThemedControl
{
    public PageToolbar()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        // Grow-and-shrink autosizing lets the strip take a second row of height when wrapped
        // controls overflow the page width.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = true;
        FlowDirection = FlowDirection.LeftToRight;
        Padding = new Padding(0, 0, 0, 12);
        BackColor = Color.Transparent;
    }

    public SrTextBox AddSearch(string placeholder, int width)
    {
        var box = new SrTextBox
        {
            PlaceholderText = placeholder,
            Width = width,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8),
        };
        Controls.Add(box);
        return box;
    }

    public SrComboBox AddFilter(string placeholder, int width)
    {
        var box = new SrComboBox
        {
            PlaceholderText = placeholder,
            Width = width,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8),
        };
        Controls.Add(box);
        return box;
    }

    public SrButton AddButton(string text, SrIcon glyph, SrButtonVariant variant = SrButtonVariant.Filled,
        AccentRole accent = AccentRole.Primary)
    {
        var button = new SrButton
        {
            Text = text,
            Glyph = glyph,
            Variant = variant,
            Role = variant == SrButtonVariant.Filled ? accent : AccentRole.Default,
            Height = 38,
            Margin = new Padding(0, 0, 8, 8),

            // Size to the text with room on either side.
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16, 0, 16, 0),
        };
        Controls.Add(button);
        return button;
    }

    public void AddSpacer(int width = 24)
    {
        // A one-pixel-high empty panel gives horizontal gap only, with no margin of its own.
        Controls.Add(new Panel { Width = width, Height = 1, Margin = Padding.Empty });
    }

    /// <summary>
    /// No theme values are stored here; repainting lets the child controls draw with the current
    /// theme.
    /// </summary>
    public void ApplyTheme(AppTheme theme) => Invalidate();
}

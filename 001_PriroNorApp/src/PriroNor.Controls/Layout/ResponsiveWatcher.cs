/*
 * Sorts a watched control's width into three breakpoint classes and raises BreakpointChanged only
 * when the class differs from the last reported one, kept in _last. Setting Target moves the
 * SizeChanged subscription and forgets the last class, so the next size change reports; Refresh
 * forces a report at once.
 */
using System.ComponentModel;

namespace PriroNor.Controls.Layout;

/// <summary>فئة عرض العنصر المراقَب.</summary>
public enum Breakpoint
{
    Compact,
    Md,
    Lg,
    /// <summary>
    /// Sm has the same value as Compact, so comparisons treat them as one.
    /// </summary>
    Sm = Compact,
}

public sealed class BreakpointChangedEventArgs : EventArgs
{
    public BreakpointChangedEventArgs(Breakpoint current) => Current = current;

    public Breakpoint Current { get; }
}

/// <summary>يراقب عرض عنصر ويُعلم حين يعبر حدّاً بين فئات العرض.</summary>
public sealed class ResponsiveWatcher : Component
{
    /// <summary>
    /// Widths below 1100 are Compact, 1100 to 1439 are Md, and 1440 or more are Lg; for example,
    /// exactly 1100 is Md.
    /// </summary>
    private const int CompactBelow = 1100;
    private const int LargeFrom = 1440;

    private Control? _target;
    private Breakpoint? _last;

    public event EventHandler<BreakpointChangedEventArgs>? BreakpointChanged;

    public Control? Target
    {
        get => _target;
        set
        {
            if (_target is not null) _target.SizeChanged -= OnSizeChanged;
            _target = value;
            _last = null;
            if (_target is not null) _target.SizeChanged += OnSizeChanged;
        }
    }

    /// <summary>يُعلم بفئة العرض الحالية حتى إن لم تتغير.</summary>
    public void Refresh()
    {
        _last = null;
        OnSizeChanged(this, EventArgs.Empty);
    }

    private void OnSizeChanged(object? sender, EventArgs e)
    {
        // A width of zero or less, as before layout, is skipped and leaves _last unchanged.
        if (_target is null || _target.Width <= 0) return;
        var current = _target.Width < CompactBelow ? Breakpoint.Compact
            : _target.Width < LargeFrom ? Breakpoint.Md
            : Breakpoint.Lg;
        if (current == _last) return;
        _last = current;
        BreakpointChanged?.Invoke(this, new BreakpointChangedEventArgs(current));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Target = null;
        base.Dispose(disposing);
    }
}

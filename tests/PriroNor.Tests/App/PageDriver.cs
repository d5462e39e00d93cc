using System.Reflection;
using System.Windows.Forms;
using PriroNor.Controls;
using Xunit;

namespace PriroNor.Tests.App;

/// <summary>Drives a page through its own controls: finds them by text or placeholder, clicks, and waits for the async work.</summary>
internal static class PageDriver
{
    /// <summary>Keeps the page's awaits off a WinForms context that no message loop pumps in a test.</summary>
    public static void NoUiContext() => WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>
    /// The walk is depth-first, yielding each control before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static SrTextBox Box(Control page, string placeholder) =>
        All(page).OfType<SrTextBox>().Single(b => b.PlaceholderText == placeholder);

    public static void Click(Control page, string text) =>
        All(page).OfType<SrButton>().Single(b => b.Text == text).PerformClick();

    /// <summary>
    /// Only fields declared on the owner's own type are found. A field declared on a base class is
    /// not.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static async Task Until(Func<bool> done, Func<string> why)
    {
        // This checks every 25 ms for up to 400 tries, about 10 seconds, then asserts once more
        // with the text from why().
        for (var i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), why());
    }
}

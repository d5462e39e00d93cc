/*
 * Shows a splash form that runs an injected async initializer once displayed, handing it a
 * callback that writes each stage message into the label. When the initializer ends, any exception
 * is kept in Failure, DialogResult becomes OK or Abort, and the form closes itself.
 */
using PriroNor.Controls;
using PriroNor.Controls.Forms;
using PriroNor.Controls.Modern;

namespace PriroNor.App.Views;

public class StartupSplash : SrForm
{
    private bool _completed;
    private readonly Func<Action<string>, Task> _initialize;
    private PictureBox logo = null!;
    private SrLabel stageLabel = null!;
    private ProgressBar progress = null!;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // User closes are cancelled until startup finishes.
        if (!_completed && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        base.OnFormClosing(e);
    }

    public Exception? Failure { get; private set; }
    public StartupSplash(Func<Action<string>, Task> initialize)
    {
        _initialize = initialize;
        InitializeComponent();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        btnClose.Enabled = false;
        try
        {
            // Returns to the message loop first so the shown form can process pending messages
            // before initialization runs.
            await Task.Yield();
            await _initialize(stage =>
            {
                stageLabel.Text = stage;
                stageLabel.AccessibleName = stage;
            });
        }
        catch (Exception ex)
        {
            Failure = ex;
        }
        finally
        {
            // Must be set before Close so OnFormClosing lets the close through.
            _completed = true;
            DialogResult = Failure is null ? DialogResult.OK : DialogResult.Abort;
            Close();
        }
    }

    private void InitializeComponent()
    {
        logo = new PictureBox();
        stageLabel = new SrLabel();
        progress = new ProgressBar();
        SuspendLayout();
        logo.Image = RJTheme.LoadLogo();
        logo.Dock = DockStyle.Fill;
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.Padding = new Padding(30);
        stageLabel.Text = "بدء تشغيل راصد نور…";
        stageLabel.Dock = DockStyle.Bottom;
        stageLabel.Height = 52;
        stageLabel.AutoSize = false;
        stageLabel.TextAlign = ContentAlignment.MiddleCenter;
        progress.Dock = DockStyle.Bottom;
        progress.Height = 8;
        progress.Style = ProgressBarStyle.Marquee;
        ContentPanel.Controls.Add(logo);
        ContentPanel.Controls.Add(stageLabel);
        ContentPanel.Controls.Add(progress);
        Text = "راصد نور — تهيئة التطبيق";
        DisplayMaximizeButton = false;
        DisplayMinimizeButton = false;
        Resizable = false;
        ShowInTaskbar = false;
        LogicalMinimumSize = new Size(420, 300);
        LogicalIdealSize = new Size(540, 360);
        StartPosition = FormStartPosition.CenterScreen;
        ResumeLayout(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) logo?.Image?.Dispose();
        base.Dispose(disposing);
    }
}

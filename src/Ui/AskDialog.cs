using System.Drawing;
using System.Windows.Forms;

namespace GalacticRacerVR.Ui;

// Quiet yes/no asked while the game is full-screen: focus stays put (NoActivate).
/// <summary>A small owner-free dialog; <see cref="ShowWithoutActivation"/> queries leave keyboard focus where it was.</summary>
internal sealed class AskDialog : Form
{
    private readonly Label label;
    private readonly FlowLayoutPanel row;
    private readonly Button bYes, bNo;
    private readonly bool quiet;
    private Rectangle over;
    private bool sizeMoveLoop, keepInside;   // an owner move during a drag defers the clamp to ResizeEnd

    /// <param name="quiet">If true, shows as an inactive window that never steals game focus (the pre-flight asks while the game may be running).</param>
    public AskDialog(string title, string message, string yes, string no, Color back, Color ink, bool quiet)
    {
        this.quiet = quiet;
        Text = title;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = back; ForeColor = ink;
        Font = new Font("Segoe UI", 10f);

        label = new Label { Text = message, Dock = DockStyle.Fill, AutoSize = false, ForeColor = ink, Name = "ask-text" };

        row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true, Name = "ask-buttons"
        };
        bYes = new Button { Text = yes, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            FlatStyle = FlatStyle.Flat, ForeColor = ink, BackColor = Color.FromArgb(20, 35, 50),
                            DialogResult = DialogResult.Yes, Name = "button-" + yes };
        bNo = new Button { Text = no, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            FlatStyle = FlatStyle.Flat, ForeColor = ink, BackColor = Color.FromArgb(20, 35, 50),
                            DialogResult = DialogResult.No, Name = "button-" + no };
        // In a RightToLeft flow the first control added sits rightmost, so No is on the right and
        // Yes is to its left.
        row.Controls.Add(bNo);
        row.Controls.Add(bYes);

        Controls.Add(label);
        Controls.Add(row);
        // Enter answers Yes and Esc answers No.
        AcceptButton = bYes; CancelButton = bNo;
        // Metrics are applied in OnLoad and again on DPI changes.
    }

    /// <summary>
    /// Scales 96-DPI design pixels to this monitor; at 144 DPI, S(460) gives 690.
    /// </summary>
    private int S(int px) => (int)System.Math.Round(px * DeviceDpi / 96.0);

    /// <summary>Centres the dialog over the given screen rectangle, so it lands on the game's monitor.</summary>
    public void PlaceOver(Rectangle owner)
    {
        over = owner;
        Size = new Size(300, 150);
        // This 300x150 size is provisional; OnLoad recentres using the fitted size.
        Location = new Point(owner.X + (owner.Width - Width) / 2, owner.Y + (owner.Height - Height) / 2);
    }

    protected override bool ShowWithoutActivation => quiet;
    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            if (quiet) p.ExStyle |= 0x08000000 | 0x00000020; // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT
            return p;
        }
    }

    protected override void OnLoad(System.EventArgs e)
    {
        FitToText(centre: true);
        base.OnLoad(e);
    }

    protected override bool OnGetDpiScaledSize(int deviceDpiOld, int deviceDpiNew, ref Size desiredSize)
    {
        // A non-positive DPI returns false and leaves the size to the default scaling.
        if (deviceDpiOld <= 0 || deviceDpiNew <= 0) return false;
        desiredSize = MainForm.ScaledBy(Size, deviceDpiOld, deviceDpiNew);
        return true;
    }

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        FitToText(centre: false);   // metrics for the new monitor; the button row sizes to its height NOW (a deferred Layout forces a 2nd move -> 3rd DPI reply)
        // While a drag is under way the clamp waits for ResizeEnd, so the window is not pulled
        // back under the user's pointer.
        if (sizeMoveLoop) keepInside = true; else KeepInside();
    }
#else
    /// <summary>Mono's WinForms has no DeviceDpi; Xvfb draws at 96 DPI.</summary>
    new int DeviceDpi => 96;
#endif

    protected override void OnResizeBegin(System.EventArgs e)
    {
        sizeMoveLoop = true;
        base.OnResizeBegin(e);
    }

    protected override void OnResizeEnd(System.EventArgs e)
    {
        sizeMoveLoop = false;
        base.OnResizeEnd(e);
        if (keepInside) { keepInside = false; KeepInside(); }
    }

    private void KeepInside()
    {
        // Reading Handle would create a handle, so the method returns early when there is none.
        if (IsDisposed || !IsHandleCreated) return;
        Rectangle wanted = MainForm.Inside(Bounds, Screen.FromHandle(Handle).WorkingArea);
        // Bounds is only assigned when it changes, which avoids an extra move message.
        if (wanted != Bounds) Bounds = wanted;   // never force a monitor change mid-drag
    }

    private void FitToText(bool centre)
    {
        // Design-time px at the 96-DPI baseline; scaled to this monitor's DPI below.
        label.Padding = new Padding(S(18), S(16), S(18), S(8));
        row.Padding = new Padding(S(12), S(8), S(12), S(8));
        foreach (Button b in new[] { bYes, bNo })
        {
            b.MinimumSize = new Size(S(110), S(34));
            b.Margin = new Padding(S(3));
        }
        int width = S(460);
        // Text is measured at the width inside the padding; at 96 DPI that is 460 - 36 = 424 px,
        // plus the vertical padding and 4 px of slack.
        int textHeight = MainForm.TextHeight(label.Text, label.Font, width - label.Padding.Horizontal) + label.Padding.Vertical + S(4);
        row.Height = row.GetPreferredSize(new Size(width, 0)).Height;   // updated NOW, not after the client resize declines

        ClientSize = new Size(width, textHeight + row.Height);

        // There is no recentring on DPI changes, and none when PlaceOver was never called and over
        // is still empty.
        if (!centre || over.IsEmpty) return;
        Rectangle area = Screen.FromHandle(Handle).WorkingArea;
        int x = over.X + (over.Width - Width) / 2, y = over.Y + (over.Height - Height) / 2;
        // Clamps to the working area; if the dialog is larger than the area, the left or top edge
        // wins because Max is applied last.
        Location = new Point(System.Math.Max(area.X, System.Math.Min(x, area.Right - Width)),
                             System.Math.Max(area.Y, System.Math.Min(y, area.Bottom - Height)));
    }
}

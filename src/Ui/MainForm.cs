using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GalacticRacerVR.Core;
using ThreadTask = System.Threading.Tasks.Task;

namespace GalacticRacerVR.Ui;

/// <summary>Reads like the installer it replaces: big readable pages, Next/Back, every change labelled as
/// a change, every record kept, and changes made only after the person agrees. Every page fits every
/// screen: the window grows to fit its content and each page re-fits when the window is resized or moved
/// to another monitor; the pages that can outgrow the window (license, progress) scroll.</summary>
internal sealed class MainForm : Form, IUi
{
    static readonly Color Ink = Color.FromArgb(215, 230, 236);
    static readonly Color Panel1 = Color.FromArgb(12, 15, 30);
    static readonly Color Accent = Color.FromArgb(125, 244, 255);
    static readonly Color Amber = Color.FromArgb(255, 179, 71);
    static readonly Color Alert = Color.FromArgb(255, 107, 107);
    static readonly Color Ok = Color.FromArgb(120, 220, 140);
    internal static readonly Color OffInk = Color.FromArgb(125, 140, 155);

    readonly App app;
    volatile bool cancelled;
    volatile bool changingFiles;  // a job is applying a plan: keep the window (and its confirm) until it stops
    public int ExitCode { get; private set; }

    // The shell: a header, the page under it, and the row of buttons. These three never leave the window.
    readonly Panel body = new() { Dock = DockStyle.Fill, Name = "body" };
    readonly FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Name = "buttons" };
    readonly Panel header = new() { Dock = DockStyle.Top, BackColor = Color.FromArgb(6, 7, 15), Name = "header" };
    readonly Label headTitle = new() { Text = "Galactic Racer VR + Motion", Font = new Font("Segoe UI Semibold", 16F), ForeColor = Accent, AutoSize = true, Name = "head-title" };
    readonly Label headSub = new() { Text = "An unofficial fan mod for STAR WARS: Galactic Racer. With thanks to Rowan Pike (Flat2VR).", ForeColor = Color.FromArgb(120, 170, 185), AutoSize = false, Name = "head-subtitle" };

    // The controls of whatever page is showing; Page() resets them all so nothing from the last page lives on.
    TextBox? logBox, statusLabel;
    ProgressBar? bar;
    Light? glLight, vrLight, mcLight;
    readonly NotifyIcon tray = new();
    readonly List<Action> fits = [];   // per page: grow controls so nothing is squeezed; run after each layout
    Facts? facts;
    Plan? plan;
    State? state;
    Job job;
    State.LicenseRecord? licenseAccepted;   // set once this run accepts the license; applied by RunInstall
    readonly bool snapshot;                 // draw-only preview: shows a page and paints it, touching nothing
    string? deleteAtExit;
    string? deleteAtExitFolder;
    string? deleteAtExitParent;
    internal Action<MainForm>? SnapshotFirstPage; // lets a review session walk from one page to the next

    internal const int LicenseBoxMin = 100;
    internal const string PortsButton = "Ports...";
    internal const string PortsTitle = "Ports for your motion data";
    internal const string PortsIntro = "Change these only to use your own motion software, or a setup that already uses these ports. Most people never change them. The program that receives the motion data must listen on the same port. Saved ports are used from the next Play.";
    internal const string PortsLinkGroup = "Sim Racing Studio link (used when Sim Racing Studio is chosen)";
    internal const string PortsPluginGroup = "The game's motion plugin (it sends on these while the game runs)";
    internal const string PortsLinkSimHubNote = "Galactic Racer's link keeps its SimHub output off, so nothing is sent to this port.";
    internal const string PortsDefaultMessage = "The standard ports are filled in. Press Save to use them.";
    const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
    const char NoBreak = '\u00A0';

    public MainForm(App app, bool snapshot = false)
    {
        this.app = app;
        this.snapshot = snapshot;
        Text = "Galactic Racer VR + Motion";
        BackColor = Panel1;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.Manual;                    // OnLoad moves it to the work area
        // This is a provisional size and position on the monitor under the cursor.
        // FitWindowToScreen in OnLoad replaces both.
        Size = new Size(Math.Min(LeastHeight, Screen.FromPoint(Cursor.Position).WorkingArea.Width), Math.Min(300, Screen.FromPoint(Cursor.Position).WorkingArea.Height));
        Location = new Point(Screen.FromPoint(Cursor.Position).WorkingArea.X + (Screen.FromPoint(Cursor.Position).WorkingArea.Width - Width) / 2,
                             Screen.FromPoint(Cursor.Position).WorkingArea.Y + (Screen.FromPoint(Cursor.Position).WorkingArea.Height - Height) / 2);
        header.Controls.Add(headTitle);
        header.Controls.Add(headSub);
        Controls.Add(body); Controls.Add(buttons); Controls.Add(header);   // body first so the docking fills it
        body.Resize += (_, _) => Refit();
        tray.Icon = SystemIcons.Application;
        tray.Text = Text;
        tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show the window", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        tray.ContextMenuStrip = menu;

        FormClosing += (_, e) =>
        {
            // Only a close by the user is refused while files change. A close requested by Windows
            // or by the application still goes through.
            if (changingFiles && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Please wait until it has finished. Closing now would leave your files half changed.", Text,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Play and the jobs poll Cancelled, so closing the window also stops a session or job
            // that is running.
            cancelled = true;
            tray.Visible = false;
            // The field is cleared once it has been handed to the host, so a second closing event
            // does not schedule the delete again.
            if (deleteAtExit is not null) { app.Host.DeleteAfterExit(deleteAtExit, deleteAtExitFolder, deleteAtExitParent); deleteAtExit = null; }
        };
        Load += (_, _) =>
        {
            if (!this.snapshot) { Start(); return; }   // a preview shows one chosen page and never touches state
            SnapshotFirstPage?.Invoke(this);
        };
    }

    /// <summary>A snapshot window must never take the keyboard or the screen.</summary>
    protected override bool ShowWithoutActivation => snapshot;
    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            // The window never activates, lets mouse input pass through, and gets no taskbar
            // button.
            if (snapshot) { p.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x20 /*WS_EX_TRANSPARENT*/; p.ExStyle &= ~0x00040000 /*WS_EX_APPWINDOW*/; }
            return p;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        FitWindowToScreen();   // still hidden here, so the first move is not a visible jump
        Refit(true);
        base.OnLoad(e);
    }

    /// <summary>Moving to a screen with another scale: the window follows, so nothing is scaled twice and
    /// the content is the same size in inches on either screen.</summary>
    protected override bool OnGetDpiScaledSize(int deviceDpiOld, int deviceDpiNew, ref Size desiredSize)
    {
        // A dpi of zero would divide by zero. Returning false keeps the size Windows proposed.
        if (deviceDpiOld <= 0 || deviceDpiNew <= 0) return false;
        desiredSize = ScaledBy(Size, deviceDpiOld, deviceDpiNew);
        return true;
    }

    /// <summary>
    /// For example, 800 × 600 moved from 96 to 144 dpi becomes 1200 × 900.
    /// </summary>
    internal static Size ScaledBy(Size s, int dpiOld, int dpiNew) =>
        new((int)Math.Round(s.Width * (double)dpiNew / dpiOld), (int)Math.Round(s.Height * (double)dpiNew / dpiOld));

#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        Refit();
        if (sizeMoveLoop) { keepOnScreenAfterLoop = true; return; }   // OnResizeEnd must not put this back after the drag
        KeepOnScreen();
        Refit(true);
    }
#else
    /// <summary>Mono's WinForms has no DeviceDpi; Xvfb draws at 96 DPI.</summary>
    new int DeviceDpi => 96;
#endif

    /// <summary>
    /// These are set only during the modal move/size loop, between OnResizeBegin and OnResizeEnd.
    /// </summary>
    bool sizeMoveLoop, keepOnScreenAfterLoop;
    protected override void OnResizeBegin(EventArgs e)
    {
        sizeMoveLoop = true;
        base.OnResizeBegin(e);
    }
    protected override void OnResizeEnd(EventArgs e)
    {
        sizeMoveLoop = false;
        base.OnResizeEnd(e);
        if (!keepOnScreenAfterLoop) return;
        keepOnScreenAfterLoop = false;
        KeepOnScreen();
        Refit(true);
    }

    /// <summary>The rectangle Windows suggests on a dpi change ignores the work area, so the window can
    /// leave the screen; keep it inside, and never let its minimum size exceed the work area.</summary>
    void KeepOnScreen()
    {
        if (DesignedSize || IsDisposed || !IsHandleCreated || WindowState != FormWindowState.Normal) return;
        var wa = Screen.FromHandle(Handle).WorkingArea;
        // MinimumSize is shrunk first; otherwise the Bounds set below would be held at a minimum
        // that is larger than the screen.
        if (MinimumSize.Width > wa.Width || MinimumSize.Height > wa.Height)
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width), Math.Min(MinimumSize.Height, wa.Height));
        var inside = Inside(Bounds, wa);
        if (inside != Bounds) Bounds = inside;
    }

    /// <summary>
    /// The size is clamped to the area first, then the position. For example, r = (1800, 100, 400,
    /// 300) in wa = (0, 0, 1920, 1040) gives x = 1520. A window wider than the area is pinned to
    /// its left edge.
    /// </summary>
    internal static Rectangle Inside(Rectangle r, Rectangle wa)
    {
        int w = Math.Min(r.Width, wa.Width), h = Math.Min(r.Height, wa.Height);
        return new Rectangle(Math.Max(wa.X, Math.Min(r.X, wa.Right - w)), Math.Max(wa.Y, Math.Min(r.Y, wa.Bottom - h)), w, h);
    }

    /// <summary>The window keeps its design size and is never clipped to the monitor it is on.</summary>
    internal bool DesignedSize;

    /// <summary>Sizes the window for the monitor it is on and centres it in the work area.</summary>
    internal void FitWindowToScreen()
    {
        var work = Screen.FromHandle(Handle).WorkingArea;
        MinimumSize = Size.Empty;                                      // shrink below the old floor if this monitor needs it
        // The frame is the non-client border and caption, added on top of the scaled client design
        // size.
        var s = WindowSizeFor(work.Size, DeviceDpi, new Size(Width - ClientSize.Width, Height - ClientSize.Height), DesignedSize);
        // Only the top is clamped. The width is already capped to the work area, so the horizontal
        // offset is never negative.
        Bounds = new Rectangle(work.X + (work.Width - s.Width) / 2, Math.Max(work.Y, work.Y + (work.Height - s.Height) / 2), s.Width, s.Height);
    }

    /// <summary>Where the window opens: the scaled design size; on a work area shorter than that it grows
    /// wider, up to ShortScreenWidth, and never past the work area. A designed window keeps its size.</summary>
    internal static Size WindowSizeFor(Size work, int dpi, Size frame, bool designed)
    {
        int Sd(int px) => (int)Math.Round(px * dpi / 96.0);
        int w = Sd(DesignWidth) + frame.Width, h = Sd(DesignHeight) + frame.Height;
        if (designed) return new Size(w, h);
        if (h > work.Height)
        {
            // For example, at 96 dpi with a 16 by 39 frame: w = 796 and h = 679. On a work area
            // 600 tall, t = 79 / 160, w grows by 356 to 1152, and h is cut to 600.
            double t = Math.Min(1.0, (h - work.Height) / (double)Sd(ShortScreenRamp));
            // Math.Max keeps the width from ever shrinking while it ramps toward ShortScreenWidth.
            w = Math.Max(w, w + (int)Math.Round((Sd(ShortScreenWidth) + frame.Width - w) * t));
        }
        return new Size(Math.Min(w, work.Width), Math.Min(h, work.Height));
    }

    bool fitting;
    /// <summary>Lays the window out at its current size and then makes the size right, in at most three
    /// passes, so a window that still cannot fit never loops. The buttons stay pinned at the window's
    /// bottom, so the page above them is what breathes with the window.</summary>
    void Refit(bool mayMove = false)
    {
        if (fitting || IsDisposed) return;                 // a child's resize must not restart a fit under way
        fitting = true;
        try
        {
        if (IsHandleCreated) MakeWindows(this);            // measuring needs their handles
        // Each pass can grow the window, which re-wraps text and changes heights. Three passes is
        // the limit, so a page that can never fit does not loop.
        for (int pass = 0; pass < 3; pass++)
        {
            var before = ClientSize;
            body.Padding = new Padding(S(18), S(10), S(18), S(10));
            headTitle.Location = new Point(S(18), S(10));
            int subW = Math.Max(S(100), ClientSize.Width - S(38));
            headSub.SetBounds(S(20), headTitle.Bottom + S(2), subW, TextHeight(headSub.Text, headSub.Font, subW) + S(2));
            header.Height = headSub.Bottom + S(12);
            buttons.Padding = new Padding(S(12), S(8), S(12), S(8));
            foreach (Control b in buttons.Controls) { b.MinimumSize = new Size(S(110), S(34)); b.Margin = new Padding(S(3)); }
            // The buttons wrap on narrow windows, so their height comes from the preferred size at
            // the current width, and is at least 56 px.
            buttons.Height = Math.Max(S(56), buttons.GetPreferredSize(new Size(Math.Max(1, ClientSize.Width), 0)).Height);
            if (pageTitle is not null && !pageTitle.IsDisposed) { pageTitle.Padding = new Padding(0, 0, 0, S(6)); FitLabel(pageTitle); }
            foreach (var fit in fits) fit();
            EnsureRoom(mayMove);
            if (ClientSize == before) break;               // no growing this pass: the sizes are settled
        }
        }
        finally { fitting = false; }
    }

    /// <summary>A child's handle must exist before its size can be measured; children are created first.</summary>
    static void MakeWindows(Control c)
    {
        foreach (Control node in c.Controls)
        {
            // Reading Handle creates the window handle, which is all this line is for.
            if (!node.IsHandleCreated) _ = node.Handle;
            MakeWindows(node);
        }
    }

    // Keeps the window at least as big as the page needs. While the window is being dragged nothing may move
    // it; the move is deferred until the drag ends.
    void EnsureRoom(bool mayMove)
    {
        if (!IsHandleCreated) return;
        // DesignedSize window: no working area, so it is never clipped or moved.
        var wa = DesignedSize ? new Rectangle(-100000, -100000, 200000, 200000) : Screen.FromHandle(Handle).WorkingArea;
        int frameW = Width - ClientSize.Width, frameH = Height - ClientSize.Height;
        int contentMin = S(LeastHeight);
        // The floor covers the header, the buttons, every page part docked top or bottom, and the
        // fill control's own floor. For example: header 60 + buttons 56 + others 120 + floor 100
        // gives at least 336.
        if (pageFill is not null && pageFill.Parent == body)
        {
            int others = body.Padding.Vertical;
            foreach (Control c in body.Controls)
                if (c != pageFill && (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom)) others += c.Height;
            contentMin = Math.Max(contentMin, header.Height + buttons.Height + others + S(pageFillMin));
        }
        // The minimum never exceeds the work area, so a page that cannot fit scrolls instead of
        // pushing the window off the screen.
        Size minus = new(Math.Min(S(LeastWidth) + frameW, wa.Width), Math.Min(contentMin + frameH, wa.Height));
        int beforeH = Height;
        if (MinimumSize != minus) MinimumSize = minus;
        // Raising MinimumSize above the current height grows the window, so a taller window after
        // the assignment means the page needed the room.
        bool growing = Height > beforeH;
        if (sizeMoveLoop) { if (growing) keepOnScreenAfterLoop = true; return; }
        // The window only moves to bring its bottom back onto the work area, and only when it grew
        // or the caller allows a move.
        if ((mayMove || growing) && Bottom > wa.Bottom && !DesignedSize) Top = Math.Max(wa.Top, wa.Bottom - Height);
    }

    /// <summary>Wrapped text height at this width, measured the way a text box wraps.</summary>
    internal static int TextHeight(string text, Font font, int width) =>
        string.IsNullOrEmpty(text) ? font.Height
            : TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), 0), Wrap).Height;

    /// <summary>The usable width is the parent's client width less its padding.</summary>
    static int AvailableWidth(Control c) => c.Parent is not null
        ? c.Parent.ClientSize.Width - c.Parent.Padding.Horizontal
        : c.Width;

    /// <summary>
    /// An extra 2 px keeps descenders from being clipped.
    /// </summary>
    void FitLabel(Label l) => l.Height = TextHeight(l.Text, l.Font, AvailableWidth(l) - l.Padding.Horizontal) + l.Padding.Vertical + S(2);
    internal const int TickGlyph = 22;   // the check box's own pixels (16) plus its padding (6), at 96 dpi

    /// <summary>
    /// The width of the tick glyph is taken off before wrapping, and the height is at least one 16
    /// px line.
    /// </summary>
    void FitCheck(ButtonBase c) =>
        c.Height = Math.Max(TextHeight(c.Text, c.Font, AvailableWidth(c) - c.Padding.Horizontal - S(TickGlyph)), S(16)) + c.Padding.Vertical + S(4);

    void Fit(Action a) { fits.Add(a); Refit(true); }

    static void ReadableWhenOff(Button b)
    {
        // A disabled flat button draws its caption too faint on the dark back; draw it in OffInk instead.
        b.Paint += (_, e) =>
        {
            if (b.Enabled || string.IsNullOrEmpty(b.Text)) return;
            // The border is treated as at least 1 px even when BorderSize is 0, so the fill never
            // covers the edge.
            int border = Math.Max(1, b.FlatAppearance.BorderSize);
            Rectangle r = Rectangle.Inflate(b.ClientRectangle, -border, -border);   // the control stands above the border
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var brush = new SolidBrush(b.BackColor)) e.Graphics.FillRectangle(brush, r);
            TextRenderer.DrawText(e.Graphics, b.Text, b.Font, r, OffInk, b.BackColor,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        };
    }

    static void ReadableWhenOff(RadioButton r)
    {
        // Disabled radio buttons fade only their caption, which reads as low contrast; draw it in OffInk.
        r.Paint += (_, e) =>
        {
            if (r.Enabled || string.IsNullOrEmpty(r.Text)) return;
            // The method is static, so the tick is scaled with the control's own DeviceDpi rather
            // than S.
#if !MONO
            int tick = (int)Math.Round(TickGlyph * (double)r.DeviceDpi / 96.0);
#else
            int tick = TickGlyph;
#endif
            Rectangle rc = new(r.Padding.Left + tick, r.Padding.Top, r.ClientSize.Width - r.Padding.Left - tick - r.Padding.Right, r.ClientSize.Height - r.Padding.Vertical);
            if (rc.Width <= 0 || rc.Height <= 0) return;
            using (var brush = new SolidBrush(r.BackColor)) e.Graphics.FillRectangle(brush, rc);
            TextRenderer.DrawText(e.Graphics, r.Text, r.Font, rc, OffInk, r.BackColor,
                                  TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        };
    }

    // ---------------- snapshot: the real pages, drawn without touching anything ----------------

    internal void SnapshotChecks(Facts f, Plan p, Job j)
    {
        facts = f; plan = p; job = j;
        ShowChecksPage(() => { }, () => { });
    }

    internal void SnapshotLicense() => ShowLicense();

    internal void SnapshotPlan(Facts f, Plan p, State? st, Job j)
    {
        facts = f; plan = p; state = st; job = j;
        ShowPlan();
    }

    internal void SnapshotPlay(State st)
    {
        state = st;
        ShowPlay();
        // glLight is null when the chosen program has no light name; the other two lights always
        // exist after ShowPlay.
        glLight?.Set(true); vrLight!.Set(true); mcLight!.Set(null);
        Status("VR is starting. This takes a few seconds.");
    }

    internal void SnapshotPlayRunning(State st)
    {
        state = st;
        ShowPlay();
        playing = true;                                       // contrast the way it looks while VR is up
        if (motionRadios is not null) foreach (var m in motionRadios) m.Enabled = false;
        PortsButtonEnabled(false);
        glLight?.Set(true); vrLight!.Set(true); mcLight!.Set(true);
        Status("VR is running. Race on.");
    }

    internal void SnapshotSwitch(State st)
    {
        state = st;
        ShowPlay();
    }

    internal void SnapshotPorts(State st, MotionPorts? shown, string message, bool refused)
    {
        state = st;
        // If gathering fails, the preview still draws, using the facts it had before.
        try { facts = Locator.Gather(app.Host, app.Paths); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        ShowPorts(shown, message, refused);
    }

    internal void SnapshotProgress(Job j, IEnumerable<string> lines, int percent)
    {
        job = j;
        ProgressPage(j == Job.Update ? "Updating..." : j == Job.Repair ? "Repairing..." : "Installing...");
        foreach (var line in lines) Status(line);
        Progress(percent);
    }

    internal void SnapshotResult(string title, string doneTitle, string message, bool ok)
    {
        ProgressPage(title);
        Finish(message, ok, doneTitle);
        if (ok) Buttons(("Close", () => { }), ("Play now", () => { }));
        else Buttons(("Close", () => { }), ("Try again", () => { }));
    }

    internal void SnapshotFileInUse(Exception e) => ShowFileInUse(e, () => { });
    internal void SnapshotRecovery() => ShowRecovery();
    internal void SnapshotUninstall(List<string> lines) => ShowUninstallPage(lines, false, () => { });

    volatile bool playing;   // VR up: switching the motion program would contradict a running plugin/link
    RadioButton[]? motionRadios;

    /// <summary>Runs a job that changes files on its own thread; the window stays open until it ends.</summary>
    void RunWork(string logMode, Func<RunResult> work, Action<RunResult> done)
    {
        changingFiles = true;
        // This is a foreground thread, so the process stays alive until the plan has been applied,
        // even if the message loop has ended.
        var worker = new System.Threading.Thread(() =>
        {
            RunResult r;
            try { r = work(); }
            catch (Exception e) { r = new RunResult(6, "Something went wrong: " + e.GetBaseException().Message); }
            ExitCode = r.Code;
            app.Log.Write("result: " + r.Message);
            SafeFlush(logMode);
            // The flag is cleared before done is posted, so the close guard in FormClosing is
            // already off when the result page appears.
            changingFiles = false;
            Post(() => done(r));
        }) { IsBackground = false, Name = "changing files" };
        worker.SetApartmentState(System.Threading.ApartmentState.STA);
        worker.Start();
    }

    void Start()
    {
        // An unfinished earlier run is offered for recovery before state is read or any job is
        // chosen.
        if (app.HasPending) { ShowRecovery(); return; }
        try { state = app.LoadState(); }
        catch (StateDamagedException e)
        {
            MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Exit codes used in this class: 3 for a declined license, 6 for a failure, 7 for
            // nothing installed, 8 for an older package, and 10 for damaged state.
            ExitCode = 10;
            Close();
            return;
        }
        job = app.Decide(state);
        if (job == Job.RefuseNewer)
        {
            MessageBox.Show(this, "A newer version (v" + state!.BundleVersion + ") is already installed. This file is older, so it was not used.", Text);
            ExitCode = 8;
            Close();
            return;
        }
        if (job == Job.Play) { ShowPlay(); return; }
        if (job == Job.Uninstall) { ConfirmUninstall(); return; }
        ShowChecks();
    }

    void ShowChecks()
    {
        try
        {
            facts = Locator.Gather(app.Host, app.Paths);
            plan = app.NewInstaller().MakePlan(facts, state, App.ModeOf(job));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ShowFileInUse(e, ShowChecks); return; }
        foreach (var c in plan.Checks) app.Log.Write("check: " + c.Label + ": " + c.Status + " - " + c.Detail);
        ShowChecksPage(AfterChecks, ShowChecks);
    }

    void ShowChecksPage(Action next, Action again)
    {
        Page(job == Job.Update ? "Update - checking your PC" : job == Job.Repair ? "Repair - checking your PC" : "Checking your PC");
        Add(CheckList(plan!), 80);
        var notes = plan!.Checks.Where(c => c.Status != "OK").Select(c => c.Label + ": " + c.Detail).Concat(plan.Notes).ToList();
        if (notes.Count > 0) AddText(string.Join(Environment.NewLine, notes), 170);
        Buttons(("Cancel", () => Close()), ("Next >", next), ("Check again", again));
        // Controls keep the order that was given to Buttons, so index 1 is "Next >". The
        // right-to-left flow only changes where the buttons are drawn, not their index.
        buttons.Controls[1].Enabled = !plan.Blocked;
    }

    void AfterChecks()
    {
        // The license page appears only when the plan asks for it and this run has not yet
        // accepted it.
        if (plan!.LicenseRequired && licenseAccepted is null) { ShowLicense(); return; }
        ShowPlan();
    }

    void ShowLicense()
    {
        Page("EVROVO Studios License Agreement");
        var file = app.Payload.Get("EVROVO-EULA.txt");
        // If the payload has no license file, the box is empty. The hash recorded on Continue is
        // of exactly the bytes shown and saved.
        var bytes = file?.Bytes() ?? Array.Empty<byte>();
        var shown = Hash.Sha256(bytes);
        // CRLF is folded to LF before LF is expanded, so mixed line endings are not doubled. A
        // multiline TextBox only breaks lines on NewLine.
        var text = Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        var intro = new Label
        {
            Text = "Please read this agreement (version 1.0, effective October 9, 2026), then tick the two boxes. Decline closes this program and changes nothing." + Environment.NewLine +
                   "A copy, EVROVO-EULA.txt, is in the folder you unpacked this program from; 'Save a copy' keeps another, and one is installed beside the program.",
            Dock = DockStyle.Top, AutoSize = false, ForeColor = Amber, Name = "license-intro",
        };
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill,
            BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5F),
            Text = text, Name = "license-text",
        };
        var ticks = Bundle.LicenseTicks.Select((t, i) => new CheckBox
        {
            Text = t, Dock = DockStyle.Bottom, AutoSize = false, ForeColor = Ink, Name = "license-tick-" + (i + 1),
        }).ToArray();
        var statement = new Label
        {
            Text = "This is an unofficial fan mod, not affiliated with or endorsed by Lucasfilm/Disney, the game's developer or publisher, ShallXR/YawVR, the UEVR authors or the OpenXR-MotionCompensation author.",
            Dock = DockStyle.Bottom, AutoSize = false, ForeColor = Amber, Name = "license-statement",
        };
        body.Controls.Add(intro);
        intro.BringToFront();
        // Each control is added and then brought to the front, so docking stacks them in that
        // order. Adding the bottom-docked ticks in reverse leaves the first tick highest, just
        // under the statement. The box is brought to the front last, so it fills whatever space is
        // left.
        for (int i = ticks.Length - 1; i >= 0; i--)
        {
            body.Controls.Add(ticks[i]);
            ticks[i].BringToFront();
        }
        body.Controls.Add(statement);
        statement.BringToFront();
        Add(box, LicenseBoxMin);
        Fit(() =>
        {
            intro.Padding = new Padding(0, 0, 0, S(6));
            FitLabel(intro);
            statement.Padding = new Padding(0, S(6), 0, S(4));
            FitLabel(statement);
            foreach (var c in ticks)
            {
                c.Padding = new Padding(0, S(2), 0, S(2));
                FitCheck(c);
            }
        });
        // The caret is placed at the start, so the agreement opens at its top with nothing
        // selected.
        box.Select(0, 0);
        Buttons(("Decline", () =>
                {
                    app.Log.Write("license: declined; nothing was changed");
                    ExitCode = 3;
                    Close();
                }),
                ("Continue", () =>
                {
                    // Continue is disabled until every box is ticked; this return guards a click
                    // that arrives anyway.
                    if (!AllTicked()) return;
                    // The acceptance record carries the hash of the text that was shown, and
                    // RunInstall attaches it to the plan.
                    licenseAccepted = app.NewInstaller().LicenseRecordNow(shown);
                    app.Log.Write("license: EVROVO Studios License Agreement v1.0 accepted (text sha256 " + shown + ")");
                    ShowPlan();
                }),
                ("Save a copy", () =>
                {
                    using var dlg = new SaveFileDialog
                    {
                        Title = "Save the EVROVO Studios License Agreement", FileName = "EVROVO-EULA.txt",
                        Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*", OverwritePrompt = true,
                    };
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        app.Host.WriteAllBytes(dlg.FileName, bytes);
                        app.Log.Write("license: a copy was saved to " + dlg.FileName);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        MessageBox.Show(this, "The copy could not be saved there: " + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
        foreach (var t in ticks) t.CheckedChanged += (_, _) => UpdateContinue();
        UpdateContinue();

        bool AllTicked() => ticks.All(t => t.Checked);
        // Index 1 is "Continue"; the order of the button list passed above is what fixes this.
        void UpdateContinue() => buttons.Controls[1].Enabled = AllTicked();
    }

    internal static string SwitchHint(Motion m, State? st) => m switch
    {
        Motion.Srs => "Start Sim Racing Studio yourself. Play starts its link out of sight with the game, and closes GameLink and SimHub if they run: only the chosen program drives your rig.",
        Motion.SimHub => "Start SimHub yourself. Play never closes SimHub; it closes GameLink and Sim Racing Studio if they run: only the chosen program drives your rig.",
        Motion.GameLink => st is null || st.Files.Any(r => r.Payload.StartsWith("gamelink/", StringComparison.Ordinal))
            ? "Play starts GameLink for you, and closes SimHub and Sim Racing Studio if they run: only the chosen program drives your rig."
            : "GameLink's motion plugin is not set up yet (GameLink came after this package): press Repair to add it.",
        _ => "No motion program is installed: VR and the cockpit only. Install YawVR GameLink, SimHub or Sim Racing Studio, then press Repair.",
    };

    /// <summary>Only the chosen program drives the motors: names the others that are running too.</summary>
    internal static string? TwoProgramsText(Motion chosen, Facts f)
    {
        // With no program chosen, no other program counts as a rival, so there is no warning.
        if (chosen == Motion.None) return null;
        var rival = new List<string>();
        if (chosen != Motion.GameLink && f.GameLinkRunning) rival.Add("GameLink");
        if (chosen != Motion.SimHub && f.SimHubRunning) rival.Add("SimHub");
        if (chosen != Motion.Srs && f.SrsRunning) rival.Add("Sim Racing Studio");
        // For example, with Srs chosen while GameLink and SimHub run: "GameLink and SimHub are
        // running too… Play closes them… if one comes back".
        return rival.Count == 0 ? null
            : string.Join(" and ", rival) + (rival.Count == 1 ? " is" : " are") + " running too. Two programs must never drive one rig at once: Play closes "
              + (rival.Count == 1 ? "it" : "them") + " before the race, and again if " + (rival.Count == 1 ? "it comes" : "one comes") + " back while you race.";
    }

    void ShowPlay()
    {
        try { facts = Locator.Gather(app.Host, app.Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ShowFileInUse(e, ShowPlay); return; }
        Page("Put your headset on, sit in your chair, then press Play.");
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Name = "play-row" };
        var play = new Button
        {
            Text = "PLAY", Font = new Font("Segoe UI Semibold", 20F), BackColor = Color.FromArgb(20, 60, 70), ForeColor = Accent,
            FlatStyle = FlatStyle.Flat, Name = "play-button",
        };
        ReadableWhenOff(play);
        top.Controls.Add(play);
        var motion = MotionChoice.Selected(facts, state);
        var lightName = Player.LightName(motion);
        glLight = lightName is not null ? new Light(lightName) : null;
        vrLight = new Light("VR");
        mcLight = new Light("Motion compensation");
        var lights = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Name = "lights" };
        // OfType leaves out the null program light.
        lights.Controls.AddRange(new Control?[] { glLight, vrLight, mcLight }.OfType<Control>().ToArray());
        top.Controls.Add(lights);

        var panel = new Panel { Dock = DockStyle.Top, BackColor = Panel1, Name = "motion-switch" };
        var ask = new Label { Text = "Motion program (you can change it any time between races):", Dock = DockStyle.Top, AutoSize = false, ForeColor = Accent, Name = "motion-ask" };
        // AutoCheck is off, so a click never moves the tick by itself. A choice goes through
        // app.Select, and the page is rebuilt from what was saved.
        var radios = MotionChoice.Programs.Select(m => new RadioButton
        {
            Text = MotionChoice.Name(m) + (MotionChoice.Installed(facts, m) ? "" : "  (not installed)"),
            AutoCheck = false, Checked = motion == m, Dock = DockStyle.Top, AutoSize = false,
            ForeColor = MotionChoice.Installed(facts, m) ? Ink : OffInk, Name = "motion-" + MotionChoice.Id(m), Tag = m,
        }).ToArray();
        motionRadios = radios;
        foreach (var r in radios) ReadableWhenOff(r);
        var hint = new Label { Text = SwitchHint(motion, state), Dock = DockStyle.Top, AutoSize = false, ForeColor = OffInk, Name = "motion-hint" };
        var twoText = TwoProgramsText(motion, facts);
        var two = twoText is not null
            ? new Label { Text = twoText, Dock = DockStyle.Top, AutoSize = false, ForeColor = Amber, Name = "motion-two" }
            : null;
        // Top-docked children stack from the last one added, so adding in reverse reads top to
        // bottom: ask, the radios in list order, hint, then the warning.
        if (two is not null) panel.Controls.Add(two);
        panel.Controls.Add(hint);
        for (int i = radios.Length - 1; i >= 0; i--) panel.Controls.Add(radios[i]);
        panel.Controls.Add(ask);
        foreach (var rb in radios)
        {
            rb.Click += (_, _) =>
            {
                // The motion program cannot change while VR is up.
                if (playing) return;
                var m = (Motion)rb.Tag!;
                if (!MotionChoice.Installed(facts, m))
                {
                    Status(MotionChoice.Name(m) + " is not installed on this PC, so it cannot be chosen.");
                    return;
                }
                // Nothing is saved when the clicked program is both the one in effect and the one
                // stored in state.
                if (m == MotionChoice.Selected(facts, state) && state!.MotionProgram == MotionChoice.Id(m)) return;
                var res = app.Select(state!, facts!, m);
                // Rebuilding the page disposes the radio that was clicked, so the rebuild waits
                // until this click handler has returned.
                BeginInvoke(() => { ShowPlay(); Status(res.Message!); });
            };
        }

        logBox = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.None, Name = "play-log",
        };
        ScrollOnlyWhenLonger(logBox, true);
        body.Controls.Add(top);
        top.BringToFront();
        body.Controls.Add(panel);
        panel.BringToFront();
        Add(logBox, 60);
        Fit(() =>
        {
            var size = TextRenderer.MeasureText(play.Text, play.Font);
            play.Size = new Size(Math.Max(S(200), size.Width + S(48)), Math.Max(S(80), size.Height + S(28)));
            play.Margin = new Padding(S(3));
            lights.Padding = new Padding(S(16), S(4), 0, 0);
            lights.Margin = new Padding(S(3));
            foreach (Control l in lights.Controls) l.Margin = new Padding(0, S(2), 0, S(2));
            // The row's height comes from its preferred size at the page width, so the lights wrap
            // under the button on a narrow window.
            top.Height = top.GetPreferredSize(new Size(Math.Max(1, AvailableWidth(top)), 0)).Height + S(4);
            ask.Padding = new Padding(0, S(6), 0, S(2));
            FitLabel(ask);
            foreach (var r in radios)
            {
                r.Padding = new Padding(S(2), S(1), 0, S(1));
                FitCheck(r);
            }
            hint.Padding = new Padding(0, S(2), 0, S(4));
            FitLabel(hint);
            if (two is not null)
            {
                two.Padding = new Padding(0, 0, 0, S(6));
                FitLabel(two);
            }
            // The panel does not size itself, so its height is the sum of its children.
            panel.Height = ask.Height + radios.Sum(r => r.Height) + hint.Height + (two?.Height ?? 0);
        });
        play.Click += (_, _) => StartPlay(play);
        Buttons(("Credits", () =>
                {
                    MessageBox.Show(this,
                        "Galactic Racer VR + Motion by EVROVO Studios. With thanks to Rowan Pike (Flat2VR)." + Environment.NewLine + Environment.NewLine +
                        "UEVR by quillmark (tinwright build). OpenXR-MotionCompensation by ferncoil (LGPL-2.1). YawVR GameLink by ShallXR/YawVR. Sim Racing Studio by Studio Simulateur de Course Inc." + Environment.NewLine + Environment.NewLine +
                        "Unofficial fan-made mod. Not affiliated with or endorsed by Lucasfilm, Disney, the game's publisher or developer, Valve, ShallXR, YawVR, quillmark, tinwright or ferncoil. STAR WARS is a trademark of Lucasfilm Ltd." + Environment.NewLine + Environment.NewLine +
                        "Full notices: THIRD-PARTY-NOTICES.txt in " + app.Paths.Install, "Credits");
                }),
                ("Manual", () =>
                {
                    var manual = Path.Combine(app.Paths.Install, "Manual.pdf");
                    // If Manual.pdf is missing, this button does nothing.
                    if (app.Host.FileExists(manual)) app.Host.OpenUrl(manual);
                }),
                (PortsButton, () => { if (!playing) ShowPorts(null, null, false); }),
                ("Uninstall", () => { job = Job.Uninstall; ConfirmUninstall(); }),
                ("Repair", () => { job = Job.Repair; ShowChecks(); }));
    }

    void StartPlay(Button play)
    {
        play.Enabled = false;
        playing = true;
        if (motionRadios is not null) foreach (var r in motionRadios) r.Enabled = false;
        PortsButtonEnabled(false);
        // The flag is reset, so a cancel left over from an earlier session does not end this one
        // at once.
        cancelled = false;
        // A visible tray icon is what Lights uses to hide the window once VR is up, and what Tell
        // uses to show balloons.
        tray.Visible = true;
        // State is read on the UI thread, before the session's own thread starts.
        var st = state!;
        ThreadTask.Run(() => new Player(app.Host, app.Paths, app.Payload, app.Log, app.Opt).Play(st, this))
                  .ContinueWith(t =>
                  {
                      // A faulted task is turned into code 6 here, because reading t.Result would
                      // rethrow its exception.
                      var r = t.IsFaulted ? new RunResult(6, t.Exception?.GetBaseException().Message) : t.Result;
                      app.Log.Write("result: " + r.Message);
                      SafeFlush("play");
                      ExitCode = r.Code;
                      Post(() =>
                      {
                          Status(r.Message!);
                          play.Enabled = true;
                          playing = false;
                          // This checks IsDisposed because the page, and its radios, may have been
                          // rebuilt while the session ran.
                          if (motionRadios is not null) foreach (var rb in motionRadios) if (!rb.IsDisposed) rb.Enabled = true;
                          PortsButtonEnabled(true);
                          Show();
                          WindowState = FormWindowState.Normal;
                          // Only a clean end closes the window; on failure it stays open, showing
                          // the message.
                          if (r.Code == 0) { tray.Visible = false; Close(); }
                      });
                  });
    }

    void SafeFlush(string flushMode) { try { app.Log.Flush(app.Paths, flushMode); } catch (Exception) { } }

    void PortsButtonEnabled(bool on)
    {
        foreach (Control c in buttons.Controls)
            if (c.Name == "button-" + PortsButton && !c.IsDisposed) c.Enabled = on;
    }

    void ShowPorts(MotionPorts? shown, string? message, bool refused)
    {
        // Ports cannot be edited during a session, or before anything is installed.
        if (playing || state is null) return;
        // A set passed in, for example one just refused, is shown again as it was; otherwise the
        // ports in use are shown.
        var current = shown ?? MotionPorts.InUse(state);
        Page(PortsTitle);
        var order = new List<Control>();
        var intro = new Label { Text = PortsIntro, Dock = DockStyle.Top, AutoSize = false, ForeColor = Ink, Name = "ports-intro" };
        order.Add(intro);
        var boxes = new Dictionary<string, TextBox>();
        var rows = new List<(Panel row, Label caption, TextBox box)>();
        var heads = new List<Label>();
        Label? note = null;
        foreach (bool link in new[] { true, false })
        {
            var head = new Label
            {
                Text = link ? PortsLinkGroup : PortsPluginGroup,
                Dock = DockStyle.Top, AutoSize = false, ForeColor = Accent,
                Name = link ? "ports-link-group" : "ports-plugin-group",
            };
            heads.Add(head);
            order.Add(head);
            foreach (var f in MotionPorts.Fields.Where(x => x.Link == link))
            {
                var row = new Panel { Dock = DockStyle.Top, BackColor = Panel1, Name = "ports-row-" + f.Id };
                var caption = new Label
                {
                    Text = f.Name + " (standard " + f.Default.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
                    AutoSize = false, ForeColor = Ink, Name = "ports-label-" + f.Id,
                };
                var box = new TextBox
                {
                    Text = f.Get(current).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    MaxLength = 5, BackColor = Color.FromArgb(20, 35, 50), ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center,
                    Name = "ports-box-" + f.Id, AccessibleName = f.Name,
                };
                row.Controls.Add(caption);
                row.Controls.Add(box);
                boxes[f.Id] = box;
                rows.Add((row, caption, box));
                order.Add(row);
                if (f.Id == "link")
                {
                    note = new Label
                    {
                        Text = PortsLinkSimHubNote, Dock = DockStyle.Top, AutoSize = false, ForeColor = OffInk, Name = "ports-link-note",
                    };
                    order.Add(note);
                }
            }
        }
        var said = new Label { Text = message ?? "", Dock = DockStyle.Top, AutoSize = false, ForeColor = refused ? Alert : Amber, Name = "ports-message" };
        order.Add(said);
        // Each control is brought to the front as it is added, so each docks below the one before,
        // in reading order.
        foreach (var c in order) { body.Controls.Add(c); c.BringToFront(); }
        // This empty fill panel takes the leftover height, with a floor of 0, so the rows stay
        // packed at the top.
        Add(new Panel { Dock = DockStyle.Fill, BackColor = Panel1, Name = "ports-room" }, 0);
        Fit(() =>
        {
            intro.Padding = new Padding(0, 0, 0, S(6));
            FitLabel(intro);
            foreach (var head in heads) { head.Padding = new Padding(0, S(8), 0, S(2)); FitLabel(head); }
            foreach (var (row, caption, box) in rows)
            {
                int w = AvailableWidth(row);
                // The box fits the widest port, "65535", plus a margin, and is at least 90 px
                // wide.
                int boxW = Math.Max(S(90), TextRenderer.MeasureText("65535", box.Font).Width + S(24));
                int gap = S(12);
                int capW = Math.Max(S(60), w - boxW - gap - S(4));
                int capH = TextHeight(caption.Text, caption.Font, capW);
                int rowH = Math.Max(capH, box.PreferredHeight) + S(6);
                row.Height = rowH;
                caption.SetBounds(S(4), (rowH - capH) / 2, capW, capH);
                box.SetBounds(w - boxW, (rowH - box.PreferredHeight) / 2, boxW, box.PreferredHeight);
            }
            if (note is not null) { note.Padding = new Padding(S(4), 0, 0, S(4)); FitLabel(note); }
            said.Padding = new Padding(0, S(8), 0, 0);
            // An empty message still leaves an 8 px gap above the buttons.
            if (string.IsNullOrEmpty(said.Text)) said.Height = S(8);
            else FitLabel(said);
        });
        Buttons(("Cancel", () => ShowPlay()),
                ("Save", () =>
                {
                    if (playing) return;
                    MotionPorts? next = Parse(out string why);
                    if (next is null) { Show(why, true); return; }
                    var done = app.SetPorts(state!, next);
                    // A save that is refused keeps the page and shows why in the alert colour.
                    if (done.Code != 0) { Show(done.Message!, true); return; }
                    ShowPlay();
                    Status(done.Message!);
                }),
                ("Default", () =>
                {
                    foreach (var f in MotionPorts.Fields)
                        boxes[f.Id].Text = f.Default.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    Show(PortsDefaultMessage, false);
                }));

        MotionPorts? Parse(out string why)
        {
            var p = MotionPorts.Standard;
            foreach (var f in MotionPorts.Fields)
            {
                int? n = MotionPorts.ParseNumber(boxes[f.Id].Text);
                // Parsing stops at the first bad field, which takes the focus.
                if (n is null) { why = MotionPorts.RangeMessage(f.Name); boxes[f.Id].Focus(); return null; }
                f.Set(p, n.Value);
            }
            // Even with every field in range, the set as a whole can be refused; its text becomes
            // the message.
            why = p.Refusal();
            return why is null ? p : null;
        }

        void Show(string text, bool bad)
        {
            said.Text = text;
            said.ForeColor = bad ? Alert : Amber;
            Refit();   // the message may need more room than the last one
        }
    }

    void Post(Action a)     // from worker threads; drop quietly once the window is gone
    {
        if (IsDisposed || !IsHandleCreated) return;
        // The handle can go away between the check and the call; the post is then dropped.
        try { BeginInvoke(a); } catch (InvalidOperationException) { }
    }
    T Call<T>(Func<T> f, T whenClosed)   // same, but waits for the answer
    {
        if (IsDisposed || !IsHandleCreated) return whenClosed;
        // If the window is closed or closing, the caller gets whenClosed instead of an answer.
        try { return (T)Invoke(f); } catch (InvalidOperationException) { return whenClosed; }
    }

    // ---------------- IUi ----------------

    public void Status(string line)
    {
        if (InvokeRequired) { Post(() => Status(line)); return; }
        app.Log.Write(line);
        if (logBox is not null && !logBox.IsDisposed) logBox.AppendText(line + Environment.NewLine);
        if (statusLabel is not null && !statusLabel.IsDisposed) { statusLabel.Text = line; Refit(); }   // its text may have grown past its old height
    }

    public void Progress(int percent)
    {
        if (InvokeRequired) { Post(() => Progress(percent)); return; }
        // The bar leaves marquee mode on the first real value and is clamped to 0..100.
        if (bar is not null && !bar.IsDisposed) { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, percent)); }
    }

    public bool Ask(string message, string yes, string no) =>
        Call(() =>
        {
            Show(); WindowState = FormWindowState.Normal;              // a message must be seen
            using var dlg = NewAsk(message, yes, no, quiet: false);
            return dlg.ShowDialog(this) == DialogResult.Yes;
        }, false);

    /// <summary>A question dialog placed over this window.</summary>
    internal AskDialog NewAsk(string message, string yes, string no, bool quiet)
    {
        var dlg = new AskDialog(Text, message, yes, no, Panel1, Ink, quiet);
        dlg.PlaceOver(Bounds);
        return dlg;
    }

    public void Tell(string message)
    {
        Status(message);
        // Balloons are shown only while the tray icon shows, which means during a session.
        Post(() => { if (tray.Visible) tray.ShowBalloonTip(8000, Text, message, ToolTipIcon.Info); });
    }

    public string? ChooseFile(string title, string what) =>
        Call(() =>
        {
            if (MessageBox.Show(this, "Could not download " + what + ". Do you already have the file? (It must be the exact tested copy.)",
                                Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return null;
            using var dlg = new OpenFileDialog { Title = title, CheckFileExists = true };
            return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }, null);

    public void Lights(string? motionProgram, bool? programRunning, bool? vr, bool? motionComp)
    {
        if (InvokeRequired)
        {
            Post(() => Lights(motionProgram, programRunning, vr, motionComp));
            return;
        }
        glLight?.Set(programRunning);
        vrLight?.Set(vr);
        mcLight?.Set(motionComp);
        // VR is up while the tray icon shows: the window goes out of sight
        if (vr == true && WindowState != FormWindowState.Minimized && tray.Visible)
        {
            // The window is minimised before it is hidden, so showing it again from the tray
            // restores it to Normal.
            WindowState = FormWindowState.Minimized;
            Hide();
        }
    }

    public bool Cancelled => cancelled;

    // ---------------- pages ----------------

    /// <summary>Converts px stated at 96 dpi to the dpi this form is on now, rounding to whole pixels.</summary>
    int S(int px) => (int)Math.Round(px * DeviceDpi / 96.0);

    Label? pageTitle;

    void Page(string title)
    {
        // Every page starts from an empty body, and its fits are cleared, so no sizing from an old
        // page still runs.
        ClearAndDispose(body);
        logBox = null; statusLabel = null; bar = null;
        fits.Clear();
        pageFill = null; pageFillMin = 0;
        pageTitle = new Label { Text = title, Dock = DockStyle.Top, AutoSize = false, Font = new Font("Segoe UI Semibold", 12.5F), ForeColor = Accent, Name = "page-title" };
        body.Controls.Add(pageTitle);
    }

    Control? pageFill;
    int pageFillMin;

    /// <summary>A page's big area and the floor its content must not shrink below; the window is sized so
    /// the buttons bar and that floor both fit.</summary>
    void Add(Control c, int least) { body.Controls.Add(c); c.BringToFront(); pageFill = c; pageFillMin = least; }
    internal const int LeastWidth = 560;    // page floors (LicenseBoxMin, the license read-floor, is the other)
    internal const int LeastHeight = 400;
    /// <summary>The 96-dpi layout design size.</summary>
    internal const int DesignWidth = 780, DesignHeight = 640;
    internal const int ShortScreenWidth = 1500;   // the widest the window grows on a short work area
    internal const int ShortScreenRamp = 160;     // how much too short the work area is when that width is reached

    /// <summary>The checks as a list with three columns; the last column takes the rest of the width.</summary>
    ListView CheckList(Plan p)
    {
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None, Dock = DockStyle.Fill,
            BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.None, ShowItemToolTips = true,
            Name = "check-list",
        };
        list.Columns.Add("");
        list.Columns.Add("");
        list.Columns.Add("");
        foreach (var c in p.Checks)
            list.Items.Add(new ListViewItem([c.Label, c.Status, c.Detail]) { ForeColor = c.Status == "OK" ? Ok : c.Blocks ? Alert : Amber, ToolTipText = c.Detail });
        Fit(() =>
        {
            list.Columns[0].Width = ColumnBody(0, 120);
            list.Columns[1].Width = ColumnBody(1, 60);
            // The last column takes the remaining width, less the width of a vertical scroll bar,
            // so no horizontal bar appears. It is at least 120 px.
            list.Columns[2].Width = Math.Max(S(120), AvailableWidth(list) - list.Columns[0].Width - list.Columns[1].Width
#if !MONO
                                                     - SystemInformation.GetVerticalScrollBarWidthForDpi(DeviceDpi) - S(4));
#else
                                                     - SystemInformation.VerticalScrollBarWidth - S(4));
#endif
        });
        return list;

        // A column is as wide as its widest text plus 18. DefaultIfEmpty covers a list with no
        // items.
        int ColumnBody(int col, int least) => Math.Max(S(least), list.Items.Cast<ListViewItem>()
            .Select(i => TextRenderer.MeasureText(i.SubItems[col].Text, list.Font).Width).DefaultIfEmpty(0).Max() + S(18));
    }

    void ShowPlan()
    {
        var plan = this.plan!;
        var installer = app.NewInstaller();
        var go = job == Job.Update ? "Update" : job == Job.Repair ? "Repair" : "Install";
        Page(job == Job.Update ? "Update from v" + plan.From?.ToString(3) + " to v" + plan.To.ToString(3) : "Here is everything this will do. Nothing has been changed yet.");

        // Indented detail lines and the GameLink settings heading are left out, because those
        // settings are shown as ticks below.
        var changes = installer.Describe(plan).Where(l => !l.StartsWith("  [", StringComparison.Ordinal) && !l.StartsWith("Change these GameLink settings", StringComparison.Ordinal)).ToList();
        // With GameLink choices and only one line left, the page explains that ticking a setting
        // is the only change.
        if (plan.GameLink.Count > 0 && changes.Count == 1)
            changes.Insert(0, "Everything is already in place, except for the GameLink settings below: tick the ones you want changed (with none ticked, there is nothing to do).");
        var text = new TextBox
        {
            Text = Bullets(changes), Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.None, Name = "plan-text",
        };
        ScrollOnlyWhenLonger(text, false);
        Add(text, 70);   // the window grows to fit, or the text scrolls past its height
        if (plan.GameLink.Count > 0)
        {
            var ticks = new Panel { Dock = DockStyle.Bottom, BackColor = Panel1, Name = "gamelink-ticks" };
            var boxes = plan.GameLink.Select((g, i) => new CheckBox
            {
                Text = g.Label, Checked = g.Ticked, Dock = DockStyle.Top,
                AutoSize = false, ForeColor = Amber, Name = "gamelink-tick-" + (i + 1),
            }).ToArray();
            for (int i = 0; i < boxes.Length; i++)
            {
                // This copies the loop variable, because every lambda in a for loop would
                // otherwise share the same i and read its final value.
                int at = i;
                boxes[i].CheckedChanged += (_, _) => { plan.GameLink[at].Ticked = boxes[at].Checked; UpdateGo(); };
            }
            for (int i = boxes.Length - 1; i >= 0; i--) ticks.Controls.Add(boxes[i]);
            var head = new Label
            {
                Dock = DockStyle.Bottom, AutoSize = false, ForeColor = Accent,
                Text = "These GameLink settings apply to EVERY game you use with GameLink:",
                Name = "gamelink-head",
            };
            body.Controls.Add(ticks);
            // Bringing the ticks, then the head, then the text to the front keeps head and ticks
            // pinned under the text. The text, brought to the front last, is the one that fills
            // the page.
            body.Controls.Add(head);                  // head and boxes are below the text: it stays the biggest area
            ticks.BringToFront();
            head.BringToFront();
            text.BringToFront();
            Fit(() =>
            {
                head.Padding = new Padding(0, S(8), 0, S(2));
                FitLabel(head);
                foreach (var b in boxes)
                {
                    b.Padding = new Padding(0, S(1), 0, S(1));
                    FitCheck(b);
                }
                ticks.Height = boxes.Sum(b => b.Height);
            });
        }
        if (job == Job.Repair)
        {
            var reset = new CheckBox
            {
                Text = "Reset to the standard settings (replaces the files you tuned yourself)", Dock = DockStyle.Bottom,
                AutoSize = false, ForeColor = Ink, Checked = app.Opt.ResetTuned, Name = "reset-tuned",
            };
            reset.CheckedChanged += (_, _) =>
            {
                app.Opt.ResetTuned = reset.Checked;
                try { this.plan = app.NewInstaller().MakePlan(facts!, state, App.ModeOf(job)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { BeginInvoke(() => ShowFileInUse(e, ShowChecks)); return; }
                // The page is rebuilt after the handler returns, because Page disposes the check
                // box whose event is still running.
                BeginInvoke(ShowPlan);   // the page shows the new plan
            };
            body.Controls.Add(reset);
            Fit(() =>
            {
                reset.Padding = new Padding(0, S(6), 0, S(2));
                FitCheck(reset);
            });
        }
        Buttons(("Cancel", () => Close()), (go, RunInstall), ("< Back", ShowChecks));
        UpdateGo();

        // A true no-op plan (everything OK, nothing to change, no files) has nothing for the person to confirm.
        void UpdateGo()
        {
            // The name check makes sure only this page's go button is touched, and only once the
            // row has been built.
            if (buttons.Controls.Count > 1 && buttons.Controls[1].Name == "button-" + go) buttons.Controls[1].Enabled = !plan.NothingToDo;
        }
    }

    void RunInstall()
    {
        ProgressPage(job == Job.Update ? "Updating..." : job == Job.Repair ? "Repairing..." : "Installing...");
        var p = plan!;
        var f = facts!;
        var st = state;
        // The acceptance is attached to the plan just before it is applied, so Back and forth
        // through the pages cannot lose it.
        p.LicenseAccepted = licenseAccepted;
        // The log is flushed under the job's own name in lower case, for example "repair".
        RunWork(job.ToString().ToLowerInvariant(), () => app.NewInstaller().Apply(p, f, st, this), r =>
        {
            Finish(r.Message!, r.Code == 0, DoneTitle(job, r.Code == 0));
            if (r.Code == 0)
            {
                // State is reloaded after success, so Play sees what was just installed.
                state = app.LoadState();
                job = Job.Play;
                Buttons(("Close", () => Close()), ("Play now", ShowPlay));
            }
            else Buttons(("Close", () => Close()), ("Try again", Start));
        });
    }

    internal static string DoneTitle(Job j, bool ok) => j switch
    {
        Job.Update => ok ? "Updated" : "Update not finished",
        Job.Repair => ok ? "Repaired" : "Repair not finished",
        _ => ok ? "Installed" : "Install not finished",
    };

    void ConfirmUninstall()
    {
        if (state is null)
        {
            MessageBox.Show(this, "Galactic Racer VR + Motion is not installed.", Text);
            ExitCode = 7;
            Close();
            return;
        }
        try { facts = Locator.Gather(app.Host, app.Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ShowFileInUse(e, ConfirmUninstall); return; }
        var u = new Uninstaller(app.Host, app.Paths, app.Log, app.Payload);
        var blockers = u.Blockers(facts, state);
        ShowUninstallPage(blockers.Count > 0 ? blockers : u.Describe(state), blockers.Count > 0, () =>
        {
            ProgressPage("Uninstalling...");
            ClearAndDispose(buttons);          // no Uninstall or Cancel click during the run
            var st = state;
            var f = facts!;
            RunWork("uninstall", () => u.Run(st, f, this), r =>
            {
                // These paths are handed to the host only when the window closes.
                deleteAtExit = u.DeleteAtExit;
                deleteAtExitFolder = u.DeleteAtExitFolder;
                deleteAtExitParent = u.DeleteAtExitParent;
                // A run that failed but still completed gets its own title, distinct from one that
                // did not finish.
                Finish(r.Message!, r.Code == 0, r.Code == 0 ? "Uninstalled" : u.Completed ? "Uninstalled, with notes" : "Uninstall not finished");
                Buttons(("Close", () => Close()));
            });
        });
    }

    void ShowUninstallPage(List<string> lines, bool blocked, Action go)
    {
        Page("Uninstall");
        var summary = new Label { Text = "This removes Galactic Racer VR + Motion and puts back the settings and files you had before.", Dock = DockStyle.Top, AutoSize = false, ForeColor = Ink, Name = "uninstall-summary" };
        body.Controls.Add(summary);   // on top of the fill panel, or its first line is cut off by the window edge
        summary.BringToFront();
        Fit(() => { summary.Padding = new Padding(0, 0, 0, S(8)); FitLabel(summary); });
        AddText(Bullets(lines), 0);
        if (blocked) Buttons(("Cancel", () => Close()), ("Check again", ConfirmUninstall));
        else Buttons(("Cancel", () => Close()), ("Uninstall", go));
    }

    void ShowFileInUse(Exception e, Action again)
    {
        app.Log.Write("checks: " + e.Message);
        Page("A file is in use");
        AddText(App.FileInUse(e), 0);
        Buttons(("Cancel", () => Close()), ("Check again", again));
    }

    void ShowRecovery()
    {
        Page("An earlier run did not finish");
        AddText("The last install, repair or update was stopped before it finished (the window was closed, or the PC stopped). " +
                "Nothing is lost: this puts back every file it had changed, exactly as it was." + Environment.NewLine + Environment.NewLine +
                "Close the game, GameLink and any UEVR window first.", 0);
        Buttons(("Cancel", () => Close()), ("Put it back", () =>
        {
            ProgressPage("Putting things back...");
            ClearAndDispose(buttons);
            RunWork("recover", () => app.Recover(this), r =>
            {
                Finish(r.Message!, r.Code == 0, r.Code == 0 ? "Done" : "Not finished");
                if (r.Code == 0) Buttons(("Close", () => Close()), ("Continue", Start));
                else Buttons(("Close", () => Close()), ("Try again", ShowRecovery));
            });
        }));
    }

    /// <summary>
    /// Items are separated by a blank line. A " - " inside an item gets a non-breaking space, so a
    /// wrap can never start a line with "- " that would look like a new bullet. For example, "copy
    /// a - b" becomes "- copy a" + NBSP + "- b".
    /// </summary>
    internal static string Bullets(IEnumerable<string> items) =>
        string.Join(Environment.NewLine + Environment.NewLine, items.Select(l => "- " + l.Replace(" - ", NoBreak + "- ")));

    /// <summary>A text box shows its vertical scrollbar only while its text is longer than it is tall.</summary>
    void ScrollOnlyWhenLonger(TextBox t, bool keepEndInView)
    {
        t.ScrollBars = ScrollBars.None;
        t.HandleCreated += (_, _) => Later();
        t.ClientSizeChanged += (_, _) => Later();
        t.TextChanged += (_, _) => Later();
        void Later()
        {
            // Measuring is posted rather than done inline because the line count is only settled
            // after the event that triggered it has finished.
            if (!t.IsDisposed && t.IsHandleCreated) t.BeginInvoke(Measure);
        }
        void Measure()
        {
            if (t.IsDisposed || !t.IsHandleCreated || IsDisposed) return;
            bool more = t.TextLength > 0 && (t.GetLineFromCharIndex(t.TextLength - 1) + 1) * t.Font.Height > t.ClientSize.Height;
            // The scroll bar is touched only when it must change. Toggling it resizes the client
            // area, which raises ClientSizeChanged again, and this early return is what ends that
            // cycle.
            if (more == (t.ScrollBars != ScrollBars.None)) return;
            t.ScrollBars = more ? ScrollBars.Vertical : ScrollBars.None;
            if (keepEndInView) { t.SelectionStart = t.TextLength; t.ScrollToCaret(); }
            Refit();
        }
    }

    void AddText(string text, int most)
    {
        var t = new TextBox
        {
            Multiline = true, ReadOnly = true, Text = text, BackColor = Panel1, ForeColor = Amber,
            BorderStyle = BorderStyle.None, Name = "page-text",
        };
        ScrollOnlyWhenLonger(t, false);
        // With most at 0 or below, the text becomes the page's fill, with a floor of 60 px.
        if (most <= 0) { t.Dock = DockStyle.Fill; Add(t, 60); return; }
        // at most `most` px tall
        t.Dock = DockStyle.Bottom;
        body.Controls.Add(t);
        Fit(() =>
        {
            t.Width = AvailableWidth(t);
            // With a handle, the real wrapped lines are counted; before one exists, TextHeight
            // gives an estimate with 24 px kept for the margins.
            int content = t.IsHandleCreated && t.TextLength > 0 ? (t.GetLineFromCharIndex(t.TextLength - 1) + 1) * t.Font.Height
                                                         : TextHeight(t.Text, t.Font, AvailableWidth(t) - S(24));
            // The height is never more than most px; longer text scrolls.
            t.Height = Math.Min(S(most), Math.Max(t.Font.Height, content) + S(6));
        });
    }

    void ProgressPage(string title)
    {
        Page(title);
        bar = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Name = "progress-bar" };
        var gap = new Panel { Dock = DockStyle.Top, BackColor = Panel1, Name = "status-gap" };
        statusLabel = new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = true, TabStop = false,
            Dock = DockStyle.Top, BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.None, Name = "status",
        };
        logBox = new TextBox
        {
            Multiline = true, ReadOnly = true, Dock = DockStyle.Fill,
            BackColor = Panel1, ForeColor = Ink, BorderStyle = BorderStyle.None, Name = "progress-log",
        };
        ScrollOnlyWhenLonger(logBox, true);
        body.Controls.Add(bar);
        bar.BringToFront();
        body.Controls.Add(gap);
        gap.BringToFront();
        body.Controls.Add(statusLabel);
        statusLabel.BringToFront();
        Add(logBox, 60);
        // These are local copies, because the next Page sets the fields to null while this page's
        // fit may still run.
        var pageBar = bar;
        var pageStatus = statusLabel;
        Fit(() =>
        {
            pageBar.Height = S(18);
            gap.Height = S(6);
            // The status line grows with its text up to what the page leaves over, then scrolls.
            int headRoom = body.ClientSize.Height - body.Padding.Vertical - (pageTitle?.Height ?? 0) - pageBar.Height - gap.Height - S(64);
            // The status line can always grow to at least two lines.
            int cap = Math.Max(pageStatus.Font.Height * 2, headRoom);
            pageStatus.Width = AvailableWidth(pageStatus);
            int contentH = wanted();
            if (pageStatus.ScrollBars == ScrollBars.None && contentH > cap) { pageStatus.ScrollBars = ScrollBars.Vertical; contentH = wanted(); }
            else if (pageStatus.ScrollBars != ScrollBars.None && contentH <= cap) { pageStatus.ScrollBars = ScrollBars.None; contentH = wanted(); if (contentH > cap) { pageStatus.ScrollBars = ScrollBars.Vertical; contentH = wanted(); } }
            pageStatus.Height = Math.Min(cap, contentH) + S(4);

            int wanted() => pageStatus.IsHandleCreated && pageStatus.TextLength > 0
                ? (pageStatus.GetLineFromCharIndex(pageStatus.TextLength - 1) + 1) * pageStatus.Font.Height + S(4)
                : TextHeight(pageStatus.Text, pageStatus.Font, AvailableWidth(pageStatus) - S(8)) + S(4);
        });
        // Cancel only raises the flag; the running job decides when to stop.
        Buttons(("Cancel", () => cancelled = true));
    }

    void Finish(string message, bool ok, string title)
    {
        if (pageTitle is not null && !pageTitle.IsDisposed && !string.IsNullOrEmpty(title)) pageTitle.Text = title;
        // The bar ends full on success and empty on failure.
        if (bar is not null) { bar.Style = ProgressBarStyle.Continuous; bar.Value = ok ? 100 : 0; }
        if (statusLabel is not null) { statusLabel.Text = message; statusLabel.ForeColor = ok ? Ok : Alert; }
        logBox?.AppendText(Environment.NewLine + message + Environment.NewLine);
        // statusLabel grows with its text (ProgressPage's fit), capped at what the page leaves over
        Refit(true);
    }

    void Buttons(params (string Text, Action Click)[] list)
    {
        ClearAndDispose(buttons);
        foreach (var (text, click) in list)
        {
            var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            b.FlatStyle = FlatStyle.Flat;
            b.ForeColor = Ink;
            b.BackColor = Color.FromArgb(20, 35, 50);
            // PortsButtonEnabled and UpdateGo find buttons by this name.
            b.Name = "button-" + text;
            b.Click += (_, _) => click();
            ReadableWhenOff(b);
            buttons.Controls.Add(b);
        }
        Refit(true);   // buttons added after the page was built would otherwise be cut off the window
    }

    /// <summary>Takes the controls out of parent and disposes them, so an old page leaves no window handle behind.</summary>
    static void ClearAndDispose(Control parent)
    {
        var old = parent.Controls.Cast<Control>().ToArray();
        parent.Controls.Clear();
        foreach (var c in old) c.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the tray icon removes it from the notification area when the window goes.
        if (disposing) tray.Dispose();
        base.Dispose(disposing);
    }
}

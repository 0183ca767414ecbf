using GalacticRacerVR.Core;
using GalacticRacerVR.Host;

namespace GalacticRacerVR.Ui;

/// Renders each page to a PNG. This is how the UI is seen while writing it: build a
/// page, put real text in it and save the picture. It uses the real forms and their
/// real code, so what is saved is what the user gets.
internal static class Snapshots
{
    private sealed class Shot
    {
        public string Name;
        public Action<MainForm> Build;
        public Func<MainForm, Form> Over;
    }

    public static int Render(IHost host, Options opt)
    {
        var app = new App(host, opt, null);
        var was = app.LoadState();
        var job = app.Decide(was);
        // These three jobs are snapshotted as Repair, so a plan is still made for them. Other jobs
        // pass through unchanged.
        if (job == Job.Play || job == Job.Uninstall || job == Job.RefuseNewer)
        {
            job = Job.Repair;
        }
        var facts = Core.Locator.Gather(host, app.Paths);
        var plan = app.NewInstaller().MakePlan(facts, was, App.ModeOf(job));
        var dir = Path.GetFullPath(opt.SnapshotDir);
        var pages = Pages(app, was, job, facts, plan);
        // Without the screens option the pages are drawn once, on the primary
        // monitor, straight into the snapshot folder.
        if (!opt.SnapshotScreens)
        {
            RenderSet(host, app, pages, Screen.PrimaryScreen, designed: false, moveTo: null, d => dir);
            return 0;
        }
        // Sorted by device name so monitors are visited in the same order on every run.
        var screens = Screen.AllScreens.OrderBy(s => s.DeviceName, StringComparer.Ordinal).ToList();
        var dpis = new Dictionary<Screen, int>();
        foreach (var scr in screens)
        {
            var dpi = RenderSet(host, app, pages, scr, designed: false, moveTo: null,
                d => Path.Combine(dir, Display(scr) + "-" + d));
            dpis[scr] = dpi;
            // At 96 DPI the pages are drawn a second time at the designed size.
            if (dpi == 96)
            {
                RenderSet(host, app, pages, scr, designed: true, moveTo: null,
                    d => Path.Combine(dir, Display(scr) + "-" + d + "-designed"));
            }
        }
        // Moving a window between monitors is its own event: a few pages are drawn
        // on one monitor and then moved to every other monitor with a different DPI.
        foreach (var from in screens)
        {
            // Only pairs whose DPI differs are tried, using the DPIs found in the loop above, so
            // that loop must run first. If every monitor has the same DPI, no moved sets are
            // written.
            foreach (var to in screens.Where(s => s != from && dpis[s] != dpis[from]))
            {
                // This subset is picked by page name, so renaming a page in Pages silently drops
                // it from the moved sets.
                RenderSet(host, app, pages.Where(p =>
                        p.Name == "1-check" || p.Name == "2-license" || p.Name == "3-plan" ||
                        p.Name == "5-play" || p.Name == "5c-ports").ToList(), from,
                    designed: false, to, d => Path.Combine(dir, Display(to) + "-" + d + "-moved-from-" + Display(from) + "-" + dpis[from]));
            }
        }
        return 0;
    }

    /// <summary>
    /// Keeps letters and digits only, so a device name such as \\.\DISPLAY1 becomes DISPLAY1 and
    /// can be used in a folder name.
    /// </summary>
    private static string Display(Screen s) =>
        new string(s.DeviceName.Where(char.IsLetterOrDigit).ToArray());

    private static List<Shot> Pages(App app, State st, Job job, Facts facts, Plan plan)
    {
        // Without a saved state, a record is made from the payload version (three parts) and the
        // planned motion program, so the play pages can still be drawn.
        var played = st ?? new State
        {
            BundleVersion = app.Payload.Version.ToString(3),
            MotionProgram = Core.MotionChoice.Id(plan.Motion)
        };
        var pages = new List<Shot>
        {
            new Shot { Name = "1-check", Build = f => f.SnapshotChecks(facts, plan, job) },
            new Shot { Name = "2-license", Build = f => f.SnapshotLicense() },
            new Shot { Name = "3-plan", Build = f => f.SnapshotPlan(facts, plan, st, job) },
            new Shot { Name = "4-done", Build = f => f.SnapshotResult("Installing...",
                MainForm.DoneTitle(Job.Install, true), "Done. Use the 'Galactic Racer VR Motion' icon to play.",
                true) },
            new Shot { Name = "5-play", Build = f => f.SnapshotPlay(played) },
            // The play page while the game is still running.
            new Shot { Name = "5b-play-running", Build = f => f.SnapshotPlayRunning(played) },
            // The ports page as it is, and with a selection the motion system refuses.
            new Shot { Name = "5c-ports", Build = f => f.SnapshotPorts(played, null, null, false) },
            new Shot { Name = "5d-ports-refused", Build = f => f.SnapshotPorts(played, RefusedPorts, RefusedPorts.Refusal(), true) },
            new Shot { Name = "6-progress", Build = f => f.SnapshotProgress(job, new[]
            {
                "Downloading UEVR...",
                "Downloading OpenXR-MotionCompensation...",
                "Installing OpenXR-MotionCompensation: Windows will ask for permission. Then its own installer opens: read and accept its licence, keep its suggested choices and click Install. It also asks whether to open its readme."
            }, 40) },
            new Shot { Name = "7-not-finished", Build = f => f.SnapshotResult(
                "Uninstalling...", "Uninstall not finished",
                Core.Uninstaller.UnfinishedMessage(new[]
                {
                    app.Paths.EngineIni + ": The process cannot access the file because it is being used by another process"
                }, app.Paths, ""), false) },
            new Shot { Name = "8-ask", Build = f => f.SnapshotPlay(played), Over = f =>
            {
                var a = f.NewAsk("Click your chair in GameLink, then press Continue.", "Continue", "Cancel", true);
                // Kept invisible like the main form. The ask form is returned, so it is what gets
                // drawn and described.
                a.Opacity = 0;
                a.Show(f);
                return a;
            } },
            new Shot { Name = "9-file-in-use", Build = f => f.SnapshotFileInUse(
                new IOException("The process cannot access the file '" + app.Paths.SettingsDat +
                    "' because it is being used by another process.")) },
            new Shot { Name = "10-recovery", Build = f => f.SnapshotRecovery() }
        };
        // The uninstall page is described from a saved state, so it is only drawn when one exists.
        if (st != null)
        {
            pages.Add(new Shot { Name = "11-uninstall", Build = f => f.SnapshotUninstall(
                new Uninstaller(app.Host, app.Paths, app.Log, app.Payload).Describe(st)) });
        }
        // One page per motion system, each drawn from the same record with that
        // one chosen, so what is photographed is what choosing it shows.
        foreach (var m in Core.MotionChoice.Programs)
        {
            // Each motion system gets its own clone, because Build runs only later, when the page
            // is drawn. If one shared record were changed in the loop, every switch page would
            // show the last program chosen.
            var chosen = played.Clone();
            chosen.MotionProgram = Core.MotionChoice.Id(m);
            pages.Add(new Shot { Name = "12-switch-" + Core.MotionChoice.Id(m),
                Build = f => f.SnapshotSwitch(chosen) });
        }
        return pages;
    }

    /// <summary>
    /// Both motion programs set to the same port, which the refused page is drawn from.
    /// </summary>
    private static Core.MotionPorts RefusedPorts =>
        new Core.MotionPorts { SimRacingStudio = 4124, SimTools = 4124 };

    /// <summary>
    /// Draws every page on the screen given and writes the pictures and a layout
    /// report to the folder for the DPI they were drawn at. Returns that DPI.
    /// </summary>
    private static int RenderSet(IHost host, App app, List<Shot> pages, Screen scr, bool designed,
        Screen moveTo, Func<int, string> folder)
    {
        var layout = new System.Text.StringBuilder();
        var images = new List<(string Name, byte[] Data)>();
        // The set takes the DPI of the last page drawn, so all pages in a set are expected to
        // share one DPI. With no pages, it stays 0 and the folder is named for 0. In a moved set,
        // this is the DPI on the monitor the window was moved to.
        var dpi = 0;
        foreach (var page in pages)
        {
            (byte[] data, int this_dpi) = Draw(app, scr, designed, moveTo, page, layout);
            images.Add((page.Name + ".png", data));
            dpi = this_dpi;
        }
        // The folder is keyed by the DPI, which is only known once the pages are
        // drawn, so everything is written after the loop.
        var top = folder(dpi);
        foreach (var file in images)
        {
            host.WriteAllBytes(Path.Combine(top, file.Name), file.Data);
        }
        host.WriteAllBytes(Path.Combine(top, "layout.txt"), System.Text.Encoding.UTF8.GetBytes(layout.ToString()));
        return dpi;
    }

    private static (byte[] Png, int Dpi) Draw(App app, Screen scr, bool designed, Screen moveTo, Shot page, System.Text.StringBuilder layout)
    {
        var area = scr.WorkingArea;
        // An invisible owner: it keeps the window out of the taskbar while the
        // pictures are being made.
        using var owner = new Form
        {
            StartPosition = FormStartPosition.Manual,
            Location = new Point(area.X + 10, area.Y + 10),
            Size = new Size(50, 50),
            Opacity = 0
        };
        // Creates the owner's window without showing it, so it exists before the main form is
        // given it as owner.
        _ = owner.Handle;
        using var f = new MainForm(app, true);
        f.Opacity = 0;
        f.Owner = owner;
        f.DesignedSize = designed;
        f.StartPosition = FormStartPosition.Manual;
        // Centred in the working area, or pinned to its left and top edge when larger. For
        // example, a 1000 px wide window on a 1920 px area starts 460 px in.
        f.Location = new Point(area.X + Math.Max(0, (area.Width - f.Width) / 2),
            area.Y + Math.Max(0, (area.Height - f.Height) / 2));
        // Without a move, the page is handed over before Show, so the form opens on it. When
        // moving, it is built after Show instead, so it is first laid out on the source monitor
        // and only then moved.
        if (moveTo == null)
        {
            f.SnapshotFirstPage = page.Build;
        }
        f.Show();
        if (moveTo != null)
        {
            page.Build(f);
        }
        // When a page has an overlay, that form, not the main form, is pictured and described.
        var target = page.Over != null ? page.Over(f) : (Form)f;
        // Three rounds of messages and layout give DPI changes and deferred layout time to settle
        // before the window is measured and drawn.
        for (var n = 0; n < 3; n++)
        {
            Application.DoEvents();
            target.PerformLayout();
        }
        // Taken before any move, for the moved-from part of the report.
        var itsDpi = Dpi(target);
        var itsSize = target.Size;
        // The window is moved to the centre of the other monitor's working area and
        // laid out again there.
        if (moveTo != null)
        {
            var to = moveTo.WorkingArea;
            target.Location = new Point(to.X + Math.Max(0, (to.Width - target.Width) / 2),
                to.Y + Math.Max(0, (to.Height - target.Height) / 2));
            for (var n = 0; n < 3; n++)
            {
                Application.DoEvents();
                target.PerformLayout();
            }
        }

        using var bitmap = new Bitmap(target.Width, target.Height);
#if !MONO
        target.DrawToBitmap(bitmap, new Rectangle(0, 0, target.Width, target.Height));
#else
        // Mono's DrawToBitmap draws a control without its children, so the window is taken from the screen.
        using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(target.Location, Point.Empty, target.Size);
#endif
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

        // Where the window was drawn, on which monitor, and whether it fits that
        // monitor's working area.
        var where = Screen.FromHandle(target.Handle);
        var workArea = where.WorkingArea;
        var onScreen = designed ? "designed-size" :
            workArea.Contains(target.Bounds) ? "yes" : "no";
        layout.Append("page ").Append(page.Name)
            .Append(" dpi=").Append(Dpi(target))
            .Append(" client=").Append(target.ClientSize.Width).Append('x').Append(target.ClientSize.Height)
            .Append(" window=").Append(target.Width).Append('x').Append(target.Height)
            .Append(" at=").Append(target.Left).Append(',').Append(target.Top)
            .Append(" screen=").Append(Display(where))
            .Append(" work=").Append(workArea.X).Append(',').Append(workArea.Y).Append(',')
                .Append(workArea.Width).Append(',').Append(workArea.Height)
            .Append(" onscreen=").Append(onScreen)
            .Append(" min=").Append(target.MinimumSize.Width).Append('x').Append(target.MinimumSize.Height);
        // The DPI and size the window had before it was moved.
        if (moveTo != null)
        {
            layout.Append(" moved-from=").Append(itsDpi).Append('@').Append(itsSize.Width).Append('x').Append(itsSize.Height);
        }
        // The font that is actually drawn, in the size it has there.
        layout.Append(" font=").Append(target.Font.SizeInPoints.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append("pt/")
            .Append(target.Font.Height).Append("px")
            .Append(" runtime=").Append(Environment.Version).Append('\n');
        foreach (Control child in target.Controls)
        {
            Describe(child, 1, layout);
        }

        // Read before the forms are closed. The overlay is closed first, then the main form, then
        // its owner.
        var dpi = Dpi(target);
        if (target != f)
        {
            target.Close();
        }
        f.Close();
        owner.Close();
        return (stream.ToArray(), dpi);
    }

#if !MONO
    private static int Dpi(Control c) => c.DeviceDpi;
#else
    /// <summary>Mono's WinForms has no DeviceDpi; Xvfb draws at 96 DPI.</summary>
    private static int Dpi(Control c) => 96;
#endif

    private static void Describe(Control c, int depth, System.Text.StringBuilder sb)
    {
        sb.Append(' ', depth * 2).Append(string.IsNullOrEmpty(c.Name) ? "(" + c.GetType().Name + ")" : c.Name)
            .Append(' ').Append(c.GetType().Name)
            .Append(" bounds=").Append(c.Left).Append(',').Append(c.Top).Append(',').Append(c.Width).Append(',').Append(c.Height);
        // Whether the control lies inside its parent's client area, and which
        // visible siblings it overlaps.
        if (c.Parent != null)
        {
            var inside = c.Left >= 0 && c.Top >= 0 && c.Right <= c.Parent.ClientSize.Width && c.Bottom <= c.Parent.ClientSize.Height;
            sb.Append(" inside=").Append(inside ? "yes" : "no");
            // Zero-size siblings are not counted. Overlaps are reported only if this control has a
            // size itself.
            var hit = Enumerable.Cast<Control>(c.Parent.Controls).Where(o => o != c && o.Width > 0 && o.Height > 0 && c.Bounds.IntersectsWith(o.Bounds))
                .Select(o => o.Name).ToList();
            if (hit.Count > 0 && c.Width > 0 && c.Height > 0)
            {
                sb.Append(" overlaps=").Append(string.Join("+", hit));
            }
        }
        // A zero-size control is in the form but not on the page.
        if (c.Height <= 0 || c.Width <= 0)
        {
            sb.Append(" empty=yes");
        }
        var rb = c as RadioButton;
        if (rb != null)
        {
            sb.Append(" checked=").Append(rb.Checked ? "yes" : "no").Append(" text=\"").Append(rb.Text).Append('"');
        }
        // The font each text control is drawn in.
        if (!string.IsNullOrEmpty(c.Text) && (c is Label || c is CheckBox || c is RadioButton || c is Button))
        {
            sb.Append(" font=").Append(c.Font.SizeInPoints.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append("pt/")
                .Append(c.Font.Height).Append("px");
        }
        if (c is Label || c is CheckBox || c is RadioButton)
        {
            // Auto-sized controls grow to their text, so only fixed-size ones are checked.
            if (!c.AutoSize && !string.IsNullOrEmpty(c.Text))
            {
                // The box or circle of a check box or radio button is taken as 22 px at 96 DPI and
                // scaled, e.g. 33 px at 144 DPI. That room is not available to the text.
                int glyph = (c is CheckBox || c is RadioButton) ? (int)Math.Round(22 * Dpi(c) / 96d) : 0;
                // The width the text is given and the height it needs when wrapped to it.
                var w = Math.Max(1, c.ClientSize.Width - c.Padding.Horizontal - glyph);
                var need = TextRenderer.MeasureText(c.Text, c.Font, new Size(w, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + c.Padding.Vertical;
                sb.Append(" need=").Append(need).Append(" fits=").Append(need <= c.ClientSize.Height ? "yes" : "no");
            }
        }
        // Whether a button's text fits inside it.
        if (c is Button && !string.IsNullOrEmpty(c.Text))
        {
            var measured = TextRenderer.MeasureText(c.Text, c.Font);
            sb.Append(" fits=").Append(measured.Width <= c.ClientSize.Width && measured.Height <= c.ClientSize.Height ? "yes" : "no");
        }
        // Whether the widest item of a list fits its first column.
        var lv = c as ListView;
        if (lv != null && lv.Columns.Count > 0 && lv.Items.Count > 0)
        {
            var widest = lv.Items.Cast<ListViewItem>()
                .Max(i => TextRenderer.MeasureText(i.Text, lv.Font).Width);
            sb.Append(" col0=").Append(lv.Columns[0].Width).Append(" widest=").Append(widest)
                .Append(" fits=").Append(widest + 8 <= lv.Columns[0].Width ? "yes" : "no");
        }
        // Whether the text of a multi-line box is more than it can show, and if so
        // whether it can be scrolled or is cut off.
        var tb = c as TextBox;
        if (tb != null && tb.Multiline)
        {
            // The real wrap when the control has a handle and text, a measured one otherwise.
            int need = tb.IsHandleCreated && tb.TextLength > 0 ? (tb.GetLineFromCharIndex(tb.TextLength - 1) + 1) * tb.Font.Height : MainForm.TextHeight(tb.Text, tb.Font, Math.Max(1, tb.ClientSize.Width - 8));
            // Whole lines visible. The divisor is kept at 1 or more so a zero font height cannot
            // divide by zero.
            sb.Append(" lines=").Append(Math.Max(0, tb.ClientSize.Height / Math.Max(1, tb.Font.Height)))
                .Append(" scrolls=").Append(need > tb.ClientSize.Height
                    ? ((tb.ScrollBars == ScrollBars.Vertical || tb.ScrollBars == ScrollBars.Both) ? "yes" : "CUT")
                    : "no");
        }
        sb.Append('\n');
        foreach (Control child in c.Controls)
        {
            Describe(child, depth + 1, sb);
        }
    }
}

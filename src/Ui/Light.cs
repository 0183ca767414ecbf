using System.Drawing;
using System.Windows.Forms;

namespace GalacticRacerVR.Ui;

/// <summary>A coloured status line (orange waiting, green on, grey off).</summary>
internal sealed class Light : Label
{
    private readonly string name;
    public Light(string name)
    {
        this.name = name;
        AutoSize = true;
        // A new light starts in the waiting state.
        Set(null);
        Margin = new Padding(0, 2, 0, 2);
        Name = "light-" + name;
    }

    /// <summary>Updates the lit state from a check (<c>null</c>/<c>false</c>/<c>true</c>).</summary>
    public void Set(bool? on)
    {
        // For example, false shows "●  name  (off)", and true shows only the name.
        Text = "●  " + name + (on == true ? "" : on == false ? "  (off)" : "  (waiting)");
        ForeColor = on == true ? Color.FromArgb(120, 220, 140)
                  : on == false ? Color.FromArgb(150, 160, 170) : Color.FromArgb(255, 179, 71);
    }

}

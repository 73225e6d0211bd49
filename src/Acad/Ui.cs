/*
 * Builds the plug-ins' small Windows Forms dialogs: a fixed dialog laid out in absolute pixels
 * and the labels, buttons, check boxes and number boxes placed on it, shown modally through
 * AutoCAD. IsConsole tells when AutoCAD runs without windows, where no dialog may open.
 */
using System.Globalization;

namespace Galrano.Acad
{
    public static class Ui
    {
        /// <summary>The console host has no main window.</summary>
        public static bool IsConsole => Autodesk.AutoCAD.ApplicationServices.Application.MainWindow == null;

        public static Form NewForm(string title, int w, int h) => new()
        {
            Text = title, ClientSize = new Size(w, h), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Microsoft YaHei UI", 9f)
        };

        /// <summary>Width 0 sizes the label to its text.</summary>
        public static Label Label(Control parent, string text, int x, int y, int w = 0, Color? color = null)
        {
            var l = new Label { Text = text, Left = x, Top = y, AutoSize = w == 0 };
            if (w > 0) l.Width = w;
            if (color is { } c) l.ForeColor = c;
            parent.Controls.Add(l);
            return l;
        }

        public static Button Btn(Control parent, string text, int x, int y, int w = 90)
        {
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 30 };
            parent.Controls.Add(b);
            return b;
        }

        public static CheckBox Check(Control parent, string text, int x, int y, bool on, string? tip = null, ToolTip? tt = null)
        {
            var c = new CheckBox { Text = text, Left = x, Top = y, AutoSize = true, Checked = on };
            parent.Controls.Add(c);
            if (tip != null) tt?.SetToolTip(c, tip);
            return c;
        }

        public static TextBox Num(Control parent, double value, int x, int y, int w)
        {
            var t = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture), Left = x, Top = y, Width = w, TextAlign = HorizontalAlignment.Right };
            parent.Controls.Add(t);
            return t;
        }

        /// <summary>The box's number, read in the invariant culture first; otherwise the fallback.</summary>
        public static double Val(TextBox box, double fallback) =>
            double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || double.TryParse(box.Text.Trim(), out v) ? v : fallback;

        /// <summary>Shows the dialog modally inside AutoCAD; key names the window.</summary>
        public static DialogResult Show(Form f, string key)
        {
            f.Name = key;
            return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(f);
        }
    }
}

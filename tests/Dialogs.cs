using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Galrano.Tests
{
    /// <summary>Runs acad.exe inside the test process, with windows, and answers its dialogs
    /// from a timer on the dialogs' own thread: each step gets the open form and returns true
    /// once it has done its part. The host writes to its own standard output.</summary>
    public static class Dialogs
    {
        public static void Run(Acad t, IEnumerable<Func<Form, bool>> steps, params string[] args)
        {
            var todo = new Queue<Func<Form, bool>>(steps);
            var seen = new List<Form>();
            var timer = new Timer { Interval = 150 };
            timer.Tick += (_, _) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                if (f != null && !seen.Contains(f)) seen.Add(f);
                if (f != null && todo.Count > 0 && todo.Peek()(f)) todo.Dequeue();
            };
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(t.Dir, "cfg"));
            Environment.SetEnvironmentVariable("HOME", t.Dir);
            timer.Start();
            try { AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.exe"), args); }
            finally
            {
                timer.Stop();
                // Mono's finalizer fails on forms left undisposed, so they go now.
                foreach (var f in Enumerable.Reverse(seen)) f.Dispose();
            }
            Assert.Empty(todo);
        }

        public static T Find<T>(Control c, string textStart) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(x => x is T && x.Text.StartsWith(textStart) ? new[] { x } : x.HasChildren ? new Control[] { Find<T>(x, textStart) } : new Control[0])
             .OfType<T>().FirstOrDefault()!;

        /// <summary>The text of a message box (Mono draws it, so it sits in a field).</summary>
        public static string Message(Form f) =>
            f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)).FirstOrDefault(s => s != null && s != f.Text) ?? "";

        /// <summary>A step that clicks a button or radio button of the named dialog.</summary>
        public static Func<Form, bool> Click(string dialog, string text, Action<Form>? first = null) => f =>
        {
            if (f.Name != dialog) return false;
            first?.Invoke(f);
            var c = Find<ButtonBase>(f, text);
            // Later, outside the timer's tick: a click may open a modal box, and the timer
            // does not tick again while its handler runs.
            f.BeginInvoke(new Action(() => { if (c is RadioButton r) r.PerformClick(); else ((Button)c).PerformClick(); }));
            return true;
        };

        /// <summary>A step that clicks a cell of the grid that <paramref name="grid"/> finds in the
        /// window (null: not this window) and presses the keys on the test's display as a person
        /// does (xdotool), while another program (xclip) holds the clipboard text; gives the
        /// window about a second to take them, then ends that program.</summary>
        public static Func<Form, bool> Type(Func<Form, DataGridView?> grid, int col, int row, string clip, string keys, Action<Form>? first = null)
        {
            Process? xclip = null; int ticks = 0;
            return f =>
            {
                if (grid(f) is not DataGridView g) return false;
                if (xclip == null)
                {
                    first?.Invoke(f);
                    xclip = Process.Start(new ProcessStartInfo("xclip", "-quiet -selection clipboard") { UseShellExecute = false, RedirectStandardInput = true })!;
                    xclip.StandardInput.Write(clip); xclip.StandardInput.Close();
                    var r = g.GetCellDisplayRectangle(col, row, false);
                    var at = g.PointToScreen(new System.Drawing.Point(r.X + r.Width / 2, r.Y + r.Height / 2));
                    Process.Start("xdotool", $"mousemove {at.X} {at.Y} click 1 {keys}")!.WaitForExit();
                }
                if (++ticks < 8) return false;
                if (!xclip.HasExited) xclip.Kill();
                return true;
            };
        }

        /// <summary>A step that closes a message box captioned so, keeping its text.</summary>
        public static Func<Form, bool> Close(string caption, List<string> said) => f =>
        {
            if (f.Text != caption) return false;
            said.Add(Message(f));
            f.Close();
            return true;
        };
    }
}

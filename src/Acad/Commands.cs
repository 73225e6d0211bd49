/*
 * The THLRUN command: one entry point for the plug-ins. It asks for "plugin?key=value;key=value",
 * runs that plug-in's Execute on the active drawing with the pairs as its arguments, and writes
 * the returned text on the command line. Without "?" the plug-in gets no arguments and opens its
 * window. The plug-in names are those of their log and settings files.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

[assembly: CommandClass(typeof(Galrano.Acad.Commands))]
namespace Galrano.Acad
{
    public static class Commands
    {
        [CommandMethod("THLRUN", CommandFlags.Session)]
        public static void Run()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var r = doc.Editor.GetString(new PromptStringOptions("\n插件?参数（如 dwg-slim?current=1）") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) return;
            var msg = Execute(doc, r.StringResult);
            if (msg != null) doc.Editor.WriteMessage("\n" + msg + "\n");
        }

        /// <summary>
        /// Pairs are split on ';' and each at its first '=', so values may hold '=', '|' and ','; a
        /// pair without '=' gives the key an empty value.
        /// </summary>
        internal static string? Execute(Document doc, string line)
        {
            int q = line.IndexOf('?');
            var name = (q < 0 ? line : line.Substring(0, q)).Trim();
            Dictionary<string, string>? a = null;
            if (q >= 0)
            {
                a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in line.Substring(q + 1).Split(';'))
                {
                    int i = pair.IndexOf('=');
                    var key = (i < 0 ? pair : pair.Substring(0, i)).Trim();
                    if (key.Length > 0) a[key] = i < 0 ? "" : pair.Substring(i + 1).Trim();
                }
            }
            switch (name.ToLowerInvariant())
            {
                case "dwg-slim": return new DwgSlim.Plugin().Execute(doc, a);
                case "dwg-underlay": return new Underlay.Plugin().Execute(doc, a);
                case "acad-sheets": return new Sheets.Plugin().Execute(doc, a);
                default: return "THLRUN：不认识的插件「" + name + "」（可用：acad-sheets、dwg-slim、dwg-underlay）。";
            }
        }
    }
}

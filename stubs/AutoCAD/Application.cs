// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices, .Core, .EditorInput,
// .Windows): the active document, its editor and the application's services, written from the
// plug-ins' calls. Not Autodesk code. Prompts answer from the host's queued command-line input.
using System;
using System.Globalization;
using System.Windows.Forms;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; db.OfDocument = true; }
        public Database Database { get; }
        public Editor Editor { get; } = new();
        /// <summary>The drawing's full path, or "Drawing1.dwg" for a new one.</summary>
        public string Name { get; internal set; }
        public DocumentLock LockDocument() => new();

        /// <summary>Queues a command to run once the current one has ended.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => CommandLine.Later(command);
    }

    public sealed class DocumentCollection
    {
        public Document? MdiActiveDocument { get; internal set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        /// <summary>Null in the console host, where no window can open.</summary>
        public static Windows.Window? MainWindow { get; internal set; }
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static DialogResult ShowModalDialog(Form form) => form.ShowDialog();
        public static DialogResult ShowModalDialog(IWin32Window? owner, Form form, bool persist) => form.ShowDialog(owner);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        /// <summary>DBMOD: 1 while the active drawing has unsaved changes, else 0.</summary>
        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "DBMOD" => (short)(DocumentManager.MdiActiveDocument?.Database.Modified == true ? 1 : 0),
            _ => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown system variable " + name)
        };
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public sealed class Window { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public class PromptOptions
    {
        public PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        /// <summary>An empty answer (Enter) gives PromptStatus.None instead of an error.</summary>
        public bool AllowNone { get; set; }
    }

    public sealed class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public Point3d BasePoint { get; }
    }

    /// <summary>Hands the drawing to the user while a dialog waits; the host has no windows to hide.</summary>
    public sealed class EditorUserInteraction : IDisposable { public void Dispose() { } }

    public class PromptResult
    {
        internal PromptResult(PromptStatus s, string text) { Status = s; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus s, Point3d p) : base(s, "") { Value = p; }
        public Point3d Value { get; }
    }

    public sealed class Editor
    {
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public void WriteMessage(string message) => Console.Write(message);
        public void Regen() { }

        public PromptResult GetString(PromptStringOptions o)
        {
            var s = CommandLine.Answer(o.Message);
            return s == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, o.AllowSpaces ? s : s.Split(' ')[0]);
        }

        public EditorUserInteraction StartUserInteraction(IntPtr window) => new();

        /// <summary>A point typed as x,y or x,y,z, or as @dx,dy from the base point when one is used.</summary>
        public PromptPointResult GetPoint(PromptPointOptions o) => Point(o.Message, o.AllowNone, o.UseBasePoint ? o.BasePoint : null);

        /// <summary>The other corner of a box from the base point, typed like a point.</summary>
        public PromptPointResult GetCorner(PromptCornerOptions o) => Point(o.Message, false, o.BasePoint);

        static PromptPointResult Point(string message, bool allowNone, Point3d? from)
        {
            var s = CommandLine.Answer(message);
            if (s == null) return new PromptPointResult(PromptStatus.Cancel, default);
            if (s.Trim().Length == 0) return new PromptPointResult(allowNone ? PromptStatus.None : PromptStatus.Error, default);
            var rel = from is { } && s.StartsWith("@");
            var t = (rel ? s.Substring(1) : s).Split(',');
            if (t.Length is < 2 or > 3 || !Array.TrueForAll(t, x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                return new PromptPointResult(PromptStatus.Error, default);
            var v = Array.ConvertAll(t, x => double.Parse(x, CultureInfo.InvariantCulture));
            var p = new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
            return new PromptPointResult(PromptStatus.OK, rel ? from!.Value + p.GetAsVector() : p);
        }
    }
}

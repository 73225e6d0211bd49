/*
 * Gives each test a fresh temporary folder, runs acad.exe under mono as a child process inside it,
 * and reads back the drawings it writes. Run points XDG_CONFIG_HOME and HOME into that folder, so
 * the host's settings land under Config, and passes env as GALRANO_SLIM, empty when null. Read
 * opens a file through SideDb. The static helpers each open their own transaction on that database
 * to list a block's entities, look up a block id or check a layer. Tests in this assembly run one
 * at a time.
 */
using System.Diagnostics;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galrano.Tests
{
    /// <summary>Runs the host, acad.exe, the way a user does, with its own settings and home
    /// folders, and reads drawings written in the stand-in's text format.</summary>
    public sealed class Acad : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "galrano-" + Guid.NewGuid().ToString("N"));
        public Acad() { Directory.CreateDirectory(Dir); }
        /// <summary>
        /// Any failure to delete the folder is swallowed, so Dispose does not throw.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

        public string File(string name, string text) { var p = Path.Combine(Dir, name); System.IO.File.WriteAllText(p, text); return p; }
        /// <summary>
        /// Unlike File, this only builds the path and writes nothing.
        /// </summary>
        public string Path_(string name) => Path.Combine(Dir, name);
        public string Config => Path.Combine(Dir, "cfg", "Gartafen", "AutoCAD");

        /// <summary>mono acad.exe args… in the run's folder; returns everything the host printed.</summary>
        public string Run(string? env, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.exe");
            // Each argument is quoted and its inner quotes escaped, so a"b reaches the host as one
            // argument, a"b, even with spaces.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Dir };
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "cfg");
            psi.EnvironmentVariables["HOME"] = Dir;
            psi.EnvironmentVariables["GALRANO_SLIM"] = env ?? "";
            using var p = Process.Start(psi)!;
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill and stall the child; the result is all of stdout followed by
            // all of stderr.
            var err = p.StandardError.ReadToEndAsync();
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o + err.Result;
        }

        /// <summary>Reads a drawing the way the plug-ins read a side database.</summary>
        public static Database Read(string path) => new SideDb(path).Db;

        public static List<T> Model<T>(Database db) where T : Entity => Entities<T>(db, SymbolUtilityServices.GetBlockModelSpaceId(db));

        public static List<T> Entities<T>(Database db, ObjectId block) where T : Entity
        {
            using var tr = db.TransactionManager.StartTransaction();
            // Only entities of type T are kept; other objects in the block are skipped.
            return ((BlockTableRecord)tr.GetObject(block, OpenMode.ForRead)).Cast<ObjectId>().Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<T>().ToList();
        }

        public static ObjectId Block(Database db, string name)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // A missing block gives ObjectId.Null instead of throwing.
            return bt.Has(name) ? bt[name] : ObjectId.Null;
        }

        public static bool HasLayer(Database db, string name)
        {
            using var tr = db.TransactionManager.StartTransaction();
            return ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(name);
        }
    }
}

/*
 * Reads a DWG into a side database that no window shows, with every object loaded and the file
 * released, so a plug-in can read or copy from a drawing without opening it in AutoCAD.
 * WorkingDbScope makes a database the working one for the length of a using block.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Galrano.Acad
{
    public sealed class SideDb : IDisposable
    {
        public Database Db { get; }

        /// <summary>
        /// Read-only opens the file shared, so a drawing that is open elsewhere can still be read.
        /// </summary>
        public SideDb(string path, bool readOnly = true)
        {
            Db = new Database(false, true);
            Db.ReadDwgFile(path, readOnly ? FileShare.ReadWrite : FileShare.Read, true, null);
            Db.CloseInput(true);
        }

        public void Dispose() => Db.Dispose();
    }

    public sealed class WorkingDbScope : IDisposable
    {
        readonly Database? _previous;

        public WorkingDbScope(Database db)
        {
            _previous = HostApplicationServices.WorkingDatabase;
            HostApplicationServices.WorkingDatabase = db;
        }

        public void Dispose() => HostApplicationServices.WorkingDatabase = _previous;
    }
}

// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices, and .GraphicsInterface's
// font descriptor): an in-memory drawing database with ids, handles, owners, transactions and
// symbol tables, written from the plug-ins' calls. Not Autodesk code. Drawings are read and saved
// in the stand-in's text format (DwgText.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 0, AC1032 = 0, Newest = 0, AC1027 = -1 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
    public enum DuplicateRecordCloning { Ignore = 1 }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long v) { Value = v; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database? Db;
        internal readonly long H;
        internal ObjectId(Database db, long h) { Db = db; H = h; }
        public static readonly ObjectId Null = default;
        public bool IsNull => Db == null || H == 0;
        public bool IsErased => IsNull || Db!.Find(H) is not { IsErased: false };
        public Database Database => Db!;
        public Handle Handle => new(H);
        public RXClass ObjectClass => IsNull ? RXObject.GetClass(typeof(DBObject)) : RXObject.GetClass(Db!.Find(H)?.GetType() ?? typeof(DBObject));
        public bool Equals(ObjectId o) => o.Db == Db && o.H == H;
        public override bool Equals(object? o) => o is ObjectId i && Equals(i);
        public override int GetHashCode() => H.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + H + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable
    {
        internal readonly List<ObjectId> Items = new();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { Items.AddRange(ids); }
        public int Count => Items.Count;
        public ObjectId this[int i] => Items[i];
        public int Add(ObjectId id) { Items.Add(id); return Items.Count - 1; }
        public bool Contains(ObjectId id) => Items.Contains(id);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>WblockCloneObjects's record of its copies; nothing reads it, so it keeps none.</summary>
    public sealed class IdMapping { }

    public enum FindFileHint { FontFile }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new();
        public static Database? WorkingDatabase { get; set; }

        /// <summary>The full path of a support file: as given, beside the drawing, or in the
        /// host's Fonts folder; throws when it is in none of them.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            var dirs = new[] { "", database.Filename.Length > 0 ? Path.GetDirectoryName(database.Filename)! : "", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts") };
            return dirs.Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists) is { } f ? Path.GetFullPath(f)
                : throw new RtException(ErrorStatus.FileNotFound, "找不到文件 " + fileName);
        }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.Tbl<BlockTable>(db.BlockTableId).Lookup(BlockTableRecord.ModelSpace);
    }

    public sealed class Database : IDisposable
    {
        readonly SortedDictionary<long, DBObject> _objects = new();
        internal long NextHandle = 16;   // 1..6 are the symbol tables, 7 to 9 the dictionaries
        internal bool Modified;
        ObjectId _clayer, _textstyle;
        internal ObjectId Ctab;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            EnsureTables();
            if (buildDefaultDrawing) { EnsureDefaults(); Insunits = UnitsValue.Millimeters; }
        }

        public string Filename { get; internal set; } = "";
        /// <summary>A document's drawing: AutoCAD keeps its file open.</summary>
        internal bool OfDocument;
        /// <summary>The drawing's base point: where it sits when inserted or attached.</summary>
        public Point3d Insbase { get; set; }
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => new(this, 1);
        public ObjectId LayerTableId => new(this, 2);
        public ObjectId LinetypeTableId => new(this, 3);
        public ObjectId TextStyleTableId => new(this, 4);
        public ObjectId DimStyleTableId => new(this, 5);
        public ObjectId RegAppTableId => new(this, 6);
        public ObjectId NamedObjectsDictionaryId => new(this, 7);
        /// <summary>The layouts by name, "Model" among them.</summary>
        public ObjectId LayoutDictionaryId => new(this, 8);
        public ObjectId ViewTableId => new(this, 9);
        public ObjectId LayerZero => Tbl<LayerTable>(LayerTableId).Lookup("0");
        public ObjectId Clayer { get => _clayer.IsErased ? LayerZero : _clayer; set => _clayer = value; }
        /// <summary>The current text style, Standard unless set.</summary>
        public ObjectId Textstyle { get => _textstyle.IsErased ? Tbl<TextStyleTable>(TextStyleTableId).Lookup("Standard") : _textstyle; set => _textstyle = value; }
        public UnitsValue Insunits { get; set; }
        /// <summary>LTSCALE: the factor on every linetype's dash lengths.</summary>
        public double Ltscale { get; set; } = 1;
        /// <summary>Keeps the changes made to an xref's layers when it is reloaded.</summary>
        public bool Visretain { get; set; } = true;
        /// <summary>The stand-in saves no passwords or signatures, so there are none.</summary>
        public object? SecurityParameters => null;

        internal DBObject? Find(long h) => _objects.TryGetValue(h, out var o) ? o : null;
        internal IEnumerable<DBObject> All => _objects.Values;
        internal T Tbl<T>(ObjectId id) where T : DBObject => (T)Find(id.H)!;
        internal IEnumerable<Layout> Layouts => Tbl<DBDictionary>(LayoutDictionaryId).Objects.OfType<Layout>();
        internal Layout? CurrentLayout => Find(Ctab.H) is Layout { IsErased: false } l ? l : Layouts.FirstOrDefault(l => l.ModelType);

        /// <summary>The image dictionary (ACAD_IMAGE_DICT in the named objects), made when first needed.</summary>
        internal DBDictionary? Images(bool make)
        {
            if (Find(9) is DBDictionary d) return d;
            if (!make) return null;
            Add(d = new DBDictionary(), 9);
            Tbl<DBDictionary>(NamedObjectsDictionaryId).Put("ACAD_IMAGE_DICT", d.ObjectId);
            return d;
        }

        /// <summary>Gives a new object its handle in this database.</summary>
        internal ObjectId Add(DBObject o, long h = 0)
        {
            if (o.Db != null && o.H != 0) throw new RtException(ErrorStatus.InvalidInput, "object is already in a database");
            if (h == 0 || _objects.ContainsKey(h)) h = NextHandle;
            NextHandle = Math.Max(NextHandle, h + 1);
            o.Db = this; o.H = h; _objects[h] = o;
            Modified = true;
            return o.ObjectId;
        }

        internal void Clear() { _objects.Clear(); NextHandle = 16; _clayer = _textstyle = Ctab = default; Insbase = default; EnsureTables(); }

        internal void EnsureTables()
        {
            if (Find(1) != null) return;
            var tables = new DBObject[] { new BlockTable(), new LayerTable(), new LinetypeTable(), new TextStyleTable(), new DimStyleTable(), new RegAppTable(), new DBDictionary(), new DBDictionary(), new ViewTable() };
            for (int i = 0; i < tables.Length; i++) Add(tables[i], i + 1);
            Tbl<DBDictionary>(NamedObjectsDictionaryId).Put("ACAD_LAYOUT", LayoutDictionaryId);
        }

        /// <summary>Creates the records every drawing has, where missing.</summary>
        internal void EnsureDefaults()
        {
            bool mod = Modified;
            void rec<T>(ObjectId table, string name, Action<T>? init = null) where T : SymbolTableRecord, new()
            {
                var t = Tbl<SymbolTable>(table);
                if (!t.Lookup(name).IsNull) return;
                var r = new T { Name = name }; init?.Invoke(r); t.Add(r);
            }
            rec<LinetypeTableRecord>(LinetypeTableId, "ByBlock");
            rec<LinetypeTableRecord>(LinetypeTableId, "ByLayer");
            rec<LinetypeTableRecord>(LinetypeTableId, "Continuous");
            rec<LayerTableRecord>(LayerTableId, "0");
            rec<TextStyleTableRecord>(TextStyleTableId, "Standard");
            rec<DimStyleTableRecord>(DimStyleTableId, "Standard");
            rec<RegAppTableRecord>(RegAppTableId, "ACAD");
            rec<BlockTableRecord>(BlockTableId, BlockTableRecord.ModelSpace);
            var bt = Tbl<BlockTable>(BlockTableId);
            if (!Layouts.Any(l => l.ModelType)) LayoutManager.Make(this, "Model", bt.Lookup(BlockTableRecord.ModelSpace));
            if (Layouts.Any(l => !l.ModelType)) { Modified = mod; return; }
            rec<BlockTableRecord>(BlockTableId, BlockTableRecord.PaperSpace);
            LayoutManager.Make(this, "Layout1", bt.Lookup(BlockTableRecord.PaperSpace));
            Modified = mod;
        }

        /// <summary>Reads a drawing in the stand-in's text format.</summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string? password)
        {
            if (!File.Exists(fileName)) throw new RtException(ErrorStatus.FileNotFound, "找不到文件 " + fileName);
            Clear();
            Filename = Path.GetFullPath(fileName);
            DwgText.Read(this, File.ReadAllText(fileName, Encoding.UTF8), false);
            Modified = false;
        }

        /// <summary>The whole file is read by ReadDwgFile, so there is nothing left to load.</summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>Saves; with bakAndRename an existing file is kept beside it as .bak.</summary>
        public void SaveAs(string fileName, bool bakAndRename, DwgVersion version, object? security)
        {
            if (bakAndRename && File.Exists(fileName)) File.Copy(fileName, Path.ChangeExtension(fileName, ".bak"), true);
            Write(fileName);
        }

        /// <summary>Refused onto the file a document holds open; the overload with bakAndRename
        /// saves there.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            if (OfDocument && string.Equals(Path.GetFullPath(fileName), Filename, StringComparison.OrdinalIgnoreCase))
                throw new RtException(ErrorStatus.FileSharingViolation, "文件正被打开：" + Filename);
            Write(fileName);
        }

        void Write(string fileName)
        {
            var full = Path.GetFullPath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, DwgText.Write(this, false), new UTF8Encoding(false));
            Filename = full;
            Modified = false;
        }

        /// <summary>A copy of the whole drawing in a new database.</summary>
        public Database Wblock()
        {
            var db = new Database(false, true);
            DwgText.Read(db, DwgText.Write(this, true), true);
            foreach (var o in db.All.Where(o => o.IsErased).ToList()) db._objects.Remove(o.H);
            db.Modified = false;
            return db;
        }

        /// <summary>A new drawing whose model space holds the entities of one block definition,
        /// with the layers, linetypes, styles and blocks they use.</summary>
        public Database Wblock(ObjectId blockId)
        {
            var db = new Database(true, true);
            var src = (BlockTableRecord)blockId.Db!.Find(blockId.H)!;
            db.Insbase = src.Origin; db.Insunits = Insunits;
            new DwgText.Cloner(this, db, "").CopyEntities(src, db.Tbl<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(db)));
            db.Modified = false;
            return db;
        }

        /// <summary>Copies the model space of another drawing into a new block definition.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var btr = new BlockTableRecord { Name = blockName, Origin = dataBase.Insbase };
            var id = Tbl<BlockTable>(BlockTableId).Add(btr);
            new DwgText.Cloner(dataBase, this, "").CopyEntities(dataBase.Tbl<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(dataBase)), btr);
            return id;
        }

        /// <summary>The stand-in does not nest xrefs, so attaching and overlaying differ in name only.</summary>

        public ObjectId OverlayXref(string fileName, string blockName)
        {
            var btr = new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true };
            var id = Tbl<BlockTable>(BlockTableId).Add(btr);
            Resolve(btr);
            return id;
        }

        /// <summary>Reads an xref's drawing into its block: entities, and its symbols as
        /// dependent records named "xref|name". A relative path is taken from the host's folder.</summary>
        internal void Resolve(BlockTableRecord xref)
        {
            foreach (var e in xref.Ids.Select(i => Find(i.H)).ToList()) { _objects.Remove(e!.H); if (e is BlockReference br) br.AttIds.ForEach(a => _objects.Remove(a.H)); }
            xref.Ids.Clear();
            var path = xref.PathName.Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(path) && Filename.Length > 0) path = Path.Combine(Path.GetDirectoryName(Filename)!, path);
            if (!File.Exists(path)) return;
            using var src = new Database(false, true);
            src.ReadDwgFile(path, FileShare.Read, true, null);
            xref.Origin = src.Insbase;
            new DwgText.Cloner(src, this, xref.Name + "|").CopyEntities(src.Tbl<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(src)), xref);
        }

        public void ReloadXrefs(ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids) if (Find(id.H) is BlockTableRecord { IsFromExternalReference: true } x) Resolve(x);
        }

        /// <summary>Erases the xref's block, its references and its dependent symbols.</summary>
        public void DetachXref(ObjectId xrefId)
        {
            var x = Find(xrefId.H) as BlockTableRecord;
            if (x is not { IsFromExternalReference: true }) throw new RtException(ErrorStatus.NotApplicable, "not an xref");
            var prefix = x.Name + "|";
            foreach (var o in All.ToList())
                if (o is BlockReference br && br.BlockTableRecord == xrefId || o is SymbolTableRecord r && r.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    o.Kill();
            x.IsErased = true;
            Modified = true;
        }

        /// <summary>Copies entities of this drawing into a block of another (or the same) drawing, with
        /// the records they use; records the target already has are kept as they are.</summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, DuplicateRecordCloning cloning, bool defer)
        {
            var to = owner.Db?.Find(owner.H) as BlockTableRecord ?? throw new RtException(ErrorStatus.InvalidInput, "the owner must be a block");
            new DwgText.Cloner(this, owner.Db!, "").CopyAll(ids.Items.Select(i => Find(i.H) as Entity ?? throw new RtException(ErrorStatus.NotApplicable, "not an entity: " + i)).ToList(), to);
        }

        /// <summary>Keeps in ids only the symbol records that nothing uses and that may go.</summary>
        public void Purge(ObjectIdCollection ids)
        {
            var used = new HashSet<ObjectId> { Clayer, Textstyle };
            var apps = Tbl<SymbolTable>(RegAppTableId);
            foreach (var o in All)
            {
                if (o.IsErased || o.Db != this) continue;
                if (o is Entity e && Find(e.OwnerId.H) is { IsErased: true }) continue;
                foreach (var r in o.Refs()) used.Add(r);
                foreach (var (app, _) in ResultBuffer.Groups(o.Xd)) used.Add(apps.Lookup(app));
            }
            ids.Items.RemoveAll(id => used.Contains(id) || Find(id.H) is not SymbolTableRecord { IsErased: false, Purgeable: true });
        }

        /// <summary>The stand-in keeps no broken objects, so an audit finds nothing to fix.</summary>
        public void Audit(bool fixErrors, bool echo) { }

        public void Dispose() { }
    }

    public sealed class TransactionManager
    {
        readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() => new(_db, true);
        public Transaction StartOpenCloseTransaction() => new(_db, false);
    }

    /// <summary>A transaction keeps a copy of the drawing when it starts: Commit keeps the
    /// changes, Dispose without Commit puts the copy back. An open-close transaction keeps no
    /// copy, so its changes stand either way.</summary>
    public class Transaction : IDisposable
    {
        readonly Database _db;
        readonly string? _before;
        readonly bool _modified;
        bool _ended;

        internal Transaction(Database db, bool undoable)
        {
            _db = db; _modified = db.Modified;
            if (undoable) _before = DwgText.Write(db, true);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new RtException(ErrorStatus.NullObjectId);
            var o = id.Db!.Find(id.H) ?? throw new RtException(ErrorStatus.KeyNotFound, "no object " + id);
            if (o.IsErased && !openErased) throw new RtException(ErrorStatus.WasErased, "object " + id + " was erased");
            if (mode == OpenMode.ForWrite) o.UpgradeOpen();
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() => End(true);
        public void Abort() => End(false);
        public void Dispose() => End(false);

        void End(bool keep)
        {
            if (_ended) return;
            _ended = true;
            if (_before == null || keep) return;
            _db.Clear();
            DwgText.Read(_db, _before, true);
            _db.Modified = _modified;
        }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        internal Database? Db;
        internal long H;
        public ObjectId ObjectId => Db == null || H == 0 ? ObjectId.Null : new ObjectId(Db, H);
        public ObjectId OwnerId { get; internal set; }
        public Database Database => Db!;
        public Handle Handle => new(H);
        public bool IsErased { get; internal set; }
        public void UpgradeOpen() { if (Db != null) Db.Modified = true; }

        /// <summary>Marks the object erased; records that every drawing needs refuse.</summary>
        public void Erase()
        {
            if (IsErased) throw new RtException(ErrorStatus.WasErased);
            if (!Erasable) throw new RtException(ErrorStatus.CannotBeErasedByCaller, "cannot erase " + GetType().Name);
            Kill();
            UpgradeOpen();
        }

        /// <summary>Marks the object and what it owns erased.</summary>
        internal virtual void Kill() => IsErased = true;

        internal List<TypedValue>? Xd;

        /// <summary>All the extended data, application by application. Setting it replaces the data
        /// of each application it names (1001); an application named with no data loses its data.</summary>
        public ResultBuffer? XData
        {
            get => Xd is { Count: > 0 } ? new ResultBuffer(Xd.ToArray()) : null;
            set
            {
                var groups = ResultBuffer.Groups(Xd).ToList();
                var db = Db ?? HostApplicationServices.WorkingDatabase;
                foreach (var (app, items) in ResultBuffer.Groups(value?.AsArray().ToList(), true))
                {
                    if (db != null && !db.Tbl<SymbolTable>(db.RegAppTableId).Has(app)) throw new RtException(ErrorStatus.RegappIdNotFound, "application not registered: " + app);
                    groups.RemoveAll(g => g.App.Equals(app, StringComparison.OrdinalIgnoreCase));
                    if (items.Length > 1) groups.Add((app, items));
                }
                Xd = groups.SelectMany(g => g.Items).ToList();
                UpgradeOpen();
            }
        }

        public ResultBuffer? GetXDataForApplication(string appName) =>
            ResultBuffer.Groups(Xd).Where(g => g.App.Equals(appName, StringComparison.OrdinalIgnoreCase)).Select(g => new ResultBuffer(g.Items)).FirstOrDefault();

        internal virtual bool Erasable => true;
        /// <summary>The symbol records this object uses (for Purge).</summary>
        internal virtual IEnumerable<ObjectId> Refs() { yield break; }
        /// <summary>Reads or writes the object's properties (DwgText).</summary>
        internal virtual void Io(DwgText.Rec r) { }
        public void Dispose() { }
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<ObjectId> Ids = new();
        internal IEnumerable<SymbolTableRecord> Records => Ids.Select(i => Db!.Find(i.H)).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

        internal ObjectId Lookup(string name) => Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
        public bool Has(string name) => !Lookup(name).IsNull;
        public bool Has(ObjectId id) => Ids.Contains(id) && !id.IsErased;
        public ObjectId this[string name] { get { var id = Lookup(name); return id.IsNull ? throw new RtException(ErrorStatus.KeyNotFound, name) : id; } }

        public ObjectId Add(SymbolTableRecord rec)
        {
            if (string.IsNullOrEmpty(rec.Name) || Has(rec.Name)) throw new RtException(ErrorStatus.DuplicateKey, "duplicate or empty name: " + rec.Name);
            var id = Db!.Add(rec);
            rec.OwnerId = ObjectId;
            Ids.Add(id);
            return id;
        }

        internal override bool Erasable => false;
        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        /// <summary>Records that come from an xref carry its name and a bar: "xref|name".</summary>
        public bool IsDependent => Name.Contains('|');
        internal virtual bool Purgeable => Erasable && !IsDependent;
        internal override void Io(DwgText.Rec r) { Name = r.S("name", Name); }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsLocked { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsPlottable { get; set; } = true;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public string Description { get; set; } = "";
        internal override bool Erasable => Name != "0" && !Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase);
        internal override IEnumerable<ObjectId> Refs() { yield return LinetypeObjectId; }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Color = r.Color("color", Color, 7);
            LinetypeObjectId = r.Ref("ltype", DwgText.Kind.Linetype, LinetypeObjectId, "Continuous", v => LinetypeObjectId = v);
            IsLocked = r.B("locked", IsLocked); IsOff = r.B("off", IsOff); IsFrozen = r.B("frozen", IsFrozen); IsPlottable = r.B("plot", IsPlottable, true);
            LineWeight = (LineWeight)r.I("lw", (int)LineWeight, (int)LineWeight.ByLineWeightDefault); Description = r.S("desc", Description);
        }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        readonly List<double> _dashes = new();
        /// <summary>The pattern: dashes positive, gaps negative, dots 0.</summary>
        public int NumDashes => _dashes.Count;
        public double DashLengthAt(int index) => _dashes[index];
        public void SetDashLengthAt(int index, double value) => _dashes[index] = value;
        /// <summary>One period of the pattern; the dashes' lengths added up unless set.</summary>
        public double PatternLength { get; set; }
        internal override bool Erasable => !new[] { "ByBlock", "ByLayer", "Continuous" }.Contains(Name, StringComparer.OrdinalIgnoreCase);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            var d = r.S("dashes", string.Join(",", _dashes.Select(DwgText.Num)));
            if (r.Reading) { _dashes.Clear(); _dashes.AddRange(d.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture))); }
            PatternLength = r.D("length", PatternLength, _dashes.Sum(Math.Abs));
        }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>The font file (*.shx, *.ttf); empty for a style named by its TrueType face.</summary>
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public FontDescriptor Font { get; set; }
        /// <summary>The width factor.</summary>
        public double XScale { get; set; } = 1;
        /// <summary>The fixed height, 0 when the text gives it.</summary>
        internal override bool Erasable => !Name.Equals("Standard", StringComparison.OrdinalIgnoreCase);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            FileName = r.S("font", FileName); BigFontFileName = r.S("bigfont", BigFontFileName); XScale = r.D("xscale", XScale, 1);
            var f = Font;
            Font = new FontDescriptor(r.S("face", f.TypeFace ?? ""), r.B("bold", f.Bold), r.B("italic", f.Italic), r.I("charset", f.CharacterSet, 0), r.I("pitch", f.PitchAndFamily, 0));
        }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        internal override bool Erasable => !Name.Equals("Standard", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class RegAppTableRecord : SymbolTableRecord
    {
        internal override bool Erasable => !Name.Equals("ACAD", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class ViewTable : SymbolTable { }

    /// <summary>A named view: the centre and size of the window it shows (plan view).</summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsPaperspaceView { get; set; }

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            var c = r.P("center", new Point3d(CenterPoint.X, CenterPoint.Y, 0));
            CenterPoint = new Point2d(c.X, c.Y);
            Width = r.D("width", Width); Height = r.D("height", Height); IsPaperspaceView = r.B("paper", IsPaperspaceView);
        }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal const string ModelSpace = "*Model_Space", PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Ids = new();
        internal ObjectId SortentsId;
        public Point3d Origin { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFromExternalReference { get; internal set; }
        public bool IsLayout => Name.Equals(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        public bool IsDynamicBlock => false;
        internal override bool Erasable => !IsLayout;
        internal override bool Purgeable => Erasable && !IsDependent && !IsFromExternalReference;

        public ObjectId AppendEntity(Entity e)
        {
            if (Db == null) throw new RtException(ErrorStatus.NotApplicable, "block is not in a database");
            var id = Db.Add(e);
            e.OwnerId = ObjectId;
            Ids.Add(id);
            return id;
        }

        /// <summary>The block's draw order; made the first time it is asked for.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (SortentsId.IsNull) { var t = new DrawOrderTable(); SortentsId = Db!.Add(t); t.OwnerId = ObjectId; }
                return SortentsId;
            }
        }

        internal IEnumerable<Entity> Entities => Ids.Select(i => Db!.Find(i.H)).OfType<Entity>().Where(e => !e.IsErased);

        /// <summary>The references to this block, wherever they are.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) =>
            new(Db!.All.OfType<BlockReference>().Where(b => !b.IsErased && b.BlockTableRecord == ObjectId).Select(b => b.ObjectId).ToArray());
        public IEnumerator GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            Origin = r.P("origin", Origin);
            PathName = r.S("xref", PathName);
            IsFromExternalReference = PathName.Length > 0;
        }
    }

    /// <summary>The draw order of one block: the entities' ids, bottom first.</summary>
    public sealed class DrawOrderTable : DBObject
    {
        internal readonly List<ObjectId> Order = new();

        /// <summary>Entities not yet ordered follow in the block's own order.</summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
        {
            var owner = (BlockTableRecord)Db!.Find(OwnerId.H)!;
            var ids = Order.Where(i => !i.IsErased && owner.Ids.Contains(i)).ToList();
            ids.AddRange(owner.Entities.Select(e => e.ObjectId).Where(i => !ids.Contains(i)));
            return new ObjectIdCollection(ids.ToArray());
        }

        public void MoveToBottom(ObjectIdCollection ids)
        {
            var all = GetFullDrawOrder(0).Items;
            Order.Clear();
            Order.AddRange(ids.Items.Concat(all.Where(i => !ids.Contains(i))));
            UpgradeOpen();
        }

        internal override void Io(DwgText.Rec r) => r.Handles("order", Order);
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>A TrueType font by its face name.</summary>
    public struct FontDescriptor
    {
        public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeface; Bold = bold; Italic = italic; CharacterSet = characterSet; PitchAndFamily = pitchAndFamily;
        }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}

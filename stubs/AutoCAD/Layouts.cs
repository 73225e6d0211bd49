// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): dictionaries, layouts
// with their plot settings, the layout manager, the plot settings validator and viewports,
// written from the plug-ins' calls. Not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    /// <summary>Objects by name, in the order they were added; names compare ignoring case and
    /// erased objects drop out. The drawing's dictionaries are fixed: the named objects, the
    /// layouts and the images.</summary>
    public sealed class DBDictionary : DBObject, IEnumerable
    {
        internal readonly List<(string Key, ObjectId Id)> Items = new();
        internal IEnumerable<DBObject> Objects => Items.Select(i => Db!.Find(i.Id.H)).OfType<DBObject>().Where(o => !o.IsErased);
        internal ObjectId Lookup(string key) => Items.FirstOrDefault(i => !i.Id.IsErased && i.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Id;
        internal override bool Erasable => false;

        public bool Contains(string key) => !Lookup(key).IsNull;
        public ObjectId GetAt(string key) { var id = Lookup(key); return id.IsNull ? throw new RtException(ErrorStatus.KeyNotFound, key) : id; }

        /// <summary>Adds the object, to the database too when it is new, in place of any entry of that name.</summary>
        internal ObjectId SetAt(string key, DBObject value)
        {
            if (value.Db == null) Db!.Add(value);
            if (value is RasterImageDef d) d.Name = key;
            Put(key, value.ObjectId);
            return value.ObjectId;
        }

        internal void Put(string key, ObjectId id)
        {
            int i = Items.FindIndex(x => !x.Id.IsErased && x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) Items[i] = (key, id); else Items.Add((key, id));
            Db!.Find(id.H)!.OwnerId = ObjectId;
            UpgradeOpen();
        }

        public IEnumerator GetEnumerator() => Items.Where(i => !i.Id.IsErased).Select(i => new DBDictionaryEntry(i.Key, i.Id)).ToList().GetEnumerator();
    }

    /// <summary>How a sheet is plotted; PlotSettingsValidator changes it. The paper comes from
    /// the media name, whose "(841.00_x_594.00_MM)" gives its width and height.</summary>
    public class PlotSettings : DBObject
    {
        internal const string A3 = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = A3;
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public bool PlotCentered { get; internal set; }
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        /// <summary>Zero-size until a window is set.</summary>
        public Extents2d PlotWindowArea { get; internal set; }
        public bool PlotTransparency { get; set; }

        internal PlotSettings() { }
        /// <summary>Settings apart from any layout, as for a plot; model or paper makes no difference here.</summary>
        public PlotSettings(bool modelType) { }

        /// <summary>Takes the plot settings of another PlotSettings or Layout.</summary>
        public void CopyFrom(DBObject other)
        {
            if (other is not PlotSettings s) throw new RtException(ErrorStatus.InvalidInput, "not plot settings: " + other.GetType().Name);
            PlotConfigurationName = s.PlotConfigurationName; CanonicalMediaName = s.CanonicalMediaName; CurrentStyleSheet = s.CurrentStyleSheet;
            PlotType = s.PlotType; PlotCentered = s.PlotCentered; UseStandardScale = s.UseStandardScale; StdScaleType = s.StdScaleType;
            PlotPaperUnits = s.PlotPaperUnits; PlotWindowArea = s.PlotWindowArea; PlotTransparency = s.PlotTransparency;
            UpgradeOpen();
        }

        /// <summary>Width and height in millimetres.</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                var m = Regex.Match(CanonicalMediaName, @"\(([\d.]+)_x_([\d.]+)_MM\)", RegexOptions.IgnoreCase);
                return m.Success ? new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : default;
            }
        }

        internal override void Io(DwgText.Rec r)
        {
            PlotConfigurationName = r.S("device", PlotConfigurationName, "None"); CanonicalMediaName = r.S("media", CanonicalMediaName, A3);
            CurrentStyleSheet = r.S("styles", CurrentStyleSheet); PlotType = r.E("plottype", PlotType, PlotType.Layout);
            PlotWindowArea = r.X2("window", PlotWindowArea); PlotCentered = r.B("centered", PlotCentered);
            UseStandardScale = r.B("stdscale", UseStandardScale, true); StdScaleType = r.E("scaletype", StdScaleType, StdScaleType.StdScale1To1);
            PlotPaperUnits = r.E("units", PlotPaperUnits, PlotPaperUnit.Millimeters);
            PlotTransparency = r.B("transparency", PlotTransparency);
        }
    }

    /// <summary>A tab of the drawing: model space ("Model", tab 0) or a sheet with its own
    /// paper-space block, tabs 1..n.</summary>
    public sealed class Layout : PlotSettings
    {
        internal string Name = "";
        internal int Tab;
        public string LayoutName => Name;
        public ObjectId BlockTableRecordId { get; internal set; }
        public bool ModelType => (BlockTableRecordId.Db?.Find(BlockTableRecordId.H) as BlockTableRecord)?.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>The sheet in paper units.</summary>
        public Extents2d Limits
        {
            get
            {
                var p = PlotPaperSize; double k = PlotPaperUnits == PlotPaperUnit.Inches ? 1 / 25.4 : 1;
                return new Extents2d(0, 0, p.X * k, p.Y * k);
            }
        }

        /// <summary>Setting it moves the tab; the other sheets close up to keep 1..n.</summary>
        public int TabOrder
        {
            get => Tab;
            set
            {
                if (Db == null || ModelType) { Tab = value; return; }
                var tabs = Db.Layouts.Where(l => !l.ModelType && l != this).OrderBy(l => l.Tab).ToList();
                tabs.Insert(Math.Max(0, Math.Min(value - 1, tabs.Count)), this);
                for (int i = 0; i < tabs.Count; i++) tabs[i].Tab = i + 1;
                UpgradeOpen();
            }
        }

        internal override IEnumerable<ObjectId> Refs() { yield return BlockTableRecordId; }

        internal override void Io(DwgText.Rec r)
        {
            Name = r.S("name", Name);
            BlockTableRecordId = r.Ref("block", DwgText.Kind.Block, BlockTableRecordId, "", v => BlockTableRecordId = v);
            Tab = r.I("tab", Tab, 0);
            if (r.Reading && (Name.Length == 0 || r.S("block", "").Length == 0)) throw new FormatException("a LAYOUT line needs name= and block=");
            base.Io(r);
        }
    }

    /// <summary>The layouts of the working database. Names compare ignoring case.</summary>
    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new();
        static Database Db => HostApplicationServices.WorkingDatabase ?? throw new RtException(ErrorStatus.NotApplicable, "no working database");
        static Layout? Find(string name) => Db.Layouts.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        static Layout Get(string name) => Find(name) ?? throw new RtException(ErrorStatus.KeyNotFound, "no layout " + name);
        static Layout Sheet(string name) { var l = Get(name); return l.ModelType ? throw new RtException(ErrorStatus.NotApplicable, "not for the model tab") : l; }
        static BlockTableRecord Block(Layout l) => (BlockTableRecord)l.Db!.Find(l.BlockTableRecordId.H)!;

        /// <summary>"Model" for model space. Making a sheet current sets it up: its block gets the
        /// overall viewport when it has none.</summary>
        public string CurrentLayout
        {
            get => Db.CurrentLayout?.Name ?? "Model";
            set { var l = Get(value); Db.Ctab = l.ObjectId; Overall(l); }
        }

        public bool LayoutExists(string name) => Find(name) != null;

        /// <summary>A sheet at the end of the tabs, on a new paper-space block that begins with the
        /// overall viewport.</summary>
        public ObjectId CreateLayout(string name)
        {
            var l = Make(Db, Check(name, null), NewBlock(Db));
            Overall(l);
            return l.ObjectId;
        }

        /// <summary>Erases the sheet, its block and what is on it; the model tab and the last sheet stay.</summary>
        public void DeleteLayout(string name)
        {
            var db = Db; var l = Sheet(name);
            if (db.Layouts.Count(x => !x.ModelType) < 2) throw new RtException(ErrorStatus.NotApplicable, "a drawing keeps at least one sheet");
            var b = Block(l);
            foreach (var e in b.Entities.ToList()) e.Kill();
            b.Kill(); l.Kill();
            var rest = db.Layouts.Where(x => !x.ModelType).OrderBy(x => x.Tab).ToList();
            for (int i = 0; i < rest.Count; i++) rest[i].Tab = i + 1;
            if (db.Ctab == l.ObjectId) db.Ctab = rest[Math.Min(l.Tab, rest.Count) - 1].ObjectId;
            db.Modified = true;
        }

        public void RenameLayout(string oldName, string newName)
        {
            var l = Sheet(oldName);
            l.Name = Check(newName, l);
            var d = (DBDictionary)l.Db!.Find(l.OwnerId.H)!;
            int i = d.Items.FindIndex(x => x.Id == l.ObjectId);
            d.Items[i] = (l.Name, l.ObjectId);
            l.UpgradeOpen();
        }

        /// <summary>A copy of a sheet, its plot settings and what is on its paper (viewports too),
        /// at the given tab.</summary>
        public void CloneLayout(string name, string newName, int tabOrder)
        {
            var db = Db; var src = Sheet(name);
            var l = (Layout)DwgText.Parse(db, DwgText.Line(src, false), false).Obj;
            l.Name = Check(newName, null);
            Make(db, l, NewBlock(db));
            new DwgText.Cloner(db, db, "").CopyEntities(Block(src), Block(l));
            l.TabOrder = tabOrder;
        }

        /// <summary>A valid name that no other layout has.</summary>
        static string Check(string name, Layout? self)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw new RtException(ErrorStatus.InvalidInput, "invalid layout name: " + name);
            if (Find(name) is { } other && other != self) throw new RtException(ErrorStatus.DuplicateKey, "layout exists: " + name);
            return name;
        }

        /// <summary>The first free name of *Paper_Space, *Paper_Space0, *Paper_Space1, ...</summary>
        static ObjectId NewBlock(Database db)
        {
            var bt = db.Tbl<BlockTable>(db.BlockTableId);
            var name = Enumerable.Range(-1, int.MaxValue).Select(i => BlockTableRecord.PaperSpace + (i < 0 ? "" : i.ToString())).First(n => !bt.Has(n));
            return bt.Add(new BlockTableRecord { Name = name });
        }

        internal static Layout Make(Database db, string name, ObjectId block) => Make(db, new Layout { Name = name }, block);

        /// <summary>Adds the layout on that block, a sheet at the end of the tabs.</summary>
        static Layout Make(Database db, Layout l, ObjectId block)
        {
            l.BlockTableRecordId = block;
            db.Add(l);
            l.Tab = l.ModelType ? 0 : db.Layouts.Where(x => !x.ModelType).Select(x => x.Tab).DefaultIfEmpty(0).Max() + 1;
            db.Tbl<DBDictionary>(db.LayoutDictionaryId).Put(l.Name, l.ObjectId);
            return l;
        }

        /// <summary>Puts the overall viewport, which shows the whole sheet, first in a sheet's block
        /// that has no viewport.</summary>
        static void Overall(Layout l)
        {
            var b = Block(l);
            if (l.ModelType || b.Entities.Any(e => e is Viewport)) return;
            var s = l.Limits;
            var vp = new Viewport { Width = s.MaxPoint.X - s.MinPoint.X, Height = s.MaxPoint.Y - s.MinPoint.Y, On = true };
            vp.CenterPoint = new Point3d((s.MinPoint.X + s.MaxPoint.X) / 2, (s.MinPoint.Y + s.MaxPoint.Y) / 2, 0);
            vp.ViewCenter = new Point2d(vp.CenterPoint.X, vp.CenterPoint.Y);
            vp.SetDatabaseDefaults(l.Db!);
            vp.LayerId = l.Db!.LayerZero;
            b.AppendEntity(vp);
            b.Ids.Remove(vp.ObjectId); b.Ids.Insert(0, vp.ObjectId);
        }
    }

    /// <summary>Checks and sets plot settings. It knows the devices "None" and "DWG To PDF.pc3",
    /// both with the ISO full-bleed sheets A0 to A4 either way round, and any pen table named
    /// *.ctb or *.stb.</summary>
    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new();
        static readonly string[] Devices = { "None", "DWG To PDF.pc3" }, Styles = { "monochrome.ctb", "acad.ctb", "Grayscale.ctb" };
        static readonly string[] Media = new[] { ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297) }
            .SelectMany(p => new[] { (p.Item1, p.Item3, p.Item2), p }).Select(p => $"ISO_full_bleed_{p.Item1}_({p.Item2}.00_x_{p.Item3}.00_MM)").ToArray();

        static StringCollection List(IEnumerable<string> items) { var c = new StringCollection(); foreach (var s in items) c.Add(s); return c; }
        static string Known(string[] list, string name) => list.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new RtException(ErrorStatus.InvalidInput, "unknown: " + name);
        static void Set(PlotSettings ps, Action a) { a(); ps.UpgradeOpen(); }

        /// <summary>A null media keeps the current one.</summary>
        public void SetPlotConfigurationName(PlotSettings ps, string device, string? media)
        {
            var d = Known(Devices, device);
            var m = media != null ? Known(Media, media) : Media.FirstOrDefault(x => x.Equals(ps.CanonicalMediaName, StringComparison.OrdinalIgnoreCase)) ?? PlotSettings.A3;
            Set(ps, () => { ps.PlotConfigurationName = d; ps.CanonicalMediaName = m; });
        }

        public void SetCurrentStyleSheet(PlotSettings ps, string name)
        {
            if (name.Length > 0 && !Regex.IsMatch(name, @"\.[cs]tb$", RegexOptions.IgnoreCase)) throw new RtException(ErrorStatus.InvalidInput, "not a pen table: " + name);
            Set(ps, () => ps.CurrentStyleSheet = name);
        }

        public void SetPlotWindowArea(PlotSettings ps, Extents2d window) => Set(ps, () => ps.PlotWindowArea = window);
        public void SetPlotType(PlotSettings ps, PlotType type) => Set(ps, () => ps.PlotType = type);
        public void SetUseStandardScale(PlotSettings ps, bool use) => Set(ps, () => ps.UseStandardScale = use);
        public void SetStdScaleType(PlotSettings ps, StdScaleType type) => Set(ps, () => ps.StdScaleType = type);
        public void SetPlotCentered(PlotSettings ps, bool centered) => Set(ps, () => ps.PlotCentered = centered);
        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => Set(ps, () => ps.PlotPaperUnits = units);
        /// <summary>The lists are fixed, so there is nothing to read again.</summary>
        public void RefreshLists(PlotSettings ps) { }
        public StringCollection GetCanonicalMediaNameList(PlotSettings ps) => List(Media);
        public StringCollection GetPlotDeviceList() => List(Devices);
        public StringCollection GetPlotStyleSheetList() => List(Styles);
    }

    /// <summary>A window on the sheet onto model space, in plan view: the model point m shows at
    /// CenterPoint + (m − ViewCenter) · CustomScale.</summary>
    public sealed class Viewport : Entity
    {
        readonly List<ObjectId> _frozen = new();
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        /// <summary>Paper units per model unit: 1/300 shows 1:300.</summary>
        public double CustomScale { get; set; } = 1;
        public bool Locked { get; set; }
        public bool On { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }
        public bool NonRectClipOn { get; set; }

        public void FreezeLayersInViewport(IEnumerator layerIds) { while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id && !_frozen.Contains(id)) _frozen.Add(id); }
        public ObjectIdCollection GetFrozenLayers() => new(_frozen.ToArray());

        internal override Extents3d? Box() => BoxOf(CenterPoint + new Vector3d(-Width / 2, -Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0));
        internal override IEnumerable<ObjectId> Refs() => base.Refs().Concat(_frozen);

        internal override void Io(DwgText.Rec r)
        {
            base.Io(r);
            CenterPoint = r.P("center", CenterPoint); Width = r.D("width", Width); Height = r.D("height", Height);
            var v = r.P("view", new Point3d(ViewCenter.X, ViewCenter.Y, 0)); ViewCenter = new Point2d(v.X, v.Y);
            ViewTarget = r.P("target", ViewTarget); ViewDirection = r.V("dir", ViewDirection, Vector3d.ZAxis);
            CustomScale = r.D("scale", CustomScale, 1); TwistAngle = r.D("twist", TwistAngle);
            Locked = r.B("locked", Locked); On = r.B("on", On);
            NonRectClipEntityId = r.Id("clip", NonRectClipEntityId, x => NonRectClipEntityId = x); NonRectClipOn = r.B("clipon", NonRectClipOn);
            r.Refs("frozen", DwgText.Kind.Layer, _frozen);
        }
    }
}

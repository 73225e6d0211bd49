// Part of the stand-in for the AutoCAD .NET API: real DWG cannot be read or written here, so a
// drawing is kept as plain UTF-8 text behind the .dwg name, one object a line:
//
//   LAYER name=WALL color=1
//   LINE layer=WALL from=0,0 to=100,0
//   BLOCK name=WELL-1
//   CIRCLE center=0,0 r=500
//   BLOCK name=*Model_Space
//   INSERT block=WELL-1 at=200,300 rotation=0.5 scale=2,2,2
//
// Symbol records come first; entities belong to the BLOCK line above them (model space before
// any), ATTRIB lines to the INSERT above them. LAYOUT and IMAGEDEF lines fill the layout and image
// dictionaries; a drawing without LAYOUT lines gets "Model" and "Layout1". Any object may carry
// xdata="1001:APP;1000:text". A missing property takes its default, a named layer, linetype,
// style, application or image that is not declared is made, and h= (the handle, hexadecimal) may
// be left out. Values with spaces are written in double quotes. Not Autodesk code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DwgText
    {
        internal enum Kind { Layer, Linetype, Style, Block, RegApp, Image }

        static readonly (string Name, Type Type)[] Types =
        {
            ("LTYPE", typeof(LinetypeTableRecord)), ("LAYER", typeof(LayerTableRecord)), ("STYLE", typeof(TextStyleTableRecord)),
            ("DIMSTYLE", typeof(DimStyleTableRecord)), ("APPID", typeof(RegAppTableRecord)), ("VIEW", typeof(ViewTableRecord)), ("BLOCK", typeof(BlockTableRecord)),
            ("SORTENTS", typeof(DrawOrderTable)), ("LINE", typeof(Line)), ("LWPOLYLINE", typeof(Polyline)), ("ARC", typeof(Arc)),
            ("CIRCLE", typeof(Circle)), ("ELLIPSE", typeof(Ellipse)), ("SPLINE", typeof(Spline)), ("INSERT", typeof(BlockReference)),
            ("TEXT", typeof(DBText)), ("MTEXT", typeof(MText)), ("HATCH", typeof(Hatch)), ("POINT", typeof(DBPoint)),
            ("ATTDEF", typeof(AttributeDefinition)), ("ATTRIB", typeof(AttributeReference)), ("VIEWPORT", typeof(Viewport)),
            ("IMAGE", typeof(RasterImage)), ("IMAGEDEF", typeof(RasterImageDef)), ("LAYOUT", typeof(Layout)), ("DICTIONARY", typeof(DBDictionary)),
        };

        internal static string DxfName(Type t) => Types.FirstOrDefault(x => x.Type == t).Name ?? "";
        static ObjectId TableOf(Database db, Kind k) => k switch
        {
            Kind.Layer => db.LayerTableId, Kind.Linetype => db.LinetypeTableId, Kind.Style => db.TextStyleTableId, Kind.RegApp => db.RegAppTableId, _ => db.BlockTableId
        };
        /// <summary>A symbol record's or an image definition's name.</summary>
        static string? NameOf(ObjectId id) => id.Db?.Find(id.H) switch { SymbolTableRecord s => s.Name, RasterImageDef d => d.Name, _ => null };
        static ObjectId TableOf(Database db, Type t) =>
            t == typeof(LayerTableRecord) ? db.LayerTableId : t == typeof(LinetypeTableRecord) ? db.LinetypeTableId :
            t == typeof(TextStyleTableRecord) ? db.TextStyleTableId : t == typeof(DimStyleTableRecord) ? db.DimStyleTableId :
            t == typeof(RegAppTableRecord) ? db.RegAppTableId : t == typeof(ViewTableRecord) ? db.ViewTableId : db.BlockTableId;

        internal static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        internal static List<Point3d> ParsePoints(string s) =>
            s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).ToList();

        internal static Point3d ParsePoint(string s)
        {
            var t = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(t[0], t[1], t.Length > 2 ? t[2] : 0);
        }

        /// <summary>One object's properties, read from or written to a line. Each accessor takes
        /// the current value and returns the value read (or the default when absent); when writing
        /// it records the value unless it equals the default.</summary>
        internal sealed class Rec
        {
            public readonly bool Reading, Full;
            readonly Database _db;
            readonly Dictionary<string, string> _in;
            public readonly List<(string Key, string Value)> Out = new();
            public readonly List<(Kind Kind, string Name, Action<ObjectId> Set)> Fixups = new();
            /// <summary>References by handle, which a Cloner points at the copies.</summary>
            public readonly List<(long Handle, Action<ObjectId> Set)> HandleFixups = new();

            public Rec(Database db, Dictionary<string, string>? values, bool full)
            {
                _db = db; _in = values ?? new(); Reading = values != null; Full = full;
            }

            string? Get(string k) => _in.TryGetValue(k, out var v) ? v : null;
            void Put(string k, string v, bool isDefault) { if (!isDefault || Full) Out.Add((k, v)); }

            public string S(string k, string cur, string def = "")
            {
                if (Reading) return Get(k) ?? def;
                Put(k, cur, cur == def); return cur;
            }

            public double D(string k, double cur, double def = 0)
            {
                if (Reading) return Get(k) is { } v ? double.Parse(v, CultureInfo.InvariantCulture) : def;
                Put(k, Num(cur), cur == def); return cur;
            }

            public int I(string k, int cur, int def) => (int)D(k, cur, def);

            public bool B(string k, bool cur, bool def = false)
            {
                if (Reading) return Get(k) is { } v ? v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) : def;
                Put(k, cur ? "1" : "0", cur == def); return cur;
            }

            public Point3d P(string k, Point3d cur)
            {
                if (Reading) return Get(k) is { } v ? ParsePoint(v) : Point3d.Origin;
                Put(k, Num(cur.X) + "," + Num(cur.Y) + (cur.Z != 0 ? "," + Num(cur.Z) : ""), cur == Point3d.Origin); return cur;
            }

            public Vector3d V(string k, Vector3d cur, Vector3d def)
            {
                var p = new Point3d(def.X, def.Y, def.Z);
                if (Reading) return Get(k) is { } v ? ParsePoint(v).GetAsVector() : def;
                Put(k, Num(cur.X) + "," + Num(cur.Y) + "," + Num(cur.Z), new Point3d(cur.X, cur.Y, cur.Z) == p); return cur;
            }

            /// <summary>bylayer, byblock, an ACI index, or r,g,b.</summary>
            public Color Color(string k, Color cur, short def)
            {
                if (!Reading) { Put(k, cur.ToString().ToLowerInvariant(), cur.ColorMethod != ColorMethod.ByColor && cur.ColorIndex == def); return cur; }
                var v = Get(k)?.ToLowerInvariant();
                if (v == null) return Colors.Color.FromColorIndex(ColorMethod.ByAci, def);
                if (v == "bylayer") return Colors.Color.FromColorIndex(ColorMethod.ByLayer, 256);
                if (v == "byblock") return Colors.Color.FromColorIndex(ColorMethod.ByBlock, 0);
                var t = v.Split(',');
                return t.Length == 3 ? Colors.Color.FromRgb(byte.Parse(t[0]), byte.Parse(t[1]), byte.Parse(t[2])) : Colors.Color.FromColorIndex(ColorMethod.ByAci, short.Parse(v));
            }

            /// <summary>A reference to a symbol record: by name in a drawing file ("#handle" in a
            /// transaction's copy); names are looked up once the whole text is read.</summary>
            public ObjectId Ref(string k, Kind kind, ObjectId cur, string def, Action<ObjectId> set)
            {
                if (!Reading)
                {
                    if (Full) Out.Add((k, "#" + cur.Handle));
                    else { var n = NameOf(cur) ?? def; Put(k, n, n.Equals(def, StringComparison.OrdinalIgnoreCase)); }
                    return cur;
                }
                var v = Get(k) ?? def;
                if (v.StartsWith("#")) return new ObjectId(_db, long.Parse(v.Substring(1), NumberStyles.HexNumber));
                if (v.Length > 0) Fixups.Add((kind, v, set));
                return cur;
            }

            /// <summary>Symbol records by name, "A,B" (by "#handle" in a transaction's copy).</summary>
            public void Refs(string k, Kind kind, List<ObjectId> ids)
            {
                var v = S(k, string.Join(",", ids.Select(i => Full ? "#" + i.Handle : NameOf(i))));
                if (!Reading) return;
                ids.Clear();
                foreach (var n in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (n.StartsWith("#")) ids.Add(new ObjectId(_db, long.Parse(n.Substring(1), NumberStyles.HexNumber)));
                    else Fixups.Add((kind, n, ids.Add));
            }

            /// <summary>Another object of the drawing, by its handle.</summary>
            public ObjectId Id(string k, ObjectId cur, Action<ObjectId> set)
            {
                var v = S(k, cur.IsNull ? "" : cur.Handle.ToString());
                if (!Reading) return cur;
                if (v.Length == 0) return ObjectId.Null;
                var h = long.Parse(v, NumberStyles.HexNumber);
                HandleFixups.Add((h, set));
                return new ObjectId(_db, h);
            }

            /// <summary>An enum by name (a number is read too).</summary>
            public T E<T>(string k, T cur, T def) where T : struct
            {
                if (Reading) return Get(k) is { } v ? (T)Enum.Parse(typeof(T), v, true) : def;
                Put(k, cur.ToString()!, cur.Equals(def)); return cur;
            }

            /// <summary>x0,y0,x1,y1; zero when absent.</summary>
            public Extents2d X2(string k, Extents2d cur)
            {
                var v = S(k, string.Join(",", new[] { cur.MinPoint.X, cur.MinPoint.Y, cur.MaxPoint.X, cur.MaxPoint.Y }.Select(Num)), "0,0,0,0");
                if (!Reading) return cur;
                var t = v.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Extents2d(t[0], t[1], t[2], t[3]);
            }

            public void Handles(string k, List<ObjectId> ids)
            {
                var v = S(k, string.Join(",", ids.Select(i => i.Handle.ToString())));
                if (Reading) { ids.Clear(); ids.AddRange(v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => new ObjectId(_db, long.Parse(h, NumberStyles.HexNumber)))); }
            }

            public void Points(string k, List<Point3d> pts)
            {
                var v = S(k, string.Join(";", pts.Select(p => Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z))));
                if (Reading) { pts.Clear(); pts.AddRange(ParsePoints(v)); }
            }

            /// <summary>Rows of numbers "a,b,c;a,b,c", trailing zeros left out.</summary>
            public void Rows(string k, IEnumerable<double[]> rows, Action<List<double[]>> set)
            {
                var v = S(k, string.Join(";", rows.Select(r => string.Join(",", r.Take(Math.Max(2, Array.FindLastIndex(r, x => x != 0) + 1)).Select(Num)))));
                if (Reading) set(v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList());
            }
        }

        static string Quote(string v) =>
            v.Length > 0 && !v.Any(c => char.IsWhiteSpace(c) || c == '"') ? v : "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";

        internal static string Line(DBObject o, bool full)
        {
            var r = new Rec(o.Db!, null, full);
            o.Io(r);
            var sb = new StringBuilder(DxfName(o.GetType())).Append(" h=").Append(o.Handle);
            if (o.IsErased) sb.Append(" erased=1");
            foreach (var (k, v) in r.Out) sb.Append(' ').Append(k).Append('=').Append(Quote(v));
            if (o.Xd is { Count: > 0 }) sb.Append(" xdata=").Append(Quote(ResultBuffer.Format(o.Xd)));
            return sb.ToString();
        }

        static (string Kind, Dictionary<string, string> Values) Split(string line)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            string word() { int s = i; while (i < line.Length && !char.IsWhiteSpace(line[i]) && line[i] != '=') i++; return line.Substring(s, i - s); }
            void blanks() { while (i < line.Length && char.IsWhiteSpace(line[i])) i++; }
            blanks(); var kind = word().ToUpperInvariant();
            for (blanks(); i < line.Length; blanks())
            {
                var k = word();
                if (i >= line.Length || line[i] != '=') throw new FormatException("expected key=value: " + line);
                i++;
                var sb = new StringBuilder();
                if (i < line.Length && line[i] == '"')
                {
                    for (i++; i < line.Length && line[i] != '"'; i++)
                        if (line[i] == '\\' && i + 1 < line.Length) { i++; sb.Append(line[i] switch { 'n' => '\n', 'r' => '\r', var c => c }); }
                        else sb.Append(line[i]);
                    i++;
                }
                else while (i < line.Length && !char.IsWhiteSpace(line[i])) sb.Append(line[i++]);
                d[k] = sb.ToString();
            }
            return (kind, d);
        }

        /// <summary>Makes the object of one line; its name references are left in rec.Fixups.</summary>
        internal static (DBObject Obj, Rec Rec, long Handle) Parse(Database db, string line, bool full)
        {
            var (kind, values) = Split(line);
            var type = Types.FirstOrDefault(t => t.Name == kind).Type ?? throw new FormatException("unknown object kind: " + kind);
            var o = (DBObject)Activator.CreateInstance(type, true)!;
            var r = new Rec(db, values, full);
            o.Io(r);
            o.IsErased = values.TryGetValue("erased", out var e) && e == "1";
            if (values.TryGetValue("xdata", out var x))
            {
                o.Xd = ResultBuffer.Parse(x);
                foreach (var (app, _) in ResultBuffer.Groups(o.Xd)) r.Fixups.Add((Kind.RegApp, app, _ => { }));
            }
            return (o, r, values.TryGetValue("h", out var h) ? long.Parse(h, NumberStyles.HexNumber) : 0);
        }

        internal static string Write(Database db, bool full)
        {
            var sb = new StringBuilder("# acad stand-in drawing\n");
            var head = new Rec(db, null, full);
            Head(db, head);
            if (full) head.Out.Add(("next", db.NextHandle.ToString("X")));
            sb.Append("DRAWING").Append(string.Concat(head.Out.Select(kv => " " + kv.Key + "=" + Quote(kv.Value)))).Append('\n');
            // With VISRETAIN on, an xref's layers keep their settings in the host drawing's file.
            bool keep(DBObject o) => full || !o.IsErased && !(o is SymbolTableRecord { IsDependent: true } && !(o is LayerTableRecord && db.Visretain));
            void put(DBObject o)
            {
                sb.Append(Line(o, full)).Append('\n');
                if (o is BlockReference br) foreach (var a in br.AttIds.Select(i => db.Find(i.H)!).Where(keep)) sb.Append(Line(a, full)).Append('\n');
            }
            foreach (var t in new[] { db.LinetypeTableId, db.LayerTableId, db.TextStyleTableId, db.DimStyleTableId, db.RegAppTableId, db.ViewTableId, db.BlockTableId })
                foreach (var id in db.Tbl<SymbolTable>(t).Ids)
                {
                    var rec = db.Find(id.H)!;
                    if (!keep(rec)) continue;
                    put(rec);
                    if (rec is not BlockTableRecord b || b.IsFromExternalReference && !full) continue;
                    foreach (var e in b.Ids.Select(i => db.Find(i.H)!).Where(keep)) put(e);
                    if (db.Find(b.SortentsId.H) is { } so) put(so);
                }
            foreach (var d in new[] { db.Images(false), db.Tbl<DBDictionary>(db.LayoutDictionaryId) })
                foreach (var o in d?.Objects ?? Enumerable.Empty<DBObject>()) put(o);
            return sb.ToString();
        }

        /// <summary>The DRAWING line: current layer, text style and layout, base point, units, LTSCALE.</summary>
        static string Head(Database db, Rec r)
        {
            db.Clayer = r.Ref("clayer", Kind.Layer, db.Clayer, "0", v => db.Clayer = v);
            db.Textstyle = r.Ref("textstyle", Kind.Style, db.Textstyle, "Standard", v => db.Textstyle = v);
            var ctab = r.S("ctab", db.CurrentLayout?.Name ?? "Model", "Model");
            db.Insbase = r.P("insbase", db.Insbase);
            db.Insunits = r.E("insunits", db.Insunits, UnitsValue.Undefined);
            db.Ltscale = r.D("ltscale", db.Ltscale, 1);
            db.Visretain = r.B("visretain", db.Visretain, true);
            return ctab;
        }

        /// <summary>Fills an empty database. A drawing file's names are then looked up, missing
        /// records made, the defaults added and xrefs read in.</summary>

        internal static void Read(Database db, string text, bool full)
        {
            BlockTableRecord? cur = null;
            BlockReference? insert = null;
            string ctab = "Model";
            var fix = new List<(Kind Kind, string Name, Action<ObjectId> Set)>();
            int n = 0;
            foreach (var raw in text.Split('\n'))
            {
                n++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    if (line.StartsWith("DRAWING", StringComparison.OrdinalIgnoreCase))
                    {
                        var (_, values) = Split(line);
                        var r = new Rec(db, values, full);
                        ctab = Head(db, r);
                        if (values.TryGetValue("next", out var nx)) db.NextHandle = long.Parse(nx, NumberStyles.HexNumber);
                        fix.AddRange(r.Fixups);
                        continue;
                    }
                    var (o, rec, h) = Parse(db, line, full);
                    fix.AddRange(rec.Fixups);
                    if (o is SymbolTableRecord sr)
                    {
                        var table = db.Tbl<SymbolTable>(TableOf(db, o.GetType()));
                        if (!full && table.Has(sr.Name)) throw new FormatException("duplicate name " + sr.Name);
                        db.Add(o, h); o.OwnerId = table.ObjectId; table.Ids.Add(o.ObjectId);
                        if (o is BlockTableRecord b) cur = b;
                        insert = null;
                        continue;
                    }
                    if (o is Layout or RasterImageDef)
                    {
                        var d = o is Layout ? db.Tbl<DBDictionary>(db.LayoutDictionaryId) : db.Images(true)!;
                        var key = o is Layout l ? l.Name : ((RasterImageDef)o).Name;
                        if (!full && d.Contains(key)) throw new FormatException("duplicate name " + key);
                        db.Add(o, h);
                        if (!o.IsErased) d.Put(key, o.ObjectId);
                        insert = null;
                        continue;
                    }
                    if (o is AttributeReference a) { (insert ?? throw new FormatException("ATTRIB must follow an INSERT")).Attach(a, h); continue; }
                    if (o is DBDictionary) throw new FormatException("dictionaries are not written: they follow from the LAYOUT and IMAGEDEF lines");
                    cur ??= Block(db, BlockTableRecord.ModelSpace);
                    db.Add(o, h); o.OwnerId = cur.ObjectId;
                    if (o is DrawOrderTable) cur.SortentsId = o.ObjectId; else cur.Ids.Add(o.ObjectId);
                    insert = o as BlockReference;
                }
                catch (System.Exception ex) when (ex is not RtException)
                {
                    throw new RtException(ErrorStatus.FilerError, $"line {n}: {ex.Message}");
                }
            }
            foreach (var (kind, name, set) in fix) set(Record(db, name, kind));
            if (!full)
            {
                db.EnsureDefaults();
                var tabs = db.Layouts.Where(l => !l.ModelType).OrderBy(l => l.Tab).ToList();
                for (int i = 0; i < tabs.Count; i++) tabs[i].Tab = i + 1;
            }
            db.Ctab = db.Layouts.FirstOrDefault(l => l.Name.Equals(ctab, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
            if (full) return;
            // For a drawing-file read, every xref block that is not erased is resolved here as
            // part of reading. In AutoCAD, Database.ReadDwgFile leaves xrefs unresolved until
            // ResolveXrefs is called. A full read returns on the line above and resolves none.
            foreach (var b in db.All.OfType<BlockTableRecord>().Where(b => b.IsFromExternalReference && !b.IsErased).ToList()) db.Resolve(b);
        }

        /// <summary>The record of that name, made when missing.</summary>
        static BlockTableRecord Block(Database db, string name) => (BlockTableRecord)db.Find(Record(db, name, Kind.Block).H)!;

        static ObjectId Record(Database db, string name, Kind kind)
        {
            if (kind == Kind.Image) { var d = db.Images(true)!; var have = d.Lookup(name); return have.IsNull ? d.SetAt(name, new RasterImageDef()) : have; }
            var t = db.Tbl<SymbolTable>(TableOf(db, kind));
            var id = t.Lookup(name);
            if (!id.IsNull) return id;
            SymbolTableRecord rec = kind switch
            {
                Kind.Layer => new LayerTableRecord(), Kind.Linetype => new LinetypeTableRecord(), Kind.Style => new TextStyleTableRecord(),
                Kind.RegApp => new RegAppTableRecord(), _ => new BlockTableRecord()
            };
            rec.Name = name;
            return t.Add(rec);
        }

        /// <summary>Copies entities between databases with the records they use; records missing
        /// in the target are copied too, under the prefix ("xref|") when one is given.</summary>
        internal sealed class Cloner
        {
            readonly Database _src, _dst;
            readonly string _prefix;
            readonly Dictionary<long, ObjectId> _copies = new();   // the copies by their originals' handles
            List<(long Handle, Action<ObjectId> Set)> _later = new();
            public Cloner(Database src, Database dst, string prefix) { _src = src; _dst = dst; _prefix = prefix; }

            public void CopyEntities(BlockTableRecord from, BlockTableRecord to) => CopyAll(from.Entities.ToList(), to);

            /// <summary>Copies the entities, a block reference with its attributes; references
            /// between them (a viewport's clip outline) then point at the copies.</summary>
            public void CopyAll(List<Entity> entities, BlockTableRecord to)
            {
                var outer = _later; _later = new();
                foreach (var e in entities)
                {
                    var copy = (Entity)Copy(e);
                    _copies[e.H] = to.AppendEntity(copy);
                    if (e is BlockReference br) foreach (var a in br.Attributes) _copies[a.H] = ((BlockReference)copy).AttributeCollection.AppendAttribute((AttributeReference)Copy(a));
                }
                foreach (var (h, set) in _later) set(_copies.TryGetValue(h, out var id) ? id : ObjectId.Null);
                _later = outer;
            }

            DBObject Copy(DBObject e)
            {
                var (o, rec, _) = Parse(_dst, Line(e, false), false);
                foreach (var (kind, name, set) in rec.Fixups) set(Map(kind, name));
                _later.AddRange(rec.HandleFixups);
                return o;
            }

            ObjectId Map(Kind kind, string name)
            {
                bool shared = kind == Kind.Layer ? name == "0" : kind is Kind.RegApp or Kind.Image || kind == Kind.Linetype && new[] { "ByLayer", "ByBlock", "Continuous" }.Contains(name, StringComparer.OrdinalIgnoreCase);
                var dstName = shared ? name : _prefix + name;
                if (kind == Kind.Image)
                {
                    if (_dst.Images(false)?.Lookup(name) is { IsNull: false } have) return have;
                    var def = (RasterImageDef)_dst.Find(Record(_dst, name, kind).H)!;
                    def.SourceFileName = (_src.Find(_src.Images(false)?.Lookup(name).H ?? 0) as RasterImageDef)?.SourceFileName ?? "";
                    return def.ObjectId;
                }
                var table = _dst.Tbl<SymbolTable>(TableOf(_dst, kind));
                var id = table.Lookup(dstName);
                if (!id.IsNull && kind == Kind.Layer && !shared && _prefix.Length > 0 && !_dst.Visretain && _src.Tbl<SymbolTable>(_src.LayerTableId).Lookup(name) is { IsNull: false } from)
                {
                    // Without Visretain an xref's layers take their settings from the xref again.
                    var r = new Rec(_dst, Split(Line(_src.Find(from.H)!, false)).Values, false);
                    var layer = (LayerTableRecord)_dst.Find(id.H)!;
                    layer.Io(r); layer.Name = dstName;
                    foreach (var (k, n, set) in r.Fixups) set(Map(k, n));
                }
                if (!id.IsNull) return id;
                var srcId = _src.Tbl<SymbolTable>(TableOf(_src, kind)).Lookup(name);
                if (srcId.IsNull) return Record(_dst, dstName, kind);
                var srcRec = (SymbolTableRecord)_src.Find(srcId.H)!;
                var (o, rec, _) = Parse(_dst, Line(srcRec, false), false);
                var copy = (SymbolTableRecord)o;
                copy.Name = dstName;
                if (copy is BlockTableRecord b) { b.PathName = ""; b.IsFromExternalReference = false; }
                id = table.Add(copy);
                foreach (var (k, n, set) in rec.Fixups) set(Map(k, n));
                if (copy is BlockTableRecord nb) CopyEntities((BlockTableRecord)srcRec, nb);
                return id;
            }
        }
    }
}

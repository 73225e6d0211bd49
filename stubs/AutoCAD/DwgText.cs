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
// any). A missing property takes its default, a named layer, linetype or style that is not
// declared is made, and h= (the handle, hexadecimal) may be left out. Values with spaces are
// written in double quotes. Not Autodesk code.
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
        internal enum Kind { Layer, Linetype, Style, Block }

        static readonly (string Name, Type Type)[] Types =
        {
            ("LTYPE", typeof(LinetypeTableRecord)), ("LAYER", typeof(LayerTableRecord)), ("STYLE", typeof(TextStyleTableRecord)),
            ("DIMSTYLE", typeof(DimStyleTableRecord)), ("APPID", typeof(RegAppTableRecord)), ("BLOCK", typeof(BlockTableRecord)),
            ("SORTENTS", typeof(DrawOrderTable)), ("LINE", typeof(Line)), ("LWPOLYLINE", typeof(Polyline)), ("ARC", typeof(Arc)),
            ("CIRCLE", typeof(Circle)), ("ELLIPSE", typeof(Ellipse)), ("SPLINE", typeof(Spline)), ("INSERT", typeof(BlockReference)),
            ("TEXT", typeof(DBText)), ("MTEXT", typeof(MText)), ("HATCH", typeof(Hatch)), ("POINT", typeof(DBPoint)),
        };

        internal static string DxfName(Type t) => Types.FirstOrDefault(x => x.Type == t).Name ?? "";
        static ObjectId TableOf(Database db, Kind k) => k switch
        {
            Kind.Layer => db.LayerTableId, Kind.Linetype => db.LinetypeTableId, Kind.Style => db.TextStyleTableId, _ => db.BlockTableId
        };
        static ObjectId TableOf(Database db, Type t) =>
            t == typeof(LayerTableRecord) ? db.LayerTableId : t == typeof(LinetypeTableRecord) ? db.LinetypeTableId :
            t == typeof(TextStyleTableRecord) ? db.TextStyleTableId : t == typeof(DimStyleTableRecord) ? db.DimStyleTableId :
            t == typeof(RegAppTableRecord) ? db.RegAppTableId : db.BlockTableId;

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
                    else { var n = cur.IsNull ? def : (cur.Db!.Find(cur.H) as SymbolTableRecord)?.Name ?? def; Put(k, n, n.Equals(def, StringComparison.OrdinalIgnoreCase)); }
                    return cur;
                }
                var v = Get(k) ?? def;
                if (v.StartsWith("#")) return new ObjectId(_db, long.Parse(v.Substring(1), NumberStyles.HexNumber));
                if (v.Length > 0) Fixups.Add((kind, v, set));
                return cur;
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
            return (o, r, values.TryGetValue("h", out var h) ? long.Parse(h, NumberStyles.HexNumber) : 0);
        }

        internal static string Write(Database db, bool full)
        {
            var sb = new StringBuilder("# acad stand-in drawing\n");
            var head = new Rec(db, null, full);
            head.Ref("clayer", Kind.Layer, db.Clayer, "0", _ => { });
            head.P("insbase", db.Insbase);
            if (full) head.Out.Add(("next", db.NextHandle.ToString("X")));
            sb.Append("DRAWING").Append(string.Concat(head.Out.Select(kv => " " + kv.Key + "=" + Quote(kv.Value)))).Append('\n');
            bool keep(DBObject o) => full || !o.IsErased && !(o is SymbolTableRecord { IsDependent: true });
            foreach (var t in new[] { db.LinetypeTableId, db.LayerTableId, db.TextStyleTableId, db.DimStyleTableId, db.RegAppTableId, db.BlockTableId })
                foreach (var id in db.Tbl<SymbolTable>(t).Ids)
                {
                    var rec = db.Find(id.H)!;
                    if (!keep(rec)) continue;
                    sb.Append(Line(rec, full)).Append('\n');
                    if (rec is not BlockTableRecord b || b.IsFromExternalReference && !full) continue;
                    foreach (var e in b.Ids.Select(i => db.Find(i.H)!).Where(keep)) sb.Append(Line(e, full)).Append('\n');
                    if (db.Find(b.SortentsId.H) is { } so) sb.Append(Line(so, full)).Append('\n');
                }
            return sb.ToString();
        }

        /// <summary>Fills an empty database. A drawing file's names are then looked up, missing
        /// records made, the defaults added and xrefs read in.</summary>
        internal static void Read(Database db, string text, bool full)
        {
            BlockTableRecord? cur = null;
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
                        db.Clayer = r.Ref("clayer", Kind.Layer, db.Clayer, "0", v => db.Clayer = v);
                        db.Insbase = r.P("insbase", db.Insbase);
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
                        continue;
                    }
                    cur ??= Block(db, BlockTableRecord.ModelSpace);
                    db.Add(o, h); o.OwnerId = cur.ObjectId;
                    if (o is DrawOrderTable) cur.SortentsId = o.ObjectId; else cur.Ids.Add(o.ObjectId);
                }
                catch (System.Exception ex) when (ex is not RtException)
                {
                    throw new RtException(ErrorStatus.FilerError, $"line {n}: {ex.Message}");
                }
            }
            foreach (var (kind, name, set) in fix) set(Record(db, name, kind));
            if (full) return;
            db.EnsureDefaults();
            foreach (var b in db.All.OfType<BlockTableRecord>().Where(b => b.IsFromExternalReference && !b.IsErased).ToList()) db.Resolve(b);
        }

        /// <summary>The record of that name, made when missing.</summary>
        static BlockTableRecord Block(Database db, string name) => (BlockTableRecord)db.Find(Record(db, name, Kind.Block).H)!;

        static ObjectId Record(Database db, string name, Kind kind)
        {
            var t = db.Tbl<SymbolTable>(TableOf(db, kind));
            var id = t.Lookup(name);
            if (!id.IsNull) return id;
            SymbolTableRecord rec = kind switch
            {
                Kind.Layer => new LayerTableRecord(), Kind.Linetype => new LinetypeTableRecord(), Kind.Style => new TextStyleTableRecord(), _ => new BlockTableRecord()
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
            public Cloner(Database src, Database dst, string prefix) { _src = src; _dst = dst; _prefix = prefix; }

            public void CopyEntities(BlockTableRecord from, BlockTableRecord to)
            {
                foreach (var e in from.Entities.ToList())
                {
                    var (o, rec, _) = Parse(_dst, Line(e, false), false);
                    foreach (var (kind, name, set) in rec.Fixups) set(Map(kind, name));
                    to.AppendEntity((Entity)o);
                }
            }

            ObjectId Map(Kind kind, string name)
            {
                bool shared = kind == Kind.Layer ? name == "0" : kind == Kind.Linetype && new[] { "ByLayer", "ByBlock", "Continuous" }.Contains(name, StringComparer.OrdinalIgnoreCase);
                var dstName = shared ? name : _prefix + name;
                var table = _dst.Tbl<SymbolTable>(TableOf(_dst, kind));
                var id = table.Lookup(dstName);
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

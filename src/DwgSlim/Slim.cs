/*
 * Adds a session command that reads "key=value" options from an environment variable, runs a chain
 * of cleanup passes on the active drawing, and saves the result to the "out" path. Process can
 * also be called directly with a message callback. It opens one transaction, runs the enabled
 * passes in a fixed order (imported-block removal, line joining, tiny-curve removal, well cleanup,
 * block dedupe) and commits. It then purges unreferenced symbols in separate transactions and
 * calls SaveAs. The log writer, message sink and run flag are static, so every call in the process
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CommandClass(typeof(Galrano.DwgSlim.Slim))]
namespace Galrano.DwgSlim {
  /// <summary>
  /// Every member is static, so the helpers share only the log writer, the sink and the run flag.
  /// </summary>
  public class Slim {
    /// <summary>
    /// Used for option parsing and number formatting, so the decimal separator is always '.'
    /// whatever the machine locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Matches block names containing an underscore, one of the three extensions, a hyphen, digits
    /// and a hyphen, e.g. "a_dxf-3-b"; case is ignored.
    /// </summary>
    static readonly Regex CadBlock = new Regex(@"_(dwg|dxf|dgn)-\d+-", RegexOptions.IgnoreCase);
    static StreamWriter _log;
    static Action<string> _sink;
    /// <summary>
    /// Used when the wellpat option is missing or empty; it is matched case-insensitively against
    /// block definition names.
    /// </summary>
    const string DefaultWellPat = "井|MANHOLE|HANDHOLE|\\bEM\\d-|_\\d+WAY";
    /// <summary>
    /// Each line gets a time prefix and is flushed at once. Failures in the file write or the
    /// callback are swallowed, so logging never aborts a pass.
    /// </summary>
    static void Log(string m) { try{_log?.WriteLine(DateTime.Now.ToString("HH:mm:ss ")+m);_log?.Flush();}catch{} try{_sink?.Invoke(m);}catch{} }

    static Dictionary<string,string> Opts() {
      var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
      // Splits on ';' and then on the first '='. Entries with no '=' or an empty key are skipped,
      // a later duplicate key overwrites an earlier one, and both sides are trimmed, so " tol = 1
      // " gives tol="1".
      foreach (var kv in (Environment.GetEnvironmentVariable("GALRANO_SLIM")??"").Split(';')) { int i=kv.IndexOf('='); if(i>0) d[kv.Substring(0,i).Trim()]=kv.Substring(i+1).Trim(); }
      return d;
    }
    /// <summary>
    /// A missing key yields the default. A present value counts as true only for "1" or "true" in
    /// any case, so "yes" or an empty value turns off even an option that defaults to on.
    /// </summary>
    static bool On(IDictionary<string,string> o,string k,bool def){ string v; if(!o.TryGetValue(k,out v)) return def; return v=="1"||v.Equals("true",StringComparison.OrdinalIgnoreCase); }

    [CommandMethod("THLSLIM", CommandFlags.Session)]
    public static void Run() {
      // Once set, every later THLSLIM call in the same process returns at once, even if the first
      // run failed.
      if (_done) return; _done = true;
      // The log file is opened for append and written as UTF-8 without a byte order mark.
      var o = Opts(); string log; if (o.TryGetValue("log",out log) && !string.IsNullOrEmpty(log)) _log = new StreamWriter(log, true, new UTF8Encoding(false));
      try {
        var doc = acApp.DocumentManager.MdiActiveDocument;
        using (doc.LockDocument()) {
          // A missing out path throws inside the try, so it ends up as a logged failure and the
          // finally still closes the log.
          string outPath; if (!o.TryGetValue("out",out outPath) || string.IsNullOrEmpty(outPath)) throw new ArgumentException("缺少 out= 输出路径");
          // A null sink means messages from this run go only to the log file.
          Process(doc.Database, o, outPath, null);
        }
      } catch (System.Exception ex) { Log("失败："+ex); } finally { if(_log!=null){_log.Dispose();_log=null;} }
    }
    static bool _done;
    /// <summary>
    /// Public entry that does not open the log file. It installs the callback for the duration of
    /// the run and clears it in the finally, so later Log calls never reach a stale callback.
    /// </summary>
    public static void Process(Database db, IDictionary<string,string> o, string outPath, Action<string> log) {
      _sink = log;
      try { ProcessCore(db,o,outPath); } finally { _sink=null; }
    }
    static void ProcessCore(Database db, IDictionary<string,string> o, string outPath) {
      // Defaults: join and dedupe are on, nocad and wells are off.
      bool join = On(o,"join",true), nocad = On(o,"nocad",false), dedupe = On(o,"dedupe",true), wells=On(o,"wells",false);
      // A missing or unparsable tol falls back to 0.5. A value of 0 or less later disables
      // simplification but not joining.
      double tol; string tV; if(!o.TryGetValue("tol",out tV) || !double.TryParse(tV,NumberStyles.Float,IC,out tol)) tol=0.5;
      // The default of 0 skips DropTiny entirely.
      double minsize; string msV; if(!o.TryGetValue("minsize",out msV) || !double.TryParse(msV,NumberStyles.Float,IC,out minsize)) minsize=0;
      Log("开始："+db.Filename);
      // All passes share this transaction, so an exception before Commit discards every edit of
      // the run and nothing is saved. Joining runs before DropTiny so short pieces are measured as
      // whole chains. Dedupe runs last so it fingerprints definitions after WellClean has edited
      // them.
      using (var tr = db.TransactionManager.StartTransaction()) {
        if (nocad) RemoveImportedCad(db, tr);
        if (join) JoinAll(db, tr, tol);
        if (minsize > 0) DropTiny(db, tr, minsize);
        // The pattern falls back to the default when wellpat is missing or empty, and wellgap
        // falls back to 100 when missing or unparsable.
        if (wells) { string pat; Regex wellPat = new Regex(o.TryGetValue("wellpat",out pat)&&pat.Length>0 ? pat : DefaultWellPat, RegexOptions.IgnoreCase); double gap; WellClean(db, tr, wellPat, o.TryGetValue("wellgap",out pat)&&double.TryParse(pat,NumberStyles.Float,IC,out gap) ? gap : 100); }
        if (dedupe) Dedupe(db, tr);
        tr.Commit();
      }
      // Runs after Commit, so the erasures from the passes are in place when Purge checks
      // references.
      PurgeAll(db);
      // Writes to outPath in the current format. When outPath is the drawing's own file (the
      // wizard's copy), the overload with backup renaming saves there.
      if (string.Equals(db.Filename, outPath, StringComparison.OrdinalIgnoreCase)) db.SaveAs(outPath, true, DwgVersion.Current, db.SecurityParameters);
      else db.SaveAs(outPath, DwgVersion.Current);
      // Size in MB is bytes divided by 1048576, shown with one decimal.
      Log("完成："+outPath+"  "+(new FileInfo(outPath).Length/1048576.0).ToString("0.0",IC)+" MB");
    }

    /// <summary>
    /// First collects every non-layout definition whose name matches CadBlock. It then erases each
    /// reference to them in every owner from AllOwners, including layouts and other block
    /// definitions. The definitions themselves are left for PurgeAll to remove once unreferenced.
    /// </summary>
    static void RemoveImportedCad(Database db, Transaction tr) {
      var bt=(BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
      var cadBlocks = new HashSet<ObjectId>();
      foreach (ObjectId id in bt) { var b=(BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); if(!b.IsLayout && CadBlock.IsMatch(b.Name)) cadBlocks.Add(id); }
      int n=0;
      foreach (var owner in AllOwners(db, tr)) foreach (ObjectId id in owner) {
        // Checking the object class before opening avoids opening every entity in the drawing.
        if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
        var br=(BlockReference)tr.GetObject(id, OpenMode.ForRead);
        if (!cadBlocks.Contains(br.BlockTableRecord)) continue;
        br.UpgradeOpen(); br.Erase(); n++;
      }
      Log($"去掉导入的 CAD：{cadBlocks.Count} 个块、{n} 处引用");
    }

    /// <summary>
    /// Breadth-first walk from model space. The list grows while it is indexed, so every block
    /// definition reached through nested INSERT references is visited once. Paper-space-only
    /// definitions are never reached.
    /// </summary>
    static List<BlockTableRecord> ModelOwners(Database db, Transaction tr) {
      var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
      var seen=new HashSet<ObjectId>{ms.ObjectId}; var list=new List<BlockTableRecord>{ms};
      var brClass = RXObject.GetClass(typeof(BlockReference));
      for (int k=0;k<list.Count;k++) foreach (ObjectId id in list[k]) {
        if (!id.ObjectClass.IsDerivedFrom(brClass) || id.ObjectClass.DxfName!="INSERT") continue;
        var b=((BlockReference)tr.GetObject(id,OpenMode.ForRead)).BlockTableRecord;
        // The seen set is updated before the filter below, so skipped anonymous, layout, xref or
        // dependent records are also checked only once.
        if (!seen.Add(b)) continue;
        var rec=(BlockTableRecord)tr.GetObject(b,OpenMode.ForRead);
        if (rec.IsAnonymous || rec.IsLayout || rec.IsFromExternalReference || rec.IsDependent) continue;
        list.Add(rec);
      }
      return list;
    }
    /// <summary>
    /// Lazily yields every block table record that is not xref, dependent or erased, including
    /// layouts and anonymous blocks. The caller must consume it while the transaction is open.
    /// </summary>
    internal static IEnumerable<BlockTableRecord> AllOwners(Database db, Transaction tr) {
      var bt=(BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
      foreach (ObjectId id in bt) { var b=(BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); if(!b.IsFromExternalReference && !b.IsDependent && !b.IsErased) yield return b; }
    }

    // 合并几何和样式完全相同的块定义（几何指纹哈希），引用改指向第一份
    static void Dedupe(Database db, Transaction tr) {
      // Definitions are grouped by fingerprint. The "S|" prefix marks all-one-layer definitions,
      // whose layer is replaced by a placeholder, and "M|" marks the rest. A single-layer
      // definition therefore never merges with a multi-layer one that hashes alike. The first
      // member of each group becomes canonical.
      var bt=(BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
      var groups = new Dictionary<string, List<(ObjectId id, ObjectId layer)>>();
      int fingerprinted=0;
      foreach (ObjectId id in bt) {
        var b=(BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
        // Dynamic blocks are skipped, along with layouts, anonymous, xref and dependent records.
        if (b.IsLayout || b.IsAnonymous || b.IsFromExternalReference || b.IsDependent || b.IsDynamicBlock) continue;
        ObjectId single; var sig=Signature(tr,b,out single);
        // fingerprinted counts definitions that produced a fingerprint; definitions with unsupported
        // content stay unmerged.
        if (sig==null) continue; fingerprinted++;
        string key = single.IsNull ? ("M|"+sig) : ("S|"+sig);
        List<(ObjectId id, ObjectId layer)> g; if(!groups.TryGetValue(key,out g)) groups[key]=g=new List<(ObjectId id, ObjectId layer)>(); g.Add((id,single));
      }
      var remap = new Dictionary<ObjectId,(ObjectId canon, ObjectId layer)>(); ObjectId layer0 = db.LayerZero;
      foreach (var kv in groups) {
        var g=kv.Value; if (g.Count<2) continue;
        var canon=g[0].id; bool single=kv.Key.StartsWith("S|");
        // In single-layer groups the canonical definition's entities move to layer 0, so they take
        // the layer of each reference. Each reference then gets the layer its own definition used.
        // Example: X on layer P1 and Y on P2 with equal geometry merge into X, and old Y
        // references are set to P2.
        if (single) { var cb=(BlockTableRecord)tr.GetObject(canon,OpenMode.ForRead); foreach (ObjectId oid in cb) ((Entity)tr.GetObject(oid,OpenMode.ForWrite)).LayerId=layer0; }
        // The canonical record maps to itself too, so its own references also get their layer set.
        foreach (var m in g) remap[m.id]=(canon, single ? m.layer : ObjectId.Null);
      }
      int nRef=0;
      foreach (var owner in AllOwners(db, tr)) foreach (ObjectId id in owner) {
        if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
        var br=(BlockReference)tr.GetObject(id, OpenMode.ForRead);
        (ObjectId canon, ObjectId layer) to;
        if (!remap.TryGetValue(br.BlockTableRecord, out to)) continue;
        // nRef also counts references that already pointed at the canonical definition.
        br.UpgradeOpen(); if (br.BlockTableRecord!=to.canon) br.BlockTableRecord=to.canon; if (!to.layer.IsNull) br.LayerId=to.layer; nRef++;
      }
      // Duplicates are remap entries that differ from their canonical record. Example: 10
      // fingerprinted blocks and one group of 3 give 3 entries, 2 of them duplicates, logged as 10
      // → 8.
      Log($"合并相同的块：{fingerprinted} 个块 → {fingerprinted-remap.Count(kv=>kv.Key!=kv.Value.canon)} 份（{remap.Count(kv=>kv.Key!=kv.Value.canon)} 个重复的并掉，改了 {nRef} 处引用）");
    }

    /// <summary>
    /// Rounds to 2 decimals and drops trailing zeros: 2.50 gives "2.5" and 3.0 gives "3". Angles
    /// and ratios are multiplied by 1000 first, so they keep about 5 decimals.
    /// </summary>
    static string R(double v) { return Math.Round(v,2).ToString("0.##",IC); }
    static string P(Point3d p) { return R(p.X)+","+R(p.Y)+","+R(p.Z); }
    // 块定义指纹：几何 + 样式；全在同一个非 0 图层时图层记成占位，返回该图层
    static string Signature(Transaction tr, BlockTableRecord b, out ObjectId singleLayer) {
      // Builds one string per entity and sorts them, so entity order inside the definition does
      // not matter. The origin goes in front, and the whole text is hashed with SHA1. Returns null
      // for an empty definition, any unsupported entity type, or a hatch without bounds, which
      // keeps that block out of Dedupe.
      singleLayer = ObjectId.Null; var layers=new HashSet<ObjectId>(); var parts=new List<string>();
      var sb=new StringBuilder().Append(P(b.Origin)).Append('|');
      foreach (ObjectId id in b) {
        // Non-entity objects in the record are ignored.
        var e=tr.GetObject(id,OpenMode.ForRead) as Entity; if (e==null) continue;
        layers.Add(e.LayerId);
        string s;
        if (e is Line ln)        s="L"+P(ln.StartPoint)+";"+P(ln.EndPoint);
        else if (e is Arc a)     s="A"+P(a.Center)+";"+R(a.Radius)+";"+R(a.StartAngle*1000)+";"+R(a.EndAngle*1000)+";"+R(a.Normal.Z);
        else if (e is Circle c)  s="C"+P(c.Center)+";"+R(c.Radius)+";"+R(c.Normal.Z);
        else if (e is Ellipse el) s="E"+P(el.Center)+";"+R(el.MajorAxis.X)+","+R(el.MajorAxis.Y)+";"+R(el.RadiusRatio*1000)+";"+R(el.StartAngle*1000)+";"+R(el.EndAngle*1000);
        else if (e is Polyline pl){ var pb=new StringBuilder("P"+(pl.Closed?"c":"o")+R(pl.Elevation)); for(int i=0;i<pl.NumberOfVertices;i++) pb.Append(';').Append(R(pl.GetPoint2dAt(i).X)).Append(',').Append(R(pl.GetPoint2dAt(i).Y)).Append(',').Append(R(pl.GetBulgeAt(i)*1000)); s=pb.ToString(); }
        else if (e is Spline sp){ var pb=new StringBuilder("S"+sp.Degree); for(int i=0;i<sp.NumControlPoints;i++) pb.Append(';').Append(P(sp.GetControlPointAt(i))); for(int i=0;i<sp.NumFitPoints;i++) pb.Append(';').Append(P(sp.GetFitPointAt(i))); s=pb.ToString(); }
        else if (e is BlockReference br) s="B"+br.BlockTableRecord.Handle.ToString()+";"+P(br.Position)+";"+R(br.Rotation*1000)+";"+R(br.ScaleFactors.X*1000)+","+R(br.ScaleFactors.Y*1000)+","+R(br.ScaleFactors.Z*1000);
        else if (e is DBText t)  s="T"+t.TextString+";"+P(t.Position)+";"+R(t.Height)+";"+R(t.Rotation*1000)+";"+t.TextStyleId.Handle.ToString();
        else if (e is MText mt)  s="M"+mt.Contents+";"+P(mt.Location)+";"+R(mt.TextHeight)+";"+R(mt.Rotation*1000)+";"+mt.TextStyleId.Handle.ToString();
        else if (e is Hatch h)   { var ex=h.Bounds; if(!ex.HasValue) return null; s="H"+h.PatternName+";"+R(h.PatternScale*1000)+";"+R(h.PatternAngle*1000)+";"+h.NumberOfLoops+";"+P(ex.Value.MinPoint)+";"+P(ex.Value.MaxPoint); }
        else if (e is DBPoint dp) s="D"+P(dp.Position);
        else return null;
        // Style suffix: ARGB color, linetype name, lineweight as an integer, linetype scale ×100,
        // and the layer handle after "|#".
        parts.Add(s + "|" + e.Color.ColorValue.ToArgb() + "|" + e.Linetype + "|" + (int)e.LineWeight + "|" + R(e.LinetypeScale*100) + "|#" + e.LayerId.Handle.ToString());
      }
      if (parts.Count==0) return null;
      var single = layers.Count==1 ? layers.First() : ObjectId.Null;
      // When every entity sits on one layer other than layer 0, that layer's "|#handle" marker
      // becomes "|#L". Equal geometry on different single layers then yields equal fingerprints,
      // and the layer is returned for Dedupe.
      if (!single.IsNull && single!=b.Database.LayerZero) { singleLayer=single; string mark="|#"+single.Handle.ToString(); string rep="|#L"; for(int i=0;i<parts.Count;i++) parts[i]=parts[i].Replace(mark,rep); }
      parts.Sort(StringComparer.Ordinal); foreach (string pt in parts) sb.Append(pt).Append('\n');
      // The entity count prefixes the hash, so definitions with different counts never share a
      // key.
      using (var sha=SHA1.Create()) return parts.Count+":"+Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    // 短直线按端点拼接成多段线，再用 RDP 化简
    static void JoinAll(Database db, Transaction tr, double tol) {
      // Each owner is joined on its own, so lines are never chained across block definitions.
      long segs=0, polys=0;
      foreach (var owner in ModelOwners(db, tr)) { var r=Join(tr, owner, tol); segs+=r.segs; polys+=r.polys; }
      Log($"短直线连成多段线：{segs} 条直线 → {polys} 条多段线（容差 {tol.ToString(IC)}）");
    }
    /// <summary>
    /// Only takes lines that are flat in Z, point along +Z, have no thickness and are longer than
    /// 1e-9. They are grouped by every display property and by Z, so each resulting polyline can
    /// carry one property set.
    /// </summary>
    static (int segs, int polys) Join(Transaction tr, BlockTableRecord owner, double tol) {
      var groups = new Dictionary<string, List<Seg>>();
      foreach (ObjectId id in owner) {
        if (id.ObjectClass.DxfName!="LINE") continue;
        var ln=(Line)tr.GetObject(id,OpenMode.ForRead);
        if (Math.Abs(ln.StartPoint.Z-ln.EndPoint.Z)>1e-6) continue;
        if (ln.Normal.Z<0.999999 || ln.Thickness!=0) continue;
        if (ln.StartPoint.DistanceTo(ln.EndPoint)<1e-9) continue;
        // Round-trip "R" formatting means even tiny differences in scale or Z put lines into
        // separate groups.
        string key=ln.LayerId.Handle+"|"+ln.Color.ColorValue.ToArgb()+"|"+ln.LinetypeId.Handle+"|"+(int)ln.LineWeight+"|"+ln.LinetypeScale.ToString("R",IC)+"|"+ln.StartPoint.Z.ToString("R",IC)+"|"+ln.Transparency.ToString();
        List<Seg> g; if(!groups.TryGetValue(key,out g)) groups[key]=g=new List<Seg>();
        g.Add(new Seg{Id=id,A=ln.StartPoint,B=ln.EndPoint});
      }
      int segs=0, polys=0; if (groups.Count==0) return (0,0);
      // The owner is opened for write once, before any polyline is appended.
      owner.UpgradeOpen();
      foreach (var g in groups.Values) {
        if (g.Count<2) continue;
        // Maps each endpoint key to the segments touching it. A key with exactly two segments is a
        // pass-through node; one segment is a dead end, and three or more is a junction where
        // chains stop.
        var ends=new Dictionary<(long,long),List<Seg>>();
        foreach (var s in g) foreach(var k in new[]{PointKey(s.A),PointKey(s.B)}) { List<Seg> l; if(!ends.TryGetValue(k,out l)) ends[k]=l=new List<Seg>(2); l.Add(s); }
        // Any line of the group supplies the properties, since the group key makes them all equal.
        var first=(Line)tr.GetObject(g[0].Id,OpenMode.ForRead);
        // Chain ends come first, so open chains are walked from an end. Then the whole group
        // follows, so pure rings with only pass-through nodes also get a seed.
        foreach (var seed in g.Where(s=>ends[PointKey(s.A)].Count!=2 || ends[PointKey(s.B)].Count!=2).Concat(g)) {
          if (seed.Used) continue;
          var pts=new List<Point3d>(); var chain=new List<Seg>();
          // Starts from the seed's end that is not a pass-through node. Example: A at a junction
          // of 3 and B at a node of 2 starts at A and walks toward B.
          var cur = (ends[PointKey(seed.A)].Count==2 && ends[PointKey(seed.B)].Count!=2) ? seed.B : seed.A;
          pts.Add(cur);
          for(Seg s=seed; s!=null; ) {
            s.Used=true; chain.Add(s);
            // The next point is the far end of the current segment, matched by key rather than
            // exact coordinates.
            var nx = (PointKey(s.A)==PointKey(cur)) ? s.B : s.A;
            pts.Add(nx); cur=nx;
            var l=ends[PointKey(cur)];
            // The walk continues only through a two-segment node that still has an unused segment.
            // On a ring it returns to its start, finds both segments used and stops.
            s = l.Count==2 ? l.FirstOrDefault(o=>!o.Used) : null;
          }
          // A single segment is left as a line.
          if (chain.Count<2) { if(chain.Count==1) seed.Used=true; continue; }
          // The closing duplicate point is dropped because the Closed flag supplies the last edge.
          bool closed = PointKey(pts[0])==PointKey(pts[pts.Count-1]);
          if (closed) pts.RemoveAt(pts.Count-1);
          // A tol of 0 or less keeps every vertex.
          var verts = tol>0 ? Simplify(pts,tol,closed) : pts;
          var pl=new Polyline(verts.Count); pl.SetDatabaseDefaults(owner.Database);
          for(int i=0;i<verts.Count;i++) pl.AddVertexAt(i,new Point2d(verts[i].X,verts[i].Y),0,0,0);
          // All vertices share pts[0].Z through the group key. Bulges and widths are zero, and
          // Plinegen makes the linetype pattern run continuously across vertices.
          pl.Closed=closed; pl.Elevation=pts[0].Z; pl.LayerId=first.LayerId; pl.Color=first.Color; pl.LinetypeId=first.LinetypeId;
          pl.LineWeight=first.LineWeight; pl.LinetypeScale=first.LinetypeScale; pl.Transparency=first.Transparency; pl.Plinegen=true;
          owner.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl,true);
          // The source lines are erased only after the polyline has been added.
          foreach (var s in chain) ((Entity)tr.GetObject(s.Id,OpenMode.ForWrite)).Erase();
          segs+=chain.Count; polys++;
        }
      }
      return (segs, polys);
    }
    sealed class Seg { public ObjectId Id; public Point3d A,B; public bool Used; }
    /// <summary>
    /// X and Y are scaled by 1000 and rounded, and Z is ignored. Example: (1.0004, 2) and (1.0, 2)
    /// both give (1000, 2000) and count as one node.
    /// </summary>
    internal static (long,long) PointKey(Point3d p) { return ((long)Math.Round(p.X*1000), (long)Math.Round(p.Y*1000)); }
    /// <summary>
    /// Fewer than 3 points are returned unchanged.
    /// </summary>
    static List<Point3d> Simplify(List<Point3d> pts,double tol,bool closed){
      if (pts.Count<3) return pts;
      if (closed) {
        // 摆在最远点处从中间拆成两条开线各自做 RDP，再接回来（Ramer–Douglas–Peucker）
        int cut=0; double bd=-1;
        // Cuts at the vertex farthest from pts[0]. Example: for the square
        // (0,0),(10,0),(10,10),(0,10) the cut is index 2. The front is p0..p2 and the back is
        // p2,p3,p0; each keeps its middle point at tol 0.5, and dropping the shared endpoints
        // gives p0,p1,p2,p3.
        for(int i=1;i<pts.Count;i++){ double d=pts[i].DistanceTo(pts[0]); if(d>bd){bd=d;cut=i;} }
        var front=DP(pts.GetRange(0,cut+1),tol);
        var back=pts.GetRange(cut,pts.Count-cut); back.Add(pts[0]);
        var rb=DP(back,tol);
        front.RemoveAt(front.Count-1); rb.RemoveAt(rb.Count-1); front.AddRange(rb);
        return front.Count>=3 ? front : pts;
      }
      return DP(pts,tol);
    }
    /// <summary>
    /// Iterative Ramer–Douglas–Peucker using a stack of index spans and keep flags. Distance is the
    /// perpendicular offset from the line through the span ends, or plain distance to A when the
    /// ends coincide.
    /// </summary>
    static List<Point3d> DP(List<Point3d> pts,double tol){
      var keep=new bool[pts.Count]; keep[0]=keep[pts.Count-1]=true;
      var st=new Stack<(int,int)>(); st.Push((0,pts.Count-1));
      while(st.Count>0){
        // A span with no interior points needs no test.
        var (a,b)=st.Pop(); if(b-a<2) continue;
        double mx=-1; int imx=-1; var A=pts[a]; var B=pts[b];
        double dx=B.X-A.X, dy=B.Y-A.Y, lg=Math.Sqrt(dx*dx+dy*dy);
        for(int i=a+1;i<b;i++){ double d = lg<1e-12 ? pts[i].DistanceTo(A) : Math.Abs(dy*(pts[i].X-A.X)-dx*(pts[i].Y-A.Y))/lg; if(d>mx){mx=d;imx=i;} }
        // A span is split only at a point strictly farther than tol. Example: points
        // (0,0),(5,0.3),(10,0) at tol 0.5 reduce to the two ends.
        if(mx>tol){ keep[imx]=true; st.Push((a,imx)); st.Push((imx,b)); }
      }
      // The output keeps the original order.
      var o=new List<Point3d>(); for(int i=0;i<pts.Count;i++) if(keep[i]) o.Add(pts[i]); return o;
    }

    // 去掉外包对角线小于 minsize 的碎图形
    static void DropTiny(Database db, Transaction tr, double minsize) {
      // Erases curves in model space and reachable definitions whose XY bounding-box diagonal is
      // below minsize. Example: a line from (0,0) to (0.3,0.4) has diagonal 0.5 and is erased at
      // minsize 1. Curves whose extents throw are kept.
      long n=0;
      var curveClass = RXObject.GetClass(typeof(Curve));
      foreach (var owner in ModelOwners(db, tr)) foreach (ObjectId id in owner) {
        if (!id.ObjectClass.IsDerivedFrom(curveClass)) continue;
        var c=(Curve)tr.GetObject(id,OpenMode.ForRead);
        Extents3d ex; try{ex=c.GeometricExtents;}catch{continue;}
        double dx=ex.MaxPoint.X-ex.MinPoint.X, dy=ex.MaxPoint.Y-ex.MinPoint.Y;
        if (Math.Sqrt(dx*dx+dy*dy)>=minsize) continue;
        // Opened for write through the transaction: a polyline that JoinAll made is already open
        // for write, and UpgradeOpen on it would throw.
        tr.GetObject(id,OpenMode.ForWrite).Erase(); n++;
      }
      Log($"去掉碎图形（外包小于 {minsize.ToString(IC)}）：{n} 个");
    }

    // 井块和模型空间里的井只留外壁、内壁、井盖框
    static void WellClean(Database db, Transaction tr, Regex wellPat, double gap) {
      // Two stages. Matching block definitions are trimmed to their kept loops. Then model-space
      // curves on A-GENM* layers are grouped into candidate wells and trimmed the same way.
      int nBlocks=0; long nDel=0;
      foreach (var owner in ModelOwners(db, tr)) {
        // Block names containing the excluded literal are skipped even when the pattern matches.
        if (owner.IsLayout || !wellPat.IsMatch(owner.Name) || owner.Name.Contains("排管")) continue;
        var curves = CurvesOf(tr, owner, null);
        // Inside blocks a concentric inner loop is optional; in model space it is required below.
        var keep = WellKeep(curves, false);
        if (keep==null) continue;
        // Through the transaction, as JoinAll may already have opened this block for write.
        tr.GetObject(owner.ObjectId,OpenMode.ForWrite);
        // Only curves are candidates for erasure, so text, hatches and references in the block
        // stay.
        for (int i=0;i<curves.Count;i++) if (!keep.Contains(i)) { ((Entity)tr.GetObject(curves[i].Id,OpenMode.ForWrite)).Erase(); nDel++; }
        nBlocks++;
      }
      int nWell=0;
      var ms=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForRead);
      var all = CurvesOf(tr, ms, l=>l.StartsWith("A-GENM", StringComparison.OrdinalIgnoreCase));
      if (all.Count > 0) {
        // Loops smaller than 300 on the longer side, or 120 on the shorter, are not found.
        var loops = FindLoops(all, Enumerable.Range(0,all.Count).ToList(), 300);
        // A candidate wall is 800 to 6000 in size and must contain another loop concentric with
        // gaps between 50 and 400. Largest area comes first, so outer walls are handled before
        // rings inside them.
        var cand = loops.Where(L=>{ double w=L.MaxX-L.MinX,h=L.MaxY-L.MinY; return Math.Max(w,h)<=6000 && Math.Min(w,h)>=800; })
                     .Where(L=>loops.Any(I=>Concentric(I,L,50,400))).OrderByDescending(L=>(L.MaxX-L.MinX)*(L.MaxY-L.MinY)).ToList();
        var outer=new List<Loop>(); var dead=new HashSet<int>();
        foreach (var wall in cand) {
          // A candidate lying within an already handled wall (1 unit slack) is skipped, so one
          // well is never trimmed twice.
          if (outer.Any(w=>Inside(wall,w))) continue; outer.Add(wall);
          // Takes the curves whose extents fit the wall box with 1 unit slack, excluding any
          // already erased for another well.
          var ids=Enumerable.Range(0,all.Count).Where(i=>!dead.Contains(i) && all[i].E.MinPoint.X>=wall.MinX-1 && all[i].E.MinPoint.Y>=wall.MinY-1 && all[i].E.MaxPoint.X<=wall.MaxX+1 && all[i].E.MaxPoint.Y<=wall.MaxY+1).ToList();
          var curves=ids.Select(i=>all[i]).ToList();
          var keep=WellKeep(curves, true);
          if (keep==null) continue;
          nWell++;
          // dead records erased indices so later wells do not reopen them.
          for(int i=0;i<curves.Count;i++) if(!keep.Contains(i)) { ((Entity)tr.GetObject(curves[i].Id,OpenMode.ForWrite)).Erase(); dead.Add(ids[i]); nDel++; }
        }
      }
      Log($"井只留外壁/内壁/井盖外框：井块 {nBlocks} 个、模型空间里的井 {nWell} 口，删掉 {nDel} 条线");
    }
    /// <summary>
    /// Box containment of a in c with 1 unit of slack on each side.
    /// </summary>
    static bool Inside(Loop a, Loop c) { return a.MinX>=c.MinX-1 && a.MinY>=c.MinY-1 && a.MaxX<=c.MaxX+1 && a.MaxY<=c.MaxY+1; }
    /// <summary>
    /// Gaps on all four sides must lie strictly between minG and maxG. The aspect ratios must
    /// differ by under 10% of the outer one, and opposite gaps by under 30. Example: outer 0–1000
    /// square and inner 100–900 square give gaps of 100 each and equal ratios, so the result is
    /// true.
    /// </summary>
    static bool Concentric(Loop I, Loop O, double minG, double maxG){
      double gl=I.MinX-O.MinX, gr=O.MaxX-I.MaxX, gb=I.MinY-O.MinY, gt=O.MaxY-I.MaxY;
      double ar=(O.MaxX-O.MinX)/Math.Max(1e-6,O.MaxY-O.MinY), ai=(I.MaxX-I.MinX)/Math.Max(1e-6,I.MaxY-I.MinY);
      return Math.Min(Math.Min(gl,gr),Math.Min(gt,gb))>minG && Math.Max(Math.Max(gl,gr),Math.Max(gt,gb))<maxG
             && Math.Abs(ai-ar)<0.1*ar && Math.Abs(gl-gr)<30 && Math.Abs(gt-gb)<30;
    }
    /// <summary>
    /// Collects every curve passing the optional layer-name filter, together with its extents.
    /// Curves whose extents throw are left out. The Curve objects stay usable only inside the
    /// caller's transaction.
    /// </summary>
    static List<(ObjectId Id, Curve C, Extents3d E)> CurvesOf(Transaction tr, BlockTableRecord b, Func<string,bool> layerOk) {
      var r=new List<(ObjectId,Curve,Extents3d)>();
      var curveClass = RXObject.GetClass(typeof(Curve));
      foreach (ObjectId id in b) {
        if (!id.ObjectClass.IsDerivedFrom(curveClass)) continue;
        var c=(Curve)tr.GetObject(id,OpenMode.ForRead);
        if (layerOk!=null && !layerOk(c.Layer)) continue;
        try { r.Add((id,c,c.GeometricExtents)); } catch {}
      }
      return r;
    }
    /// <summary>
    /// Union-find joins open curves whose endpoints share a 0.5 grid cell; closed curves stay
    /// alone. Each group's bounding box is tested for size, then for a border made of curves that
    /// hug the box. Members lists hold indexes into curves.
    /// </summary>
    static List<Loop> FindLoops(List<(ObjectId Id, Curve C, Extents3d E)> curves, List<int> ids, double minDim) {
      var parent=new Dictionary<int,int>(); foreach (int i in ids) parent[i]=i;
      // Path halving keeps later lookups short.
      int find(int i){ while(parent[i]!=i){ parent[i]=parent[parent[i]]; i=parent[i]; } return i; }
      var epmap=new Dictionary<(long,long),int>();
      (long,long) K(Point3d p){ return ((long)Math.Round(p.X*2), (long)Math.Round(p.Y*2)); }
      foreach (int i in ids) { var c=curves[i].C; if(c.Closed) continue;
        // The first curve to reach a grid cell registers it, and later curves at that cell are
        // unioned with it.
        foreach (var p in new[]{c.StartPoint,c.EndPoint}) { var k=K(p); int j; if (epmap.TryGetValue(k,out j)) parent[find(i)]=find(j); else epmap[k]=i; } }
      var loops=new List<Loop>();
      foreach (var grp in ids.GroupBy(find).Select(x=>x.ToList()))
      {
        double x0=grp.Min(i=>curves[i].E.MinPoint.X), y0=grp.Min(i=>curves[i].E.MinPoint.Y);
        double x1=grp.Max(i=>curves[i].E.MaxPoint.X), y1=grp.Max(i=>curves[i].E.MaxPoint.Y);
        double w=x1-x0,h=y1-y0;
        // Example: at minDim 300 a 1000×100 group is dropped because 100 is under 120.
        if (Math.Max(w,h)<minDim || Math.Min(w,h)<minDim*0.4) continue;
        // 单条闭合曲线当成环
        if (grp.Count==1 && curves[grp[0]].C.Closed) { loops.Add(new Loop{Members=grp, MinX=x0,MinY=y0,MaxX=x1,MaxY=y1}); continue; }
        // 取贴着外包框走的线：每条线上等参抽 9 个点，都要落在框边带内
        var tolB=Math.Max(w,h)*0.08;
        // tolB is 8% of the longer side, e.g. 80 for a 1000×800 box. A failed sample rejects the
        // curve.
        bool onBand(int i){ var c=curves[i].C; for(int k=0;k<=8;k++){ Point3d p; try{ p=c.GetPointAtParameter(c.StartParam+(c.EndParam-c.StartParam)*k/8.0); }catch{return false;} if (Math.Min(Math.Min(p.X-x0,x1-p.X),Math.Min(p.Y-y0,y1-p.Y))>tolB) return false; } return true; }
        var ring=grp.Where(onBand).ToList();
        var side=new double[4];
        foreach (var (a,bp) in ring.SelectMany(i=>Segs(curves[i].C)))
        {
          // side[0] collects bottom-edge length, side[1] top, side[2] left and side[3] right. A
          // piece counts only when both its ends are near that edge, so corner-cutting diagonals
          // add nothing.
          if (Math.Abs(a.Y-y0)<=tolB && Math.Abs(bp.Y-y0)<=tolB) side[0]+=Math.Abs(bp.X-a.X);
          if (Math.Abs(a.Y-y1)<=tolB && Math.Abs(bp.Y-y1)<=tolB) side[1]+=Math.Abs(bp.X-a.X);
          if (Math.Abs(a.X-x0)<=tolB && Math.Abs(bp.X-x0)<=tolB) side[2]+=Math.Abs(bp.Y-a.Y);
          if (Math.Abs(a.X-x1)<=tolB && Math.Abs(bp.X-x1)<=tolB) side[3]+=Math.Abs(bp.Y-a.Y);
        }
        bool complete=ring.Count>0 && side[0]>=w*0.5 && side[1]>=w*0.5 && side[2]>=h*0.5 && side[3]>=h*0.5;
        // 够长的框子里若混了大量外来碎线（单图层上井盖/井脚/管线汇在一起），不当环信
        if (complete && ring.Count<grp.Count) { var mset=new HashSet<int>(ring); complete=grp.Where(i=>!mset.Contains(i)).Sum(i=>{ try{var c=curves[i].C;return c.GetDistanceAtParameter(c.EndParam);}catch{return 0.0;} }) <= 0.6*ring.Sum(i=>{ try{var c=curves[i].C;return c.GetDistanceAtParameter(c.EndParam);}catch{return 0.0;} }); }
        // Members hold only border curves, so interior strays in the group are not kept, although
        // the bounds still cover the whole group.
        if (complete) loops.Add(new Loop{Members=ring,MinX=x0,MinY=y0,MaxX=x1,MaxY=y1});
      }
      return loops;
    }
    // 一个井块里：留最大的外环（井壁）+ 一个同心内环（井盖边框）+ 其余不被更大环包住的环
    static HashSet<int> WellKeep(List<(ObjectId Id, Curve C, Extents3d E)> curves, bool requireInner) {
      // Returns null, meaning leave everything, when there are fewer than 4 curves, no size or no
      // loop. Loop detection uses 12% of the overall size as its minimum. The largest loop counts
      // as the wall and one concentric loop with gaps from 20 to 20% of the size as the cover.
      if (curves.Count<4) return null;
      double bx0=curves.Min(x=>x.E.MinPoint.X),by0=curves.Min(x=>x.E.MinPoint.Y),bx1=curves.Max(x=>x.E.MaxPoint.X),by1=curves.Max(x=>x.E.MaxPoint.Y);
      double bsize=Math.Max(bx1-bx0,by1-by0);
      if (bsize<=0) return null;
      var loops=FindLoops(curves, Enumerable.Range(0,curves.Count).ToList(), bsize*0.12);
      if (loops.Count==0) return null;
      // Sorts by bounding-box area, largest first.
      loops.Sort((a,c)=>((c.MaxX-c.MinX)*(c.MaxY-c.MinY)).CompareTo((a.MaxX-a.MinX)*(a.MaxY-a.MinY)));
      var outer=loops[0];
      var keepL=new List<Loop>{outer};
      var rest=loops.Skip(1).Where(L=>Inside(L,outer)).ToList();
      int ii=rest.FindIndex(L=>Concentric(L,outer,20,bsize*0.20));
      if (ii>=0) { keepL.Add(rest[ii]); rest.RemoveAt(ii); } else if (requireInner) return null;
      // Other loops inside the wall are kept only when no larger remaining loop contains them.
      // Comparing Members by reference excludes the loop itself.
      foreach (var L in rest) if (!rest.Any(o=>!ReferenceEquals(o.Members,L.Members) && Inside(L,o) && (o.MaxX-o.MinX)*(o.MaxY-o.MinY)>(L.MaxX-L.MinX)*(L.MaxY-L.MinY))) keepL.Add(L);
      return new HashSet<int>(keepL.SelectMany(k=>k.Members));
    }
    /// <summary>
    /// Members index into the curve list given to FindLoops; the bounds are the whole group's box.
    /// </summary>
    struct Loop { public List<int> Members; public double MinX,MinY,MaxX,MaxY; }
    // 直线一段，多段线按顶点分段，其余曲线等参切成 8 段
    static IEnumerable<(Point3d,Point3d)> Segs(Curve c){
      // Polyline arcs are taken as chords, and a closed polyline adds its last-to-first edge. If
      // an exception occurs, the pieces collected so far are returned.
      var r=new List<(Point3d,Point3d)>();
      try {
        if (c is Line li) { r.Add((li.StartPoint,li.EndPoint)); return r; }
        if (c is Polyline pl) for(int i=0;i<pl.NumberOfVertices;i++){ int j=pl.Closed?(i+1)%pl.NumberOfVertices:i+1; if (j<pl.NumberOfVertices || pl.Closed) r.Add((pl.GetPoint3dAt(i),pl.GetPoint3dAt(j))); }
        else for (int i=0;i<8;i++){
          double t0=c.StartParam+(c.EndParam-c.StartParam)*i/8.0, t1=c.StartParam+(c.EndParam-c.StartParam)*(i+1)/8.0;
          r.Add((c.GetPointAtParameter(t0), c.GetPointAtParameter(t1)));
        }
      } catch {}
      return r;
    }

    /// <summary>
    /// Each pass gathers every record of six symbol tables, lets Purge keep only the unreferenced
    /// ones, and erases them. Erasing a block definition can free the layers, linetypes or blocks
    /// it used, so passes repeat, up to six, until one erases nothing. Records that fail to erase
    /// are skipped. Returns how many records went.
    /// </summary>
    internal static int PurgeAll(Database db) {
      int all=0;
      for (int pass=0; pass<6; pass++) {
        int tot=0;
        using (var tr=db.TransactionManager.StartTransaction()) {
          var ids=new ObjectIdCollection();
          foreach (var tid in new[]{db.BlockTableId,db.LayerTableId,db.LinetypeTableId,db.TextStyleTableId,db.DimStyleTableId,db.RegAppTableId})
            foreach (ObjectId id in (SymbolTable)tr.GetObject(tid, OpenMode.ForRead)) ids.Add(id);
          db.Purge(ids); foreach (ObjectId id in ids) { var o=tr.GetObject(id,OpenMode.ForWrite); try{o.Erase();tot++;}catch{} }
          tr.Commit();
        }
        Log($"清理第 {pass+1} 遍：{tot} 项"); all+=tot; if (tot==0) break;
      }
      return all;
    }
  }
}

/*
 * Brings an architectural background into the current drawing, either by cutting imported CAD
 * blocks out of an original drawing and placing them at their recorded transforms, or by attaching
 * an outside DWG as an overlay reference with an optional alignment. Execute gets a key/value
 * argument set from its caller or from the dialog, then sends it to Restore or Attach under one
 * document lock. Both paths read the other drawings through SideDb and share FindCadRefs,
 * ShortName, UniqueBlockName, AttachXref and PlaceRef. Attach can also collect straight segments
 * with Segments and hand them to Aligner to solve a transform. Say writes every step to an
 * in-memory log, the command line and a log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Galrano.Acad;

namespace Galrano.Acad.Underlay
{
    // 「套图」——给 Revit 管综图套上建筑底图。
    //
    // 两条路径：
    //  ① restore  从瘦身前的原图（它还带着建筑底图）把底图取回来，按原来的坐标位置放进当前图。
    //             同一次运行里先把几何和原图的相对位置量出来（= 它在当前图里的变换），
    //             再把底图另存为单独的 DWG，在当前图里作为外部参照（或块）套入。
    //             底图单独存放、随时可换。
    //  ② attach   把已经存在的底图dwg套进当前图（可对位：按原图参照 / 两点对位）。
    public partial class Plugin
    {
        /// <summary>
        /// Matches the marker that imported CAD blocks carry in their names, such as "_dwg-123-" or
        /// "_DXF-7-"; both finding the blocks and shortening their names depend on it.
        /// </summary>
        private static readonly Regex CadBlock = new Regex(@"_(dwg|dxf|dgn)-\d+-", RegexOptions.IgnoreCase);
        private Editor _ed;
        private readonly StringBuilder _log = new StringBuilder();

        private static string LogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Gartafen", "AutoCAD", "logs", "dwg-underlay.log");
        /// <summary>
        /// Each message goes to three places. A failure on the command line or in the log file is
        /// swallowed, so logging never stops the command.
        /// </summary>
        private void Say(string m)
        {
            _log.AppendLine(m);
            try { _ed?.WriteMessage("\n  " + m); } catch { }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + m + "\n", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// When args contain a "mode" key, the dialog and the final message box are both skipped
        /// and the arguments are used as given, with case-insensitive keys. With no such key, the
        /// dialog supplies them, unless the session has no UI, in which case the call returns at
        /// once.
        /// </summary>
        public string Execute(Document doc, IDictionary<string, string>? args)
        {
            if (doc == null) return "套图：请先打开要套底图的管综 DWG。";
            _ed = doc.Editor;
            var a = args != null && args.Keys.Any(k => k.Equals("mode", StringComparison.OrdinalIgnoreCase))
                ? new Dictionary<string, string>(args, StringComparer.OrdinalIgnoreCase)
                : null;
            bool headless = a != null;
            if (!headless && Ui.IsConsole) return "套图：无界面运行时需要参数（mode=restore|attach;...）。";

            if (!headless)
            {
                a = Dialog(doc);
                if (a == null) return "套图：已取消。";
            }

            string res;
            using (doc.LockDocument())
            {
                // Only mode "restore" goes to Restore; every other value, the empty default
                // included, goes to Attach.
                res = Args.S(a, "mode", "") == "restore" ? Restore(doc, a!) : Attach(doc, a!);
                string saveAs = Args.S(a!, "saveas", "");
                // The optional save-as runs inside the lock and after the work, so the saved file
                // already contains the new reference.
                if (saveAs.Length > 0)
                {
                    doc.Database.SaveAs(saveAs, DwgVersion.Current);
                    Say("已另存：" + saveAs);
                }
            }
            try { _ed.Regen(); } catch { }
            if (!headless) MessageBox.Show(res, "eldaria · 套图");
            return res;
        }

        // ---- 图里的 CAD 底图块 ------------------------------------------------
        private sealed class CadRef
        {
            public string Name;
            public string Layer;
            public Matrix3d Xf;
            public ObjectId Btr;
            public short LayerColor;
            public int Count;
        }
        /// <summary>
        /// Scans only the direct children of model space; references nested inside other blocks are
        /// not found. Layout blocks and blocks whose names lack the CadBlock marker are skipped,
        /// and the order of the result follows model space.
        /// </summary>
        private static List<CadRef> FindCadRefs(Database db)
        {
            var res = new List<CadRef>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var brCls = RXObject.GetClass(typeof(BlockReference));
                foreach (ObjectId id in ms)
                {
                    if (!id.ObjectClass.IsDerivedFrom(brCls)) continue;
                    var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                    var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    if (btr.IsLayout || !CadBlock.IsMatch(btr.Name)) continue;
                    var lr = (LayerTableRecord)tr.GetObject(br.LayerId, OpenMode.ForRead);
                    int n = 0;
                    foreach (ObjectId _ in btr) n++;
                    res.Add(new CadRef
                    {
                        Name = btr.Name, Layer = br.Layer, Xf = br.BlockTransform,
                        Btr = btr.ObjectId, LayerColor = lr.Color.ColorIndex, Count = n,
                    });
                }
                tr.Commit();
            }
            return res;
        }

        // 块名去掉「_dwg-<ID>-…」这段后缀、换掉文件名里不能用的字符，当作短名；
        // 什么都剩不下时就叫「底图」。
        private static string ShortName(string blockName)
        {
            // For "Plan_dwg-12-Level1", the marker starts at index 4, so the stem is "Plan". A
            // name with no marker is kept whole, apart from character replacement.
            var m = CadBlock.Match(blockName);
            string stem = m.Success ? blockName.Substring(0, m.Index) : blockName;
            foreach (char c in Path.GetInvalidFileNameChars()) stem = stem.Replace(c, '_');
            return stem.Length > 0 ? stem : "底图";
        }

        // ====== ① 按原坐标放回去 ======
        private string Restore(Document doc, Dictionary<string, string> a)
        {
            string orig = Args.S(a, "orig", "");
            if (!File.Exists(orig)) return "套图：找不到原图 " + orig;
            // Any "as" value other than "block", a missing key included, gives an external
            // reference.
            bool asXref = Args.S(a, "as", "xref") != "block";
            var pick = new Regex(Args.S(a, "pick", "."), RegexOptions.IgnoreCase); // 块名过滤

            var t0 = DateTime.Now;
            Say("读取原图（后台，不打开）：" + orig);
            var host = doc.Database;                       // = 这次打开的文件
            var outs = new List<string>();
            using (var side = new SideDb(orig, readOnly: false)) // 后台，不打开、不弹任何东西
            {
                // The pick pattern defaults to ".", which matches every block name, so all
                // imported blocks are restored unless a filter is given.
                var refs = FindCadRefs(side.Db).Where(r => pick.IsMatch(r.Name)).ToList();
                if (refs.Count == 0)
                    return "套图：原图里没有找到导入的 CAD 底图块（块名形如「xxx_dwg-<ID>-<视图>」）。";

                // Written files go next to the current drawing, or to My Documents when the
                // current drawing has never been saved.
                string dir = File.Exists(host.Filename) ? Path.GetDirectoryName(host.Filename)!
                                                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Two blocks with one stem (two views of one file) get stem, stem_2, … so each
                // keeps its own file; references to one block share its name.
                var taken = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in refs)
                {
                    string shortName = ShortName(r.Name);
                    for (int i = 2; taken.TryGetValue(shortName, out var b) && b != r.Btr; i++) shortName = ShortName(r.Name) + "_" + i;
                    taken[shortName] = r.Btr;
                    // ① 把底图另存为一个单独的图。
                    using var sink = side.Db.Wblock(r.Btr);
                    ObjectId rid;
                    if (asXref)
                    {
                        string uDir = Path.Combine(dir, "底图");     // 底图文件不裸露在工作目录里
                        Directory.CreateDirectory(uDir);
                        string path = Path.Combine(uDir, shortName + ".dwg");
                        sink.SaveAs(path, DwgVersion.Current);
                        Say($"底图另存：{path}（{new FileInfo(path).Length / 1048576.0:0.0} MB，{r.Count} 个图元）");
                        rid = AttachXref(host, path, shortName, dir);
                    }
                    else
                    {
                        // When inserting as a block, the name is made unique first, so an existing
                        // block of the same name is never replaced.
                        rid = host.Insert(UniqueBlockName(host, shortName), sink, false);
                    }
                    // ② 按原来的位置放进管综图（插入点/旋转/缩放原样）。
                    PlaceRef(host, rid, r.Xf, r.Layer, r.LayerColor, a);
                    var p = r.Xf.CoordinateSystem3d.Origin;
                    // Scale and rotation are read from the X axis of the transform: for an axis of
                    // (0, 2), the scale is 2 and the rotation is atan2(2, 0) = 90°.
                    outs.Add($"{shortName}：{(asXref ? "外部参照" : "块")}，插入点 ({p.X:0.##}, {p.Y:0.##})，缩放 {r.Xf.CoordinateSystem3d.Xaxis.Length:0.######}，旋转 {Math.Atan2(r.Xf.CoordinateSystem3d.Xaxis.Y, r.Xf.CoordinateSystem3d.Xaxis.X) * 180 / Math.PI:0.####}°，图层 {r.Layer}");
                }
            }
            string res = $"套图完成（按原图位置，{(int)(DateTime.Now - t0).TotalSeconds} 秒）：\n" + string.Join("\n", outs);
            Say(res);
            return res;
        }

        // 同名块已存在的话加序号后缀。
        private static string UniqueBlockName(Database db, string name)
        {
            // Appends a counter from 2 upward: if "Plan" and "Plan_2" are both taken, the result
            // is "Plan_3".
            using var tr = db.TransactionManager.StartTransaction();
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            string n = name; int k = 2;
            while (bt.Has(n)) n = name + "_" + (k++).ToString();
            tr.Commit();
            return n;
        }

        // 把外部 DWG 作为外部参照挂到当前图（存成相对路径，方便整个文件夹搬走）。
        private static ObjectId AttachXref(Database db, string file, string name, string hostDir)
        {
            // Even when the relative path step below fails, the reference stays attached under its
            // absolute path; the empty catch only drops the relative path.
            var id = db.OverlayXref(file, UniqueBlockName(db, name)); // Overlay：避免将来通过其他参照间接压进来
            try
            {
                // A relative path is only possible once the host drawing has a file on disk.
                if (File.Exists(db.Filename))
                {
                    string? rel = MakeRelative(hostDir, file);
                    if (rel != null)
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            ((BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite)).PathName = rel;
                            tr.Commit();
                        }
                }
            }
            catch { }
            return id;
        }
        private static string? MakeRelative(string dir, string file)
        {
            // The trailing separator stops "C:\Job" from matching "C:\Jobs". Example: the folder
            // "C:\Job" and the file "C:\Job\sub\A.dwg" give ".\sub\A.dwg"; a file outside the
            // folder gives null.
            string d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            string f = Path.GetFullPath(file);
            return f.StartsWith(d, StringComparison.OrdinalIgnoreCase) ? ".\\" + f.Substring(d.Length) : null;
        }

        // ====== ② 套外部底图 dwg，可选自动对位 ======
        private string Attach(Document doc, Dictionary<string, string> a)
        {
            string file = Args.S(a, "file", "");
            if (!File.Exists(file)) return "套图：找不到底图 " + file;
            var db = doc.Database;
            var align = Args.S(a, "align", "none");
            bool withScale = Args.B(a, "scale", true);
            // With an unsaved host, the folder of the attached file acts as the base for the
            // relative path.
            string hostDir = File.Exists(db.Filename) ? Path.GetDirectoryName(db.Filename)! : Path.GetDirectoryName(file)!;

            var t0 = DateTime.Now;
            AlignResult? r = null;
            string how = "按原坐标";

            // Both line-matching modes compare every straight segment in the model space of the
            // file being attached (src) with a reference set (dst), and Aligner solves the
            // transform that carries src onto dst.
            if (align == "ref" || align == "layers")
            {
                Say("读取底图里的直线：" + file);
                List<Seg> src;
                using (var sd = new SideDb(file, readOnly: false))
                    src = Segments(sd.Db, null, Matrix3d.Identity);

                List<Seg> dst;
                if (align == "ref")
                {
                    string refDwg = Args.S(a, "ref", ""); // 套图前的原图（它里面带着同一张建筑底图）
                    if (!File.Exists(refDwg)) return "套图：找不到参照原图 " + refDwg;
                    Say("读取参照原图里的底图：" + refDwg);
                    using (var sd = new SideDb(refDwg, readOnly: false))
                    {
                        var refs = FindCadRefs(sd.Db);
                        string refPat = Args.S(a, "refpick", "");
                        string key = Path.GetFileNameWithoutExtension(file);
                        // The name matches come first and all references follow, largest first, so
                        // FirstOrDefault takes the first match by refpick or by file name and
                        // falls back to the block with the most entities. It is null only when
                        // there are no imported blocks at all.
                        var hit = refs.Where(x => refPat.Length > 0
                                                     ? Regex.IsMatch(x.Name, refPat, RegexOptions.IgnoreCase)
                                                     : ShortName(x.Name).Equals(key, StringComparison.OrdinalIgnoreCase))
                                      .Concat(refs.OrderByDescending(x => x.Count))   // 没匹配上就取图元最多的那个
                                      .FirstOrDefault();
                        if (hit == null) return "套图：参照原图里没有 CAD 底图块，无法自动对位。";
                        Say($"参照：{hit.Name}（{hit.Count} 个图元）");
                        // The reference segments are collected through the block's own transform,
                        // so they are in the original drawing's world coordinates. That is the
                        // frame the attached file is aligned into.
                        dst = Segments(sd.Db, hit.Btr, hit.Xf);
                        how = "自动对位（参照原图里的底图）";
                    }
                }
                else
                {
                    // In layer mode the layer pattern filters the host's own model space; only
                    // segments on matching layers count as the target.
                    var pat = new Regex(Args.S(a, "layers", "GRID|AXIS|轴|DOTE"), RegexOptions.IgnoreCase);
                    dst = Segments(db, null, Matrix3d.Identity, pat);
                    how = "自动对位（参照当前图图层 " + pat + "）";
                }
                Say($"直线：底图 {src.Count} 条，参照 {dst.Count} 条");
                r = Aligner.Solve(src, dst, allowScale: withScale, log: Say);
                // A solution is rejected, and nothing is attached, when it is missing, has fewer
                // than 8 matched segments or has a ratio under 0.05.
                if (r == null || r.Matched < 8 || r.Ratio < 0.05)
                    return "套图：自动对位没有找到可靠的解" + (r != null ? "（" + r.Describe() + "）" : "") +
                           "，底图没有套入。可以改用两点对位。";
            }
            else if (align == "dingwei")
            {
                // 当前图模型空间里「定位」图层上的一条直线，两端对应要套的图里的两个点。
                var line = Dingwei.FindLine(db);
                if (line == null)
                    return "套图：当前图的模型空间里没找到「定位」图层上的直线（报审图框里那条对位线）。可以改用两点对位。";
                Say($"定位线：({line.Value.P.X:0.###}, {line.Value.P.Y:0.###}) → ({line.Value.Q.X:0.###}, {line.Value.Q.Y:0.###})");

                List<Dingwei.Hit> hits;
                using (var sd = new SideDb(file, readOnly: false))
                    hits = Dingwei.Find(sd.Db, line.Value.P, line.Value.Q,
                                        Args.D(a, "tol", 2.0), Say);
                if (hits.Count == 0)
                    return "套图：要套的图里没找到和「定位」线两端对应的两个点（距离、方向都要一致）。这张图可能不是做图框时用的那套坐标，可以改用两点对位。";
                var h = hits[0];                       // 误差最小的那一对
                // Translations are rounded to 0.1 before being compared, so candidates that differ
                // only by small noise are not reported as conflicting.
                if (hits.Select(x => (Math.Round(x.Dx, 1), Math.Round(x.Dy, 1))).Distinct().Count() > 1)
                    Say($"注意：找到 {hits.Count} 组候选，平移不一致，用误差最小的那组。");
                // 不缩放，让底图上那两个点对上定位线的两端。
                r = Aligner.TwoPoint(h.P.X, h.P.Y, h.Q.X, h.Q.Y,
                                     line.Value.P.X, line.Value.P.Y,
                                     line.Value.Q.X, line.Value.Q.Y, allowScale: false);
                how = $"按「定位」线自动对位（底图上的点 ({h.P.X:0.###}, {h.P.Y:0.###})，误差 {h.Err:0.###}）";
            }
            else if (align == "points")
            {
                // 传了 p1..q2 参数（"x,y"）就直接用；
                // 没传才让用户在图上点（需要先插进来才能看到底图）。
                double[] P(string k)
                {
                    // Each point argument has the form "x,y" and is parsed with Args.IC; a value
                    // without a comma makes v[1] throw.
                    var v = Args.S(a, k, "").Split(',');
                    return new[] { double.Parse(v[0], Args.IC), double.Parse(v[1], Args.IC) };
                }
                double[] p1, p2, q1, q2;
                // When p1 is present, p2, q1 and q2 are all read too, and nothing is picked in the
                // drawing.
                if (a!.ContainsKey("p1"))
                {
                    p1 = P("p1"); p2 = P("p2"); q1 = P("q1"); q2 = P("q2");
                }
                else
                {
                    var rid = AttachXref(db, file, Path.GetFileNameWithoutExtension(file), hostDir);
                    // The background is first placed untransformed on an unlocked layer, so the
                    // user can see it and pick points on it.
                    var placed = PlaceRef(db, rid, Matrix3d.Identity, "GALRANO-底图", 8, new Dictionary<string, string> { ["lock"] = "0" });
                    var pts = PickPoints(doc);
                    // Cancelling removes everything added so far: the placed reference is erased
                    // and the reference definition is detached.
                    if (pts == null)
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            tr.GetObject(placed, OpenMode.ForWrite).Erase();
                            tr.Commit();
                        }
                        try { db.DetachXref(rid); } catch { }
                        return "套图：已取消两点对位。";
                    }
                    // The picks alternate between background and host, so they are reordered into
                    // a background pair (p1, p2) and a host pair (q1, q2) before the solve.
                    p1 = pts[0]; q1 = pts[1]; p2 = pts[2]; q2 = pts[3];
                    r = Aligner.TwoPoint(p1[0], p1[1], p2[0], p2[1], q1[0], q1[1], q2[0], q2[1], withScale);
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var brp = (BlockReference)tr.GetObject(placed, OpenMode.ForWrite);
                        // The already placed reference gets the solved transform directly, and
                        // this branch returns here, so no second reference is attached below.
                        brp.BlockTransform = ToMatrix(r);
                        var lyr2 = (LayerTableRecord)tr.GetObject(brp.LayerId, OpenMode.ForWrite);
                        if (Args.B(a, "lock", true)) lyr2.IsLocked = true;
                        tr.Commit();
                    }
                    string msg2 = "套图完成（两点对位）：" + Path.GetFileName(file) + "\n" + r.Describe();
                    Say(msg2);
                    return msg2;
                }
                r = Aligner.TwoPoint(p1[0], p1[1], p2[0], p2[1], q1[0], q1[1], q2[0], q2[1], withScale);
                how = "两点对位";
            }

            // With no alignment (mode "none" or any unknown value), the identity transform leaves
            // the background at its own coordinates.
            var m = r == null ? Matrix3d.Identity : ToMatrix(r);
            var xid = AttachXref(db, file, Path.GetFileNameWithoutExtension(file), hostDir);
            PlaceRef(db, xid, m, "GALRANO-底图", 8, a!);
            string msg = $"套图完成（{how}，{(int)(DateTime.Now - t0).TotalSeconds} 秒）：{Path.GetFileName(file)} 作为外部参照套入，图层 GALRANO-底图"
                       + (r != null ? "\n" + r.Describe() : "");
            Say(msg);
            return msg;
        }

        /// <summary>
        /// Scaling is applied first, then rotation about the origin, then translation. For Scale 2,
        /// Theta 90° and Dx 10, the point (1,0) becomes (2,0), then (0,2), then (10,2).
        /// </summary>
        private static Matrix3d ToMatrix(AlignResult r)
        {
            return Matrix3d.Displacement(new Vector3d(r.Dx, r.Dy, 0.0))
                 * Matrix3d.Rotation(r.Theta, Vector3d.ZAxis, Point3d.Origin)
                 * Matrix3d.Scaling(r.Scale, Point3d.Origin);
        }

        // 两点对位：点底图上的两个点，再点管综图上对应的两个点。
        private double[][]? PickPoints(Document doc)
        {
            var ed = doc.Editor;
            string[] prompts = {
                "\n底图上的第 1 点", "\n管综图上对应的第 1 点",
                "\n底图上的第 2 点", "\n管综图上对应的第 2 点",
            };
            var res = new double[4][];
            for (int i = 0; i < 4; i++)
            {
                var o = new PromptPointOptions(prompts[i]);
                // Every host prompt uses the background point just picked as its base point, so a
                // rubber band line joins the two points of each pair.
                if (i % 2 == 1) { o.UseBasePoint = true; o.BasePoint = new Point3d(res[i - 1][0], res[i - 1][1], 0); }
                var pr = ed.GetPoint(o);
                if (pr.Status != PromptStatus.OK) return null;
                // Picked points are in the current UCS; converting them to world coordinates keeps
                // the solve correct when a UCS is active.
                var w = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                res[i] = new[] { w.X, w.Y };
            }
            return res;
        }

        // 块图里收集直线段（块嵌套、图元里可能再引 CAD 块——Revit 导出常这样）。
        // 块里的点坐标、块在图里的旋转/缩放都是各自那一层的，要一层层乘上去，先乘再取点。
        private static List<Seg> Segments(Database db, ObjectId? blockId, Matrix3d xf, Regex? layerPat = null)
        {
            var res = new List<Seg>();
            using var tr = db.TransactionManager.StartTransaction();
            void Walk(BlockTableRecord b, Matrix3d m, int depth)
            {
                foreach (ObjectId id in b)
                {
                    // Past three million segments, each further visit returns early, which keeps
                    // memory bounded on very large drawings.
                    if (res.Count > 3_000_000) return;
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    // Nesting is followed at most four levels deep; a reference met at depth 4 is
                    // neither entered nor treated as an entity.
                    if (e is BlockReference br && depth < 4)
                    {
                        var child = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        // External, dependent and layout blocks are not entered, so only geometry
                        // defined in this database is collected.
                        if (!child.IsFromExternalReference && !child.IsDependent && !child.IsLayout)
                            Walk(child, m * br.BlockTransform, depth + 1);
                        continue;
                    }
                    // The layer filter applies only to drawing entities; block references are
                    // always entered, and their contents are tested on their own layers.
                    if (layerPat != null && !layerPat.IsMatch(e.Layer)) continue;
                    switch (e)
                    {
                        case Line ln:
                            void Add(Point3d p, Point3d q)
                            {
                                var s = new Seg(p.X, p.Y, q.X, q.Y);
                                if (s.Len > 1e-6 && !double.IsNaN(s.Len)) res.Add(s);
                            }
                            Add(ln.StartPoint.TransformBy(m), ln.EndPoint.TransformBy(m));
                            break;
                        case Polyline pl:
                            int n = pl.NumberOfVertices;
                            // An open polyline with n vertices has n-1 segments, and a closed one
                            // also has the segment from the last vertex back to vertex 0, reached
                            // through the modulo.
                            for (int i = 0; i < (pl.Closed ? n : n - 1); i++)
                            {
                                if (!(Math.Abs(pl.GetBulgeAt(i)) < 1e-9)) continue; // 弧段不当直线
                                var p0 = pl.GetPoint3dAt(i).TransformBy(m);
                                var p1 = pl.GetPoint3dAt((i + 1) % n).TransformBy(m);
                                var s = new Seg(p0.X, p0.Y, p1.X, p1.Y);
                                if (s.Len > 1e-6 && !double.IsNaN(s.Len)) res.Add(s);
                            }
                            break;
                    }
                }
            }
            // With no block id, the walk starts at model space with the given transform.
            Walk((BlockTableRecord)tr.GetObject(blockId ?? SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead), xf, 0);
            tr.Commit();
            return res;
        }

        // ---------------------------------------------------------------- 对话框
        private Dictionary<string, string>? Dialog(Document doc)
        {
            var f = Ui.NewForm("eldaria · 套图", 600, 500);
            new ToolTip();

            // ① 瘦身前的原图取回底图
            var rRestore = new RadioButton { Text = "① 从瘦身前的原图取回底图（按原来的位置，推荐）", Left = 14, Top = 12, AutoSize = true, Checked = true, Font = new System.Drawing.Font(f.Font, FontStyle.Bold) };
            f.Controls.Add(rRestore);
            Ui.Label(f, "原图（Revit 导出、还带着建筑底图的 DWG）：", 34, 40);
            var tOrig = new TextBox { Left = 34, Top = 60, Width = 450 };
            f.Controls.Add(tOrig);
            var bOrig = Ui.Btn(f, "浏览…", 492, 58);

            var rXref = new RadioButton { Text = "作为外部参照（底图另存到「底图」文件夹，管综图不变大）", Left = 34, Top = 92, AutoSize = true, Checked = true };
            var rBlock = new RadioButton { Text = "插入为块（管综图会变大）", Left = 34, Top = 116, AutoSize = true };
            f.Controls.Add(rXref); f.Controls.Add(rBlock);

            // ② 外部底图
            var rAttach = new RadioButton { Text = "② 套外部建筑 DWG（作为外部参照）", Left = 14, Top = 156, AutoSize = true, Font = new System.Drawing.Font(f.Font, FontStyle.Bold) };
            f.Controls.Add(rAttach);
            Ui.Label(f, "建筑底图 DWG：", 34, 184);
            var tFile = new TextBox { Left = 34, Top = 204, Width = 450 };
            f.Controls.Add(tFile);
            var bFile = Ui.Btn(f, "浏览…", 492, 202);

            var cbAlign = new ComboBox { Left = 34, Top = 240, Width = 450, DropDownStyle = ComboBoxStyle.DropDownList };
            cbAlign.Items.AddRange(new object[] {
                "按原坐标（底图和管综图是同一套坐标）",
                "自动对位：和上面「原图」里的同一张底图匹配（求旋转、缩放、平移）",
                "自动对位：和当前图里的轴网图层匹配",
                "两点对位：在图上点底图两点 → 管综图对应两点",
                "按「定位」线自动对位（报审图框模型空间里的定位线，在要套的图里找对应两点）",
            });
            cbAlign.SelectedIndex = 1; // 有 ① 原图在时，自动对位才是最准的那条路
            f.Controls.Add(cbAlign);
            var cScale = Ui.Check(f, "允许缩放（Revit 导入 CAD 时被缩放过就要勾）", 34, 274, true);
            Ui.Label(f, "轴网图层关键字：", 34, 304);
            var tLayers = new TextBox { Left = 150, Top = 301, Width = 200, Text = "GRID|AXIS|轴|DOTE" };
            f.Controls.Add(tLayers);

            var cLock = Ui.Check(f, "锁定底图图层（不会误选、误删）", 14, 346, true);
            var cGray = Ui.Check(f, "底图图层改成灰色（8 号色），突出管线", 14, 372, false);
            Ui.Label(f, "只往当前图里加一个外部参照（或块）和一个图层，图里已有的东西不动；不满意可以撤销（U）。", 14, 404, 570, SystemColors.GrayText);

            // Enables only the controls that the chosen mode uses. The original-drawing field also
            // stays on in attach mode when matching against the original (index 1), because that
            // choice reads its path.
            void refresh()
            {
                bool r1 = rRestore.Checked;
                foreach (Control c in new Control[] { tOrig, bOrig, rXref, rBlock })
                    c.Enabled = r1 || (cbAlign.SelectedIndex == 1 && (c == tOrig || c == bOrig));
                foreach (Control c in new Control[] { tFile, bFile, cbAlign, cScale, tLayers })
                    c.Enabled = !r1;
                tLayers.Enabled = !r1 && cbAlign.SelectedIndex == 2;
                cScale.Enabled = !r1 && cbAlign.SelectedIndex != 0;
            }
            rRestore.CheckedChanged += (_, __) => refresh();
            rAttach.CheckedChanged += (_, __) => refresh();
            cbAlign.SelectedIndexChanged += (_, __) => refresh();
            rRestore.Click += (_, __) => rAttach.Checked = false;
            rAttach.Click += (_, __) => rRestore.Checked = false;
            rXref.Click += (_, __) => rBlock.Checked = false;
            rBlock.Click += (_, __) => rXref.Checked = false;

            // 四个单选都在同一个窗体里，互斥靠手动处理
            rRestore.AutoCheck = rAttach.AutoCheck = rXref.AutoCheck = rBlock.AutoCheck = false;
            rRestore.Click += (_, __) => { rRestore.Checked = true; refresh(); };
            rAttach.Click += (_, __) => { rAttach.Checked = true; refresh(); };
            rXref.Click += (_, __) => rXref.Checked = true;
            rBlock.Click += (_, __) => rBlock.Checked = true;

            string Browse(string title)
            {
                using var dlg = new OpenFileDialog { Filter = "DWG 文件 (*.dwg)|*.dwg", Title = title };
                // A cancelled file dialog returns null, which the callers use to leave the text
                // field unchanged.
                return dlg.ShowDialog(f) == DialogResult.OK ? dlg.FileName : null!;
            }
            bOrig.Click += (_, __) => { var x = Browse("选择瘦身前的原图"); if (x != null) tOrig.Text = x; };
            bFile.Click += (_, __) => { var x = Browse("选择建筑底图 DWG"); if (x != null) tFile.Text = x; };

            // 当前图是「xxx_瘦身.dwg」时，原图自动就是同名的「xxx.dwg」
            try
            {
                string cur = doc.Database.Filename;
                // For a current file "A_瘦身.dwg", the guess is "A.dwg" in the same folder, and it
                // is filled in only when that file exists.
                if (cur.EndsWith("_瘦身.dwg", StringComparison.OrdinalIgnoreCase))
                {
                    string guess = cur.Substring(0, cur.Length - "_瘦身.dwg".Length) + ".dwg";
                    if (File.Exists(guess)) tOrig.Text = guess;
                }
            }
            catch { }
            refresh();

            var ok = Ui.Btn(f, "套图", 400, 456);
            var cancel = Ui.Btn(f, "取消", 498, 456);
            ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
            f.AcceptButton = ok; f.CancelButton = cancel;
            ok.Click += (_, __) =>
            {
                string? err = null;
                if (rRestore.Checked && !File.Exists(tOrig.Text.Trim())) err = "请选择瘦身前的原图。";
                if (rAttach.Checked && !File.Exists(tFile.Text.Trim())) err = "请选择建筑底图 DWG。";
                if (rAttach.Checked && cbAlign.SelectedIndex == 1 && !File.Exists(tOrig.Text.Trim()))
                    err = "自动对位要参照原图：请在上面选择原图。";
                // Setting DialogResult to None keeps the form open after an error, although the OK
                // button has a fixed DialogResult.
                if (err != null) { MessageBox.Show(f, err, "套图"); f.DialogResult = DialogResult.None; }
            };

            if (Ui.Show(f, "dwg-underlay") != DialogResult.OK) return null;

            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["lock"] = cLock.Checked ? "1" : "0",
                ["gray"] = cGray.Checked ? "1" : "0",
            };
            if (rRestore.Checked)
            {
                d["mode"] = "restore";
                d["orig"] = tOrig.Text.Trim();
                d["as"] = rBlock.Checked ? "block" : "xref";
            }
            else
            {
                d["mode"] = "attach";
                d["file"] = tFile.Text.Trim();
                d["scale"] = cScale.Checked ? "1" : "0";
                // The combo box index maps to the align value by position, so the list items and
                // this array must stay in the same order.
                d["align"] = new[] { "none", "ref", "layers", "points", "dingwei" }[cbAlign.SelectedIndex];
                // The original path is always passed on; only align "ref" reads it.
                d["ref"] = tOrig.Text.Trim();
                d["layers"] = tLayers.Text.Trim();
            }
            return d;
        }
    }
}

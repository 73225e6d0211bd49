/*
 * Lays a base drawing into the current drawing through one entry point, Execute, which takes its
 * options from a passed dictionary or from a dialog and then runs one of two routes under a
 * document lock. The restore route reads a source drawing in the background, finds model-space
 * block references whose definition names carry the export tag, writes each definition out as its
 * own drawing and places it at its original transform. The attach route overlays an outside
 * drawing and gets its transform from plain coordinates, line matching, a marker line or two point
 * pairs. Both routes end in PlaceRef, which puts the reference on a layer and moves it to the
 * bottom of the draw order, while Say sends progress to the command line, a log file and an
 * in-memory buffer.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Galrano.Acad.Underlay;

/// <summary>把 Revit 导出的底图 DWG（作为外部参照）套到管综 DWG 上。
/// 要套的底图、参照用的原图在"后台侧库"里读（不打开、不弹窗口），
/// 只把挑出来的块拷进当前图。</summary>
public class Plugin
{
    /// <summary>
    /// Matches an underscore, one of the three format tags, a hyphen, digits and a hyphen anywhere
    /// in a name, ignoring case; both FindCadRefs and ShortName depend on it.
    /// </summary>
    static readonly Regex CadBlock = new(@"_(dwg|dxf|dgn)-\d+-", RegexOptions.IgnoreCase);

    /// <summary>
    /// Collects every message for the whole run; it is only appended to, never cleared.
    /// </summary>
    readonly StringBuilder _log = new();
    Editor? _ed;

    static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Gartafen", "AutoCAD", "logs", "dwg-underlay.log");

    /// <summary>
    /// Writes one message to three sinks in turn; each failing sink is swallowed, so logging can
    /// never abort a running command.
    /// </summary>
    void Say(string m)
    {
        _log.AppendLine(m);
        try { _ed?.WriteMessage("\n  " + m); } catch { }
        try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!); File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + m + "\n", Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Returns the text shown to the user; every early return leaves the drawing untouched because
    /// nothing is written before the document lock below.
    /// </summary>
    public string Execute(Document? doc, IDictionary<string, string>? args)
    {
        if (doc == null) return "套图：请先打开要套底图的管综 DWG。";
        _ed = doc.Editor;
        // Arguments count as a headless call only when they contain a mode key; they are copied
        // into a case-insensitive dictionary so that "Mode" and "mode" are read the same.
        var a = args != null && args.Keys.Any(k => k.Equals("mode", StringComparison.OrdinalIgnoreCase)) ? new Dictionary<string, string>(args, StringComparer.OrdinalIgnoreCase) : null;
        bool headless = a != null;
        // Without arguments the dialog is the only source of options, so a console session with no
        // arguments is refused here.
        if (!headless && Ui.IsConsole) return "套图：无界面运行时需要参数（mode=restore|attach;...）。";
        if (!headless && (a = Dialog(doc)) == null) return "套图：已取消。";
        string msg;
        // The lock covers both the drawing changes and the optional save-as, so the file is
        // written only after the chosen route has finished.
        using (doc.LockDocument())
        {
            // Any mode other than restore, including a missing one, falls through to Attach.
            msg = Args.S(a!, "mode", "") == "restore" ? Restore(doc, a!) : Attach(doc, a!);
            var sa = Args.S(a!, "saveas", "");
            if (sa.Length > 0) { doc.Database.SaveAs(sa, DwgVersion.Current); Say("已另存：" + sa); }
        }
        // Regen runs after the lock is released; a failure there does not change the result
        // message.
        try { _ed.Regen(); } catch { }
        if (!headless) MessageBox.Show(msg, "eldaria · 套图");
        return msg;
    }

    /// <summary>图里导入的 CAD 底图块（Revit 导出的 xxx_dwg-&lt;ID&gt;-&lt;视图&gt; 这种名字）</summary>
    static List<CadRef> FindCadRefs(Database db)
    {
        var list = new List<CadRef>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var blockRefClass = RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId id in ms)
            {
                // Only top-level block references in model space are checked, and the class test
                // skips everything else before opening it.
                if (!id.ObjectClass.IsDerivedFrom(blockRefClass)) continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                // Layout definitions are skipped even if their names happen to match the tag.
                if (btr.IsLayout || !CadBlock.IsMatch(btr.Name)) continue;
                var layer = (LayerTableRecord)tr.GetObject(br.LayerId, OpenMode.ForRead);
                int n = 0;
                // Count is the number of top-level entities in the definition; nested blocks count
                // as one each, and later the reference with the largest Count is the fallback
                // choice.
                foreach (ObjectId _ in btr) n++;
                list.Add(new CadRef { Name = btr.Name, Layer = br.Layer, Xf = br.BlockTransform, Btr = btr.ObjectId, LayerColor = layer.Color.ColorIndex, Count = n });
            }
            tr.Commit();
        }
        return list;
    }

    /// <summary>"xxx_dwg-705463-{3D}" → "xxx"（文件名、块名不要那段乱码）</summary>
    static string ShortName(string blockName)
    {
        // The cut is made at the start of the first match, so everything from the tag onward is
        // dropped.
        var m = CadBlock.Match(blockName);
        var s = m.Success ? blockName[..m.Index] : blockName;
        // The label becomes a file name in Restore and a block or xref name, so characters invalid
        // in file names are turned into underscores.
        foreach (var bad in Path.GetInvalidFileNameChars()) s = s.Replace(bad, '_');
        // An empty prefix, as when the name starts with the tag, falls back to a fixed default
        // label.
        return s.Length > 0 ? s : "底图";
    }

    string Restore(Document doc, Dictionary<string, string> a)
    {
        string origFile = Args.S(a, "orig", "");
        if (!File.Exists(origFile)) return "套图：找不到原图 " + origFile;
        // Anything other than the exact value "block" gives an external reference.
        bool asXref = Args.S(a, "as", "xref") != "block";
        // The default pattern "." matches any non-empty name, so every tagged block is restored
        // unless a narrower pattern is given.
        var pick = new Regex(Args.S(a, "pick", "."), RegexOptions.IgnoreCase);
        var t0 = DateTime.Now;
        Say("读取原图（后台，不打开）：" + origFile);
        var dst = doc.Database;
        var done = new List<string>();

        // The source drawing is only read; it is disposed when the block ends, after every
        // extracted drawing has been used.
        using (var side = new SideDb(origFile))
        {
            var refs = FindCadRefs(side.Db).Where(r => pick.IsMatch(r.Name)).ToList();
            if (refs.Count == 0) return "套图：原图里没有找到导入的 CAD 底图块（块名形如「xxx_dwg-<ID>-<视图>」）。";

            // An unsaved host has no folder, so extracted files then go under My Documents and
            // AttachXref leaves the path absolute.
            var hostDir = File.Exists(dst.Filename) ? Path.GetDirectoryName(dst.Filename)! : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Two blocks with one prefix (two views of one file) get label, label_2, … so each
            // keeps its own file; references to one block share its label.
            var taken = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                string label = ShortName(r.Name);
                for (int i = 2; taken.TryGetValue(label, out var b) && b != r.Btr; i++) label = ShortName(r.Name) + "_" + i;
                taken[label] = r.Btr;
                // Wblock gives a separate database with only this definition and the symbols it
                // uses; it is disposed at the end of each pass.
                using var extracted = side.Db.Wblock(r.Btr);   // 创建一个只含这张图的新图（它自己带着那张图的符号表）
                ObjectId newId;
                if (asXref)
                {
                    // 外部参照不进本图：把新图另存到「底图」文件夹，当外部参照挂上（管综图保持原大小）
                    var dir = Path.Combine(hostDir, "底图");
                    Directory.CreateDirectory(dir);
                    // The file is named after the label, so a later run with the same label writes
                    // over the same file.
                    var file = Path.Combine(dir, label + ".dwg");
                    extracted.SaveAs(file, DwgVersion.Current);
                    Say($"底图另存：{file}（{new FileInfo(file).Length / 1048576.0:0.0} MB，{r.Count} 个图元）");
                    newId = AttachXref(dst, file, label, hostDir);
                }
                else
                {
                    // Inserting copies the extracted drawing into the host as a block definition
                    // under a free name, so an existing block of the same name is left alone.
                    newId = dst.Insert(UniqueBlockName(dst, label), extracted, false);   // 把提出来的图插成本图的块
                }
                // The source reference's own transform is reused unchanged, which is what keeps
                // the base at its old position, scale and rotation.
                PlaceRef(dst, newId, r.Xf, r.Layer, r.LayerColor, a);
                // Scale and rotation are read from the transform's X axis; for an X axis of (0, 2,
                // 0) the text shows scale 2 and rotation 90°.
                var o = r.Xf.CoordinateSystem3d.Origin;
                done.Add($"{label}：{(asXref ? "外部参照" : "块")}，插入点 ({o.X:0.##}, {o.Y:0.##})，缩放 {r.Xf.CoordinateSystem3d.Xaxis.Length:0.######}，旋转 {Math.Atan2(r.Xf.CoordinateSystem3d.Xaxis.Y, r.Xf.CoordinateSystem3d.Xaxis.X) * 180 / Math.PI:0.####}°，图层 {r.Layer}");
            }
        }
        var msg = $"套图完成（按原图位置，{(int)(DateTime.Now - t0).TotalSeconds} 秒）：\n" + string.Join("\n", done);
        Say(msg);
        return msg;
    }

    static string UniqueBlockName(Database db, string name)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // With "A" and "A_2" already taken, the loop tries "A_2" and then returns "A_3".
        var n = name; int i = 2;
        while (bt.Has(n)) n = name + "_" + i++;
        tr.Commit();
        return n;
    }

    /// <summary>把块挂到宿主图里当外部参照（overlay 就是「附加外部参照」命令那套）。
    /// 相对路径记在参照里：图换个文件夹还能找到，不会退回成绝对路径。</summary>
    static ObjectId AttachXref(Database db, string file, string name, string hostDir)
    {
        // The xref is always overlaid under a free name, so repeated runs never clash with an
        // existing block.
        var id = db.OverlayXref(file, UniqueBlockName(db, name));
        try
        {
            // A relative path only has meaning for a saved host, so unsaved drawings keep the
            // absolute path.
            if (File.Exists(db.Filename))
            {
                var rel = MakeRelative(hostDir, file);
                if (rel != null)
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        ((BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite)).PathName = rel;
                        tr.Commit();
                    }
            }
        }
        catch { }   // 绝对路径也行，只是换个文件夹就丢了
        return id;
    }

    static string? MakeRelative(string dir, string file)
    {
        // The trailing backslash stops a sibling folder from passing the prefix test: for
        // "C:\work", "C:\workshop\a.dwg" gives null while "C:\work\sub\a.dwg" gives ".\sub\a.dwg".
        var d = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        var f = Path.GetFullPath(file);
        // Files outside the folder give null, and the caller then keeps the absolute path.
        if (!f.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return null;
        return ".\\" + f.Substring(d.Length);
    }

    /// <summary>把块插进本图：指定图层（没有就新建，勾了「锁定」就锁上），插入点/比例/旋转用变换矩阵</summary>
    static ObjectId PlaceRef(Database db, ObjectId btrId, Matrix3d xf, string layer, short color, IDictionary<string, string> a)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        ObjectId layerId;
        // An existing layer is reused as it is; its color changes only through the gray option
        // below.
        if (lt.Has(layer)) layerId = lt[layer];
        else
        {
            lt.UpgradeOpen();
            // A new layer takes the source layer's color index when it is between 1 and 255;
            // anything else, such as 0 or 256, gives color 7.
            var rec = new LayerTableRecord { Name = layer, Color = Color.FromColorIndex(ColorMethod.ByAci, color is > 0 and < 256 ? color : (short)7) };
            layerId = lt.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
        }
        var ldef = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForWrite);
        // Gray forces color 8 on the layer even if it already existed, which affects everything
        // else on that layer too.
        if (Args.B(a, "gray", false)) ldef.Color = Color.FromColorIndex(ColorMethod.ByAci, 8);

        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // The insertion point given here does not matter, because the next lines replace the whole
        // transform with xf.
        var br = new BlockReference(Point3d.Origin, btrId);
        br.SetDatabaseDefaults(db);
        // With xf equal to the source reference's BlockTransform, the new reference repeats its
        // position, scale and rotation in one step.
        br.BlockTransform = xf; br.LayerId = layerId;
        var id = ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
        try
        {   // 把底图垫到最下面
            var dot = (DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForWrite);
            var one = new ObjectIdCollection();
            one.Add(id);
            // Moving to the bottom keeps the base behind the host's own lines; a failure here
            // leaves the default order and is ignored.
            dot.MoveToBottom(one);
        }
        catch { }
        // Locking is on unless "lock" is given as false, and it is set only after the reference is
        // placed and ordered.
        if (Args.B(a, "lock", true)) ldef.IsLocked = true;
        tr.Commit();
        // The result is the new block reference's id, not the definition's, and the points route
        // later opens it as a BlockReference.
        return id;
    }

    // ===================================================================== 建筑底图 DWG 路线

    string Attach(Document doc, Dictionary<string, string> a)
    {
        // The host drawing is changed only at the end of each branch, so every failing check
        // before that returns with nothing attached.
        string file = Args.S(a, "file", "");
        if (!File.Exists(file)) return "套图：找不到底图 " + file;
        var db = doc.Database;
        string align = Args.S(a, "align", "none");
        bool scaling = Args.B(a, "scale", true);
        // For an unsaved host the base file's own folder is used, but AttachXref then keeps the
        // absolute path anyway.
        string hostDir = File.Exists(db.Filename) ? Path.GetDirectoryName(db.Filename)! : Path.GetDirectoryName(file)!;
        var t0 = DateTime.Now;

        AlignResult? aligned = null; string how = "按原坐标";
        // Both matching modes compare straight segments from the base file, as src, with target
        // segments taken from another source, then solve for the transform.
        if (align == "ref" || align == "layers")
        {
            Say("读取底图里的直线：" + file);
            List<Seg> src;
            using (var side = new SideDb(file)) src = Segments(side.Db);

            List<Seg> target;
            if (align == "ref")
            {
                string refFile = Args.S(a, "ref", "");
                if (!File.Exists(refFile)) return "套图：找不到参照原图 " + refFile;
                Say("读取参照原图里的底图：" + refFile);
                using (var side = new SideDb(refFile))
                {
                    var refs = FindCadRefs(side.Db);
                    string pat = Args.S(a, "refpick", "");   // 有的话优先：挑图层要对得上（底图内部有标高线之类，只按个数会挑错）
                    // Without refpick the base file's name, without extension, is compared with
                    // each block's short name.
                    string key = Path.GetFileNameWithoutExtension(file);
                    var hit = pat.Length > 0
                        ? refs.Where(r => Regex.IsMatch(r.Name, pat, RegexOptions.IgnoreCase))
                        : refs.Where(r => ShortName(r.Name).Equals(key, StringComparison.OrdinalIgnoreCase));   // 没给 refpick 就按文件名挑
                    // Concat puts the named matches first and all blocks by falling count after
                    // them, so the first hit wins and the biggest block is only the fallback.
                    CadRef? best = hit.Concat(refs.OrderByDescending(r => r.Count)).FirstOrDefault();
                    if (best == null) return "套图：参照原图里没有 CAD 底图块，无法自动对位。";
                    Say($"参照：{best.Name}（{best.Count} 个图元）");
                    // Passing the block's transform reads the definition's segments in the
                    // reference drawing's world coordinates, where the block was placed.
                    target = Segments(side.Db, best.Btr, best.Xf);   // 直接读底图里的图元（变换矩阵复合进去）
                }
                how = "自动对位（参照原图里的底图）";
            }
            else
            {
                // The pattern is tested against each leaf entity's layer, not against the layers
                // of the blocks that hold it.
                var layerPat = new Regex(Args.S(a, "layers", @"GRID|AXIS|轴|DOTE"), RegexOptions.IgnoreCase);
                target = Segments(db, null, null, layerPat);
                how = $"自动对位（参照当前图图层 {layerPat}）";
            }
            Say($"直线：底图 {src.Count} 条，参照 {target.Count} 条");
            // Say is passed in so that the solver's progress goes to the same log.
            aligned = Aligner.Solve(src, target, scaling, Say);
            // A result is accepted only with at least 8 matched lines and a ratio of at least
            // 0.05; otherwise nothing is attached.
            if (aligned == null || aligned.Matched < 8 || aligned.Ratio < 0.05)
                return "套图：自动对位没有找到可靠的解" + (aligned != null ? "（" + aligned.Describe() + "）" : "") + "，底图没有套入。可以改用两点对位。";
        }
        else if (align == "dingwei")
        {
            // 当前图模型空间里「定位」图层上的那条线；在要套的图里找对应两点，算出平移
            var anchor = Dingwei.FindLine(db);
            if (anchor == null) return "套图：当前图的模型空间里没找到「定位」图层上的直线（报审图框里那条对位线）。可以改用两点对位。";
            Say($"定位线：({anchor.Value.P.X:0.###}, {anchor.Value.P.Y:0.###}) → ({anchor.Value.Q.X:0.###}, {anchor.Value.Q.Y:0.###})");
            List<Dingwei.Hit> hits;
            // Tolerance defaults to 2.0 when no "tol" is given.
            using (var side = new SideDb(file)) hits = Dingwei.Find(side.Db, anchor.Value.P, anchor.Value.Q, Args.D(a, "tol", 2.0), Say);
            if (hits.Count == 0) return "套图：要套的图里没找到和「定位」线两端对应的两个点（距离、方向都要一致）。这张图可能不是做图框时用的那套坐标，可以改用两点对位。";
            // Only the first hit is used; the loop below just warns when the others disagree.
            var best = hits[0];
            // Offsets are rounded to 0.1 before comparing, so hits whose offsets differ by less
            // than that do not raise the warning.
            if (hits.Select(h => (Math.Round(h.Dx, 1), Math.Round(h.Dy, 1))).Distinct().Count() > 1)
                Say($"注意：找到 {hits.Count} 组候选，平移不一致，用误差最小的那组。");
            // Unlike the other branches this one passes false for scaling, whatever the scale
            // option says.
            aligned = Aligner.TwoPoint(best.P.X, best.P.Y, best.Q.X, best.Q.Y,
                                       anchor.Value.P.X, anchor.Value.P.Y, anchor.Value.Q.X, anchor.Value.Q.Y, false);
            how = $"按「定位」线自动对位（底图上的点 ({best.P.X:0.###}, {best.P.Y:0.###})，误差 {best.Err:0.###}）";
        }
        else if (align == "points")
        {
            double[] p1, p2, q1, q2;   // 底图上两点 → 管综图对应两点
            // Given arguments must hold all four keys, each as "x,y"; only p1 is checked here.
            if (a.ContainsKey("p1")) { p1 = PointArg("p1", a); p2 = PointArg("p2", a); q1 = PointArg("q1", a); q2 = PointArg("q2", a); }
            else
            {
                // 先把底图摆到原图上（看得见、点得准），拿到管综图这边的坐标
                var pickXrefId = AttachXref(db, file, Path.GetFileNameWithoutExtension(file), hostDir);
                // The base is first shown at its own coordinates on an unlocked layer so the user
                // can pick points on it.
                var pickRefId = PlaceRef(db, pickXrefId, Matrix3d.Identity, "GALRANO-底图", 8, new Dictionary<string, string> { ["lock"] = "0" });
                // PickPoints returns the points in the order base 1, host 1, base 2, host 2, which
                // the assignments below unpack.
                var pts = PickPoints(doc);
                if (pts == null)
                {
                    // On cancel the temporary reference is erased and the xref is detached, so the
                    // drawing is left as it was.
                    using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(pickRefId, OpenMode.ForWrite).Erase(); tr.Commit(); }
                    try { db.DetachXref(pickXrefId); } catch { }
                    return "套图：已取消两点对位。";
                }
                p1 = pts[0]; q1 = pts[1]; p2 = pts[2]; q2 = pts[3];
                aligned = Aligner.TwoPoint(p1[0], p1[1], p2[0], p2[1], q1[0], q1[1], q2[0], q2[1], scaling);
                // 把参照块摆到算出来的位置上
                using var tr2 = db.TransactionManager.StartTransaction();
                // The reference placed for picking is moved rather than attached again, which is
                // why this branch returns early.
                var br = (BlockReference)tr2.GetObject(pickRefId, OpenMode.ForWrite);
                br.BlockTransform = ToMatrix(aligned);
                var ldef = (LayerTableRecord)tr2.GetObject(br.LayerId, OpenMode.ForWrite);
                // The layer was created unlocked for picking, so it is locked only now, unless
                // "lock" is false.
                if (Args.B(a, "lock", true)) ldef.IsLocked = true;
                tr2.Commit();
                var msg = "套图完成（两点对位）：" + Path.GetFileName(file) + "\n" + aligned.Describe();
                Say(msg);
                return msg;
            }
            aligned = Aligner.TwoPoint(p1[0], p1[1], p2[0], p2[1], q1[0], q1[1], q2[0], q2[1], scaling);
            how = "两点对位";
        }
        // With no alignment the identity keeps the base at its own coordinates.
        Matrix3d xf = aligned != null ? ToMatrix(aligned) : Matrix3d.Identity;
        // This route always attaches an xref; the block option applies only to restore.
        var xrefId = AttachXref(db, file, Path.GetFileNameWithoutExtension(file), hostDir);
        PlaceRef(db, xrefId, xf, "GALRANO-底图", 8, a);
        var msg2 = $"套图完成（{how}，{(int)(DateTime.Now - t0).TotalSeconds} 秒）：{Path.GetFileName(file)} 作为外部参照套入，图层 GALRANO-底图" + (aligned != null ? "\n" + aligned.Describe() : "");
        Say(msg2);
        return msg2;
    }

    static double[] PointArg(string k, IDictionary<string, string> a)
    {
        // Fewer than two comma-separated parts, or text that is not a number, throws here.
        var t = Args.S(a, k, "").Split(',');
        return new[] { double.Parse(t[0], Args.IC), double.Parse(t[1], Args.IC) };
    }

    /// <summary>
    /// Applied to a point, scale acts first, then rotation about the origin, then translation: with
    /// scale 2, 90° and Dx 10, point (1, 0) becomes (2, 0), then (0, 2), then (10, 2).
    /// </summary>
    static Matrix3d ToMatrix(AlignResult r) =>
        Matrix3d.Displacement(new Vector3d(r.Dx, r.Dy, 0))
        * Matrix3d.Rotation(r.Theta, Vector3d.ZAxis, Point3d.Origin)
        * Matrix3d.Scaling(r.Scale, Point3d.Origin);

    /// <summary>可视化两点对位：在底图参照上点两点，再在管综图上点对应的两点</summary>
    double[][]? PickPoints(Document doc)
    {
        var ed = doc.Editor;
        var prompts = new[] { "\n底图上的第 1 点", "\n管综图上对应的第 1 点", "\n底图上的第 2 点", "\n管综图上对应的第 2 点" };
        var pts = new double[4][];
        for (int i = 0; i < 4; i++)
        {
            var o = new PromptPointOptions(prompts[i]);
            // Odd prompts, the host points, draw a rubber band from the base point picked just
            // before.
            if (i % 2 == 1) { o.UseBasePoint = true; o.BasePoint = new Point3d(pts[i - 1][0], pts[i - 1][1], 0); }   // 橡皮筋从上一点拉，一眼看出两点的间距/方向
            var r = ed.GetPoint(o);
            // Any status other than OK, such as cancel, ends picking and returns null for the
            // whole set.
            if (r.Status != PromptStatus.OK) return null;
            // Picked points are in the current UCS and are turned into world coordinates; Z is
            // then dropped.
            var p = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            pts[i] = new[] { p.X, p.Y };
        }
        return pts;
    }

    // ===================================================================== 直线（轴网/墙线）

    /// <summary>某张图里的直线段（轴网、墙的中心线/外廓线），世界坐标</summary>
    static List<Seg> Segments(Database db, ObjectId? blockId = null, Matrix3d? xf = null, Regex? layerPat = null)
    {
        var res = new List<Seg>();
        using var tr = db.TransactionManager.StartTransaction();
        // The matrix m gathers the transforms of every enclosing block reference, so the points
        // added are in the caller's world frame.
        void walk(BlockTableRecord b, Matrix3d m, int depth)
        {
            foreach (ObjectId id in b)
            {
                // Once more than three million segments are collected, every loop stops adding.
                if (res.Count > 3000000) return;
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                if (e is BlockReference br)
                {
                    // Nesting is followed only up to depth 4; deeper block references are skipped.
                    if (depth < 4)
                    {
                        var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        // External references, dependent definitions and layouts are not opened,
                        // so only the drawing's own geometry is read.
                        if (btr.IsFromExternalReference || btr.IsDependent || btr.IsLayout) continue;
                        // The parent's matrix is multiplied by the reference's transform, so a
                        // point goes through the inner block first and then out to world.
                        walk(btr, m * br.BlockTransform, depth + 1);
                    }
                    continue;
                }
                if (layerPat != null && !layerPat.IsMatch(e.Layer)) continue;
                if (e is Line ln) add(ln.StartPoint.TransformBy(m), ln.EndPoint.TransformBy(m));
                else if (e is Polyline pl)
                {
                    int n = pl.NumberOfVertices;
                    // Only straight segments are taken; a closed polyline also adds its
                    // last-to-first side through the modulo, so 4 vertices give 3 segments when
                    // open and 4 when closed.
                    for (int i = 0; i < (pl.Closed ? n : n - 1); i++)
                        if (Math.Abs(pl.GetBulgeAt(i)) < 1e-9) add(pl.GetPoint3dAt(i).TransformBy(m), pl.GetPoint3dAt((i + 1) % n).TransformBy(m));
                }
            }
        }
        void add(Point3d p, Point3d q)
        {
            var s = new Seg(p.X, p.Y, q.X, q.Y);
            // Segments of near-zero or NaN length are dropped.
            if (s.Len > 1e-6 && !double.IsNaN(s.Len)) res.Add(s);
        }
        // With no block given the walk starts at model space, using the identity unless a matrix
        // is passed.
        var startId = blockId ?? SymbolUtilityServices.GetBlockModelSpaceId(db);
        walk((BlockTableRecord)tr.GetObject(startId, OpenMode.ForRead), xf ?? Matrix3d.Identity, 0);
        tr.Commit();
        return res;
    }

    // ===================================================================== 对话框

    Dictionary<string, string>? Dialog(Document doc)
    {
        var f = Ui.NewForm("eldaria · 套图", 600, 500);

        var rRestore = new RadioButton { Text = "① 从瘦身前的原图取回底图（按原来的位置，推荐）", Left = 14, Top = 12, AutoSize = true, Checked = true, Font = new Font(f.Font, FontStyle.Bold) };
        f.Controls.Add(rRestore);
        Ui.Label(f, "原图（Revit 导出、还带着建筑底图的 DWG）：", 34, 40);
        var tOrig = new TextBox { Left = 34, Top = 60, Width = 450 }; f.Controls.Add(tOrig);
        var bOrig = Ui.Btn(f, "浏览…", 492, 58, 90);
        var rXref = new RadioButton { Text = "作为外部参照（底图另存到「底图」文件夹，管综图不变大）", Left = 34, Top = 92, AutoSize = true, Checked = true };
        var rBlock = new RadioButton { Text = "插入为块（管综图会变大）", Left = 34, Top = 116, AutoSize = true };
        f.Controls.Add(rXref); f.Controls.Add(rBlock);

        var rAttach = new RadioButton { Text = "② 套外部建筑 DWG（作为外部参照）", Left = 14, Top = 156, AutoSize = true, Font = new Font(f.Font, FontStyle.Bold) };
        f.Controls.Add(rAttach);
        Ui.Label(f, "建筑底图 DWG：", 34, 184);
        var tFile = new TextBox { Left = 34, Top = 204, Width = 450 }; f.Controls.Add(tFile);
        var bFile = Ui.Btn(f, "浏览…", 492, 202, 90);
        var cbAlign = new ComboBox { Left = 34, Top = 240, Width = 450, DropDownStyle = ComboBoxStyle.DropDownList }; f.Controls.Add(cbAlign);
        cbAlign.Items.AddRange(new object[]
        {
            "按原坐标（底图和管综图是同一套坐标）",
            "自动对位：和上面「原图」里的同一张底图匹配（求旋转、缩放、平移）",
            "自动对位：和当前图里的轴网图层匹配",
            "两点对位：在图上点底图两点 → 管综图对应两点",
            "按「定位」线自动对位（报审图框模型空间里的定位线，在要套的图里找对应两点）",
        });
        cbAlign.SelectedIndex = 1;
        var cScale = Ui.Check(f, "允许缩放（Revit 导入 CAD 时被缩放过就要勾）", 34, 274, true);
        Ui.Label(f, "轴网图层关键字：", 34, 304);
        var tLayers = new TextBox { Left = 150, Top = 301, Width = 200, Text = "GRID|AXIS|轴|DOTE" }; f.Controls.Add(tLayers);

        var cLock = Ui.Check(f, "锁定底图图层（不会误选、误删）", 14, 346, true);
        var cGray = Ui.Check(f, "底图图层改成灰色（8 号色），突出管线", 14, 372, false);
        Ui.Label(f, "只往当前图里加一个外部参照（或块）和一个图层，图里已有的东西不动；不满意可以撤销（U）。", 14, 404, 570, SystemColors.GrayText);

        void refresh()
        {
            bool r = rRestore.Checked;
            // The original-drawing path stays editable in attach mode when the reference-matching
            // option, index 1, is chosen, since that option reads it.
            foreach (Control c in new Control[] { tOrig, bOrig, rXref, rBlock }) c.Enabled = r || (cbAlign.SelectedIndex == 1 && (c == tOrig || c == bOrig));
            foreach (Control c in new Control[] { tFile, bFile, cbAlign, cScale, tLayers }) c.Enabled = !r;
            // The layer keywords matter only for index 2, and the scale box only when some
            // alignment is chosen.
            tLayers.Enabled = !r && cbAlign.SelectedIndex == 2;
            cScale.Enabled = !r && cbAlign.SelectedIndex != 0;
        }
        rRestore.CheckedChanged += (_, _) => refresh();
        rAttach.CheckedChanged += (_, _) => refresh();
        cbAlign.SelectedIndexChanged += (_, _) => refresh();
        rRestore.Click += (_, _) => rAttach.Checked = false;
        rAttach.Click += (_, _) => rRestore.Checked = false;
        rXref.Click += (_, _) => rBlock.Checked = false;
        rBlock.Click += (_, _) => rXref.Checked = false;
        // All four radio buttons sit on the same form and would act as one group, so auto-check is
        // turned off and the click handlers above keep two separate pairs.
        rRestore.AutoCheck = rAttach.AutoCheck = rXref.AutoCheck = rBlock.AutoCheck = false;
        rRestore.Click += (_, _) => { rRestore.Checked = true; refresh(); };
        rAttach.Click += (_, _) => { rAttach.Checked = true; refresh(); };
        rXref.Click += (_, _) => rXref.Checked = true;
        rBlock.Click += (_, _) => rBlock.Checked = true;

        string? Pick(string title)
        {
            using var dlg = new OpenFileDialog { Filter = "DWG 文件 (*.dwg)|*.dwg", Title = title };
            return dlg.ShowDialog(f) == DialogResult.OK ? dlg.FileName : null;
        }
        bOrig.Click += (_, _) => { var p = Pick("选择瘦身前的原图"); if (p != null) tOrig.Text = p; };
        bFile.Click += (_, _) => { var p = Pick("选择建筑底图 DWG"); if (p != null) tFile.Text = p; };

        // 当前图是「xxx_瘦身.dwg」→ 默认把原图定位到「xxx.dwg」
        try
        {
            var cur = doc.Database.Filename;
            if (cur.EndsWith("_瘦身.dwg", StringComparison.OrdinalIgnoreCase))
            {
                // The path is the current name with the suffix cut off and ".dwg" added back; it
                // is filled in only if that file exists.
                var orig = cur[..^"_瘦身.dwg".Length] + ".dwg";
                if (File.Exists(orig)) tOrig.Text = orig;
            }
        }
        catch { }
        refresh();

        var ok = Ui.Btn(f, "套图", 400, 456, 90);
        var cancel = Ui.Btn(f, "取消", 498, 456, 90);
        ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
        f.AcceptButton = ok; f.CancelButton = cancel;
        // Later checks overwrite earlier messages, so only the last problem found is shown.
        ok.Click += (_, _) =>
        {
            string? bad = null;
            if (rRestore.Checked && !File.Exists(tOrig.Text.Trim())) bad = "请选择瘦身前的原图。";
            if (rAttach.Checked && !File.Exists(tFile.Text.Trim())) bad = "请选择建筑底图 DWG。";
            if (rAttach.Checked && cbAlign.SelectedIndex == 1 && !File.Exists(tOrig.Text.Trim())) bad = "自动对位要参照原图：请在上面选择原图。";
            // Setting DialogResult to None keeps the form open after the OK button's own result.
            if (bad != null) { MessageBox.Show(f, bad, "套图"); f.DialogResult = DialogResult.None; }
        };
        if (Ui.Show(f, "dwg-underlay") != DialogResult.OK) return null;

        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["lock"] = cLock.Checked ? "1" : "0", ["gray"] = cGray.Checked ? "1" : "0" };
        if (rRestore.Checked) { r["mode"] = "restore"; r["orig"] = tOrig.Text.Trim(); r["as"] = rBlock.Checked ? "block" : "xref"; }
        else { r["mode"] = "attach"; r["file"] = tFile.Text.Trim(); r["scale"] = cScale.Checked ? "1" : "0";
              // The keys follow the order of the list items, so reordering one requires reordering
              // the other; the original path is always sent as "ref".
              r["align"] = new[] { "none", "ref", "layers", "points", "dingwei" }[cbAlign.SelectedIndex]; r["ref"] = tOrig.Text.Trim(); r["layers"] = tLayers.Text.Trim(); }
        return r;
    }

    // ===================================================================== 小工具

    sealed class CadRef
    {
        /// <summary>
        /// Name is the block definition's name and Layer is the layer of the reference itself.
        /// </summary>
        public string Name = "", Layer = "";
        /// <summary>
        /// The reference's BlockTransform in the source drawing, reused to place the base.
        /// </summary>
        public Matrix3d Xf;
        public ObjectId Btr;   // 底图块的块表记录
        public short LayerColor;
        /// <summary>
        /// Top-level entity count of the definition, used as the fallback ranking in automatic
        /// matching.
        /// </summary>
        public int Count;
    }
}

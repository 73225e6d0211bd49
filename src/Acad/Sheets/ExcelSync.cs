/*
 * Reads title-block fields from every paper-space layout and from model-space frame blocks into
 * TitleRow objects. Writes them to a CSV, reads an edited CSV back, and turns it into a list of
 * cell-level Change records. Those changes are written into the attributes or text objects each
 * row remembered. Scan must run first, because Diff, Bump and Apply all work on the Targets,
 * Empty, Locator and Layout data that Scan fills in. Apply writes text inside one transaction,
 * commits it, and only then renames layouts through the layout manager.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets;

/// <summary>
/// 图签和 Excel 对得上。
///
/// 要点：
///   · 匹配靠**定位键**（图签所在的布局名 / 块的句柄），不靠图号；
///     这样「改图号」也找得到这一行。
///   · 只回写**改过的**格子，不整行写；其他格子原样不动。
///   · 回写只改文字内容 / 块属性，不碰几何（写块属性不会把块炸开）。
///   · 写之前先备份 dwg。
///
///   Scan   读图 → 表格
///   Diff   表格 vs 图 → 改动清单
///   Apply  把清单写回图（加事务、落库后再改布局名）
/// </summary>
internal static class ExcelSync
{
    // 图签就认这些标准键
    private static readonly Regex TitleTags = new(
        @"^(图号|图名|图纸名称|图纸编号|DRAWING_?NO|DWG_?NO|DRAWINGNO|" +
        @"TITLE|TUHAO|TUMING|TH|TM)$", RegexOptions.IgnoreCase);

    // ───────────── 读 ─────────────

    public static List<TitleRow> Scan(Autodesk.AutoCAD.ApplicationServices.Document doc,
        List<FrameTemplate> tpls, Action<string>? log)
    {
        // Layouts are handled first, in tab order, and model-space frames are added after them, so
        // the CSV row order follows that sequence.
        var db = doc.Database;
        var rows = new List<TitleRow>();
        using var tr = db.TransactionManager.StartTransaction();

        // ① 布局里的图签块（GALRANO 图框插入的那种，块名 THL图签_*）
        foreach (var layout in Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
             .Select(de => (Layout)tr.GetObject(de.Value, OpenMode.ForRead))
             .Where(l => !l.ModelType)
             .OrderBy(l => l.TabOrder).ToList())
        {
            // Each layout produces at most one row. The first insert with the title-block prefix
            // wins; only when there is none does it fall back to any attribute block, and then to
            // text recognition.
            var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            TitleRow? found = null;
            foreach (ObjectId id in space)
            {
                if (id.ObjectClass.DxfName != "INSERT") continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                var bd = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                if (!bd.Name.StartsWith(Sheets.TitlePrefix, StringComparison.OrdinalIgnoreCase)) continue;

                // The template is chosen by comparing its safe name with the block name after the
                // prefix. When no template matches, tpl is null and the raw attribute tags become
                // the field keys.
                var tpl = tpls.FirstOrDefault(x => FrameTemplate.SafeName(x.Name) == bd.Name[Sheets.TitlePrefix.Length..]);
                found = new TitleRow { Kind = "青禾图签", Locator = layout.LayoutName, Layout = layout.LayoutName, Space = space.ObjectId };
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                    // A template field key is used when its tag form equals the upper-cased
                    // attribute tag, so the CSV shows the template's field names rather than the
                    // tags.
                    var key = tpl?.Fields.FirstOrDefault(f => Sheets.TagOf(f.Key) == ar.Tag.ToUpperInvariant())?.Key
                              ?? ar.Tag;
                    found.Values[key] = ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString;
                    found.Targets[key] = aid;
                }
                break;
            }

            // 图签块是别人画的：按图签标签去认
            if (found == null)
                found = FromAttBlocks(tr, space, "布局图签块", layout.LayoutName, layout.LayoutName).FirstOrDefault();

            // 连属性块都没有：用自动识别去找图号/图名/版本
            if (found == null)
            {
                try
                {
                    var tmp = new FrameTemplate { Name = "_scan" };
                    // A throwaway template collects the fields found in the layout's loose text;
                    // it is never stored.
                    FrameLearner.Analyze(db, tr, space, tmp, new List<ObjectId>(), null);
                    // The layout is accepted only if it has a drawing-number or title field and at
                    // least three fields in all, so a layout with one stray label gives no row.
                    if (tmp.Fields.Any(f => f.Key == "图号" || f.Key == "图名") && tmp.Fields.Count >= 3)
                    {
                        found = new TitleRow
                        {
                            Kind = "布局文字", Locator = layout.LayoutName, Layout = layout.LayoutName, Space = space.ObjectId
                        };
                        foreach (var f in tmp.Fields)
                        {
                            found.Values[f.Key] = f.Sample ?? "";
                            if (!f.SourceId.IsNull) found.Targets[f.Key] = f.SourceId; // 用源文字作回写目标
                            else found.Empty[f.Key] = f;                               // 空位也记一笔（版次栏这类空栏要回写）
                        }
                    }
                }
                catch (Exception e) { log?.Invoke($"布局「{layout.LayoutName}」图签识别失败：{e.Message}"); }
            }

            if (found != null) rows.Add(found);
        }

        // ② 模型空间里的图框块（一张图一个 INSERT）
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // In model space every matching frame block becomes its own row. Its locator is the block
        // handle, and its layout is empty, which later keeps Diff from offering a rename for it.
        var modelRows = FromAttBlocks(tr, ms, "模型图框块", null, "");

        // The transaction only read objects. The ObjectIds kept in each row stay valid after
        // commit and are reopened by Apply.
        tr.Commit();
        rows.AddRange(modelRows);
        log?.Invoke($"找到 {rows.Count} 张图的图签：" +
            string.Join("，", rows.GroupBy(r => r.Kind).Select(g => $"{g.Key} {g.Count()}")));
        return rows;
    }

    /// 模型空间或布局里「带属性、标签像图签」的块 → 一行
    private static List<TitleRow> FromAttBlocks(Transaction tr, BlockTableRecord space, string kind,
        string? locator, string layout)
    {
        // Positions are kept beside each row so the result can be sorted by where the block sits
        // on the sheet.
        var list = new List<(TitleRow row, Point3d p)>();
        foreach (ObjectId id in space)
        {
            if (id.ObjectClass.DxfName != "INSERT") continue;
            var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
            // A block needs at least two attributes before its tags are checked.
            if (br.AttributeCollection.Count < 2) continue;
            var bd = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            // Blocks with the title-block prefix are left to Scan's own handling. In model space
            // this means they are never turned into rows.
            if (bd.Name.StartsWith(Sheets.TitlePrefix, StringComparison.OrdinalIgnoreCase)) continue;

            var atts = br.AttributeCollection.Cast<ObjectId>()
                .Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead)).ToList();
            if (!atts.Any(a => TitleTags.IsMatch(a.Tag))) continue;

            var row = new TitleRow { Kind = kind, Locator = locator ?? br.Handle.ToString(), Layout = layout, Space = space.ObjectId };
            foreach (var ar in atts)
            {
                var tag = ar.Tag;
                // If a block carries the same tag twice, only the first attribute is read and
                // written back.
                if (row.Values.ContainsKey(tag)) continue;
                row.Values[tag] = ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString;
                row.Targets[tag] = ar.ObjectId;
            }
            // Rows are banded by Y in steps of 1000, with higher bands first, then sorted left to
            // right. For example, Y=2600 rounds to 3 and comes before Y=2400, which rounds to 2.
            list.Add((row, br.Position));
        }
        // 按版面位置排：行号 / y / x
        return list.OrderByDescending(x => Math.Round(x.p.Y / 1000)).ThenBy(x => x.p.X)
                   .Select(x => x.row).ToList();
    }

    // ───────────── 导出 CSV ─────────────

    private static string CsvCell(string? s)
    {
        s ??= "";
        // Carriage returns are dropped, so a multi-line value stays one record when the only break
        // left is a quoted newline.
        s = s.Replace("\r", ""); // 多行文字 → 一行
        // A cell is quoted only if it holds a comma, quote or newline, and inner quotes are
        // doubled. For example, a"b is written as "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    public static string Export(List<TitleRow> rows, string path)
    {
        // 列：序号、类型、定位键、布局，然后是出现过的全部字段（并集）
        var leading = new[] { "图号", "图名", "比例", "张号", "版本", "日期" }; // 想让表格里靠前的列
        var cols = new List<string>();
        // A preferred column appears only if at least one row has it. After that comes every other
        // key, in the order it is first seen across rows.
        foreach (var f in leading) if (rows.Any(r => r.Values.ContainsKey(f))) cols.Add(f);
        foreach (var r in rows) foreach (var k in r.Values.Keys)
                if (!cols.Contains(k)) cols.Add(k);

        var sb = new StringBuilder();
        // The first four header cells are fixed; Diff finds its locator column by the prefix of
        // the third one.
        sb.AppendLine(string.Join(",", new[] { "序号", "类型", "定位（勿改）", "布局名" }.Concat(cols).Select(CsvCell)));
        int n = 1;
        foreach (var r in rows)
            sb.AppendLine(string.Join(",",
                new[] { (n++).ToString(), r.Kind, r.Locator, r.Layout }
                    .Concat(cols.Select(k => r.Values.TryGetValue(k, out var v) ? v : ""))
                    .Select(CsvCell)));

        // This assumes path contains a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); // 带 BOM，Excel 认
        return $"已导出 {rows.Count} 张图、{cols.Count} 个字段：{path}";
    }

    // ───────────── 读 CSV ─────────────

    /// 简单 CSV 解析（够用：带引号、内有逗号/换行的格子）。
    public static List<List<string>> ReadCsv(string path)
    {
        // The code-page provider has to be registered before the fallback encoding below can be
        // created.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = File.ReadAllText(path, Encoding.UTF8);
        // A replacement character after the UTF-8 read is taken as a sign that the file is not
        // UTF-8, and the whole file is read again with the other code page.
        if (text.Contains('\uFFFD'))
            text = File.ReadAllText(path, Encoding.GetEncoding(936)); // 不是 UTF-8 就按 GB
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote adds one literal quote; a single quote ends the
                // quoted part.
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else inQuotes = false; }
                else cell.Append(c);
            }
            else if (c == '"') inQuotes = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one line break, and a bare CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                // Lines whose cells are all empty, such as ",,," or a blank line, are dropped, so
                // the row index no longer follows the file's line numbers.
                if (row.Any(s => s.Length > 0)) rows.Add(row);
                row = new List<string>();
            }
            else cell.Append(c);
        }
        // The last line is kept even when the file has no trailing newline.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); if (row.Any(s => s.Length > 0)) rows.Add(row); }
        return rows;
    }

    // ───────────── 比对 ─────────────

    public sealed class Change
    {
        public TitleRow Row = null!;
        public string Field = "";
        public string Old = "";
        public string New = "";
        public override string ToString() => $"{Row.Locator}　{Field}：「{Old}」→「{New}」";
    }

    public static List<Change> Diff(List<TitleRow> rows, string csv)
    {
        var data = ReadCsv(csv);
        // With no data row under the header there is nothing to compare.
        if (data.Count < 2) return new();
        var header = data[0].Select(h => h.Trim()).ToList();
        // The locator column is found by its leading word, so the note after it in the header can
        // change.
        int iLoc = header.FindIndex(h => h.StartsWith("定位"));
        int iLay = header.IndexOf("布局名");
        var ignore = new HashSet<string> { "序号", "类型", "布局名" };
        var changes = new List<Change>();

        for (int li = 1; li < data.Count; li++)
        {
            var line = data[li];
            string Cell(int i) => (i >= 0 && i < line.Count) ? line[i] : "";
            // Rows are matched by the locator, not by the drawing number, so an edited number is
            // still found. Without a locator column, the CSV's data order is paired with the scan
            // order.
            var row = iLoc >= 0
                ? rows.FirstOrDefault(x => x.Locator == Cell(iLoc).Trim())
                : (li - 1 < rows.Count ? rows[li - 1] : null);
            if (row == null) continue;

            for (int c = 0; c < header.Count; c++)
            {
                var field = header[c];
                if (c == iLoc || ignore.Contains(field) || field.Length == 0) continue;
                // Columns the drawing row never had are ignored, so adding a new column in the
                // spreadsheet writes nothing.
                if (!row.Values.ContainsKey(field)) continue;
                var newV = Cell(c).Replace("\r", "");
                var oldV = row.Values[field] ?? "";
                // Values are compared after trimming and removing CR, so whitespace-only edits are
                // not reported. The Change stores the untrimmed new text.
                if (Norm(newV) != Norm(oldV)) changes.Add(new() { Row = row, Field = field, Old = oldV, New = newV });
            }
            // 「布局名」列 = 改布局名
            if (iLay >= 0 && row.Layout.Length > 0)
            {
                // The layout-name column counts only for rows tied to a layout. An empty cell
                // means no rename.
                var nv = Cell(iLay).Trim();
                if (nv.Length > 0 && nv != row.Layout)
                    changes.Add(new() { Row = row, Field = "布局名", Old = row.Layout, New = nv });
            }
        }
        return changes;
    }

    /// <summary>
    /// Shared by Diff to ignore trailing spaces and CR differences between the spreadsheet and the
    /// drawing.
    /// </summary>
    private static string Norm(string s) => (s ?? "").Replace("\r", "").Trim();

    // ───────────── 版次递增（一改全改）─────────────

    /// 版次的下一个值：数字 .+1；单个字母 .下一个字母；其他「末尾数字+1」。
    public static string NextRev(string cur)
    {
        cur = (cur ?? "").Trim();
        // An empty value starts the sequence at "0".
        if (cur.Length == 0) return "0";
        if (int.TryParse(cur, out int v)) return (v + 1).ToString();
        // For example, "A" becomes "B". "Z" does not pass the check, so it falls through to the
        // suffix rule and becomes "Z1".
        if (cur.Length == 1 && char.IsLetter(cur[0]) && char.ToUpperInvariant(cur[0]) < 'Z')
            return ((char)(cur[0] + 1)).ToString();
        var m = Regex.Match(cur, @"^(.*?)(\d+)$");
        // The trailing digits are incremented as a number, so leading zeros are lost: "A09"
        // becomes "A10" and "R2" becomes "R3". A value with no trailing digits gets "1" appended.
        return m.Success ? m.Groups[1].Value + (int.Parse(m.Groups[2].Value) + 1) : cur + "1";
    }

    /// 出新版：每张图的「版本」栏往上加一版（newRev 为空就按当前值推）；
    /// 修订栏里第一条版次为空的那行（最多 12 条）填上版次、说明、日期、修订人，
    /// 修订人留空时沿用上一条的修订人。
    public static List<Change> Bump(List<TitleRow> rows, string newRev, string desc, string date, string by)
    {
        var changes = new List<Change>();
        foreach (var r in rows)
        {
            // V returns null when the field is absent and the trimmed text when it is present, so
            // absent and empty can be told apart.
            string? V(string k) => r.Values.TryGetValue(k, out var v) ? (v ?? "").Trim() : null;
            // A field can be written only if Scan recorded either a target object or an empty slot
            // for it.
            bool Can(string k) => r.Targets.ContainsKey(k) || r.Empty.ContainsKey(k);

            var cur = V("版本");
            // Rows without a version field are skipped entirely, including their revision table.
            if (cur == null) continue;
            var next = string.IsNullOrWhiteSpace(newRev) ? NextRev(cur) : newRev.Trim();
            // A given newRev that equals the current value produces no version change, but the
            // revision slot below is still filled.
            if (Can("版本") && next != cur) changes.Add(new() { Row = r, Field = "版本", Old = cur, New = next });

            int k = 1;
            void Put(string field, string? val)
            {
                var key = $"修订{k}-{field}";
                // A slot column is written only when it exists, can be written, and the new value
                // is non-empty. A blank description or date therefore leaves that cell alone.
                if (V(key) != null && Can(key) && !string.IsNullOrEmpty(val))
                    changes.Add(new() { Row = r, Field = key, Old = V(key)!, New = val });
            }
            // The search stops at the first slot number that is missing, so a table numbered 1, 2,
            // 4 never reaches slot 4.
            while (k <= 12)
            {
                var rk = $"修订{k}-版次";
                if (V(rk) == null) break;          // 表里没有这一条修订
                if (V(rk)!.Length == 0)            // 第一条空着的修订：本版写在这里
                {
                    Put("版次", next);
                    Put("说明", desc);
                    Put("日期", date);
                    // For the first slot there is no earlier reviewer, so an empty string is
                    // passed, and Put ignores it.
                    Put("修订人", string.IsNullOrWhiteSpace(by)
                        ? (k > 1 ? V($"修订{k - 1}-修订人") : "") : by);
                    break;
                }
                k++;
            }
        }
        return changes;
    }

    // ───────────── 改字的格式不丢 ─────────────

    /// 保留原内容开头的格式段，新文字转义后接在后面，再补齐花括号。
    internal static string KeepFormat(string oldContents, string text)
    {
        // Backslashes are escaped first so the escapes added afterwards for braces are not
        // doubled; newlines become paragraph codes.
        var plain = text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\n", "\\P");
        // Only the leading run of opening braces and formatting codes is captured. Codes that
        // appear after the first plain character are dropped. Underline, overline and strike
        // (\L \O \K and their ends) take no value, so they end at their letter.
        var m = Regex.Match(oldContents ?? "", @"^((?:\{|\\[AaCcFfHhQqTtWw][^;\\{}]*;?|\\[LlOoKk])+)");
        if (!m.Success) return plain;
        var pre = m.Groups[1].Value;
        var opens = pre.Count(c => c == '{');
        // One closing brace is added for each opening brace in the prefix. For example, old
        // "{\H2.5;\C1;Old}" with "New" gives "{\H2.5;\C1;New}".
        return pre + plain + new string('}', opens);
    }

    // ───────────── 回写 ─────────────

    /// 应用改动。先备份 dwg；锁文档；事务落库后再 Regen。
    public static string Apply(Autodesk.AutoCAD.ApplicationServices.Document doc, List<Change> changes,
        Action<string>? log)
    {
        if (changes.Count == 0) return "没有要改的内容。";
        var db = doc.Database;

        // 1. 先备份原文件（文件还没落本地就跳过）
        string? bak = null;
        // The file on disk is copied, so edits made in the session but not saved are not in the
        // backup.
        var cur = db.Filename;
        if (!string.IsNullOrEmpty(cur) && File.Exists(cur) && cur.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
        {
            bak = Path.Combine(Path.GetDirectoryName(cur)!,
                Path.GetFileNameWithoutExtension(cur) + $".THL备份-{DateTime.Now:yyyyMMdd-HHmmss}.dwg");
            // The name carries a timestamp to the second; a second copy within the same second
            // makes File.Copy throw before any change is made.
            File.Copy(cur, bak);
        }

        int done = 0;
        using (doc.LockDocument()) // 锁文档
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Layout renames are kept out of this loop because they run outside the
                // transaction, after commit.
                foreach (var c in changes.Where(c => c.Field != "布局名"))
                {
                    if (c.Row.Targets.TryGetValue(c.Field, out var id) && !id.IsNull)
                    {
                        var obj = tr.GetObject(id, OpenMode.ForWrite);
                        if (obj is AttributeReference ar)
                            Sheets.SetAtt(db, ar, c.New); // 不动位置/字高/旋转
                        else if (obj is DBText txt)
                        {
                            // A single-line text object cannot hold paragraph breaks, so newlines
                            // become spaces.
                            txt.TextString = c.New.Replace("\n", " "); // DBText 不认 \P
                            // Text that is not left-baseline has to have its alignment recomputed
                            // after its contents change.
                            if (txt.HorizontalMode != TextHorizontalMode.TextLeft
                                || txt.VerticalMode != TextVerticalMode.TextBase)
                            { using var scope = new WorkingDbScope(db); txt.AdjustAlignment(db); }
                        }
                        else if (obj is MText mt)
                            mt.Contents = KeepFormat(mt.Contents, c.New); // 保留原格式段（字高/字体/对齐）
                        // done counts every object written, including attribute and text targets,
                        // and new texts created for empty slots.
                        done++;
                    }
                    else if (c.Row.Empty.TryGetValue(c.Field, out var fd) && c.New.Length > 0)
                    {
                        // 空栏：在所在空间里建一行新字
                        var space = (BlockTableRecord)tr.GetObject(c.Row.Space, OpenMode.ForWrite);
                        // An empty slot gets a new text at the position, height, layer and
                        // justification that were recorded for it.
                        var t = new DBText();
                        t.SetDatabaseDefaults(db);
                        t.TextString = c.New.Replace("\n", " ");
                        t.Height = fd.H;
                        t.Layer = string.IsNullOrEmpty(fd.Layer) ? "0" : fd.Layer;
                        var p = new Point3d(fd.X, fd.Y, 0);
                        t.Position = p;
                        // "BL" is the default justification, so no alignment is set. Otherwise the
                        // first letter is the vertical mode and the second the horizontal one; for
                        // example, "MC" gives middle and center.
                        if (fd.Just != "BL")
                        {
                            var ch = fd.Just[0]; // 'T' 'M' 'B' + 'L' 'C' 'R'
                            var hm = fd.Just.Length > 1 ? fd.Just[1] : 'L';
                            t.HorizontalMode = hm == 'R' ? TextHorizontalMode.TextRight
                                : hm == 'C' ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextLeft;
                            t.VerticalMode = ch == 'T' ? TextVerticalMode.TextTop
                                : ch == 'M' ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBase;
                            t.AlignmentPoint = p; // 先落位置再调对齐
                        }
                        // 修订栏：照抄第一条修订同一栏文字的图层/颜色/样式/字高
                        if (Regex.Match(c.Field, @"^修订\d+-(.+)$") is { Success: true } bm
                            && c.Row.Targets.TryGetValue("修订1-" + bm.Groups[1].Value, out var rid) && !rid.IsNull
                            && tr.GetObject(rid, OpenMode.ForRead) is Entity re)
                        {
                            t.Layer = re.Layer;
                            t.Color = re.Color;
                            if (re is DBText rt) { t.TextStyleId = rt.TextStyleId; t.WidthFactor = rt.WidthFactor; t.Oblique = rt.Oblique; t.Height = rt.Height; }
                            else if (re is MText rm) { t.TextStyleId = rm.TextStyleId; t.Height = rm.TextHeight;
                                // 宽度系数先取文字样式的，再用 MText 内容里的 \H / \W 覆盖
                                if (tr.GetObject(rm.TextStyleId, OpenMode.ForRead) is TextStyleTableRecord rs && rs.XScale > 0)
                                    t.WidthFactor = rs.XScale;
                                // A height code in the MText contents overrides its TextHeight,
                                // and a width code overrides the text style's X scale.
                                var mh = Regex.Match(rm.Contents, @"\\H([\d.]+);");
                                if (mh.Success && double.TryParse(mh.Groups[1].Value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var hv)) t.Height = hv;
                                var mw = Regex.Match(rm.Contents, @"\\W([\d.]+);");
                                if (mw.Success && double.TryParse(mw.Groups[1].Value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out var wf)) t.WidthFactor = wf;
                            }
                        }
                        try { space.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); }
                        catch { t.Layer = "0"; }
                        // Alignment is recomputed only after the text is added to the database.
                        if (fd.Just != "BL") { using var scope = new WorkingDbScope(db); t.AdjustAlignment(db); }
                        done++;
                    }
                    else log?.Invoke($"跳过：{c}（这一格在图里找不到可写的对象）");
                }
                // Only after this commit can the layout renames start, each one independent of the
                // others.
                tr.Commit();
            }

            // 2. 布局改名（布局不在事务里）
            var lm = LayoutManager.Current;
            foreach (var c in changes.Where(c => c.Field == "布局名"))
            {
                // The name from the spreadsheet is passed through SafeLayoutName before renaming.
                // A rename that fails is logged and not counted.
                var nn = Sheets.SafeLayoutName(c.New);
                try { lm.RenameLayout(c.Old, nn); done++; }
                catch (Exception e) { log?.Invoke($"布局「{c.Old}」改名失败：{e.Message}"); }
            }
        }

        // The regen runs after the document lock is released, so the edited text and renamed tabs
        // are shown.
        doc.Editor.Regen();
        return $"已改 {done} 处。" + (bak != null ? $"\n原文件备份：{bak}" : "\n（图纸还没保存过，没有做文件备份；可以用 UNDO 撤销）");
    }
}

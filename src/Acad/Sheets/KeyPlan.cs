/*
 * Finds the main viewports and one small key-plan viewport on each paper-space layout, converts
 * each main viewport's outline to model coordinates, and takes their combined extent plus a margin
 * as the site. Each key-plan viewport is then aimed at that site, and for each main viewport of
 * its own sheet it gets a red closed outline and ANSI31 hatch, mapped back to paper coordinates.
 * Everything runs in one transaction under a document lock and is committed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets;

/// 右上角关键图：每张图的关键图视口显示缩小的全场图，
/// 并用红色边界标出本张图各主视口的范围。
internal static class KeyPlan
{
    public const string Layer = "GALRANO-关键图";

    /// <summary>
    /// Per-layout data from the first pass; Key stays null when the sheet gets no key plan, and
    /// Mains holds one model-space outline per main viewport.
    /// </summary>
    private sealed class Lay
    {
        public ObjectId Id;
        public string Name;
        public ObjectId Key;
        public List<List<Point2d>> Mains = new();
    }

    /// <summary>
    /// Maps paper points to model space as ViewCenter + (paper − CenterPoint) / CustomScale, using
    /// the clip polyline's vertices when non-rectangular clipping is on, else the four corners;
    /// e.g. CenterPoint (100,50), ViewCenter (5000,3000), scale 0.01 send (120,60) to (7000,4000).
    /// </summary>
    private static List<Point2d> ModelPoly(Transaction tr, Viewport vp)
    {
        Point2d vc = vp.ViewCenter; Point3d c = vp.CenterPoint; double cs = vp.CustomScale;
        if (vp.NonRectClipOn && !vp.NonRectClipEntityId.IsNull && tr.GetObject(vp.NonRectClipEntityId, OpenMode.ForRead) is Polyline pl)
            return Enumerable.Range(0, pl.NumberOfVertices).Select(i => { var q = pl.GetPoint2dAt(i); return ToModel(q.X, q.Y); }).ToList();
        double hw = vp.Width / 2, hh = vp.Height / 2;
        return new List<Point2d> { ToModel(c.X - hw, c.Y - hh), ToModel(c.X + hw, c.Y - hh), ToModel(c.X + hw, c.Y + hh), ToModel(c.X - hw, c.Y + hh) };

        Point2d ToModel(double px, double py) => new(vc.X + (px - c.X) / cs, vc.Y + (py - c.Y) / cs);
    }

    /// 返回一行说明
    public static string Update(Document doc, Action<string>? log = null)
    {
        var db = doc.Database;
        var lays = new List<Lay>();
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var e in Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)))
            {
                var lay = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                if (lay.ModelType) continue;
                var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                List<Viewport> vps = btr.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT")
                    .Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).ToList();
                // Sheet size comes from the plot window, or from the limits when that window is
                // empty; sheetArea is at least 1.
                var pa = lay.PlotWindowArea;
                double pw = pa.MaxPoint.X - pa.MinPoint.X, ph = pa.MaxPoint.Y - pa.MinPoint.Y;
                if (pw <= 0 || ph <= 0) { var lim = lay.Limits; pw = lim.MaxPoint.X - lim.MinPoint.X; ph = lim.MaxPoint.Y - lim.MinPoint.Y; }
                double sheetArea = Math.Max(1, pw * ph);
                // A layout's first viewport is the paper-space viewport itself, so it is skipped
                // unless it is the only one; a scale-1 viewport over 90% of the sheet is also
                // dropped.
                var mains = vps.Where((v, i) => i > 0 || vps.Count == 1)
                               .Where(v => !(Math.Abs(v.CustomScale - 1) < 1e-9 && v.Width * v.Height > sheetArea * 0.9))
                               .ToList();
                if (mains.Count == 0) continue;

                var L = new Lay { Id = lay.ObjectId, Name = lay.LayoutName };
                // On an 841×594 sheet the 6% limit is about 29,973, which a 180×120 viewport
                // (21,600) meets; a key is recorded only when the sheet has another main viewport.
                var key = mains.Where(v => v.Width * v.Height < sheetArea * 0.06 && v.Width > 20 && v.Height > 15)
                               .OrderBy(v => v.Width * v.Height).FirstOrDefault();
                if (key != null && mains.Count > 1) L.Key = key.ObjectId;
                foreach (var v in mains.Where(v => v.ObjectId != L.Key && v.CustomScale > 0))  // 清零的不要
                    L.Mains.Add(ModelPoly(tr, v));
                lays.Add(L);
            }

            List<Point2d> all = lays.SelectMany(l => l.Mains).SelectMany(p => p).ToList();   // 图形范围(全场)
            if (all.Count == 0) { tr.Commit(); return "关键图：没有找到主视口。"; }
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);

            // 有关键图的布局，用它们主视口的范围
            var keyedPts = lays.Where(l => !l.Key.IsNull).SelectMany(l => l.Mains).SelectMany(p => p).ToList();
            // If any sheet has a key plan, the site is narrowed to the main viewports of those
            // sheets.
            if (keyedPts.Count > 0)
            {
                minX = keyedPts.Min(p => p.X); maxX = keyedPts.Max(p => p.X); minY = keyedPts.Min(p => p.Y); maxY = keyedPts.Max(p => p.Y);
            }
            // 模型范围 = 各大视口实际显示的区域，外扩 5%
            double m = Math.Max(maxX - minX, maxY - minY) * 0.05;
            minX -= m; maxX += m; minY -= m; maxY += m;
            var siteC = new Point2d((minX + maxX) / 2, (minY + maxY) / 2);

            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The layer gets color 1 and lineweight 0.35; entities use ByLayer (256) to take them.
            if (!layers.Has(Layer))
            {
                layers.UpgradeOpen();
                var rec = new LayerTableRecord { Name = Layer, Color = Color.FromColorIndex(ColorMethod.ByAci, 1), LineWeight = LineWeight.LineWeight035 };
                layers.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
            }

            int done = 0;
            foreach (Lay L in lays.Where(l => !l.Key.IsNull))
            {
                var lay = (Layout)tr.GetObject(L.Id, OpenMode.ForWrite);
                var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
                // Earlier markings on this layer are erased, so a rerun replaces rather than
                // stacks them.
                foreach (ObjectId id in btr)
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent.Layer == Layer) { ent.UpgradeOpen(); ent.Erase(); }

                var keyVp = (Viewport)tr.GetObject(L.Key, OpenMode.ForWrite);
                keyVp.Locked = false;
                // A 180×120 viewport and a 2200×1200 site give min(0.0818, 0.1) ≈ 0.0818, fitting
                // both directions.
                double cs = Math.Min(keyVp.Width / (maxX - minX), keyVp.Height / (maxY - minY));
                keyVp.ViewDirection = Vector3d.ZAxis; keyVp.ViewTarget = Point3d.Origin; keyVp.TwistAngle = 0;
                keyVp.ViewCenter = siteC; keyVp.CustomScale = cs;
                try { keyVp.On = true; } catch { }
                keyVp.Locked = true;
                var kc = keyVp.CenterPoint;
                // Inverse of ModelPoly's mapping, valid since the view was just set to plan with
                // no twist.
                Point2d ToKeyPaper(Point2d s) => new(kc.X + (s.X - siteC.X) * cs, kc.Y + (s.Y - siteC.Y) * cs);
                foreach (var poly in L.Mains)
                {
                    var pl = new Polyline(); pl.SetDatabaseDefaults(db);
                    for (int i = 0; i < poly.Count; i++) pl.AddVertexAt(i, ToKeyPaper(poly[i]), 0, 0.6, 0.6);
                    pl.Closed = true; pl.Layer = Layer; pl.ColorIndex = 256;
                    btr.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);

                    var h = new Hatch();
                    h.SetDatabaseDefaults(db);
                    // The polyline is already in the database, so the loop can refer to its
                    // ObjectId.
                    btr.AppendEntity(h); tr.AddNewlyCreatedDBObject(h, true);
                    // 间距按关键图视口实际大小计算
                    // A 180×120 key viewport gives a pattern scale of 2; the floor is 0.4.
                    h.PatternScale = Math.Max(0.4, Math.Min(keyVp.Width, keyVp.Height) / 60.0);
                    h.SetHatchPattern(HatchPatternType.PreDefined, "ANSI31");
                    h.Layer = Layer; h.ColorIndex = 256;
                    h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { pl.ObjectId });
                    h.EvaluateHatch(true);
                }
                lay.PlotTransparency = true;
                done++;
            }
            tr.Commit();
            log?.Invoke($"关键图：{done} 张图的右上角关键图已显示全场，并用红色标出本张图的范围");
            return $"关键图已更新 {done} 张";
        }
    }
}

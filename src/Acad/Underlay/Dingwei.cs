/*
 * Locates a reference segment in one drawing, then searches a second drawing for two feature
 * points separated by the same vector, so the second can be shifted onto the first. FindLine
 * returns the endpoints (a, b) that Find then uses. Find gathers 2D points from model space and
 * one level of block contents, buckets them by Key into a square grid, and tests each point
 * shifted by b−a against nearby buckets. Both methods read through open-close transactions and
 * drop Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Underlay
{
    /// <summary>定位钩子：图纸图层里的定位线，和图里对应的定位线对齐。</summary>
    internal static class Dingwei
    {
        /// <summary>
        /// P and Q are the matched source points, Err is the distance from P+(b−a) to Q, and Dx, Dy
        /// is the translation that moves P onto a.
        /// </summary>
        public sealed class Hit { public Point2d P, Q; public double Err, Dx, Dy; }

        /// <summary>
        /// Returns the two ends of the first line in model-space order whose layer name contains the
        /// marker text, ignoring case: a Line, a Polyline's first and last vertex, or the first Line
        /// inside a block reference; null if none qualifies.
        /// </summary>
        public static (Point2d P, Point2d Q)? FindLine(Database db)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || e.Layer.IndexOf("定位", StringComparison.OrdinalIgnoreCase) < 0) continue;
                switch (e)
                {
                    case Line l:
                        return (new Point2d(l.StartPoint.X, l.StartPoint.Y), new Point2d(l.EndPoint.X, l.EndPoint.Y));
                    case Polyline pl when pl.NumberOfVertices >= 2:
                        // Only the first and last vertices are used, so intermediate bends are
                        // ignored.
                        return (pl.GetPoint2dAt(0), pl.GetPoint2dAt(pl.NumberOfVertices - 1));
                    case BlockReference br:
                        var blk = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        foreach (ObjectId cid in blk)
                            if (tr.GetObject(cid, OpenMode.ForRead) is Line cl)
                            {
                                var a = cl.StartPoint.TransformBy(br.BlockTransform);
                                var b = cl.EndPoint.TransformBy(br.BlockTransform);
                                return (new Point2d(a.X, a.Y), new Point2d(b.X, b.Y));
                            }
                        // A block whose definition holds no Line falls through here, and scanning
                        // continues with the next model-space entity.
                        break;
                }
            }
            return null;
        }

        /// <summary>在 src 里找 a→b 这一对，返回匹配点。</summary>
        public static List<Hit> Find(Database src, Point2d a, Point2d b, double tol, Action<string> log)
        {
            var pts = new List<Point2d>();
            using (var tr = src.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(src), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    // Top-level entities are already in world coordinates; a block reference adds
                    // its insertion point here and its contents below.
                    Collect(e, Matrix3d.Identity, pts);
                    if (e is BlockReference br)
                    {
                        var blk = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        if (blk.IsFromExternalReference) continue;
                        int n = 0;
                        foreach (ObjectId cid in blk)
                        {
                            // The post-increment lets children 0 through 400 pass, so at most 401
                            // are read; nested block references are not expanded.
                            if (n++ > 400) break;
                            if (tr.GetObject(cid, OpenMode.ForRead) is Entity ce && ce is not BlockReference)
                                Collect(ce, br.BlockTransform, pts);
                        }
                    }
                }
                tr.Commit();
            }
            log?.Invoke($"要套的图里取了 {pts.Count} 个特征点，找和定位线对应的两点…");
            // The cell is at least twice tol, so any point within tol of q lies in q's cell or one
            // of its eight neighbours; tol 0.2 gives cell 1.0, tol 5 gives 10.
            double cell = Math.Max(tol * 2, 1.0);
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < pts.Count; i++)
            {
                var k = Key(pts[i], cell);
                if (!grid.TryGetValue(k, out var lst)) grid[k] = lst = new List<int>();
                lst.Add(i);
            }
            var d = b - a;
            var hits = new List<Hit>();
            // The cap is checked only between source points, so one point with many neighbours can
            // push the list past 50.
            for (int i = 0; i < pts.Count && hits.Count < 50; i++)
            {
                var q = pts[i] + d;
                var (kx, ky) = Key(q, cell);
                for (long gx = kx - 1; gx <= kx + 1; gx++)
                    for (long gy = ky - 1; gy <= ky + 1; gy++)
                    {
                        if (!grid.TryGetValue((gx, gy), out var lst)) continue;
                        foreach (int j in lst)
                        {
                            var dist = pts[j].GetDistanceTo(q);
                            if (dist > tol) continue;
                            // Example: a=(0,0), b=(100,0), P=(10,5) gives q=(110,5); Q=(110.1,5)
                            // with tol 0.2 yields Err 0.1, Dx −10, Dy −5. If a equals b, every
                            // point matches itself with Err 0.
                            hits.Add(new Hit { P = pts[i], Q = pts[j], Err = dist, Dx = a.X - pts[i].X, Dy = a.Y - pts[i].Y });
                        }
                    }
            }
            // OrderBy is stable, so hits with equal error keep scan order.
            return hits.OrderBy(h => h.Err).ToList();
        }

        private static void Collect(Entity e, Matrix3d xf, List<Point2d> pts)
        {
            void P(Point3d q) { var r = q.TransformBy(xf); pts.Add(new Point2d(r.X, r.Y)); }
            switch (e)
            {
                case Line l: P(l.StartPoint); P(l.EndPoint); break;
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++) P(pl.GetPoint3dAt(i));
                    break;
                case Circle c: P(c.Center); break;
                case DBPoint dp: P(dp.Position); break;
                case BlockReference br: P(br.Position); break;
            }
        }

        /// <summary>
        /// Floor rather than a cast keeps negative coordinates in the right cell: x −0.5 with cell
        /// 1 maps to −1, not 0.
        /// </summary>
        private static (long, long) Key(Point2d p, double cell)
            => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell));
    }
}

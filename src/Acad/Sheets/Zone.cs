/*
 * Defines a sheet zone as a named polygon in drawing coordinates, plus the options for laying
 * zones out on sheets. The bounds and center are recomputed from the vertices on every read.
 * IsRect checks whether all four vertices sit on the bounding-box corners. Rect builds a
 * normalized rectangle, and Contains runs an even-odd crossing test.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using Autodesk.AutoCAD.Geometry;



namespace Galrano.Acad.Sheets;



/// <summary>一个图板区：多边形（AutoCAD 坐标）+ 名称。主区来自图板边界；子区可选。</summary>

internal sealed class Zone

{

    public string Name = "";

    public List<Point2d> Poly = new();   // 多边形顶点（坐标大者在右/上）

    public Autodesk.AutoCAD.DatabaseServices.ObjectId Source;   // 来源图板闭合多段线（重存分区时擦掉它）



    // 包围盒/中心/尺寸

    public double X0 => Poly.Min(p => p.X); public double X1 => Poly.Max(p => p.X);

    /// <summary>
    /// Each bound scans every vertex on each access, and an empty Poly makes Min/Max throw.
    /// </summary>
    public double Y0 => Poly.Min(p => p.Y); public double Y1 => Poly.Max(p => p.Y);

    public Point2d Center => new((X0 + X1) / 2, (Y0 + Y1) / 2);



    /// <summary>是否为轴对齐矩形（用于切割判定）。</summary>

    public bool IsRect

    {

        get

        {

            if (Poly.Count != 4) return false;

            // The tolerance scales with the larger side, so a 1000-unit zone allows 0.001. A
            // zero-size polygon gets a tolerance of 0 and is never a rectangle.
            double tol = Math.Max(X1 - X0, Y1 - Y0) * 1e-6;

            return Poly.All(p => (Math.Abs(p.X - X0) < tol || Math.Abs(p.X - X1) < tol)

                              && (Math.Abs(p.Y - Y0) < tol || Math.Abs(p.Y - Y1) < tol));

        }

    }



    /// <summary>
    /// Min/Max sorting means swapped corner arguments give the same counter-clockwise rectangle,
    /// starting at the bottom-left.
    /// </summary>
    public static Zone Rect(string name, double x0, double y0, double x1, double y1)

        => new() { Name = name, Poly = new List<Point2d>

            {

                new(Math.Min(x0,x1),Math.Min(y0,y1)),new(Math.Max(x0,x1),Math.Min(y0,y1)),

                new(Math.Max(x0,x1),Math.Max(y0,y1)),new(Math.Min(x0,x1),Math.Max(y0,y1))

            } };



    /// <summary>点是否在多边形内（射线法）。</summary>

    public bool Contains(Point2d p)

    {

        bool inside = false;

        for (int i = 0, j = Poly.Count - 1; i < Poly.Count; j = i++)

        {

            var a = Poly[i]; var b = Poly[j];

            // An edge counts only if it straddles the horizontal line through p, which also keeps
            // b.Y - a.Y nonzero. An odd number of crossings to the right of p means p is inside.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&

                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)

                inside = !inside;

        }

        return inside;

    }

}



internal sealed class ZoneOpts

{

    public string BaseTitle = "管线综合平面图";

    public int Scale;                 // 0=自动

    public bool PerZoneScale = false; // false=同比例:全图板用统一比例(默认)
    public bool Legend = true;        // 图层图例
    public bool Index = true;         // 图板索引平面图
    public bool MatchLabels = true;
    public double SideW = 120;        // 侧栏宽(mm)
    public double IndexH = 95;        // 索引块高(mm)
    public double MinFill = 0.70;     // 子图幅填充率阈值(0~1)

}

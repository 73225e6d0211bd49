/*
 * Plain data holders with no logic beyond a lookup: SheetRow carries one layout sheet's state, and
 * PlotOpts carries the paper, device and pen table names.
 */
using System.Collections.Generic;

namespace Galrano.Acad.Sheets;

sealed class SheetRow
{
    public Autodesk.AutoCAD.DatabaseServices.ObjectId LayoutId;
    public string Layout = "";
    public int Tab;
    public Dictionary<string, string> Values = new();
    public Autodesk.AutoCAD.DatabaseServices.ObjectId TitleRef;
    public string Template = "";
    public double Scale;
    public bool Dirty;

    /// <summary>
    /// A single TryGetValue lookup, so a missing key never throws and never yields null.
    /// </summary>
    public string V(string k) => Values.TryGetValue(k, out var v) ? v : "";
}

sealed class PlotOpts
{
    public string? Paper;
    public string Device = "DWG To PDF.pc3";
    public string Ctb = "monochrome.ctb";
}

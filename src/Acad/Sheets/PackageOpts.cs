/*
 * Holds the options for building a submission package and the data kept for each sheet: layout,
 * number, title, revision, date and revisions by index.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galrano.Acad.Sheets;

internal sealed class PackageOpts
{
    public List<string>? Layouts;
    public string ListTemplate = "";
    public string FormPdf = "";
    public string OutPdf = "";
    public string Title = "";
    public string Trade = "";
    public string SubmissionNo = "";
    public string RevNo = "";
    /// <summary>
    /// A .NET custom date format, day first.
    /// </summary>
    public string DateFormat = "dd/MM/yyyy";
    public string HistCsv = "";
}

internal sealed class PackSheet
{
    public ObjectId LayoutId;
    public string Layout = "";
    public string Number = "";
    public string Title = "";
    public string Rev = "";
    public string Date = "";
    public Dictionary<int, string> Revs = new();
}

/*
 * One recognised title block: a row of the Excel/CSV exchange. Kind says which of ExcelSync.Scan's
 * branches found it, Locator is the key that matches a CSV row back to it (the layout name, or the
 * block handle of a model-space frame), Values holds the field texts, Targets the attribute or text
 * each field is written to, and Empty the slots where a field has no text yet.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galrano.Acad.Sheets;

internal sealed class TitleRow
{
    public string Kind = "";
    public string Locator = "";
    public string Layout = "";
    public ObjectId Space;
    public Dictionary<string, string> Values = new();
    public Dictionary<string, ObjectId> Targets = new();
    public Dictionary<string, FieldDef> Empty = new();
}

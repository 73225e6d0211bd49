/*
 * Placeholder until the system-submission issue brings the tidy engine: applies TidyOptions to a
 * drawing database and returns its report.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galrano.Acad.Tidy
{
    internal static class Tidy
    {
        public static string Run(Database db, TidyOptions o, Action<string>? log) => throw new NotImplementedException("Tidy.Run");
    }
}

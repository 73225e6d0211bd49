/*
 * Plain data holders with public fields and defaults, and no behaviour of their own. One SysOpts
 * instance carries a single run's settings, and its Sheets list holds one SysSheet per layout.
 */
using System;
using System.Collections.Generic;

namespace Galrano.Acad.Sheets
{
    /// <summary>One listed sheet, identified by its layout name.</summary>
    internal sealed class SysSheet
    {
        /// <summary>
        /// Starts true, so a newly added sheet is included unless it is switched off.
        /// </summary>
        public bool On = true;
        public string Layout = "";
        public string Number = "";
        public string Title = "";
        public string CurRev = "";
        public string NewRev = "";   // NewRev for this sheet only
    }

    /// <summary>
    /// All options for one run, gathered in a single dialog and then fed to
    /// whichever features are enabled.
    /// </summary>
    internal sealed class SysOpts
    {
        public string SysDwg = "";
        public string LegendDwg = "";
        public int Scale = 400;

        // Title-block notice
        public string Moves = "";
        public string SubNo = "";
        public string ListTitle = "";
        public string Trade = "";
        public string RevNo = "";
        /// <summary>
        /// Set once, when the object is constructed. The invariant culture keeps the month
        /// abbreviation in English on any machine locale.
        /// </summary>
        public string Date = DateTime.Today.ToString("dd-MMM-yyyy",
                                 System.Globalization.CultureInfo.InvariantCulture);
        public string Desc = "RE-ISSUED FOR APPROVAL";
        public string FirstDesc = "ISSUED FOR APPROVAL";
        public string By = "";

        // Package
        public string ListTpl = "";
        public string FormPdf = "";
        public string OutPdf = "";
        public string HistCsv = "";

        // Feature switches
        public bool DoScale = true;
        /// <summary>
        /// Every feature switch defaults to on, so a fresh instance enables all steps.
        /// </summary>
        public bool DoLegend = true;
        public bool DoTitles = true;
        public bool DoPackage = true;
        public bool Darken = true;
        public bool Tidy = true;

        /// <summary>
        /// Never null by default, and empty until sheets are added.
        /// </summary>
        public List<SysSheet> Sheets = new List<SysSheet>();
    }
}

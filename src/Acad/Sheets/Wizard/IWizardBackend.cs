/*
 * Declares the contract a sheet wizard calls into; it has no behaviour of its own. The members
 * cover facts about the open document, stored preferences and templates, four ways of getting
 * zones, a plan-then-generate pipeline, legend and tidy editing, and scheme export and import
 * through a zip path.
 */
using System;
using System.Collections.Generic;

namespace Galrano.Acad.Sheets.Wizard
{
    public interface IWizardBackend
    {
        string DocName { get; }
        string DocPath { get; }
        double FileMB { get; }
        bool HasCadUnderlay { get; }
        Dictionary<string, string> LoadPrefs();
        void SavePrefs(Dictionary<string, string> p);
        List<string> Templates();
        string LearnTemplate(string dwg, string name, Action<string> log);
        string TemplateInfo(string name);
        /// <summary>
        /// All four zone sources return the same list type, so any of them can feed Plan.
        /// </summary>
        List<ZoneInfo> ZonesFromLayer();
        List<ZoneInfo> PickZones(System.Windows.Forms.IWin32Window owner);
        List<ZoneInfo> GridZones(WizardSettings s);
        List<ZoneInfo> WholeDrawing();
        double[] Extents();
        List<SheetPlan> Plan(List<ZoneInfo> zones, WizardSettings s, Action<string> log);
        string Prepare(WizardSettings s, Action<int, string> progress);
        /// <summary>
        /// Takes the list that Plan returns together with the zones. The cancel callback is a
        /// Func&lt;bool&gt; that the implementation can check.
        /// </summary>
        string Generate(List<SheetPlan> plans, List<ZoneInfo> zones, WizardSettings s, Action<int, string> progress, Func<bool> cancel);
        void Open(string path);

        List<LegendRow> LegendRows();
        void SaveLegend(List<LegendRow> rows);
        TidyConfig LoadTidy();
        TidyConfig DefaultTidy();
        void SaveTidy(TidyConfig c);
        string ExportScheme(string zipPath, string template);
        string ImportScheme(string zipPath);
        string SettingsFolder { get; }
    }
}

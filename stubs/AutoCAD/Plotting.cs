// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.PlottingServices): the plot factory, the
// plot engine, plot info and its validator, written from the plug-ins' calls. Not Autodesk code.
// The engine renders nothing itself: it writes, with PDFsharp, one PDF page per sheet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, BackgroundPlotting = 1, ForegroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 0, MatchEnabled = 1, MatchEnabledCustom = 2, MatchEnabledTmpMedia = 3 }

    /// <summary>Only passed as null.</summary>
    public sealed class PlotProgressDialog { }
    public sealed class PlotPageInfo { }

    /// <summary>What to plot: a layout, optionally with other settings; validating it fills
    /// ValidatedSettings.</summary>
    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings? OverrideSettings { get; set; }
        public PlotSettings? ValidatedSettings { get; internal set; }
        internal Layout? Sheet => Layout.IsErased ? null : Layout.Db!.Find(Layout.H) as Layout;
    }

    public sealed class PlotInfoValidator
    {
        /// <summary>Every known device has every known sheet, so the media always matches.</summary>
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        /// <summary>Copies the layout's settings, or the override, into ValidatedSettings. The
        /// layout must exist and the device must be a plotter with a sheet size.</summary>
        public void Validate(PlotInfo info)
        {
            var l = info.Sheet ?? throw new RtException(ErrorStatus.InvalidInput, "not a layout: " + info.Layout);
            var s = info.OverrideSettings ?? l;
            if (s.PlotConfigurationName.Equals("None", StringComparison.OrdinalIgnoreCase) || s.PlotPaperSize.X <= 0 || s.PlotPaperSize.Y <= 0)
                throw new RtException(ErrorStatus.InvalidInput, $"no plotter or sheet size for {l.LayoutName}: {s.PlotConfigurationName}, {s.CanonicalMediaName}");
            var v = new PlotSettings(l.ModelType);
            v.CopyFrom(s);
            info.ValidatedSettings = v;
        }
    }

    public static class PlotFactory
    {
        internal static PlotEngine? Busy;
        public static ProcessPlotState ProcessPlotState => Busy != null ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;
        public static PlotEngine CreatePublishEngine() => new();
    }

    /// <summary>Plot, document, page, graphics, each begun and ended in that order; one engine
    /// plots at a time. EndDocument writes the PDF file: a page per sheet at its paper size with
    /// the paper-space lines and polylines in thin black, and a bookmark per sheet.</summary>
    public sealed class PlotEngine : IDisposable
    {
        enum Step { Idle, Plot, Document, Page, Graphics, Drawn, Done }
        const double Pt = 72 / 25.4;
        Step _step = Step.Idle;
        bool _last;
        string _file = "";
        PdfDocument? _pdf;
        PdfPage? _page;
        Layout? _sheet;

        internal PlotEngine() { }

        void Go(Step from, Step to)
        {
            if (_step != from) throw new RtException(ErrorStatus.InvalidInput, $"plot engine: {to} needs {from}, not {_step}");
            _step = to;
        }

        static PlotSettings Checked(PlotInfo info) => info.ValidatedSettings ?? throw new RtException(ErrorStatus.InvalidInput, "plot info not validated");

        public void BeginPlot(PlotProgressDialog? dialog, object? parameters)
        {
            if (PlotFactory.Busy != null) throw new RtException(ErrorStatus.InvalidInput, "a plot is already running");
            Go(Step.Idle, Step.Plot);
            PlotFactory.Busy = this;
        }

        public void BeginDocument(PlotInfo info, string documentName, object? parameters, int copies, bool plotToFile, string fileName)
        {
            Checked(info);
            if (!plotToFile || string.IsNullOrWhiteSpace(fileName)) throw new RtException(ErrorStatus.InvalidInput, "the stand-in plots to a file only");
            Go(Step.Plot, Step.Document);
            _file = fileName; _last = false;
            _pdf = new PdfDocument();
            _pdf.Info.Title = documentName;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object? parameters)
        {
            var s = Checked(info);
            if (_last) throw new RtException(ErrorStatus.InvalidInput, "the last page was plotted");
            Go(Step.Document, Step.Page);
            _last = lastPage;
            _sheet = info.Sheet ?? throw new RtException(ErrorStatus.InvalidInput, "not a layout: " + info.Layout);
            _page = _pdf!.AddPage();
            _page.Width = XUnit.FromPoint(s.PlotPaperSize.X * Pt);
            _page.Height = XUnit.FromPoint(s.PlotPaperSize.Y * Pt);
            _pdf.Outlines.Add(_sheet.LayoutName, _page, true);
        }

        public void BeginGenerateGraphics(object? parameters) => Go(Step.Page, Step.Graphics);

        public void EndGenerateGraphics(object? parameters)
        {
            Go(Step.Graphics, Step.Drawn);
            Draw(_page!, (BlockTableRecord)_sheet!.Db!.Find(_sheet.BlockTableRecordId.H)!);
        }

        public void EndPage(object? parameters) => Go(Step.Drawn, Step.Document);

        /// <summary>Writes the file, making its folder and replacing an older file.</summary>
        public void EndDocument(object? parameters)
        {
            if (_step == Step.Document && _pdf!.PageCount == 0) throw new RtException(ErrorStatus.InvalidInput, "no page was plotted");
            Go(Step.Document, Step.Plot);
            try
            {
                using var ms = new MemoryStream();
                _pdf!.Save(ms);
                var full = Path.GetFullPath(_file);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(full, ms.ToArray());
            }
            catch (System.Exception e) when (e is UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Security.SecurityException)
            {
                throw new IOException("cannot write " + _file + ": " + e.Message, e);
            }
            finally { _pdf!.Dispose(); _pdf = null; }
        }

        public void EndPlot(object? parameters)
        {
            Go(Step.Plot, Step.Done);
            PlotFactory.Busy = null;
        }

        /// <summary>Stops an unfinished plot without writing anything.</summary>
        public void Dispose()
        {
            _pdf?.Dispose(); _pdf = null;
            if (PlotFactory.Busy == this) PlotFactory.Busy = null;
            _step = Step.Done;
        }

        /// <summary>Lines and polylines (arcs as short chords) of the sheet's own block, in paper
        /// millimetres from the lower left. No texts: PDFsharp finds no fonts here.</summary>
        static void Draw(PdfPage page, BlockTableRecord block)
        {
            double h = page.Height.Point;
            XPoint P(double x, double y) => new(x * Pt, h - y * Pt);
            var ents = block.Entities.Where(e => e is Line || e is Polyline { NumberOfVertices: > 1 }).ToList();
            if (ents.Count == 0) return;   // an empty content stream would be written broken
            using var g = XGraphics.FromPdfPage(page);
            var pen = new XPen(XColors.Black, 0.25);
            foreach (var e in ents)
            {
                if (e is Line l) g.DrawLine(pen, P(l.StartPoint.X, l.StartPoint.Y), P(l.EndPoint.X, l.EndPoint.Y));
                else if (e is Polyline pl)
                {
                    var ts = Enumerable.Range(0, (int)pl.EndParam).SelectMany(i => pl.GetBulgeAt(i) == 0 ? new double[] { i } : Enumerable.Range(0, 16).Select(k => i + k / 16.0));
                    var pts = ts.Append(pl.EndParam).Select(t => pl.GetPointAtParameter(t)).Select(p => P(p.X, p.Y)).ToArray();
                    g.DrawLines(pen, pts);
                }
            }
        }
    }
}

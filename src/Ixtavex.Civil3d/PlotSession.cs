using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Ixtavex.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using acAppServ = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Ixtavex.Civil3d;

/// <summary>
/// Printing is AutoCAD's own: a layout's PlotSettings, validated and handed to
/// a PlotEngine that writes the output file, without a window or dialog.</summary>
public static class PlotSession
{
    public static async Task<object> PlotAsync(JsonObject? p)
    {
        string layoutName = PluginRuntime.GetRequiredString(p, "layout");
        string outPath = PluginRuntime.GetRequiredString(p, "out");
        // A plot can mark the drawing modified; KeepClean restores DBMOD afterwards
        // when the drawing was clean before. Headless serve mode plots inline on
        // the serve thread.
        if (PluginRuntime.ServeQueue != null)
            return await PluginRuntime.OnServeThreadAsync(() =>
            {
                // Read before plotting so KeepClean knows whether the drawing was clean.
                int? before = DbmodOf(acAppServ.DocumentManager.MdiActiveDocument);
                try { return Plot(layoutName, outPath); }
                finally { KeepClean(before); }
            });
        object? result = null;
        Exception? failed = null;
        int? before = null;
        // The layout switch and the print run in two command contexts, with
        // AutoCAD's thread kept awake throughout.
        using IDisposable awake = DrawingSession.KeepAwake();
        await CivilExecution.InCommandContextAsync(async _ =>
        {
            try { before = DbmodOf(acAppServ.DocumentManager.MdiActiveDocument); Show(layoutName); }
            catch (Exception ex) { failed = ex; KeepClean(before); }
            await Task.CompletedTask;
        });
        // Rethrowing here skips the print context altogether.
        if (failed != null) throw failed;
        await CivilExecution.InCommandContextAsync(async _ =>
        {
            try { result = Plot(layoutName, outPath); }
            catch (Exception ex) { failed = ex; }
            finally { KeepClean(before); }
            await Task.CompletedTask;
        });
        if (failed != null) throw failed;
        return result!;
    }

    static int? DbmodOf(Document? doc) => doc == null ? null : Dbmod.Read(doc);

    static void KeepClean(int? before)
    {
        if (before is null) return;
        int value = before.Value;
        // DBMOD is restored only when it was clean before (mask 5 unset); otherwise the plot's
        // changes are left.
        if ((value & 5) == 0)
        {
            var doc = acAppServ.DocumentManager.MdiActiveDocument;
            if (doc != null) Dbmod.Restore(doc.Database, value);
        }
    }

    // Switch the active drawing to the layout, under a document lock.
    static void Show(string layoutName)
    {
        var doc = acAppServ.DocumentManager.MdiActiveDocument
            ?? throw new JsonRpcDispatchException("CIVIL3D.NO_DRAWING", "No active drawing is open in Civil 3D.");
        using (doc.LockDocument())
        {
            // Skipping an unchanged layout avoids a needless regen.
            if (LayoutManager.Current.CurrentLayout == layoutName) return;
            LayoutManager.Current.CurrentLayout = layoutName;
            doc.Editor.Regen();
        }
    }

    /// <summary>The PDF device a layout without a PDF .pc3 is plotted with.</summary>
    const string PdfDevice = "DWG To PDF.pc3";

    /// <summary>The PDF device's paper for the layout: the layout's own media when
    /// the device offers it, else the first of the device's media whose size
    /// matches the layout's paper (either orientation, within 1 unit).</summary>
    static string? PdfMedia(PlotSettingsValidator psv, PlotSettings ps, Layout layout)
    {
        // Sizes within 1 unit, e.g. 297 against 297.8, count as equal.
        static bool Near(double a, double b) => Math.Abs(a - b) <= 1.0;
        Point2d wanted = layout.PlotPaperSize;
        psv.SetPlotConfigurationName(ps, PdfDevice, null);
        psv.RefreshLists(ps);
        var names = psv.GetCanonicalMediaNameList(ps).Cast<string>().ToList();
        // The layout's own media is kept if the PDF device lists it, with no size search.
        if (names.Contains(layout.CanonicalMediaName)) return layout.CanonicalMediaName;
        foreach (string name in names)
        {
            // Setting each media in turn is the only way to read its size; the last tried stays on
            // ps if none matches.
            psv.SetCanonicalMediaName(ps, name);
            Point2d size = ps.PlotPaperSize;
            if ((Near(size.X, wanted.X) && Near(size.Y, wanted.Y))
                || (Near(size.X, wanted.Y) && Near(size.Y, wanted.X))) return name;
        }
        throw new JsonRpcDispatchException("CIVIL3D.PLOT_MEDIA",
            $"Layout '{layout.LayoutName}' plots to '{layout.PlotConfigurationName}' on '{layout.CanonicalMediaName}' "
            + $"({wanted.X:0.#} x {wanted.Y:0.#} mm), and {PdfDevice} offers no paper of that size. Give the layout a PDF "
            + "page setup (the firm's PDF .pc3 or DWG To PDF with a matching size) and plot again.");
    }

    static object Plot(string layoutName, string outPath)
    {
        var doc = acAppServ.DocumentManager.MdiActiveDocument
            ?? throw new JsonRpcDispatchException("CIVIL3D.NO_DRAWING", "No active drawing is open in Civil 3D.");
        // Thrown before the lock is taken, so a busy plot changes nothing.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new JsonRpcDispatchException("CIVIL3D.PLOT_BUSY", "A plot is already in progress.");
        // The print runs under a document lock.
        using var dlock = doc.LockDocument();
        {
            if (LayoutManager.Current.CurrentLayout != layoutName) LayoutManager.Current.CurrentLayout = layoutName;
            // Foreground plotting: the engine calls return once the print is written.
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            PlotInfo info;
            PlotSettings? settings = null;
            try
            {
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var layout = (Layout)tr.GetObject(
                    LayoutManager.Current.GetLayoutId(layoutName), OpenMode.ForRead);
                settings = new PlotSettings(layout.ModelType);
                // The layout is opened for read and the copy is changed, so the layout's own page
                // setup stays as it is.
                settings.CopyFrom(layout);

                var psv = PlotSettingsValidator.Current;
                // A layout already on a PDF .pc3 keeps its device; any other is
                // moved to the PDF device on a paper of the layout's size (PdfMedia).
                string currentConfig = layout.PlotConfigurationName ?? "";
                // Only a name ending in .pc3 and containing PDF keeps its device; PdfMedia throws
                // PLOT_MEDIA when no size matches.
                if (!(currentConfig.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase)
                      && currentConfig.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0))
                    psv.SetPlotConfigurationName(settings, PdfDevice, PdfMedia(psv, settings, layout));
                psv.SetPlotType(settings, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);

                info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
                // Validation matches the media by size.
                var validator = new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled };
                validator.Validate(info);
                tr.Commit();
            }

            using (var engine = PlotFactory.CreatePublishEngine())
            using (var progress = new PlotProgressDialog(false, 1, true))
            {
                // The dialog is still driven through its begin/end calls, but it is kept hidden.
                progress.IsVisible = false;
                progress.OnBeginPlot();
                engine.BeginPlot(progress, null);
                // The output goes to outPath as a file, for a single sheet.
                engine.BeginDocument(info, doc.Name, null, 1, true, outPath);
                progress.OnBeginSheet();
                engine.BeginPage(new PlotPageInfo(), info, true, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
                progress.OnEndSheet();
                engine.EndDocument(null);
                progress.OnEndPlot();
                engine.EndPlot(null);
            }
            }
            // The override settings are disposed after the engine is done with them, or when
            // the plot fails.
            finally { settings?.Dispose(); }
            return new { layout = layoutName, @out = outPath };
        }
    }
}

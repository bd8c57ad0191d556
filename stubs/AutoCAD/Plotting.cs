// Stand-in for AutoCAD / Civil 3D (Autodesk.AutoCAD.PlottingServices): plain behaviour so the add-in's code
// runs here. The plot engine writes its output file itself: a small valid PDF with one page per page
// plotted, each the paper size of the page setup, naming the layout and drawing.
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices;

public enum ProcessPlotState { NotPlotting, ForegroundPlotting }
public enum MatchingPolicy { MatchEnabled }

public sealed class PlotInfo
{
    public ObjectId Layout { get; set; }
    public PlotSettings OverrideSettings { get; set; }
    internal bool Validated;
}

public sealed class PlotInfoValidator
{
    public MatchingPolicy MediaMatchingPolicy { get; set; }

    /// <summary>The layout must exist and the page setup must name a device with paper.</summary>
    public void Validate(PlotInfo info)
    {
        if (info.Layout.IsNull || info.Layout.IsErased) throw new InvalidOperationException("the plot names no layout");
        var settings = info.OverrideSettings ?? (PlotSettings)info.Layout.Database.Find(info.Layout.Value);
        if (PlotSettingsValidator.Media(settings.PlotConfigurationName).Length == 0)
            throw new InvalidOperationException($"the page setup plots to \"{settings.PlotConfigurationName}\": no device");
        info.Validated = true;
    }
}

public sealed class PlotPageInfo { }

public sealed class PlotProgressDialog : IDisposable
{
    public PlotProgressDialog(bool isPreview, int sheetCount, bool showCancelSheetButton) { }
    public bool IsVisible { get; set; } = true;
    /// <summary>
    /// These calls do nothing in this stub, whereas AutoCAD's dialog shows the plot's progress on
    /// screen; IsVisible only stores the value it is given.
    /// </summary>
    public void OnBeginPlot() { }
    public void OnEndPlot() { }
    public void OnBeginSheet() { }
    public void OnEndSheet() { }
    public void Dispose() { }
}

public static class PlotFactory
{
    public static ProcessPlotState ProcessPlotState { get; internal set; }

    public static PlotEngine CreatePublishEngine() => new();
}

public sealed class PlotEngine : IDisposable
{
    readonly List<(string title, double width, double height)> pages = new();
    PlotInfo document;
    string docName, file;
    bool toFile;

    internal PlotEngine() { }

    public void BeginPlot(PlotProgressDialog plotProgress, object parameters)
    {
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) throw new InvalidOperationException("a plot is already in progress");
        PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
    }

    /// <summary>
    /// The copies count and parameters are ignored in this stub, unlike AutoCAD, which plots the
    /// number of copies asked for.
    /// </summary>
    public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
    {
        if (!plotInfo.Validated) throw new InvalidOperationException("validate the plot first");
        document = plotInfo; docName = documentName; toFile = plotToFile; file = fileName;
        pages.Clear();
    }

    public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
    {
        if (!plotInfo.Validated) throw new InvalidOperationException("validate the plot first");
        var layout = (Layout)plotInfo.Layout.Database.Find(plotInfo.Layout.Value);
        var paper = (plotInfo.OverrideSettings ?? layout).PlotPaperSize;
        pages.Add(($"{layout.LayoutName} - {Path.GetFileName(docName)}", paper.X, paper.Y));
    }

    /// <summary>
    /// Graphics generation does nothing in this stub. AutoCAD renders each page through the plot
    /// device; here the only output is the page list that BeginPage records, which EndDocument
    /// writes as a PDF whatever device the page setup names.
    /// </summary>
    public void BeginGenerateGraphics(object parameters) { }
    public void EndGenerateGraphics(object parameters) { }
    public void EndPage(object parameters) { }

    public void EndDocument(object parameters)
    {
        if (document == null) throw new InvalidOperationException("no document was begun");
        if (toFile) Pdf.Write(file, pages);
        document = null;
    }

    public void EndPlot(object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
    public void Dispose() => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
}

/// <summary>A minimal PDF: one page per entry, sized in millimetres, with its title in Helvetica.</summary>
internal static class Pdf
{
    public static void Write(string path, List<(string title, double width, double height)> pages)
    {
        string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        foreach (var (title, width, height) in pages)
        {
            double w = width * 72 / 25.4, h = height * 72 / 25.4;
            string text = title.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string content = $"0.5 w 10 10 {N(w - 20)} {N(h - 20)} re S BT /F1 12 Tf 20 {N(h - 30)} Td ({text}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        string dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
    }
}

/*
 * Produces PDF print settings and a preview probe. GetDefaultSettings pairs the fixed printer name
 * "HDG_PDF" and portrait A3 with the HDG_PDF.pc3 path from ResolvePc3Path, and BuildIpcParams
 * turns given or default settings into an anonymous object with lowercase member names.
 * TryRenderPreview draws nothing: it only tests whether the PdfiumViewer type can be loaded and
 * writes a small text marker beside the output path.
 */
namespace QuateNo.Core.Pdf;

public sealed class PdfPrintService
{
    public PrintSettings GetDefaultSettings()
    {
        var pc3 = ResolvePc3Path();
        return new PrintSettings("HDG_PDF", "A3", false, pc3);
    }

    public static string? ResolvePc3Path()
    {
        // Lookup order is the QUATENO_PLUGIN_HOME folder, then four levels above the binary folder,
        // then the working directory, each in resources/plotters. The first existing file wins, and the result is null when
        // none exists.
        var home = Environment.GetEnvironmentVariable("QUATENO_PLUGIN_HOME");
        var candidates = new[]
        {
            home is null ? null : Path.Combine(home, "resources", "plotters", "HDG_PDF.pc3"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "resources", "plotters", "HDG_PDF.pc3")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "resources", "plotters", "HDG_PDF.pc3")),
        };
        return candidates.FirstOrDefault(p => p is not null && File.Exists(p));
    }

    public sealed record PrintSettings(string PrinterName, string PaperSize, bool Landscape, string? Pc3Path = null);

    public object BuildIpcParams(PrintSettings? settings = null)
    {
        settings ??= GetDefaultSettings();
        return new
        {
            status = "ok",
            printer = settings.PrinterName,
            paperSize = settings.PaperSize,
            landscape = settings.Landscape,
            format = "PDF",
            pc3Path = settings.Pc3Path ?? ResolvePc3Path() ?? "resources/plotters/HDG_PDF.pc3"
        };
    }

    public bool TryRenderPreview(string outputPath, int pageIndex = 0)
    {
        try
        {
            // Type.GetType with an assembly-qualified name returns null instead of throwing when
            // the type cannot be found, which selects the false branch.
            var hasPdfium = Type.GetType("PdfiumViewer.PdfDocument, PdfiumViewer") is not null;
            if (!hasPdfium)
            {
                File.WriteAllText(outputPath + ".preview.txt", $"page={pageIndex};pdfium=missing;note=not-a-preview");
                return false;
            }

            File.WriteAllText(outputPath + ".preview.txt", $"page={pageIndex};pdfium=loaded;note=engine-detect-only");
            return true;
        }
        catch
        {
            return false;
        }
    }
}

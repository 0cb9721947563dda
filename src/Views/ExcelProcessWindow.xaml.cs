/*
 * Loads an Excel workbook through late-bound COM automation, exports one worksheet to a temporary
 * PDF, renders that PDF's first page as the image behind a drag canvas, and shows a copy of the
 * PDF in a WebView2 tab. The user drags a seal image over the canvas. On save, a copy of the
 * workbook gets the seal as a picture at converted worksheet coordinates, and the seal is also
 * drawn onto the exported PDF with PdfSharpCore. The preview page and image sizes are written by
 * the loader and read by both coordinate conversions, so a preview must be loaded before positions
 * mean anything. Two flags guard the loader: one blocks overlapping loads, the other stops
 * worksheet list updates made in code from starting another load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using SelreNex.Models;
using SelreNex.Services;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace SelreNex.Views;

public partial class ExcelProcessWindow : Window
{
    /// <summary>
    /// Empty until a workbook is chosen; the loader and the save handler both return early while it
    /// is blank or points to a missing file.
    /// </summary>
    private string _excelFilePath = string.Empty;
    private string? _selectedSealName;
    private string _selectedWorksheetName = string.Empty;
    /// <summary>
    /// One-based, to match Excel's Worksheets collection; the loader clamps it into 1..sheet count
    /// before use, and the save handler may overwrite it with a fallback sheet.
    /// </summary>
    private int _selectedWorksheetIndex = 1;
    /// <summary>
    /// Shared by both preview tabs; ApplyPreviewZoom clamps it to 0.2–4.0 before applying it.
    /// </summary>
    private double _previewZoomFactor = 1.0;
    /// <summary>
    /// A copy of the exported PDF kept for the WebView tab, because the loader's own temporary PDF
    /// is deleted when loading ends; it is removed on the next load and when the window closes.
    /// </summary>
    private string? _previewPdfPath;

    private readonly AppSettings _settings;

    // 印章
    private string _sealImagePath = @"C:\path_to_your_output_seal.png";

    // Excelプレビュー画像の実際のサイズ
    private double _previewPageWidth;
    /// <summary>
    /// The page size is in points and the image size is in the bitmap's WPF units; all four stay
    /// zero until a preview renders, and a zero makes both conversions fall back to simpler
    /// scaling.
    /// </summary>
    private double _previewPageHeight;
    private double _previewImageWidth;
    private double _previewImageHeight;
    /// <summary>
    /// Set while the worksheet list or selection is changed in code, so the selection-changed
    /// handler does not start a second preview load.
    /// </summary>
    private bool _isUpdatingWorksheetSelection;
    /// <summary>
    /// Set for the whole of a load and cleared in its finally block, so a repeat call during the
    /// awaits returns at once instead of starting a second Excel instance.
    /// </summary>
    private bool _isLoadingPreview;

    // ドラッグキャンバス用
    private Point _clickPosition;
    /// <summary>
    /// True only between a left-button press on the seal and its release; mouse moves reposition
    /// the seal only while it is set.
    /// </summary>
    private bool _isDragging = false;

    /// <summary>
    /// Passes nulls, so the default seal path and an empty seal name stay in place.
    /// </summary>
    public ExcelProcessWindow() : this(null, null)
    {
    }

    public ExcelProcessWindow(string? sealImagePath, string? selectedSealName)
    {
        // Settings are read once here and supply the render width, the seal size in points and
        // whether Excel is visible during export.
        _settings = AppSettingsService.Load();
        _selectedSealName = selectedSealName;
        if (!string.IsNullOrWhiteSpace(sealImagePath))
        {
            _sealImagePath = sealImagePath;
        }

        InitializeComponent();
        // Starts at a 1:1 scale; ApplyPreviewZoom later replaces this transform with the zoomed
        // one.
        DragCanvas.LayoutTransform = new System.Windows.Media.ScaleTransform(1.0, 1.0);
        UpdateSelectedSealText();
        UpdateSelectedWorksheetText();
        UpdateZoomText();
    }

    private void OpenSavedSealButton_Click(object sender, RoutedEventArgs e)
    {
        // The seal is replaced only when the gallery returns true with a non-blank path;
        // cancelling keeps the current seal.
        var galleryWindow = new SealGalleryWindow(true) { Owner = this };
        if (galleryWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(galleryWindow.SelectedSealImagePath))
        {
            _sealImagePath = galleryWindow.SelectedSealImagePath;
            _selectedSealName = galleryWindow.SelectedSealName;
            UpdateSelectedSealText();

            // Enabling the add button waits for a rendered preview, because the seal is placed on
            // that preview's canvas.
            if (ExcelPreviewImage.Source != null)
            {
                AddSealButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Index is one-based as in Excel. Returns null when the workbook has no Worksheets property
    /// value; an out-of-range index throws through reflection, wrapped in a
    /// TargetInvocationException, which is why callers read InnerException for the message.
    /// </summary>
    private static object? GetWorksheet(object workbook, int index)
    {
        object? worksheets = workbook.GetType().InvokeMember(
            "Worksheets",
            BindingFlags.GetProperty,
            null,
            workbook,
            null);

        return worksheets?.GetType().InvokeMember(
            "Item",
            BindingFlags.GetProperty,
            null,
            worksheets,
            new object[] { index });
    }

    /// <summary>
    /// Convert.ToInt32 turns a null count into 0, so a missing Worksheets collection yields an
    /// empty sheet list rather than an exception here.
    /// </summary>
    private static int GetWorksheetCount(object workbook)
    {
        object? worksheets = workbook.GetType().InvokeMember(
            "Worksheets",
            BindingFlags.GetProperty,
            null,
            workbook,
            null);

        object? count = worksheets?.GetType().InvokeMember(
            "Count",
            BindingFlags.GetProperty,
            null,
            worksheets,
            null);

        return Convert.ToInt32(count);
    }

    /// <summary>
    /// Builds one item per sheet in workbook order with indices 1..count; a sheet whose name cannot
    /// be read shows "-".
    /// </summary>
    private List<WorksheetItem> GetWorksheetItems(object workbook)
    {
        int worksheetCount = GetWorksheetCount(workbook);
        var actualWorksheetItems = new List<WorksheetItem>(worksheetCount);

        for (int index = 1; index <= worksheetCount; index++)
        {
            object? worksheet = GetWorksheet(workbook, index);
            string? name = GetWorksheetName(worksheet);
            actualWorksheetItems.Add(new WorksheetItem(index, name));
        }

        return actualWorksheetItems;
    }

    /// <summary>
    /// Null worksheets and null names both come back as "-", so display code never receives null.
    /// </summary>
    private static string GetWorksheetName(object? worksheet)
    {
        return worksheet?.GetType().InvokeMember(
            "Name",
            BindingFlags.GetProperty,
            null,
            worksheet,
            null)?.ToString() ?? "-";
    }

    /// <summary>
    /// Activate runs outside the try blocks, so a sheet that cannot be activated throws to the
    /// caller, and callers use that throw to fall back to another sheet. The print area is then set
    /// to the used range's address, and the page is scaled to fit one page wide and tall and
    /// centred. Zoom must be set to false first, because Excel applies FitToPagesWide and
    /// FitToPagesTall only when Zoom is false. The inner try keeps a failed scaling step from
    /// undoing the print area already set, and every other failure is ignored.
    /// </summary>
    private static void PrepareWorksheetForPdfExport(object worksheet)
    {
        worksheet.GetType().InvokeMember(
            "Activate",
            BindingFlags.InvokeMethod,
            null,
            worksheet,
            null);

        try
        {
            object? usedRange = worksheet.GetType().InvokeMember(
                "UsedRange",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            object? usedAddress = usedRange?.GetType().InvokeMember(
                "Address",
                BindingFlags.GetProperty,
                null,
                usedRange,
                null);

            object? pageSetup = worksheet.GetType().InvokeMember(
                "PageSetup",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            if (usedAddress != null)
            {
                pageSetup?.GetType().InvokeMember(
                    "PrintArea",
                    BindingFlags.SetProperty,
                    null,
                    pageSetup,
                    new object[] { usedAddress.ToString()! });
            }

            try
            {
                pageSetup?.GetType().InvokeMember("Zoom", BindingFlags.SetProperty, null, pageSetup, new object[] { false });
                pageSetup?.GetType().InvokeMember("FitToPagesWide", BindingFlags.SetProperty, null, pageSetup, new object[] { 1 });
                pageSetup?.GetType().InvokeMember("FitToPagesTall", BindingFlags.SetProperty, null, pageSetup, new object[] { 1 });
                pageSetup?.GetType().InvokeMember("CenterHorizontally", BindingFlags.SetProperty, null, pageSetup, new object[] { true });
                pageSetup?.GetType().InvokeMember("CenterVertically", BindingFlags.SetProperty, null, pageSetup, new object[] { true });
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Setting PrintArea to an empty string clears it so the whole sheet prints again; a failure
    /// leaves the sheet unchanged.
    /// </summary>
    private static void ClearWorksheetPrintArea(object worksheet)
    {
        try
        {
            object? pageSetup = worksheet.GetType().InvokeMember(
                "PageSetup",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            pageSetup?.GetType().InvokeMember(
                "PrintArea",
                BindingFlags.SetProperty,
                null,
                pageSetup,
                new object[] { string.Empty });
        }
        catch
        {
        }
    }

    private static void ExportWorksheetToPdf(object worksheet, string outputPath)
    {
        // XlFixedFormatType.xlTypePDF, IncludeDocProperties:true, IgnorePrintAreas:false(印刷範囲準拠)
        worksheet.GetType().InvokeMember(
            "ExportAsFixedFormat",
            BindingFlags.InvokeMethod,
            null,
            worksheet,
            new object[] { 0, outputPath, 0, true, false });
    }

    /// <summary>
    /// Returns the range named by the sheet's print area, or the used range when the print area is
    /// blank or reading it fails. After PrepareWorksheetForPdfExport both paths normally give the
    /// same cells, since that method copies the used range's address into the print area.
    /// </summary>
    private static object? GetCurrentPrintAreaRange(object worksheet)
    {
        try
        {
            object? pageSetup = worksheet.GetType().InvokeMember(
                "PageSetup",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            string? printArea = pageSetup?.GetType().InvokeMember(
                "PrintArea",
                BindingFlags.GetProperty,
                null,
                pageSetup,
                null)?.ToString();

            if (!string.IsNullOrWhiteSpace(printArea))
            {
                return worksheet.GetType().InvokeMember(
                    "Range",
                    BindingFlags.GetProperty,
                    null,
                    worksheet,
                    new object[] { printArea });
            }
        }
        catch
        {
        }

        return worksheet.GetType().InvokeMember(
            "UsedRange",
            BindingFlags.GetProperty,
            null,
            worksheet,
            null);
    }

    private static double GetRangeMetric(object? range, string propertyName)
    {
        object? value = range?.GetType().InvokeMember(
            propertyName,
            BindingFlags.GetProperty,
            null,
            range,
            null);

        return Convert.ToDouble(value);
    }

    /// <summary>
    /// Margins come back in points, the same unit as range positions, so they can be subtracted
    /// from page sizes in points directly.
    /// </summary>
    private static double GetPageSetupMetric(object worksheet, string propertyName)
    {
        object? pageSetup = worksheet.GetType().InvokeMember(
            "PageSetup",
            BindingFlags.GetProperty,
            null,
            worksheet,
            null);

        object? value = pageSetup?.GetType().InvokeMember(
            propertyName,
            BindingFlags.GetProperty,
            null,
            pageSetup,
            null);

        return Convert.ToDouble(value);
    }

    /// <summary>
    /// Maps a canvas position to a worksheet position in points. The preview offset is scaled to
    /// page points, the page margin is subtracted, and the result is divided by the printable size
    /// to get a fraction from 0 to 1. That fraction is then laid across the print range's left,
    /// top, width and height. Example: page 595 wide with margins 50 and 45 gives printable 500;
    /// pdfPageX 300 becomes (300 − 50) / 500 = 0.5; a print range at left 0 and width 800 then
    /// gives a worksheet left of 400.
    /// </summary>
    private (double left, double top) ConvertPreviewPositionToWorksheetPosition(
        object worksheet,
        double previewX,
        double previewY)
    {
        // With no rendered preview, the sizes needed for scaling are missing, so the position is
        // only turned from 96-per-inch units into 72-per-inch points: 200 becomes 150.
        if (_previewPageWidth <= 0 ||
            _previewPageHeight <= 0 ||
            _previewImageWidth <= 0 ||
            _previewImageHeight <= 0)
        {
            return (previewX * 0.75d, previewY * 0.75d);
        }

        object? printRange = GetCurrentPrintAreaRange(worksheet);
        double printLeft = GetRangeMetric(printRange, "Left");
        double printTop = GetRangeMetric(printRange, "Top");
        double printWidth = GetRangeMetric(printRange, "Width");
        double printHeight = GetRangeMetric(printRange, "Height");

        double leftMargin = GetPageSetupMetric(worksheet, "LeftMargin");
        double rightMargin = GetPageSetupMetric(worksheet, "RightMargin");
        double topMargin = GetPageSetupMetric(worksheet, "TopMargin");
        double bottomMargin = GetPageSetupMetric(worksheet, "BottomMargin");

        // Scales preview pixels back to page points. For example, a 595-unit-wide page rendered
        // 1190 pixels wide halves every preview offset, so x=400 becomes 200.
        double pdfPageX = previewX * (_previewPageWidth / _previewImageWidth);
        double pdfPageY = previewY * (_previewPageHeight / _previewImageHeight);

        // The floor of 1 keeps the divisions below finite and positive even when the margins add
        // up to the page size or more.
        double printableWidth = Math.Max(1, _previewPageWidth - leftMargin - rightMargin);
        double printableHeight = Math.Max(1, _previewPageHeight - topMargin - bottomMargin);

        double normalizedX = (pdfPageX - leftMargin) / printableWidth;
        double normalizedY = (pdfPageY - topMargin) / printableHeight;

        // Clamping keeps the result inside the print range; a seal dropped in a margin lands on
        // the range's nearest edge.
        normalizedX = Math.Max(0d, Math.Min(1d, normalizedX));
        normalizedY = Math.Max(0d, Math.Min(1d, normalizedY));

        double worksheetLeft = printLeft + (printWidth * normalizedX);
        double worksheetTop = printTop + (printHeight * normalizedY);

        return (worksheetLeft, worksheetTop);
    }

    /// <summary>
    /// Inserts the seal picture through Shapes.AddPicture, whose arguments are the file,
    /// link-to-file (0, not linked), save-with-document (−1, true), then left, top, width and
    /// height, all passed as floats. PrintObject is set so the picture is part of printed and
    /// exported output; if that step fails, the shape is still returned. The result may be null if
    /// Shapes was unavailable, and the caller's catch-all handles a null shape.
    /// </summary>
    private static object AddStampToWorksheet(
        object worksheet,
        string imagePath,
        double left,
        double top,
        double width,
        double height)
    {
        object? shapes = worksheet.GetType().InvokeMember(
            "Shapes",
            BindingFlags.GetProperty,
            null,
            worksheet,
            null);

        object? shape = shapes?.GetType().InvokeMember(
            "AddPicture",
            BindingFlags.InvokeMethod,
            null,
            shapes,
            new object[]
            {
                imagePath,
                0,
                -1,
                (float)left,
                (float)top,
                (float)width,
                (float)height
            });

        try
        {
            shape?.GetType().InvokeMember(
                "PrintObject",
                BindingFlags.SetProperty,
                null,
                shape,
                new object[] { true });
        }
        catch
        {
        }

        return shape!;
    }

    /// <summary>
    /// Grows the print area to the smallest cell rectangle covering both the used range and the
    /// cells under the inserted shape. Cells(1,1) and Cells(rows, columns) of the used range give
    /// its absolute corners even when it does not start at A1. Example: used range A1:F20 with a
    /// seal over H18:I22 gives rows 1..22 and columns 1..9, so the print area becomes A1:I22. Any
    /// failure, including a null corner, leaves the print area as it was.
    /// </summary>
    private static void ExpandPrintAreaToIncludeShape(object worksheet, object shape)
    {
        try
        {
            object? usedRange = worksheet.GetType().InvokeMember(
                "UsedRange",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            object? usedTopLeft = usedRange?.GetType().InvokeMember(
                "Cells",
                BindingFlags.GetProperty,
                null,
                usedRange,
                new object[] { 1, 1 });

            object? usedRows = usedRange?.GetType().InvokeMember(
                "Rows",
                BindingFlags.GetProperty,
                null,
                usedRange,
                null);

            object? usedColumns = usedRange?.GetType().InvokeMember(
                "Columns",
                BindingFlags.GetProperty,
                null,
                usedRange,
                null);

            object? usedBottomRight = usedRange?.GetType().InvokeMember(
                "Cells",
                BindingFlags.GetProperty,
                null,
                usedRange,
                new object?[]
                {
                    usedRows?.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, usedRows, null),
                    usedColumns?.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, usedColumns, null)
                });

            object? shapeTopLeft = shape.GetType().InvokeMember(
                "TopLeftCell",
                BindingFlags.GetProperty,
                null,
                shape,
                null);

            object? shapeBottomRight = shape.GetType().InvokeMember(
                "BottomRightCell",
                BindingFlags.GetProperty,
                null,
                shape,
                null);

            int top = Math.Min(GetCellRow(usedTopLeft!), GetCellRow(shapeTopLeft!));
            int left = Math.Min(GetCellColumn(usedTopLeft!), GetCellColumn(shapeTopLeft!));
            int bottom = Math.Max(GetCellRow(usedBottomRight!), GetCellRow(shapeBottomRight!));
            int right = Math.Max(GetCellColumn(usedBottomRight!), GetCellColumn(shapeBottomRight!));

            object? cells = worksheet.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, worksheet, null);
            object? topLeftCell = cells?.GetType().InvokeMember(
                "Item",
                BindingFlags.GetProperty,
                null,
                cells,
                new object[] { top, left });

            object? bottomRightCell = cells?.GetType().InvokeMember(
                "Item",
                BindingFlags.GetProperty,
                null,
                cells,
                new object[] { bottom, right });

            // Range called with two cells returns the rectangle between them, and its Address is
            // the text form that PrintArea accepts.
            object? expandedRange = worksheet.GetType().InvokeMember(
                "Range",
                BindingFlags.GetProperty,
                null,
                worksheet,
                new object?[] { topLeftCell, bottomRightCell });

            object? expandedAddress = expandedRange?.GetType().InvokeMember(
                "Address",
                BindingFlags.GetProperty,
                null,
                expandedRange,
                null);

            object? pageSetup = worksheet.GetType().InvokeMember(
                "PageSetup",
                BindingFlags.GetProperty,
                null,
                worksheet,
                null);

            pageSetup?.GetType().InvokeMember(
                "PrintArea",
                BindingFlags.SetProperty,
                null,
                pageSetup,
                new object[] { expandedAddress!.ToString()! });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Row and column numbers are one-based, as the cell indexer at the call site expects.
    /// </summary>
    private static int GetCellRow(object cell)
    {
        object? row = cell.GetType().InvokeMember(
            "Row",
            BindingFlags.GetProperty,
            null,
            cell,
            null);

        return Convert.ToInt32(row);
    }

    private static int GetCellColumn(object cell)
    {
        object? column = cell.GetType().InvokeMember(
            "Column",
            BindingFlags.GetProperty,
            null,
            cell,
            null);

        return Convert.ToInt32(column);
    }

    /// <summary>
    /// Draws the seal onto the first page only. Scale factors come from the PDF page's own point
    /// size divided by the preview image size, so they do not rely on the size stored at load time.
    /// Example: page 595 wide and image 1190 wide give a factor of 0.5, so a seal at x 100 and 80
    /// wide is drawn at x 50 and 40 wide. XGraphics measures from the top-left corner as the canvas
    /// does, so the Y value needs no flip. The input opens in Modify mode and the result goes to
    /// the output path.
    /// </summary>
    private void OverlayStampOnPdf(
        string inputPdfPath,
        string outputPdfPath,
        double previewX,
        double previewY,
        double previewStampWidth,
        double previewStampHeight)
    {
        using var document = PdfReader.Open(inputPdfPath, PdfDocumentOpenMode.Modify);

        if (document.PageCount == 0)
        {
            throw new InvalidOperationException("PDFページが見つかりませんでした。");
        }

        PdfSharpCore.Pdf.PdfPage page = document.Pages[0];

        double pdfPageWidth = page.Width.Point;
        double pdfPageHeight = page.Height.Point;

        // プレビュー画像サイズが取れていれば拡大率から換算。
        // 取れていない場合はPDFページサイズを基準にする。
        double previewImageWidth = _previewImageWidth > 0 ? _previewImageWidth : pdfPageWidth;
        double previewImageHeight = _previewImageHeight > 0 ? _previewImageHeight : pdfPageHeight;

        double x = previewX * (pdfPageWidth / previewImageWidth);
        double y = previewY * (pdfPageHeight / previewImageHeight);

        double width = previewStampWidth * (pdfPageWidth / previewImageWidth);
        double height = previewStampHeight * (pdfPageHeight / previewImageHeight);

        // Both objects are disposed when the method ends, after Save, so drawing is finished
        // before the document is written.
        using var gfx = XGraphics.FromPdfPage(page);
        using var image = XImage.FromFile(_sealImagePath);

        gfx.DrawImage(image, x, y, width, height);

        document.Save(outputPdfPath);
    }

    /// <summary>
    /// Saves in place; callers open only the copied workbook, so this never writes to the user's
    /// source file.
    /// </summary>
    private static void SaveWorkbook(object workbook)
    {
        workbook.GetType().InvokeMember(
            "Save",
            BindingFlags.InvokeMethod,
            null,
            workbook,
            null);
    }

    /// <summary>
    /// Puts the stamped copy next to the output PDF, falling back to the source folder and then the
    /// current directory. The name comes from the PDF and the extension from the Excel file.
    /// Example: output report.pdf from a .xlsx source gives report_押印済み.xlsx; if that exists,
    /// report_押印済み_1.xlsx, then _2, until a free name is found.
    /// </summary>
    private static string BuildStampedWorkbookPath(string sourceExcelPath, string outputPdfPath)
    {
        string directory = Path.GetDirectoryName(outputPdfPath)
            ?? Path.GetDirectoryName(sourceExcelPath)
            ?? Environment.CurrentDirectory;
        string extension = Path.GetExtension(sourceExcelPath);
        string baseName = Path.GetFileNameWithoutExtension(outputPdfPath);
        string candidate = Path.Combine(directory, baseName + "_押印済み" + extension);

        if (!File.Exists(candidate))
        {
            return candidate;
        }

        int serial = 1;
        while (true)
        {
            string serialCandidate = Path.Combine(directory, $"{baseName}_押印済み_{serial}{extension}");
            if (!File.Exists(serialCandidate))
            {
                return serialCandidate;
            }

            serial++;
        }
    }

    /// <summary>
    /// Tries the sheets in workbook order and stops at the first one that both prepares and
    /// exports, returning its one-based index. Each failure replaces lastError with the most
    /// specific message available. On total failure, or when there are no sheets, it returns false
    /// and the index stays 1.
    /// </summary>
    private static bool TryExportFirstPrintableWorksheet(object workbook, string outputPath, out int worksheetIndex, out string? lastError)
    {
        worksheetIndex = 1;
        lastError = null;
        int worksheetCount = GetWorksheetCount(workbook);

        for (int index = 1; index <= worksheetCount; index++)
        {
            try
            {
                object? worksheet = GetWorksheet(workbook, index);
                PrepareWorksheetForPdfExport(worksheet!);
                ExportWorksheetToPdf(worksheet!, outputPath);
                worksheetIndex = index;
                return true;
            }
            catch (Exception innerEx)
            {
                lastError = innerEx.InnerException?.Message ?? innerEx.Message;
            }
        }

        return false;
    }

    private void UpdateSelectedWorksheetText()
    {
        SelectedWorksheetTextBlock.Text = string.IsNullOrWhiteSpace(_selectedWorksheetName)
            ? "対象シート: 未選択"
            : $"対象シート: {_selectedWorksheetIndex} - {_selectedWorksheetName}";
    }

    /// <summary>
    /// Falls back to the stored index when the combo box has no WorksheetItem selected, for example
    /// before a workbook is loaded.
    /// </summary>
    private int GetSelectedWorksheetIndex()
    {
        return (WorksheetComboBox.SelectedItem as WorksheetItem)?.Index ?? _selectedWorksheetIndex;
    }

    /// <summary>
    /// ItemsSource and SelectedItem are set while the flag is on, so the selection-changed handler
    /// ignores both. An index not in the list leaves the selection empty.
    /// </summary>
    private void UpdateWorksheetSelection(List<WorksheetItem> worksheetItems, int selectedWorksheetIndex)
    {
        _isUpdatingWorksheetSelection = true;
        WorksheetComboBox.ItemsSource = worksheetItems;
        WorksheetComboBox.SelectedItem = worksheetItems.FirstOrDefault(x => x.Index == selectedWorksheetIndex);
        _isUpdatingWorksheetSelection = false;
    }
    /// <summary>
    /// Starts a hidden Excel, opens the workbook, optionally rebuilds the sheet list, and exports
    /// the chosen sheet to a temporary PDF. It then closes Excel, copies the PDF for the WebView,
    /// renders page one into the canvas image, and resets the seal controls. It returns quietly
    /// when no valid file is set or a load is already running. Excel is closed and the temporary
    /// PDF deleted in the finally block on every path, including the early return when Excel is
    /// missing.
    /// </summary>
    private async Task LoadExcelPreviewAsync(bool refreshWorksheetList)
    {
        if (string.IsNullOrWhiteSpace(_excelFilePath) || !File.Exists(_excelFilePath) || _isLoadingPreview)
        {
            return;
        }

        _isLoadingPreview = true;
        // The previous WebView copy is removed first, so at most one copy exists at a time.
        DeletePreviewPdfIfNeeded();

        StatusTextBlock.Text = "読み込み中...";
        StatusTextBlock.Foreground = Brushes.OrangeRed;

        string tempPdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
        object? excelApp = null;
        object? workbook = null;
        List<WorksheetItem>? worksheetItems = null;

        try
        {
            // Returns null when no Excel COM server is registered, which is the only case reported
            // as a missing installation.
            Type? excelAppType = Type.GetTypeFromProgID("Excel.Application");
            if (excelAppType == null)
            {
                MessageBox.Show(this, "Excelがインストールされていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            excelApp = Activator.CreateInstance(excelAppType);
            excelAppType.InvokeMember(
                "Visible",
                BindingFlags.SetProperty,
                null,
                excelApp,
                new object[] { false });

            object? workbooks = excelApp!.GetType().InvokeMember(
                "Workbooks",
                BindingFlags.GetProperty,
                null,
                excelApp,
                null);

            workbook = workbooks!.GetType().InvokeMember(
                "Open",
                BindingFlags.InvokeMethod,
                null,
                workbooks,
                new object[] { _excelFilePath });

            worksheetItems = GetWorksheetItems(workbook!);
            if (refreshWorksheetList)
            {
                // Keeps the previous choice when the new workbook still has that sheet. Example:
                // index 5 with 3 sheets gives 3, index 0 gives 1, and an empty workbook still
                // gives 1.
                int refreshedIndex = Math.Min(
                    Math.Max(_selectedWorksheetIndex, 1),
                    Math.Max(worksheetItems.Count, 1));
                UpdateWorksheetSelection(worksheetItems, refreshedIndex);
            }

            int selectedWorksheetIndex = Math.Min(
                Math.Max(GetSelectedWorksheetIndex(), 1),
                Math.Max(worksheetItems.Count, 1));

            object? worksheet = GetWorksheet(workbook!, selectedWorksheetIndex);
            try
            {
                PrepareWorksheetForPdfExport(worksheet!);
                ExportWorksheetToPdf(worksheet!, tempPdfPath);
                _selectedWorksheetIndex = selectedWorksheetIndex;
            }
            catch (Exception ex)
            {
                string? innerError = null;

                // Falling back to another sheet happens only when loading a new file; after a
                // user's own sheet choice fails, the error is shown instead. When the fallback
                // itself fails, its last error message is preferred over the first one.
                if (refreshWorksheetList && TryExportFirstPrintableWorksheet(workbook!, tempPdfPath, out var fallbackIndex, out innerError))
                {
                    _selectedWorksheetIndex = fallbackIndex;
                    worksheet = GetWorksheet(workbook!, fallbackIndex);
                    UpdateWorksheetSelection(worksheetItems!, fallbackIndex);
                }
                else
                {
                    string errorMessage = ex.InnerException?.Message ?? ex.Message;
                    throw new InvalidOperationException($"選択したシートをプレビューできませんでした: {innerError ?? errorMessage}");
                }
            }

            // Read back from the combo box, which the fallback path has already moved to the
            // exported sheet, so index and name stay in step.
            _selectedWorksheetIndex = GetSelectedWorksheetIndex();
            _selectedWorksheetName = GetWorksheetName(worksheet);

            // Excel closes before the Windows PDF APIs are awaited; nulling both references makes
            // the finally block's second close do nothing.
            CloseExcelObjects(workbook, excelApp);
            workbook = null;
            excelApp = null;

            if (File.Exists(tempPdfPath))
            {
                // A separate file is needed because tempPdfPath is deleted in the finally block
                // while the WebView may still be reading its copy.
                _previewPdfPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                File.Copy(tempPdfPath, _previewPdfPath, true);

                StorageFile pdfFile = await StorageFile.GetFileFromPathAsync(tempPdfPath);
                // Loaded from a stream that closes at the end of this block, so the document does
                // not keep tempPdfPath open and the finally block can delete it.
                using IRandomAccessStreamWithContentType pdfStream = await pdfFile.OpenReadAsync();
                Windows.Data.Pdf.PdfDocument pdfDocument = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(pdfStream);

                if (pdfDocument.PageCount > 0)
                {
                    Windows.Data.Pdf.PdfPage pdfPage = pdfDocument.GetPage(0);
                    // Size is in device-independent pixels (1/96 inch). It is kept in points, the
                    // unit of Excel's page margins.
                    _previewPageWidth = pdfPage.Size.Width * 0.75;
                    _previewPageHeight = pdfPage.Size.Height * 0.75;

                    using var ms = new InMemoryRandomAccessStream();
                    var options = new PdfPageRenderOptions
                    {
                        DestinationWidth = (uint)_settings.ExcelPreviewRenderWidth
                    };

                    await pdfPage.RenderToStreamAsync(ms, options);

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms.AsStream();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap stays valid
                    // after the memory stream is disposed at the end of this block.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();

                    // The canvas takes the bitmap's size, so canvas coordinates and preview-image
                    // coordinates are the same units in both conversions.
                    _previewImageWidth = bitmapImage.Width;
                    _previewImageHeight = bitmapImage.Height;

                    ExcelPreviewImage.Source = bitmapImage;

                    DragCanvas.Width = bitmapImage.Width;
                    DragCanvas.Height = bitmapImage.Height;

                    PlaceholderText.Visibility = Visibility.Collapsed;
                    DragCanvas.Visibility = Visibility.Visible;

                    StatusTextBlock.Text = "ロード完了";
                    StatusTextBlock.Foreground = Brushes.LightGreen;

                    // Any seal placed on an earlier preview is hidden and saving is disabled, so a
                    // seal must be added again after each load.
                    AddSealButton.IsEnabled = File.Exists(_sealImagePath);
                    SavePdfButton.IsEnabled = false;
                    SealImage.Visibility = Visibility.Collapsed;
                    UpdateSelectedSealText();
                    UpdateSelectedWorksheetText();
                    FitPreviewToViewport();
                    // Not awaited; the method catches its own failures and shows a placeholder
                    // message instead.
                    _ = UpdatePdfPreviewAsync(_previewPdfPath);
                }
                else
                {
                    StatusTextBlock.Text = "プレビューなし";
                    StatusTextBlock.Foreground = Brushes.DarkOrange;
                }
            }
            else
            {
                StatusTextBlock.Text = "プレビューなし";
                StatusTextBlock.Foreground = Brushes.DarkOrange;
            }
        }
        catch (Exception ex)
        {
            string errorMessage = ex.InnerException?.Message ?? ex.Message;
            MessageBox.Show(this, "プレビューの読込に失敗しました:\n" + errorMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusTextBlock.Text = "エラー発生";
        }
        finally
        {
            CloseExcelObjects(workbook, excelApp);

            try
            {
                if (File.Exists(tempPdfPath))
                    File.Delete(tempPdfPath);
            }
            catch
            {
            }

            _isLoadingPreview = false;
        }
    }

    /// <summary>
    /// The WebView2 core is created on first use only; the context menu and developer tools are
    /// turned off once at that point.
    /// </summary>
    private async Task UpdatePdfPreviewAsync(string pdfPath)
    {
        try
        {
            if (PdfPreviewWebView.CoreWebView2 == null)
            {
                await PdfPreviewWebView.EnsureCoreWebView2Async();
                PdfPreviewWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                PdfPreviewWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            }

            PdfPreviewWebView.Source = new Uri(pdfPath);
            PdfPreviewPlaceholderTextBlock.Visibility = Visibility.Collapsed;
        }
        catch
        {
            PdfPreviewPlaceholderTextBlock.Text = "PDFプレビューを表示できませんでした。";
            PdfPreviewPlaceholderTextBlock.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A failed delete is ignored, but the path is still cleared, so that file is not tried again.
    /// </summary>
    private void DeletePreviewPdfIfNeeded()
    {
        if (string.IsNullOrWhiteSpace(_previewPdfPath))
            return;

        try
        {
            if (File.Exists(_previewPdfPath))
                File.Delete(_previewPdfPath);
        }
        catch
        {
        }

        _previewPdfPath = null;
    }

    /// <summary>
    /// On the position tab the zoom is a LayoutTransform, so the scroll viewer sees the scaled size
    /// and scrolls it. On the PDF tab it goes to the WebView only after its core exists. The shared
    /// factor keeps both tabs at the same zoom.
    /// </summary>
    private void ApplyPreviewZoom()
    {
        _previewZoomFactor = Math.Max(0.2, Math.Min(4.0, _previewZoomFactor));

        if (PreviewTabControl.SelectedIndex == 0)
        {
            DragCanvas.LayoutTransform = new System.Windows.Media.ScaleTransform(_previewZoomFactor, _previewZoomFactor);
        }
        else
        {
            if (PdfPreviewWebView.CoreWebView2 != null)
            {
                PdfPreviewWebView.ZoomFactor = _previewZoomFactor;
            }
        }

        UpdateZoomText();
    }

    private void UpdateZoomText()
    {
        ZoomTextBlock.Text = $"{Math.Round(_previewZoomFactor * 100)}%";
    }

    /// <summary>
    /// Chooses the smaller of the two ratios so the whole page fits. Example: a viewport of 800×600
    /// and a canvas of 1600×2263 give 0.5 and about 0.265, so the zoom becomes about 27%. Without a
    /// usable canvas or viewport, or on the PDF tab, the zoom resets to 100%.
    /// </summary>
    private void FitPreviewToViewport()
    {
        if (PreviewTabControl.SelectedIndex != 0 || DragCanvas.Width <= 0 || DragCanvas.Height <= 0)
        {
            _previewZoomFactor = 1.0;
            ApplyPreviewZoom();
            return;
        }

        double viewportWidth = PositionPreviewScrollViewer.ViewportWidth;
        double viewportHeight = PositionPreviewScrollViewer.ViewportHeight;

        if (viewportWidth <= 0 || viewportHeight <= 0)
        {
            _previewZoomFactor = 1.0;
            ApplyPreviewZoom();
            return;
        }

        double horizontalZoom = viewportWidth / DragCanvas.Width;
        double verticalZoom = viewportHeight / DragCanvas.Height;

        _previewZoomFactor = Math.Min(horizontalZoom, verticalZoom);
        ApplyPreviewZoom();
    }

    /// <summary>
    /// Only the WebView copy needs removing here, since the loader deletes its own temporary PDF
    /// itself.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        DeletePreviewPdfIfNeeded();
    }

    /// <summary>
    /// A new file always rebuilds the sheet list and may fall back to the first printable sheet.
    /// </summary>
    private async void OpenExcelButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            Filter = "Excel ブック|*.xlsx;*.xls"
        };

        if (openFileDialog.ShowDialog(this) == true)
        {
            _excelFilePath = openFileDialog.FileName;
            FilePathTextBlock.Text = _excelFilePath;
            await LoadExcelPreviewAsync(refreshWorksheetList: true);
        }
    }

    /// <summary>
    /// Ignores selection changes made in code and any change made before a file is chosen; a real
    /// user choice reloads only that sheet, without a fallback.
    /// </summary>
    private async void WorksheetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingWorksheetSelection || string.IsNullOrWhiteSpace(_excelFilePath))
        {
            return;
        }

        await LoadExcelPreviewAsync(refreshWorksheetList: false);
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Steps of 0.1 are clamped afterwards, so 0.2 minus 0.1 goes back up to 0.2.
        _previewZoomFactor -= 0.1;
        ApplyPreviewZoom();
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        _previewZoomFactor += 0.1;
        ApplyPreviewZoom();
    }

    private void FitPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        FitPreviewToViewport();
    }

    private void PreviewTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes can fire while the window is still being built, before the zoom
        // targets are ready.
        if (!IsLoaded)
        {
            return;
        }

        ApplyPreviewZoom();
    }

    private void ChooseSealButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            Title = "印章画像を選択",
            Filter = "画像ファイル|*.png;*.jpg;*.jpeg;*.bmp|すべてのファイル|*.*"
        };

        if (openFileDialog.ShowDialog(this) == true)
        {
            _sealImagePath = openFileDialog.FileName;
            // A file picked directly uses its name without extension as the seal name, unlike the
            // gallery, which supplies its own name.
            _selectedSealName = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
            UpdateSelectedSealText();

            if (ExcelPreviewImage.Source != null)
            {
                AddSealButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Falls back to the file name when no seal name is set, and reports no seal at all when the
    /// image file does not exist.
    /// </summary>
    private void UpdateSelectedSealText()
    {
        string sealDisplayName = string.IsNullOrWhiteSpace(_selectedSealName)
            ? Path.GetFileName(_sealImagePath)
            : _selectedSealName;

        SelectedSealTextBlock.Text = File.Exists(_sealImagePath)
            ? "使用印章: " + sealDisplayName
            : "使用印章: 未選択";
    }

    /// <summary>
    /// Clears the placed seal and disables saving, so each save needs a fresh seal placement. The
    /// canvas stays visible whenever a preview image is still loaded.
    /// </summary>
    private void ResetEditorStateAfterSave()
    {
        _isDragging = false;

        SealImage.Visibility = Visibility.Collapsed;

        if (ExcelPreviewImage.Source != null)
        {
            DragCanvas.Visibility = Visibility.Visible;
            PlaceholderText.Visibility = Visibility.Collapsed;
            AddSealButton.IsEnabled = File.Exists(_sealImagePath);
        }
        else
        {
            DragCanvas.Visibility = Visibility.Collapsed;
            PlaceholderText.Visibility = Visibility.Visible;
            AddSealButton.IsEnabled = false;
        }

        SavePdfButton.IsEnabled = false;
    }

    /// <summary>
    /// Close(false) discards unsaved changes, and each call has its own try, so Quit still runs
    /// when Close fails. Both calls skip nulls, so calling this twice with the same objects is
    /// harmless.
    /// </summary>
    private static void CloseExcelObjects(object? workbook, object? excelApp)
    {
        try
        {
            workbook?.GetType().InvokeMember(
                "Close",
                BindingFlags.InvokeMethod,
                null,
                workbook,
                new object[] { false });
        }
        catch
        {
        }

        try
        {
            excelApp?.GetType().InvokeMember(
                "Quit",
                BindingFlags.InvokeMethod,
                null,
                excelApp,
                null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks for a loaded preview and an existing seal file, then shows the seal at canvas
    /// position (50, 50). OnLoad decodes the file at once, so it is not held open after loading.
    /// Adding is then disabled and saving enabled, until a save or reload resets them.
    /// </summary>
    private void AddSealButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateSelectedSealText();

        if (ExcelPreviewImage.Source == null)
        {
            MessageBox.Show(this, "先にExcelファイルを読み込んでください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!File.Exists(_sealImagePath))
        {
            MessageBox.Show(this, "印章画像が見つかりません。保存済み印章一覧から選択するか、パスを確認してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var bitmapImage = new BitmapImage();
        try
        {
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(_sealImagePath, UriKind.Absolute);
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
        }
        catch (Exception)
        {
            MessageBox.Show(this, "印章画像を読み込めませんでした。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SealImage.Source = bitmapImage;
        System.Windows.Controls.Canvas.SetLeft(SealImage, 50);
        System.Windows.Controls.Canvas.SetTop(SealImage, 50);
        SealImage.Visibility = Visibility.Visible;

        StatusTextBlock.Text = "印章をマウスでドラッグして位置を調整してください。";
        StatusTextBlock.Foreground = Brushes.Orange;

        AddSealButton.IsEnabled = false;
        SavePdfButton.IsEnabled = true;
    }

    private void SealImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Storing the grab point inside the seal keeps it from jumping so its corner sits under
        // the pointer; capturing the mouse delivers moves and the release even outside the seal.
        _isDragging = true;
        _clickPosition = e.GetPosition(SealImage);
        SealImage.CaptureMouse();
    }

    private void SealImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        SealImage.ReleaseMouseCapture();
    }

    /// <summary>
    /// The new corner is the pointer position minus the grab offset, clamped so the seal stays on
    /// the canvas. Example: canvas width 1000 and seal width 100 limit left to 0..900.
    /// </summary>
    private void SealImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            Point currentPosition = e.GetPosition(DragCanvas);
            double left = currentPosition.X - _clickPosition.X;
            double top = currentPosition.Y - _clickPosition.Y;

            if (left < 0) left = 0;
            if (top < 0) top = 0;
            if (left > DragCanvas.Width - SealImage.Width)
                left = DragCanvas.Width - SealImage.Width;
            if (top > DragCanvas.Height - SealImage.Height)
                top = DragCanvas.Height - SealImage.Height;

            System.Windows.Controls.Canvas.SetLeft(SealImage, left);
            System.Windows.Controls.Canvas.SetTop(SealImage, top);
        }
    }

    /// <summary>
    /// Copies the workbook, exports the chosen sheet to a temporary PDF, inserts the seal into the
    /// copy, grows its print area and saves it. It then draws the seal onto the PDF at the user's
    /// path and records the stamped file. Excel is closed, the temporary PDF deleted and the editor
    /// reset in the finally block, whether the save succeeded or failed.
    /// </summary>
    private void SavePdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_excelFilePath) || !File.Exists(_excelFilePath))
        {
            MessageBox.Show(this, "有効なExcelファイルを選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The current count of recorded stamped files plus one more is checked against the
        // activation limit before any file is touched.
        if (!ActivationService.CanStampFiles(SealRepository.GetStampedFileCount(), 1))
        {
            MessageBox.Show(this, "制限版では押印できるファイルは最大 100 件までです。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!File.Exists(_sealImagePath))
        {
            MessageBox.Show(this, "印章画像が見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF ファイル|*.pdf",
            DefaultExt = "pdf",
            FileName = Path.GetFileNameWithoutExtension(_excelFilePath) + ".pdf"
        };

        if (saveFileDialog.ShowDialog(this) == true)
        {
            // Canvas positions are in preview-image units; ActualWidth is zero until layout has
            // run, so the declared size is used then.
            double left = System.Windows.Controls.Canvas.GetLeft(SealImage);
            double top = System.Windows.Controls.Canvas.GetTop(SealImage);
            double stampWidth = SealImage.ActualWidth > 0 ? SealImage.ActualWidth : SealImage.Width;
            double stampHeight = SealImage.ActualHeight > 0 ? SealImage.ActualHeight : SealImage.Height;
            string stampedWorkbookPath = BuildStampedWorkbookPath(_excelFilePath, saveFileDialog.FileName);

            string tempPdfPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");

            object? excelApp = null;
            object? workbook = null;

            try
            {
                StatusTextBlock.Text = "PDF出力中...";

                Type? excelAppType = Type.GetTypeFromProgID("Excel.Application");
                if (excelAppType == null)
                {
                    MessageBox.Show(this, "Excelがインストールされていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                excelApp = Activator.CreateInstance(excelAppType);

                excelAppType.InvokeMember(
                    "Visible",
                    BindingFlags.SetProperty,
                    null,
                    excelApp,
                    new object[] { _settings.ShowExcelDuringPdfExport });

                // Overwrite is false, so a file that already exists at the copy path makes this
                // throw and the save stops; the user's original workbook is never opened.
                File.Copy(_excelFilePath, stampedWorkbookPath, false);

                object? workbooks = excelApp!.GetType().InvokeMember(
                    "Workbooks",
                    BindingFlags.GetProperty,
                    null,
                    excelApp,
                    null);

                workbook = workbooks!.GetType().InvokeMember(
                    "Open",
                    BindingFlags.InvokeMethod,
                    null,
                    workbooks,
                    new object[] { stampedWorkbookPath });

                object? worksheet;

                // When the stored sheet cannot be fetched or activated, the first printable sheet
                // is used instead. The trial export goes to a throwaway PDF deleted below, and the
                // out argument writes the stored index directly.
                try
                {
                    worksheet = GetWorksheet(workbook!, _selectedWorksheetIndex);
                    PrepareWorksheetForPdfExport(worksheet!);
                }
                catch
                {
                    string fallbackPdfPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".pdf");

                    try
                    {
                        string? lastError;
                        if (!TryExportFirstPrintableWorksheet(workbook!, fallbackPdfPath, out _selectedWorksheetIndex, out lastError))
                        {
                            throw new InvalidOperationException(lastError ?? "印刷可能なワークシートが見つかりませんでした。");
                        }

                        worksheet = GetWorksheet(workbook!, _selectedWorksheetIndex);
                        PrepareWorksheetForPdfExport(worksheet!);
                        _selectedWorksheetName = GetWorksheetName(worksheet);
                        UpdateSelectedWorksheetText();
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(fallbackPdfPath))
                                File.Delete(fallbackPdfPath);
                        }
                        catch
                        {
                        }
                    }
                }

                // The PDF is exported before the seal picture is inserted, so it has no seal yet;
                // OverlayStampOnPdf adds one, while the workbook copy gets its own picture.
                PrepareWorksheetForPdfExport(worksheet!);
                ExportWorksheetToPdf(worksheet!, tempPdfPath);
                (double worksheetLeft, double worksheetTop) = ConvertPreviewPositionToWorksheetPosition(worksheet!, left, top);

                // The seal's size in the workbook comes from settings in points and does not
                // depend on its size on the preview.
                object? insertedStamp = AddStampToWorksheet(
                    worksheet!,
                    _sealImagePath,
                    worksheetLeft,
                    worksheetTop,
                    _settings.ExcelSealWidthPoints,
                    _settings.ExcelSealHeightPoints);

                ExpandPrintAreaToIncludeShape(worksheet!, insertedStamp);

                SaveWorkbook(workbook!);

                System.Threading.Thread.Sleep(100);

                OverlayStampOnPdf(
                    tempPdfPath,
                    saveFileDialog.FileName,
                    left,
                    top,
                    stampWidth,
                    stampHeight);

                // Records the stamped output; these records supply the count checked against the
                // activation limit at the start of this method.
                SealRepository.SaveStampedFile(new StampedFileRecord
                {
                    SourceFilePath = _excelFilePath,
                    OutputFilePath = saveFileDialog.FileName,
                    OriginalExcelFilePath = _excelFilePath,
                    StampedWorkbookPath = stampedWorkbookPath,
                    SealImagePath = _sealImagePath,
                    SealName = _selectedSealName,
                    CreatedAt = DateTime.Now
                });

                // Nulling after closing stops the finally block from closing the same objects
                // again.
                CloseExcelObjects(workbook, excelApp);
                workbook = null;
                excelApp = null;

                StatusTextBlock.Text = "保存完了";
                StatusTextBlock.Foreground = Brushes.LightGreen;

                MessageBox.Show(
                    this,
                    $"PDFファイルを保存しました。\n押印済みExcelファイル: {stampedWorkbookPath}",
                    "完了",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures raised through reflection are wrapped, so the inner message, when
                // present, is the one Excel gave.
                string errorMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                MessageBox.Show(this, $"PDF出力エラー: {errorMessage}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                CloseExcelObjects(workbook, excelApp);

                try
                {
                    if (File.Exists(tempPdfPath))
                        File.Delete(tempPdfPath);
                }
                catch
                {
                }

                ResetEditorStateAfterSave();
            }
        }
    }

    /// <summary>
    /// Holds a one-based sheet index and a display text such as "2. Sheet2", which is what the
    /// combo box shows.
    /// </summary>
    private sealed class WorksheetItem
    {
        public WorksheetItem(int index, string displayName)
        {
            Index = index;
            DisplayName = $"{index}. {displayName}";
        }

        public int Index { get; }
        public string DisplayName { get; }
    }
}

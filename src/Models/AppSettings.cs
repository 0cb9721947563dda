namespace SelreNex.Models
{
    /// <summary>
    /// User settings stored as JSON by AppSettingsService. A missing file gives these defaults.
    /// </summary>
    public class AppSettings
    {
        // At 1190 px an A4 page (595 pt) renders at 2 px per point, so the 80-px preview seal is
        // 40 pt, the same as the default seal size below.
        public int ExcelPreviewRenderWidth { get; set; } = 1190;
        public double ExcelSealWidthPoints { get; set; } = 40;
        public double ExcelSealHeightPoints { get; set; } = 40;
        public bool ShowExcelDuringPdfExport { get; set; }
        public string DefaultSealFontFamily { get; set; } = "Yu Mincho";

        /// <summary>
        /// The activation code last accepted by ActivationService. It is verified again on every
        /// check, so a copied or edited value does not activate anything.
        /// </summary>
        public string? ActivationCode { get; set; }
    }
}

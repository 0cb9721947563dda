using System;

namespace SelreNex.Models
{
    /// <summary>
    /// One stamped PDF in the history, with the workbook it came from and the seal that was used.
    /// </summary>
    public class StampedFileRecord
    {
        public long Id { get; set; }
        public string SourceFilePath { get; set; } = string.Empty;
        public string OutputFilePath { get; set; } = string.Empty;
        public string? OriginalExcelFilePath { get; set; }
        public string? StampedWorkbookPath { get; set; }
        public string SealImagePath { get; set; } = string.Empty;
        public string? SealName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}

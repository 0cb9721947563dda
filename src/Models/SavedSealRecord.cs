using System;

namespace SelreNex.Models
{
    /// <summary>
    /// One saved seal image. SealText, Shape and FontFamilyName are null for an extracted seal.
    /// </summary>
    public class SavedSealRecord
    {
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public string? SealText { get; set; }
        public string? Shape { get; set; }
        public string? FontFamilyName { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsFavorite { get; set; }
    }
}

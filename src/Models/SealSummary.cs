using System;

namespace SelreNex.Models
{
    /// <summary>
    /// The dashboard figures. LatestCreatedAt is null while no seal is saved.
    /// </summary>
    public class SealSummary
    {
        public int TotalCount { get; set; }
        public int FavoriteCount { get; set; }
        public DateTime? LatestCreatedAt { get; set; }
    }
}

/*
 * Checks SealRepository against a real SQLite file. TempDataFolder gives each test a fresh
 * temporary data folder, so every test starts with no database. The tests cover the round trip of
 * every field, NULL handling for the optional columns, ordering by CreatedAt rather than by
 * insertion, favourite and delete changes, and the history limit. Expected times drop their
 * milliseconds because the repository stores dates to the second.
 */
using System;
using System.IO;
using System.Linq;
using SelreNex.Models;
using SelreNex.Services;
using Xunit;

namespace SelreNex.Tests
{
    public class SealRepositoryTests : TempDataFolder
    {
        /// <summary>
        /// Fills only the columns declared NOT NULL and leaves SealText, Shape and FontFamilyName
        /// null, as for an extracted seal. ImagePath is built from the name so that each record
        /// differs.
        /// </summary>
        private static SavedSealRecord Seal(string name, DateTime createdAt, string sourceType = "抽出")
        {
            return new SavedSealRecord { Name = name, SourceType = sourceType, ImagePath = "/seals/" + name + ".png", CreatedAt = createdAt };
        }

        /// <summary>
        /// Leaves OriginalExcelFilePath, StampedWorkbookPath and SealName null, so the test can
        /// check that they come back as null.
        /// </summary>
        private static StampedFileRecord Stamped(string name, DateTime createdAt)
        {
            return new StampedFileRecord { SourceFilePath = "/in/a.xlsx", OutputFilePath = "/out/" + name + ".pdf", SealImagePath = "/seals/s.png", CreatedAt = createdAt };
        }

        [Fact]
        public void SavedSealComesBackWithEveryFieldAndIsCounted()
        {
            // The first call on an empty folder creates the database file through Open. The
            // summary of the empty table has a zero count and no latest date.
            var empty = SealRepository.GetSummary();
            Assert.True(File.Exists(SealRepository.DatabaseFilePath));
            Assert.Equal(0, empty.TotalCount);
            Assert.Null(empty.LatestCreatedAt);

            // The 678 milliseconds are dropped on save: 09:30:15.678 is stored as 09:30:15, so the
            // expected value below is createdAt minus 678 ms.
            var createdAt = new DateTime(2026, 5, 1, 9, 30, 15, 678, DateTimeKind.Local);
            SealRepository.Save(new SavedSealRecord
            {
                Name = "印章_1",
                SourceType = "手動作成",
                ImagePath = "/seals/印章_1.png",
                SealText = "山田",
                Shape = SealShape.Ellipse.ToString(),
                FontFamilyName = "Yu Gothic",
                CreatedAt = createdAt,
                IsFavorite = true
            });
            // This seal is dated a day earlier, so the manual seal comes first in descending order
            // and this one comes first in ascending order.
            SealRepository.Save(Seal("extracted", createdAt.AddDays(-1)));

            var manual = SealRepository.GetAll(ascending: false)[0];
            Assert.True(manual.Id > 0);
            Assert.Equal(("印章_1", "手動作成", "/seals/印章_1.png"), (manual.Name, manual.SourceType, manual.ImagePath));
            Assert.Equal(("山田", "Ellipse", "Yu Gothic"), (manual.SealText, manual.Shape, manual.FontFamilyName));
            Assert.Equal(createdAt.AddMilliseconds(-678), manual.CreatedAt);
            Assert.Equal(DateTimeKind.Local, manual.CreatedAt.Kind);
            Assert.True(manual.IsFavorite);

            var extracted = SealRepository.GetAll(ascending: true)[0];
            Assert.Null(extracted.SealText);
            Assert.Null(extracted.Shape);
            Assert.Null(extracted.FontFamilyName);
            Assert.False(extracted.IsFavorite);

            var summary = SealRepository.GetSummary();
            Assert.Equal(2, summary.TotalCount);
            Assert.Equal(2, SealRepository.GetSavedSealCount());
            Assert.Equal(createdAt.AddMilliseconds(-678), summary.LatestCreatedAt);
        }

        [Fact]
        public void GetAllOrdersByCreatedAtNotByInsertion()
        {
            var day = new DateTime(2026, 3, 10, 12, 0, 0);
            // The seals are inserted out of time order, so the assertions pass only if GetAll
            // sorts by CreatedAt. Ordering by Id would give middle, newest, oldest.
            SealRepository.Save(Seal("middle", day));
            SealRepository.Save(Seal("newest", day.AddHours(1)));
            SealRepository.Save(Seal("oldest", day.AddDays(-2)));

            Assert.Equal(new[] { "oldest", "middle", "newest" }, SealRepository.GetAll(ascending: true).Select(x => x.Name));
            Assert.Equal(new[] { "newest", "middle", "oldest" }, SealRepository.GetAll(ascending: false).Select(x => x.Name));
        }

        [Fact]
        public void FavoriteToggleAndDeleteTouchOnlyTheirRow()
        {
            var day = new DateTime(2026, 3, 10, 12, 0, 0);
            SealRepository.Save(Seal("a", day));
            SealRepository.Save(Seal("b", day.AddMinutes(1)));
            // a is one minute older than b, so it is first in ascending order.
            var a = SealRepository.GetAll(ascending: true)[0];

            SealRepository.SetFavorite(a.Id, true);
            Assert.Equal(1, SealRepository.GetSummary().FavoriteCount);
            Assert.True(SealRepository.GetAll(ascending: true)[0].IsFavorite);
            SealRepository.SetFavorite(a.Id, false);
            Assert.Equal(0, SealRepository.GetSummary().FavoriteCount);

            // Only a is deleted, and the list holding just b together with a total of 1 shows that
            // the other row is untouched.
            SealRepository.Delete(a.Id);
            Assert.Equal(new[] { "b" }, SealRepository.GetAll(ascending: true).Select(x => x.Name));
            Assert.Equal(1, SealRepository.GetSummary().TotalCount);
        }

        [Fact]
        public void HistoryComesBackNewestFirstAndNoLongerThanAsked()
        {
            var day = new DateTime(2026, 4, 1, 8, 0, 0);
            // The records are saved in the order second, third, first. A limit of 2 must return
            // the two newest by CreatedAt, third and then second, leaving out first even though it
            // was saved last.
            SealRepository.SaveStampedFile(Stamped("second", day.AddMinutes(1)));
            SealRepository.SaveStampedFile(new StampedFileRecord
            {
                SourceFilePath = "/in/a.xlsx",
                OutputFilePath = "/out/third.pdf",
                OriginalExcelFilePath = "/in/a.xlsx",
                StampedWorkbookPath = "/out/third_押印済み.xlsx",
                SealImagePath = "/seals/s.png",
                SealName = "山田",
                CreatedAt = day.AddMinutes(2)
            });
            SealRepository.SaveStampedFile(Stamped("first", day));

            Assert.Equal(3, SealRepository.GetStampedFileCount());
            var recent = SealRepository.GetRecentStampedFiles(2);
            Assert.Equal(new[] { "/out/third.pdf", "/out/second.pdf" }, recent.Select(x => x.OutputFilePath));
            Assert.Equal(("/out/third_押印済み.xlsx", "山田", day.AddMinutes(2)), (recent[0].StampedWorkbookPath, recent[0].SealName, recent[0].CreatedAt));
            // The record built by Stamped comes back with its optional columns still null.
            Assert.Null(recent[1].OriginalExcelFilePath);
            Assert.Null(recent[1].StampedWorkbookPath);
            Assert.Null(recent[1].SealName);

            SealRepository.DeleteStampedFile(recent[0].Id);
            // After third is deleted, a limit of 24 is larger than the two remaining rows, so just
            // those two come back, newest first.
            Assert.Equal(new[] { "/out/second.pdf", "/out/first.pdf" }, SealRepository.GetRecentStampedFiles(24).Select(x => x.OutputFilePath));
        }
    }
}

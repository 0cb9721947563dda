/*
 * Stores saved seals and the stamping history in two SQLite tables. Each public method opens its
 * own connection through Open, which creates the folder and both tables if they are missing before
 * the query runs, so no setup call is needed first. Writes go through Execute, which binds named
 * parameters and turns null into SQL NULL. Reads map columns by position onto the model classes.
 * Dates are kept as local-time text to the second through FormatDate and ParseDate, so ordering
 * and MAX on CreatedAt work on the text itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SelreNex.Models;

namespace SelreNex.Services
{
    /// <summary>
    /// Saved seals and the stamping history, in a SQLite file under the user's local application
    /// data folder. The tables are created on first use.
    /// </summary>
    public static class SealRepository
    {
        // Local time to the second. This text also sorts in time order.
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The readers below take values by position, so this column order must match the ordinals
        /// used in GetAll, just as StampedFileColumns must match those in GetRecentStampedFiles.
        /// </summary>
        private const string SealColumns = "Id, Name, SourceType, ImagePath, SealText, Shape, FontFamilyName, CreatedAt, IsFavorite";
        private const string StampedFileColumns = "Id, SourceFilePath, OutputFilePath, OriginalExcelFilePath, StampedWorkbookPath, SealImagePath, SealName, CreatedAt";

        /// <summary>
        /// The path is worked out again on every access rather than cached, so a change to the
        /// local application data folder, such as the tests make through XDG_DATA_HOME, takes
        /// effect on the next call.
        /// </summary>
        public static string DatabaseFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreNex", "SelreNex.db");

        public static SealSummary GetSummary()
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // COUNT yields one row even on an empty table, so the single Read below always finds
            // data. On an empty table SUM is NULL, which COALESCE turns into 0, and MAX is NULL,
            // which becomes a null LatestCreatedAt. MAX compares the stored text, which matches
            // time order because of DateFormat.
            command.CommandText = "SELECT COUNT(*), COALESCE(SUM(IsFavorite), 0), MAX(CreatedAt) FROM Seals";
            using var reader = command.ExecuteReader();
            reader.Read();
            return new SealSummary
            {
                TotalCount = reader.GetInt32(0),
                FavoriteCount = reader.GetInt32(1),
                LatestCreatedAt = reader.IsDBNull(2) ? null : ParseDate(reader.GetString(2))
            };
        }

        public static void Save(SavedSealRecord record)
        {
            // Id is not bound here, because SQLite assigns it, and the record's own Id is left
            // unchanged. CreatedAt loses its milliseconds through FormatDate.
            Execute(
                "INSERT INTO Seals (Name, SourceType, ImagePath, SealText, Shape, FontFamilyName, CreatedAt, IsFavorite) " +
                "VALUES ($name, $sourceType, $imagePath, $sealText, $shape, $fontFamilyName, $createdAt, $isFavorite)",
                ("$name", record.Name),
                ("$sourceType", record.SourceType),
                ("$imagePath", record.ImagePath),
                ("$sealText", record.SealText),
                ("$shape", record.Shape),
                ("$fontFamilyName", record.FontFamilyName),
                ("$createdAt", FormatDate(record.CreatedAt)),
                ("$isFavorite", record.IsFavorite ? 1 : 0));
        }

        public static int GetSavedSealCount()
        {
            return Count("Seals");
        }

        /// <summary>
        /// Every seal by CreatedAt, oldest first when ascending, else newest first.
        /// </summary>
        public static List<SavedSealRecord> GetAll(bool ascending)
        {
            // order can only be ASC or DESC, so only these two words are ever interpolated into
            // the SQL.
            var order = ascending ? "ASC" : "DESC";
            var records = new List<SavedSealRecord>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            // Id breaks ties in the same direction as CreatedAt. Seals saved within the same
            // second therefore come back in insertion order when ascending and in reverse order
            // when descending.
            command.CommandText = $"SELECT {SealColumns} FROM Seals ORDER BY CreatedAt {order}, Id {order}";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Save and SetFavorite store IsFavorite as 0 or 1, and any non-zero value reads
                // back as true.
                records.Add(new SavedSealRecord
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    SourceType = reader.GetString(2),
                    ImagePath = reader.GetString(3),
                    SealText = GetNullableString(reader, 4),
                    Shape = GetNullableString(reader, 5),
                    FontFamilyName = GetNullableString(reader, 6),
                    CreatedAt = ParseDate(reader.GetString(7)),
                    IsFavorite = reader.GetInt64(8) != 0
                });
            }

            return records;
        }

        public static void SetFavorite(long id, bool isFavorite)
        {
            // An id that matches no row changes nothing and raises no error, and the same holds
            // for both deletes below.
            Execute("UPDATE Seals SET IsFavorite = $isFavorite WHERE Id = $id", ("$isFavorite", isFavorite ? 1 : 0), ("$id", id));
        }

        /// <summary>
        /// Removes the record only. The image file stays on disk.
        /// </summary>
        public static void Delete(long id)
        {
            Execute("DELETE FROM Seals WHERE Id = $id", ("$id", id));
        }

        public static void SaveStampedFile(StampedFileRecord record)
        {
            // SQLite assigns Id. The two optional workbook paths and SealName may be null, and
            // Execute stores them as NULL.
            Execute(
                "INSERT INTO StampedFiles (SourceFilePath, OutputFilePath, OriginalExcelFilePath, StampedWorkbookPath, SealImagePath, SealName, CreatedAt) " +
                "VALUES ($sourceFilePath, $outputFilePath, $originalExcelFilePath, $stampedWorkbookPath, $sealImagePath, $sealName, $createdAt)",
                ("$sourceFilePath", record.SourceFilePath),
                ("$outputFilePath", record.OutputFilePath),
                ("$originalExcelFilePath", record.OriginalExcelFilePath),
                ("$stampedWorkbookPath", record.StampedWorkbookPath),
                ("$sealImagePath", record.SealImagePath),
                ("$sealName", record.SealName),
                ("$createdAt", FormatDate(record.CreatedAt)));
        }

        public static int GetStampedFileCount()
        {
            return Count("StampedFiles");
        }

        /// <summary>
        /// The newest history rows first, at most count of them.
        /// </summary>
        public static List<StampedFileRecord> GetRecentStampedFiles(int count)
        {
            var records = new List<StampedFileRecord>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            // $count is bound as a parameter rather than interpolated. As in GetAll, Id DESC puts
            // the later insert first among rows saved in the same second. A count larger than the
            // number of rows simply returns every row.
            command.CommandText = $"SELECT {StampedFileColumns} FROM StampedFiles ORDER BY CreatedAt DESC, Id DESC LIMIT $count";
            command.Parameters.AddWithValue("$count", count);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                records.Add(new StampedFileRecord
                {
                    Id = reader.GetInt64(0),
                    SourceFilePath = reader.GetString(1),
                    OutputFilePath = reader.GetString(2),
                    OriginalExcelFilePath = GetNullableString(reader, 3),
                    StampedWorkbookPath = GetNullableString(reader, 4),
                    SealImagePath = reader.GetString(5),
                    SealName = GetNullableString(reader, 6),
                    CreatedAt = ParseDate(reader.GetString(7))
                });
            }

            return records;
        }

        /// <summary>
        /// Removes the history row only. The stamped files stay on disk.
        /// </summary>
        public static void DeleteStampedFile(long id)
        {
            Execute("DELETE FROM StampedFiles WHERE Id = $id", ("$id", id));
        }

        /// <summary>
        /// Each call returns a new open connection that the caller must dispose, and only the setup
        /// command is disposed here. The folder is created first because SQLite creates the
        /// database file but not missing directories. The IF NOT EXISTS script runs every time, so
        /// the first call of any method builds the schema, while later calls leave existing tables
        /// and rows alone.
        /// </summary>
        private static SqliteConnection Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DatabaseFilePath)!);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFilePath }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS Seals (" +
                "Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, SourceType TEXT NOT NULL, ImagePath TEXT NOT NULL, " +
                "SealText TEXT, Shape TEXT, FontFamilyName TEXT, CreatedAt TEXT NOT NULL, IsFavorite INTEGER NOT NULL DEFAULT 0);" +
                "CREATE TABLE IF NOT EXISTS StampedFiles (" +
                "Id INTEGER PRIMARY KEY AUTOINCREMENT, SourceFilePath TEXT NOT NULL, OutputFilePath TEXT NOT NULL, " +
                "OriginalExcelFilePath TEXT, StampedWorkbookPath TEXT, SealImagePath TEXT NOT NULL, SealName TEXT, CreatedAt TEXT NOT NULL);";
            command.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Opens a connection and runs one statement with the given name and value pairs, then
        /// disposes the command and connection before returning.
        /// </summary>
        private static void Execute(string sql, params (string Name, object? Value)[] parameters)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                // A null value is bound as DBNull.Value so that the column receives SQL NULL,
                // which the nullable columns such as SealText and SealName rely on.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        private static int Count(string table)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The table name is interpolated, so it must come from code, and the only callers pass
            // Seals or StampedFiles. ExecuteScalar returns the count as a 64-bit integer, which is
            // narrowed to int here.
            command.CommandText = $"SELECT COUNT(*) FROM {table}";
            return Convert.ToInt32(command.ExecuteScalar());
        }

        private static string? GetNullableString(SqliteDataReader reader, int ordinal)
        {
            // Maps SQL NULL in the nullable columns to a C# null, and reads any other value as
            // text.
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        private static string FormatDate(DateTime value)
        {
            // Invariant culture keeps the digits and separators fixed whatever the user's culture,
            // so ParseDate can read the text back and the order of the strings matches time order.
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string value)
        {
            // ParseExact accepts only this exact format, so stored text in any other shape would
            // throw. AssumeLocal marks the result as local time, which the tests check through
            // DateTimeKind.Local.
            return DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }
    }
}

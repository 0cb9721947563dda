/*
 * Tests the settings file and the activation checks. Each test runs in its own empty temporary
 * data folder, so no settings file and no stored code exist at the start.
 */
using System;
using System.IO;
using SelreNex.Models;
using SelreNex.Services;
using Xunit;

namespace SelreNex.Tests
{
    public class AppSettingsServiceTests : TempDataFolder
    {
        [Fact]
        public void MissingFileGivesTheDefaults()
        {
            Assert.False(File.Exists(AppSettingsService.SettingsFilePath));
            var settings = AppSettingsService.Load();

            // These values must match the defaults in AppSettings, because Load returns a new
            // AppSettings when the file is absent.
            Assert.Equal(1190, settings.ExcelPreviewRenderWidth);
            Assert.Equal((40d, 40d), (settings.ExcelSealWidthPoints, settings.ExcelSealHeightPoints));
            Assert.Equal("Yu Mincho", settings.DefaultSealFontFamily);
            Assert.False(settings.ShowExcelDuringPdfExport);
            Assert.Null(settings.ActivationCode);
        }

        [Fact]
        public void SaveThenLoadGivesBackWhatWasSaved()
        {
            // Every field differs from its default, so a field that did not survive the JSON round
            // trip would fail an assertion.
            AppSettingsService.Save(new AppSettings
            {
                ExcelPreviewRenderWidth = 800,
                ExcelSealWidthPoints = 36.5,
                ExcelSealHeightPoints = 30,
                ShowExcelDuringPdfExport = true,
                DefaultSealFontFamily = "MS Gothic",
                ActivationCode = "kept"
            });

            var loaded = AppSettingsService.Load();
            Assert.Equal(800, loaded.ExcelPreviewRenderWidth);
            Assert.Equal((36.5, 30d), (loaded.ExcelSealWidthPoints, loaded.ExcelSealHeightPoints));
            Assert.True(loaded.ShowExcelDuringPdfExport);
            Assert.Equal(("MS Gothic", "kept"), (loaded.DefaultSealFontFamily, loaded.ActivationCode));
            // The settings file sits in the same folder as the database.
            Assert.Equal(Path.GetDirectoryName(SealRepository.DatabaseFilePath), Path.GetDirectoryName(AppSettingsService.SettingsFilePath));
        }
    }

    public class ActivationServiceTests : TempDataFolder
    {
        [Fact]
        public void TrialLimitsHoldAtTheirEdges()
        {
            // With no code stored, these are the trial limits. Saving is allowed while fewer than
            // 3 seals exist, and stamping is allowed while the total stays at most 100. So 99 + 1
            // = 100 passes, while 100 + 1 and 98 + 3, both 101, fail.
            Assert.True(ActivationService.CanSaveSeal(2));
            Assert.False(ActivationService.CanSaveSeal(3));
            Assert.True(ActivationService.CanStampFiles(99, 1));
            Assert.False(ActivationService.CanStampFiles(100, 1));
            Assert.False(ActivationService.CanStampFiles(98, 3));
        }

        [Fact]
        public void MalformedCodeIsRefusedAndNothingStored()
        {
            // This text does not decode to exactly 64 bytes, so IsValid fails before any signature
            // check. Activate then returns before loading or saving the settings, so no file is
            // created.
            Assert.False(ActivationService.Activate("not a code"));
            Assert.False(File.Exists(AppSettingsService.SettingsFilePath));
            Assert.False(ActivationService.IsActivated());
        }

        [Fact]
        public void WellFormedButWrongCodeIsRefusedAndNothingStored()
        {
            // This code has the right length, so it reaches signature verification, which rejects
            // it, and nothing is written to ActivationCode.
            var wrong = Convert.ToBase64String(new byte[64]);
            Assert.False(ActivationService.Activate(wrong));
            Assert.Null(AppSettingsService.Load().ActivationCode);
            Assert.False(ActivationService.IsActivated());
        }

        [Fact]
        public void StoredCodeIsVerifiedAgainSoAnEditedFileDoesNotActivate()
        {
            var random = new byte[64];
            Random.Shared.NextBytes(random);
            // The code is written straight into the settings without going through Activate.
            // IsActivated verifies the stored code on every call, so it still reports false and
            // the trial limit of 3 seals still applies.
            AppSettingsService.Save(new AppSettings { ActivationCode = Convert.ToBase64String(random) });

            Assert.False(ActivationService.IsActivated());
            Assert.False(ActivationService.CanSaveSeal(3));
            // Convert.ToHexString gives upper-case digits, so the ID matches four hyphen-joined
            // groups of four upper-case hex digits.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", ActivationService.GetMachineId());
        }
    }
}

/*
 * Hosts the main dashboard, which shows seal counts and the 24 most recent stamped-file records
 * from SealRepository, loaded when the window is built and again after each tool dialog closes.
 * Each tool window opens modally with this window as owner, so the reload runs only after the
 * dialog returns and picks up whatever it saved. Context-menu handlers get the row's
 * StampedFileItemViewModel from the MenuItem's CommandParameter, resolve a path from it and pass
 * the file or folder to the shell. Deleting removes a history record and then reloads the list.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelreNex.Services;
using SelreNex.Views;

namespace SelreNex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            RefreshDashboard();
        }

        /// <summary>
        /// Rebuilds every dashboard value on each call and replaces ItemsSource with a new
        /// collection, rather than editing the old one.
        /// </summary>
        private void RefreshDashboard()
        {
            var summary = SealRepository.GetSummary();
            var stampedFiles = SealRepository.GetRecentStampedFiles(24);

            TotalSealsTextBlock.Text = summary.TotalCount.ToString();
            FavoriteSealsTextBlock.Text = summary.FavoriteCount.ToString();
            // When LatestCreatedAt is null, the text falls back to a dash instead of a formatted
            // time.
            LatestSavedTextBlock.Text = summary.LatestCreatedAt?.ToString("yyyy/MM/dd HH:mm") ?? "-";
            // The status depends only on whether the database file exists on disk, not on opening
            // it.
            DatabaseStatusTextBlock.Text = File.Exists(SealRepository.DatabaseFilePath)
                ? "データベース接続済み"
                : "データベース未作成";

            var items = stampedFiles.Select(x => new StampedFileItemViewModel(x)).ToList();
            StampedFilesListBox.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<StampedFileItemViewModel>(items);
            // The empty-state text appears only when the query returned no records.
            StampedFilesEmptyTextBlock.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenExtractAndFixSealButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the dialog closes, so the RefreshDashboard call after it
            // sees what the dialog saved. The other tool buttons below follow the same pattern.
            var window = new ExtractAndFixSealWindow { Owner = this };
            window.ShowDialog();
            RefreshDashboard();
        }

        private void OpenExcelButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ExcelProcessWindow { Owner = this };
            window.ShowDialog();
            RefreshDashboard();
        }

        private void OpenManualSealCreatorButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new ManualSealCreatorWindow { Owner = this };
            window.ShowDialog();
            RefreshDashboard();
        }

        private void OpenSealGalleryButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new SealGalleryWindow { Owner = this };
            window.ShowDialog();
            RefreshDashboard();
        }

        private void OpenSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow { Owner = this };
            settingsWindow.ShowDialog();
            RefreshDashboard();
        }

        private void OpenAboutButton_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow { Owner = this };
            aboutWindow.ShowDialog();
        }

        private void StampedFilesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no selected row, such as one on empty list space, does nothing.
            if (StampedFilesListBox.SelectedItem is not StampedFileItemViewModel item)
            {
                return;
            }

            OpenStampedFile(item);
        }

        private void OpenStampedFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The row's view model arrives through CommandParameter. Any other sender or
            // parameter, including null, makes the handler return without action.
            if (!(sender is MenuItem menuItem && menuItem.CommandParameter is StampedFileItemViewModel item))
            {
                return;
            }

            OpenStampedFile(item);
        }

        private void OpenStampedFileFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem && menuItem.CommandParameter is StampedFileItemViewModel item))
            {
                return;
            }

            // GetDirectoryName can return null, for example for a root path. A blank result and a
            // folder that no longer exists both end in the error box.
            var folderPath = Path.GetDirectoryName(item.OutputFilePath);
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                MessageBox.Show(this, "保存先フォルダーが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // UseShellExecute lets the shell open the folder in its default file browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }

        private void OpenStampedWorkbookMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem && menuItem.CommandParameter is StampedFileItemViewModel item))
            {
                return;
            }

            // If the record stored no workbook path, this is SourceFilePath (see the view model
            // constructor).
            OpenFilePath(item.StampedWorkbookPath, "押印済みExcelファイルが見つかりません。");
        }

        private void OpenOriginalExcelMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem && menuItem.CommandParameter is StampedFileItemViewModel item))
            {
                return;
            }

            OpenFilePath(item.OriginalExcelFilePath, "元のExcelファイルが見つかりません。");
        }

        private void DeleteStampedFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem && menuItem.CommandParameter is StampedFileItemViewModel item))
            {
                return;
            }

            // The confirmation text states that the file itself is kept and only the history entry
            // goes.
            var result = MessageBox.Show(
                this,
                $"「{item.FileName}」の履歴を削除しますか？\nファイル自体は削除されません。",
                "確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Deletes by record Id and then reloads, so the list drops the row.
            SealRepository.DeleteStampedFile(item.Id);
            RefreshDashboard();
        }

        /// <summary>
        /// Both the double-click and the Open menu item open the output file, not either workbook.
        /// </summary>
        private void OpenStampedFile(StampedFileItemViewModel item)
        {
            OpenFilePath(item.OutputFilePath, "対象ファイルが見つかりません。");
        }

        /// <summary>
        /// Shared by every open handler. It checks that the path names an existing file before the
        /// shell opens it with its associated application. A blank or missing path shows the
        /// caller's message as a warning instead.
        /// </summary>
        private void OpenFilePath(string path, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show(this, errorMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Read-only row projection of a StampedFileRecord for binding. Every value is computed
        /// once in the constructor.
        /// </summary>
        private sealed class StampedFileItemViewModel
        {
            public StampedFileItemViewModel(Models.StampedFileRecord record)
            {
                Id = record.Id;
                OutputFilePath = record.OutputFilePath;
                // A blank OriginalExcelFilePath or StampedWorkbookPath falls back to
                // SourceFilePath, so both workbook menu items still have a target.
                OriginalExcelFilePath = string.IsNullOrWhiteSpace(record.OriginalExcelFilePath)
                    ? record.SourceFilePath
                    : record.OriginalExcelFilePath;
                StampedWorkbookPath = string.IsNullOrWhiteSpace(record.StampedWorkbookPath)
                    ? record.SourceFilePath
                    : record.StampedWorkbookPath;
                // The display name drops both folder and extension; the icon below carries the
                // type instead.
                FileName = Path.GetFileNameWithoutExtension(record.OutputFilePath);
                IconGlyph = GetIconGlyph(record.OutputFilePath);
                // The embedded newline puts the date on the first line and the time on the second.
                CreatedAtText = record.CreatedAt.ToString("yyyy/MM/dd\nHH:mm");
            }

            public long Id { get; }
            public string OutputFilePath { get; }
            public string OriginalExcelFilePath { get; }
            public string StampedWorkbookPath { get; }
            public string FileName { get; }
            public string IconGlyph { get; }
            public string CreatedAtText { get; }

            private static string GetIconGlyph(string path)
            {
                // Lower-casing makes the match case-insensitive, so ".PDF" gets the document
                // glyph. An empty extension falls to the default glyph.
                var extension = Path.GetExtension(path).ToLowerInvariant();
                return extension switch
                {
                    ".pdf" => "📄",
                    ".xlsx" or ".xls" => "📊",
                    _ => "🗎"
                };
            }
        }
    }
}

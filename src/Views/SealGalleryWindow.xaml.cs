/*
 * Shows the saved seals as a searchable gallery, either for browsing or as a dialog that returns
 * one chosen seal. LoadSeals reads records from SealRepository in the chosen sort order and wraps
 * each one in an immutable view model, held in _allItems. ApplyFilter then narrows that list by
 * keyword, source type and favorite flag, and gives the same collection to both the list view and
 * the thumbnail view. Any change made through the repository, such as toggling a favorite or
 * deleting, is followed by a full LoadSeals, so the display is always rebuilt from stored data.
 */
using SelreNex.Models;
using SelreNex.Services;
using Microsoft.Win32;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WPoint = System.Windows.Point;

namespace SelreNex.Views
{
    public partial class SealGalleryWindow : Window
    {
        /// <summary>
        /// Every record loaded by the last LoadSeals, before filtering; ApplyFilter always starts
        /// from this full list.
        /// </summary>
        private List<SealGalleryItemViewModel> _allItems = new();
        /// <summary>
        /// Stays true until the constructor has finished ConfigureForMode, so ApplyFilter ignores
        /// change events raised while InitializeComponent is still building controls.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Read-only snapshot of one record with its display strings worked out in advance; to show
        /// a change, it is rebuilt from the repository rather than edited.
        /// </summary>
        private sealed class SealGalleryItemViewModel
        {
            public SealGalleryItemViewModel(SavedSealRecord record)
            {
                Id = record.Id;
                Name = record.Name;
                // Favorites get a star prefix in the shown name, while Name keeps the bare text
                // for dialogs and results.
                NameDisplay = record.IsFavorite ? "★ " + record.Name : record.Name;
                ImagePath = record.ImagePath;
                SourceType = record.SourceType;
                IsFavorite = record.IsFavorite;

                SourceTypeText = "作成方法: " + record.SourceType;
                SealTextText = "印章文字: " + (string.IsNullOrWhiteSpace(record.SealText) ? "-" : record.SealText);
                ShapeText = "形状: " + GetShapeText(record.Shape);
                FontText = "フォント: " + (string.IsNullOrWhiteSpace(record.FontFamilyName) ? "-" : record.FontFamilyName);
                CreatedAtText = $"保存日時: {record.CreatedAt:yyyy/MM/dd HH:mm:ss}";
                // One space-joined string over every searchable field, so ApplyFilter can match a
                // keyword against all of them with a single Contains; the shape is included by its
                // display label, not its stored key.
                SearchText = string.Join(" ", new[]
                {
                    record.Name,
                    record.SourceType,
                    record.SealText ?? string.Empty,
                    GetShapeText(record.Shape),
                    record.FontFamilyName ?? string.Empty,
                    record.ImagePath
                });

                PreviewImage = LoadPreview(record.ImagePath);
            }

            public long Id { get; }
            public string Name { get; }
            public string NameDisplay { get; }
            public string ImagePath { get; }
            public string SourceType { get; }
            public bool IsFavorite { get; }
            public string SourceTypeText { get; }
            public string SealTextText { get; }
            public string ShapeText { get; }
            public string FontText { get; }
            public string CreatedAtText { get; }
            public string SearchText { get; }
            public BitmapImage? PreviewImage { get; }

            private static BitmapImage? LoadPreview(string path)
            {
                // A missing or unreadable image gives a null preview, so the frame shows empty
                // instead of failing while the gallery loads.
                if (!File.Exists(path)) return null;

                try
                {
                    // OnLoad reads the whole file at EndInit so the file is not held open
                    // afterwards, and Freeze makes the bitmap immutable so it can be shared
                    // freely.
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(path, UriKind.Absolute);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Turns the three known shape keys into display labels; an unknown key is shown
            /// unchanged and an empty or null one as "-" (for example "Star" stays "Star").
            /// </summary>
            private static string GetShapeText(string shape)
            {
                return shape switch
                {
                    "Circle" => "円形",
                    "Square" => "方形",
                    "Ellipse" => "楕円形",
                    _ => string.IsNullOrEmpty(shape) ? "-" : shape
                };
            }
        }

        /// <summary>
        /// Set once by the constructor: true makes the window act as a picker that sets the
        /// Selected* properties and closes instead of opening the Excel window.
        /// </summary>
        private readonly bool _selectionMode;

        /// <summary>
        /// Opens in browse mode.
        /// </summary>
        public SealGalleryWindow()
            : this(selectionMode: false)
        {
        }

        public SealGalleryWindow(bool selectionMode)
        {
            _selectionMode = selectionMode;
            InitializeComponent();
            ConfigureForMode();
            _isInitializing = false;
            // Runs after _isInitializing is cleared, so this first load actually fills the views.
            LoadSeals();
        }

        public string? SelectedSealImagePath { get; private set; }
        public string? SelectedSealName { get; private set; }

        /// <summary>
        /// The two views share one collection but keep separate selections, so the current item is
        /// read from whichever tab is showing (index 1 is the thumbnail tab).
        /// </summary>
        private SealGalleryItemViewModel? SelectedItem
        {
            get
            {
                if (ViewModeTabControl.SelectedIndex == 1)
                {
                    return SealThumbnailListBox.SelectedItem as SealGalleryItemViewModel;
                }

                return SealListView.SelectedItem as SealGalleryItemViewModel;
            }
        }

        private void ConfigureForMode()
        {
            if (!_selectionMode) return;

            Title = "印章を選択";
            RefreshButton.Content = "再読み込み";
            UseInExcelButton.Content = "この印章を選択";
        }

        private void LoadSeals()
        {
            // Any sort tag other than "Asc", or no selection at all, loads in descending order.
            var ascending = (SortOrderComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Asc";
            _allItems = SealRepository.GetAll(ascending)
                .Select(x => new SealGalleryItemViewModel(x))
                .ToList();
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Besides the initialization flag, the null checks cover events that fire before the
            // named controls have been assigned.
            if (_isInitializing || SealListView == null || SealThumbnailListBox == null || EmptyTextBlock == null)
            {
                return;
            }

            var keyword = SearchTextBox?.Text?.Trim() ?? string.Empty;
            var sourceType = (SourceTypeFilterComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
            var favoriteOnly = FavoriteOnlyCheckBox?.IsChecked == true;

            // An empty or blank keyword passes everything; otherwise the match is
            // case-insensitive. The source filter maps the "Manual" and "Extract" tags to the
            // fixed source-type strings stored on records, and any other tag passes all.
            var filtered = _allItems
                .Where(x => string.IsNullOrWhiteSpace(keyword)
                    || x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || x.ImagePath.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || x.SearchText.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .Where(x => sourceType switch
                {
                    "Manual" => x.SourceType == "手動作成",
                    "Extract" => x.SourceType == "抽出",
                    _ => true
                })
                .Where(x => !favoriteOnly || x.IsFavorite)
                .ToList();

            // A new collection on each call replaces both ItemsSource values, which also clears
            // any current selection.
            var observable = new ObservableCollection<SealGalleryItemViewModel>(filtered);
            SealListView.ItemsSource = observable;
            SealThumbnailListBox.ItemsSource = observable;
            EmptyTextBlock.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadSeals();
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void SourceTypeFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void SortOrderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before the window has loaded, the constructor's own LoadSeals covers the first load,
            // so events raised during setup do not query the repository again.
            if (!IsLoaded) return;
            LoadSeals();
        }

        private void FavoriteOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Each reset may trigger its own handler; the final LoadSeals makes sure the list is
        /// reloaded even when none of the controls actually changed.
        /// </summary>
        private void ClearFilterButton_Click(object sender, RoutedEventArgs e)
        {
            SearchTextBox.Text = string.Empty;
            SourceTypeFilterComboBox.SelectedIndex = 0;
            SortOrderComboBox.SelectedIndex = 0;
            FavoriteOnlyCheckBox.IsChecked = false;
            LoadSeals();
        }

        private void UseInExcelButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(this, "対象の印章を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!File.Exists(SelectedItem.ImagePath))
            {
                MessageBox.Show(this, "画像ファイルが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult closes a window shown with ShowDialog and hands true to the
            // caller, which then reads the two Selected* properties.
            if (_selectionMode)
            {
                SelectedSealImagePath = SelectedItem.ImagePath;
                SelectedSealName = SelectedItem.Name;
                DialogResult = true;
                return;
            }

            var window = new ExcelProcessWindow(SelectedItem.ImagePath, SelectedItem.Name)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        private void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(this, "対象の印章を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!File.Exists(SelectedItem.ImagePath))
            {
                MessageBox.Show(this, "画像ファイルが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // UseShellExecute lets the shell open the image with its associated program rather
            // than running it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = SelectedItem.ImagePath,
                UseShellExecute = true
            });
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(this, "対象の印章を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var folder = Path.GetDirectoryName(SelectedItem.ImagePath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show(this, "保存先フォルダーが見つかりません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }

        private void ToggleFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(this, "対象の印章を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The view model cannot change, so the new flag is written to the repository and the
            // list reloaded to refresh the star and the favorite filter.
            SealRepository.SetFavorite(SelectedItem.Id, !SelectedItem.IsFavorite);
            LoadSeals();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
            {
                MessageBox.Show(this, "対象の印章を選択してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                this,
                "「" + SelectedItem.Name + "」を一覧から削除しますか？" + "\n画像ファイル自体は削除されません。",
                "確認",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // The confirmation text tells the user that only the gallery entry goes and the image
            // file stays on disk.
            SealRepository.Delete(SelectedItem.Id);
            LoadSeals();
        }

        /// <summary>
        /// A double-click picks the item in selection mode and opens its image otherwise, using the
        /// same checks as the buttons.
        /// </summary>
        private void OpenItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_selectionMode)
            {
                UseInExcelButton_Click(sender, e);
                return;
            }

            OpenFileButton_Click(sender, e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

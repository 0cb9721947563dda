/*
 * Edits the stored application settings: it loads them into the form, checks the numeric inputs,
 * and writes them back through AppSettingsService. Values not shown on this form are kept, because
 * Save receives the same loaded object with only the edited properties changed.
 */
using SelreNex.Models;
using SelreNex.Services;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelreNex.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Holds the object returned by Load, so properties this form does not touch are saved back
        /// unchanged.
        /// </summary>
        private AppSettings _settings = new();

        public SettingsWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void LoadSettings()
        {
            _settings = AppSettingsService.Load();
            // Numbers are written with the invariant culture so that SaveButton_Click, which
            // parses with the same culture, reads them back the same way.
            ExcelPreviewRenderWidthTextBox.Text = _settings.ExcelPreviewRenderWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ExcelSealWidthTextBox.Text = _settings.ExcelSealWidthPoints.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ExcelSealHeightTextBox.Text = _settings.ExcelSealHeightPoints.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ShowExcelDuringExportCheckBox.IsChecked = _settings.ShowExcelDuringPdfExport;
            SettingsPathTextBlock.Text = AppSettingsService.SettingsFilePath;

            // Selects the font item whose Tag matches the stored family name, ignoring case; if
            // none matches, the first item is chosen.
            foreach (var item in DefaultFontComboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), _settings.DefaultSealFontFamily, StringComparison.OrdinalIgnoreCase))
                {
                    DefaultFontComboBox.SelectedItem = item;
                    break;
                }
            }

            if (DefaultFontComboBox.SelectedIndex < 0)
            {
                DefaultFontComboBox.SelectedIndex = 0;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The render width must be a whole number of at least 300: "299" or "300.5" is
            // rejected, "300" is accepted.
            if (!int.TryParse(ExcelPreviewRenderWidthTextBox.Text, out var renderWidth) || renderWidth < 300)
            {
                MessageBox.Show(this, "Excelプレビュー解像度には 300 以上の整数を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsed with the invariant culture, as the boxes are filled, so "." is always the
            // decimal point. Zero and negative sizes are rejected.
            if (!double.TryParse(ExcelSealWidthTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sealWidth) || sealWidth <= 0)
            {
                MessageBox.Show(this, "Excel印章の幅には 0 より大きい数値を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!double.TryParse(ExcelSealHeightTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var sealHeight) || sealHeight <= 0)
            {
                MessageBox.Show(this, "Excel印章の高さには 0 より大きい数値を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These assignments happen only after all three checks pass, so a rejected input
            // leaves _settings as it was and nothing is saved.
            _settings.ExcelPreviewRenderWidth = renderWidth;
            _settings.ExcelSealWidthPoints = sealWidth;
            _settings.ExcelSealHeightPoints = sealHeight;
            _settings.ShowExcelDuringPdfExport = ShowExcelDuringExportCheckBox.IsChecked == true;
            // Falls back to "Yu Mincho" when no item with a Tag is selected.
            _settings.DefaultSealFontFamily = (DefaultFontComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Yu Mincho";

            AppSettingsService.Save(_settings);
            MessageBox.Show(this, "設定を保存しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

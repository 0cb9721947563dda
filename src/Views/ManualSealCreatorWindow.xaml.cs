/*
 * Builds a red seal image (circle, square or ellipse with text) in a preview canvas, lets the user
 * tune it, then saves it as PNG or JPEG and records it in the seal repository. Every control
 * handler copies its value into the shared `_config` and calls `UpdatePreview`, which clears the
 * canvas and rebuilds the whole seal. A shape factory draws the outline in a Grid, and
 * `AddTextToSeal` picks a text layout that adds overlapping children to that Grid. `_currentSeal`
 * holds the last built element, which `SaveButton_Click` renders to a bitmap and writes to disk
 * before adding a repository record.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using SelreNex.Models;
using SelreNex.Services;

namespace SelreNex.Views
{
    public partial class ManualSealCreatorWindow : Window
    {
        /// <summary>
        /// Single mutable settings object read by every builder method; handlers write to it and
        /// `UpdatePreview` reads it, so the preview always reflects the latest control values.
        /// </summary>
        private SealConfiguration _config = new();
        /// <summary>
        /// Last seal element placed on the canvas; saving is refused while it is null, and
        /// `ClearButton_Click` resets it.
        /// </summary>
        private UIElement? _currentSeal;

        public ManualSealCreatorWindow()
        {
            var appSettings = AppSettingsService.Load();
            // The saved default font is put into the config before `InitializeComponent`, so the
            // combo box search below can match against it.
            _config.FontFamilyName = appSettings.DefaultSealFontFamily;

            InitializeComponent();

            // Selects the combo item whose Tag matches the default font, ignoring case; for
            // example a Tag of "yu mincho" matches "Yu Mincho".
            foreach (var item in FontFamilyComboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), _config.FontFamilyName, StringComparison.OrdinalIgnoreCase))
                {
                    FontFamilyComboBox.SelectedItem = item;
                    break;
                }
            }

            // When no item matched, SelectedIndex is still -1 and the first item is chosen
            // instead; the selection change runs the font handler, which overwrites
            // `FontFamilyName` with that item's value.
            FontFamilyComboBox.SelectedIndex = FontFamilyComboBox.SelectedIndex < 0 ? 0 : FontFamilyComboBox.SelectedIndex;
            UpdatePreview();
        }

        /// <summary>
        /// Controls are null-checked here and in the other handlers because these events can fire
        /// while `InitializeComponent` is still building the tree.
        /// </summary>
        private void FontFamilyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FontFamilyComboBox?.SelectedItem is ComboBoxItem item)
            {
                // Font name falls back from the item's Tag to its Content, then to "Yu Mincho"
                // when both are null.
                _config.FontFamilyName = item.Tag?.ToString() ?? item.Content?.ToString() ?? "Yu Mincho";
                UpdatePreview();
            }
        }

        private void SealTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SealTypeComboBox != null && SealTypeComboBox.SelectedIndex >= 0)
            {
                // The combo index is cast straight to the enum, so the item order in the combo box
                // must match the `SealType` member order.
                _config.SealType = (SealType)SealTypeComboBox.SelectedIndex;
                UpdatePreview();
            }
        }

        private void ShapeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ShapeComboBox.SelectedIndex >= 0)
            {
                // Index-to-enum cast again: shape items must be listed in `SealShape` order.
                _config.Shape = (SealShape)ShapeComboBox.SelectedIndex;

                // サイズパネルの表示切り替え
                if (CircleSizePanel != null && RectangleSizePanel != null)
                {
                    // Circle uses the single Size slider, while the other shapes use the Width and
                    // Height sliders, so only the matching panel is shown.
                    if (_config.Shape == SealShape.Circle)
                    {
                        CircleSizePanel.Visibility = Visibility.Visible;
                        RectangleSizePanel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        CircleSizePanel.Visibility = Visibility.Collapsed;
                        RectangleSizePanel.Visibility = Visibility.Visible;
                    }
                }

                // 円形以外では円周配置を無効化
                if (LayoutComboBox != null && _config.Shape != SealShape.Circle && _config.Layout == TextLayout.Circular)
                {
                    // Setting SelectedIndex to 0 raises the layout handler, which sets Layout to
                    // `(TextLayout)0` and redraws; the preview is then redrawn once more below
                    // with the new shape.
                    _config.Layout = TextLayout.Horizontal;
                    LayoutComboBox.SelectedIndex = 0;
                }

                UpdatePreview();
            }
        }

        private void SealTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SealTextBox != null)
            {
                _config.Text = SealTextBox.Text;
                UpdatePreview();
            }
        }

        private void LayoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LayoutComboBox != null && LayoutComboBox.SelectedIndex >= 0)
            {
                // Layout combo items must follow the `TextLayout` enum order, and index 0 must be
                // Horizontal, since the reset code below relies on that pairing.
                _config.Layout = (TextLayout)LayoutComboBox.SelectedIndex;

                // 円周配置の場合は円形のみ
                if (_config.Layout == TextLayout.Circular && _config.Shape != SealShape.Circle)
                {
                    // Circular layout with a non-circle shape is rejected with a warning and the
                    // layout is reset to Horizontal; the reset selection re-enters this handler,
                    // which redraws, so this call returns without redrawing again.
                    MessageBox.Show("円周配置は円形印章でのみ使用できます。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LayoutComboBox.SelectedIndex = 0;
                    _config.Layout = TextLayout.Horizontal;
                    return;
                }

                UpdatePreview();
            }
        }

        private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FontSizeSlider != null)
            {
                // The slider value is a multiplier on the base font size computed in
                // `AddTextToSeal`.
                _config.FontSizeScale = FontSizeSlider.Value;
                UpdatePreview();
            }
        }

        private void SizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SizeSlider != null)
            {
                // The cast truncates toward zero, so a slider value of 120.7 becomes a 120-unit
                // seal.
                _config.Size = (int)SizeSlider.Value;
                UpdatePreview();
            }
        }

        private void WidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WidthSlider != null)
            {
                _config.Width = (int)WidthSlider.Value;
                UpdatePreview();
            }
        }

        private void HeightSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (HeightSlider != null)
            {
                _config.Height = (int)HeightSlider.Value;
                UpdatePreview();
            }
        }

        private void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
            // The handlers also keep `_currentSeal` updated, but this button is what enables
            // saving.
            SaveButton.IsEnabled = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing empties the canvas and drops `_currentSeal`, so a save attempt hits the
            // "generate first" message until a seal is built again.
            PreviewCanvas.Children.Clear();
            _currentSeal = null;
            SaveButton.IsEnabled = false;
        }

        private void UpdatePreview()
        {
            if (PreviewCanvas == null) return;

            // The canvas is emptied before each rebuild so only one seal is ever shown.
            PreviewCanvas.Children.Clear();

            try
            {
                // Unknown shape values fall through to the circle builder.
                UIElement seal = _config.Shape switch
                {
                    SealShape.Circle => CreateCircleSeal(),
                    SealShape.Square => CreateSquareSeal(),
                    SealShape.Ellipse => CreateEllipseSeal(),
                    _ => CreateCircleSeal()
                };

                _currentSeal = seal;
                PreviewCanvas.Children.Add(seal);
            }
            catch (Exception ex)
            {
                // If building throws, the error is shown and the canvas stays empty, because it
                // was cleared before the attempt.
                MessageBox.Show($"印章生成エラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private UIElement CreateCircleSeal()
        {
            // Outline and text are children of the same single-cell Grid, so they overlap and the
            // text sits centered inside the ring.
            var grid = new Grid
            {
                Width = _config.Size,
                Height = _config.Size
            };

            var circle = new System.Windows.Shapes.Ellipse
            {
                Width = _config.Size,
                Height = _config.Size,
                Stroke = Brushes.Red,
                StrokeThickness = 3,
                Fill = Brushes.Transparent
            };
            grid.Children.Add(circle);

            // テキスト追加
            if (!string.IsNullOrWhiteSpace(_config.Text))
            {
                // Empty or whitespace-only text skips text placement, which also keeps
                // `AddCircularText` from dividing 360 by a length of zero.
                AddTextToSeal(grid, _config.Size, _config.Size);
            }

            return grid;
        }

        private void AddTextToSeal(Grid grid, double width, double height)
        {
            // Base font size is 20% of the shorter side times the slider scale; for example a
            // 150×100 seal with scale 1.0 gives 100 × 0.2 × 1.0 = 20.
            var fontSize = Math.Min(width, height) * 0.2 * _config.FontSizeScale;

            switch (_config.Layout)
            {
                case TextLayout.Horizontal:
                    AddHorizontalText(grid, fontSize);
                    break;
                case TextLayout.Vertical:
                    AddVerticalText(grid, fontSize);
                    break;
                case TextLayout.Circular:
                    // Circular text is only drawn on circles; any other shape falls back to
                    // horizontal text even if the config still says Circular.
                    if (_config.Shape == SealShape.Circle)
                    {
                        AddCircularText(grid, fontSize);
                    }
                    else
                    {
                        AddHorizontalText(grid, fontSize);
                    }
                    break;
                case TextLayout.TwoLines:
                    AddTwoLinesText(grid, fontSize);
                    break;
                default:
                    AddHorizontalText(grid, fontSize);
                    break;
            }
        }

        private void AddHorizontalText(Grid grid, double fontSize)
        {
            var textBlock = new TextBlock
            {
                Text = _config.Text,
                FontFamily = new FontFamily(_config.FontFamilyName),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Red,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            grid.Children.Add(textBlock);
        }

        private void AddVerticalText(Grid grid, double fontSize)
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Each character gets its own TextBlock stacked top to bottom, giving a vertical
            // column; a 2-unit top and bottom margin spaces the characters.
            foreach (char c in _config.Text)
            {
                var textBlock = new TextBlock
                {
                    Text = c.ToString(),
                    FontFamily = new FontFamily(_config.FontFamilyName),
                    FontSize = fontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Red,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                stackPanel.Children.Add(textBlock);
            }

            grid.Children.Add(stackPanel);
        }

        private void AddCircularText(Grid grid, double fontSize)
        {
            // 簡易的な円周配置（各文字を個別に配置）
            var radius = _config.Size * 0.35;
            // Text is known to be non-empty here because `AddTextToSeal` is only reached when it
            // has visible characters, so charCount is at least 1.
            var charCount = _config.Text.Length;
            var startAngle = -90; // 12時方向から開始
            // Characters are spread evenly around the whole circle starting at 12 o'clock; with 4
            // characters the step is 90° and the angles are -90, 0, 90 and 180.
            var angleStep = 360.0 / charCount;

            for (int i = 0; i < charCount; i++)
            {
                var angle = startAngle + angleStep * i;
                var radians = angle * Math.PI / 180;

                var textBlock = new TextBlock
                {
                    Text = _config.Text[i].ToString(),
                    FontFamily = new FontFamily(_config.FontFamilyName),
                    FontSize = fontSize * 0.8,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Red,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                // Rotating by angle + 90 turns each glyph so its top faces outward; the first
                // character at -90° gets 0° and stays upright.
                textBlock.RenderTransform = new RotateTransform(angle + 90);

                // 円周上の位置計算
                var x = _config.Size / 2 + radius * Math.Cos(radians) - fontSize * 0.4;
                var y = _config.Size / 2 + radius * Math.Sin(radians) - fontSize * 0.4;

                Canvas.SetLeft(textBlock, x);
                Canvas.SetTop(textBlock, y);

                // Each character gets its own full-size Canvas laid over the Grid, so Canvas.Left
                // and Canvas.Top are measured from the seal's top-left corner.
                var canvas = new Canvas
                {
                    Width = _config.Size,
                    Height = _config.Size
                };
                canvas.Children.Add(textBlock);
                grid.Children.Add(canvas);
            }
        }

        private void AddTwoLinesText(Grid grid, double fontSize)
        {
            // 文字列を2行に分割
            var lines = SplitTextForTwoLines(_config.Text);

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            foreach (string line in lines)
            {
                // Blank lines from the split are skipped so they take no vertical space.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var textBlock = new TextBlock
                    {
                        Text = line,
                        FontFamily = new FontFamily(_config.FontFamilyName),
                        FontSize = fontSize * 0.8,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.Red,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 3, 0, 3)
                    };
                    stackPanel.Children.Add(textBlock);
                }
            }

            grid.Children.Add(stackPanel);
        }

        private string[] SplitTextForTwoLines(string text)
        {
            // Texts of two characters or fewer stay on one line.
            if (text.Length <= 2)
            {
                return new[] { text };
            }

            // 単純に2分割
            int mid = text.Length / 2;
            return new[]
            {
                text.Substring(0, mid),
                text.Substring(mid)
            };
        }

        private UIElement CreateSquareSeal()
        {
            var grid = new Grid
            {
                Width = _config.Width,
                Height = _config.Height
            };

            var rectangle = new System.Windows.Shapes.Rectangle
            {
                Width = _config.Width,
                Height = _config.Height,
                Stroke = Brushes.Red,
                StrokeThickness = 3,
                Fill = Brushes.Transparent
            };
            grid.Children.Add(rectangle);

            if (!string.IsNullOrWhiteSpace(_config.Text))
            {
                AddTextToSeal(grid, _config.Width, _config.Height);
            }

            return grid;
        }

        private UIElement CreateEllipseSeal()
        {
            var grid = new Grid
            {
                Width = _config.Width,
                Height = _config.Height
            };

            var ellipse = new System.Windows.Shapes.Ellipse
            {
                Width = _config.Width,
                Height = _config.Height,
                Stroke = Brushes.Red,
                StrokeThickness = 3,
                Fill = Brushes.Transparent
            };
            grid.Children.Add(ellipse);

            if (!string.IsNullOrWhiteSpace(_config.Text))
            {
                AddTextToSeal(grid, _config.Width, _config.Height);
            }

            return grid;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentSeal == null)
            {
                MessageBox.Show("先に印章を生成してください。", "通知", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The saved-seal count from the repository is checked before the file dialog opens, so
            // a refused save never asks for a path.
            if (!ActivationService.CanSaveSeal(SealRepository.GetSavedSealCount()))
            {
                MessageBox.Show($"制限版では印章の保存は最大 {3} 件までです。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG画像|*.png|JPEG画像|*.jpg|すべてのファイル|*.*",
                DefaultExt = "png",
                FileName = $"印章_{DateTime.Now:yyyyMMddHHmmss}.png"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // The image is written first; if that throws, the catch shows the error and no
                    // repository record is added.
                    SaveUIElementAsImage(_currentSeal, dialog.FileName);
                    SealRepository.Save(new SavedSealRecord
                    {
                        Name = Path.GetFileNameWithoutExtension(dialog.FileName),
                        SourceType = "手動作成",
                        ImagePath = dialog.FileName,
                        SealText = _config.Text,
                        Shape = _config.Shape.ToString(),
                        FontFamilyName = _config.FontFamilyName,
                        CreatedAt = DateTime.Now,
                        IsFavorite = false
                    });
                    MessageBox.Show("印章の保存が完了しました！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"保存失敗: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void SaveUIElementAsImage(UIElement element, string filename)
        {
            // Size comes from the element's laid-out ActualWidth and ActualHeight; `_config.Size`
            // is used only if the element is not a FrameworkElement.
            var width = (element as FrameworkElement)?.ActualWidth ?? _config.Size;
            var height = (element as FrameworkElement)?.ActualHeight ?? _config.Size;

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the
            // on-screen size, and Pbgra32 keeps transparency for PNG output.
            var renderBitmap = new RenderTargetBitmap(
                (int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            renderBitmap.Render(element);

            BitmapEncoder encoder;
            // The extension check is case-insensitive through ToLower, so ".JPG" and ".jpeg" also
            // choose JPEG; any other extension is written as PNG.
            if (filename.ToLower().EndsWith(".jpg") || filename.ToLower().EndsWith(".jpeg"))
            {
                encoder = new JpegBitmapEncoder();
                // JPEG keeps no alpha, so the render is laid on white first. Its transparent
                // pixels would otherwise turn black.
                var whiteBackground = new DrawingVisual();
                using (var context = whiteBackground.RenderOpen())
                {
                    var bounds = new Rect(0, 0, renderBitmap.Width, renderBitmap.Height);
                    context.DrawRectangle(Brushes.White, null, bounds);
                    context.DrawImage(renderBitmap, bounds);
                }
                // A fresh bitmap with the same pixel size receives the white-backed drawing, and
                // it replaces the transparent render before encoding.
                renderBitmap = new RenderTargetBitmap(renderBitmap.PixelWidth, renderBitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                renderBitmap.Render(whiteBackground);
            }
            else
            {
                encoder = new PngBitmapEncoder();
            }

            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // FileMode.Create overwrites an existing file at that path.
            using (var fileStream = new System.IO.FileStream(filename, System.IO.FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }
    }
}

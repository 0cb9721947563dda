/*
 * Builds a stamp image from a photo or scan in four steps: mask reddish pixels, add Canny edges,
 * close gaps with a morphology pass, then keep the bounding box of the largest outer contour as a
 * red-on-transparent PNG. ProcessSeal does this work for two callers: the live preview and the
 * button that writes the file and records it in SealRepository. Both callers read slider values on
 * the UI thread before handing off to Task.Run. A single flag stops live previews from running
 * over each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using SelreNex.Services;
using SelreNex.Models;

namespace SelreNex.Views;

public partial class ExtractAndFixSealWindow : System.Windows.Window
{
    /// <summary>
    /// Set and cleared only on the UI thread around the awaited preview work. A slider change that
    /// arrives while a preview runs is dropped, not queued.
    /// </summary>
    private bool _isProcessingPreview = false;

    public ExtractAndFixSealWindow()
    {
        InitializeComponent();
    }

    private void BrowseInput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "入力画像を選択",
            Filter = "画像ファイル|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|すべてのファイル|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            InputPathTextBox.Text = dialog.FileName;
            string dir = Path.GetDirectoryName(dialog.FileName) ?? "";
            string filename = Path.GetFileNameWithoutExtension(dialog.FileName);
            // Suggests a sibling output path, e.g. C:\a\stamp.jpg becomes C:\a\stamp_seal.png.
            OutputPathTextBox.Text = Path.Combine(dir, filename + "_seal.png");
            
            if (AutoPreviewCheckBox?.IsChecked == true)
            {
                // Not awaited; UpdatePreviewAsync swallows its own errors, so nothing escapes from
                // here.
                _ = UpdatePreviewAsync();
            }
        }
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "出力ファイルを指定",
            Filter = "PNG イメージ|*.png",
            DefaultExt = "png",
            FileName = OutputPathTextBox.Text
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputPathTextBox.Text = dialog.FileName;
        }
    }

    private async void ProcessButton_Click(object sender, RoutedEventArgs e)
    {
        string input = InputPathTextBox.Text;
        string output = OutputPathTextBox.Text;

        // --- 制限版チェック ---
        if (!ActivationService.CanSaveSeal(SealRepository.GetSavedSealCount()))
        {
            MessageBox.Show(this, "制限版では印章の保存は最大 3 件までです。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
        {
            MessageBox.Show(this, "有効な入力画像を指定してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(output))
        {
            MessageBox.Show(this, "有効な出力パスを指定してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            ProcessButton.IsEnabled = false;
            ProcessButton.Content = "処理中...";

            // Slider values are read here because WPF controls cannot be touched from inside
            // Task.Run.
            int sensitivity = (int)SensitivitySlider.Value;
            int repair = (int)RepairSlider.Value;

            await Task.Run(() =>
            {
                using var resultMat = ProcessSeal(input, sensitivity, repair);
                if (resultMat != null && !resultMat.Empty())
                {
                    if (!Cv2.ImWrite(output, resultMat))
                    {
                        // Exceptions thrown inside Task.Run come back through the await and reach
                        // the catch below, which shows their message.
                        throw new Exception("印鑑画像の保存に失敗しました。");
                    }
                }
                else
                {
                    throw new Exception("印鑑の抽出に失敗しました。");
                }
            });

            // The record is saved only after ImWrite has succeeded, so a failed run never adds an
            // entry.
            LoadPreview(output);
            // --- 印章保存 ---
            SealRepository.Save(new SavedSealRecord
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(output),
                SourceType = "抽出",
                ImagePath = output,
                CreatedAt = System.DateTime.Now
            });
            MessageBox.Show(this, "処理が完了しました。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "処理中にエラーが発生しました: " + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ProcessButton.IsEnabled = true;
            ProcessButton.Content = "処理実行";
        }
    }

    private void LoadPreview(string path)
    {
        try
        {
            if (!File.Exists(path)) return;

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open; Freeze
            // then makes the bitmap read-only. Any failure leaves the old preview in place.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();

            PreviewImage.Source = bitmap;
        }
        catch (Exception) { }
    }

    private async void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guarded against null because the event can fire while the XAML is still loading, before
        // these labels exist.
        if (SensitivityValueLabel != null) SensitivityValueLabel.Text = SensitivitySlider.Value.ToString("F0");
        if (RepairValueLabel != null) RepairValueLabel.Text = RepairSlider.Value.ToString("F0");

        if (AutoPreviewCheckBox?.IsChecked == true && !string.IsNullOrEmpty(InputPathTextBox.Text))
        {
            await UpdatePreviewAsync();
        }
    }

    private async Task UpdatePreviewAsync()
    {
        if (_isProcessingPreview) return;
        _isProcessingPreview = true;
        try
        {
            string inputPath = InputPathTextBox.Text;
            int sensitivity = (int)SensitivitySlider.Value;
            int repair = (int)RepairSlider.Value;

            // The BitmapSource is frozen on the worker thread so that the UI thread is allowed to
            // use it.
            var bitmap = await Task.Run(() =>
            {
                using var resultMat = ProcessSeal(inputPath, sensitivity, repair);
                if (resultMat == null || resultMat.Empty()) return null;
                var b = resultMat.ToBitmapSource();
                b.Freeze();
                return b;
            });

            if (bitmap != null)
            {
                PreviewImage.Source = bitmap;
            }
        }
        catch (Exception) { }
        finally { _isProcessingPreview = false; }
    }

    /// <summary>
    /// Returns null for a missing or unreadable file or when no contour is found; otherwise the
    /// caller owns the returned Mat and must dispose it.
    /// </summary>
    private Mat? ProcessSeal(string path, int sensitivity, int repair)
    {
        if (!File.Exists(path)) return null;
        using var original = Cv2.ImRead(path, ImreadModes.Color);
        if (original.Empty()) return null;

        // 1. 事前調整: コントラスト・明度を上げ、かすれを補正
        using var preAdjust = new Mat();
        // Each channel becomes value*1.2+20, saturated at 255: 100 becomes 140, and 200 becomes
        // 260, which is clipped to 255.
        Cv2.ConvertScaleAbs(original, preAdjust, 1.2, 20);

        using var hsv = new Mat();
        Cv2.CvtColor(preAdjust, hsv, ColorConversionCodes.BGR2HSV);

        // Red color range for HSV (2 ranges for red)
        int satThresh = Math.Max(5, 60 - sensitivity);
        using var mask1 = new Mat();
        using var mask2 = new Mat();
        // Red wraps around OpenCV's 0–180 hue circle, so it is matched by two hue bands that are
        // OR-ed together.
        Cv2.InRange(hsv, new Scalar(0, satThresh, satThresh), new Scalar(15, 255, 255), mask1);
        Cv2.InRange(hsv, new Scalar(165, satThresh, satThresh), new Scalar(180, 255, 255), mask2);
        using var mask = new Mat();
        Cv2.BitwiseOr(mask1, mask2, mask);

        // Edge detection to supplement faint/missing color
        using var edges = new Mat();
        // Canny runs on the unadjusted image, and its edges are OR-ed in whatever their colour, so
        // any strong outline adds to the mask.
        Cv2.Canny(original, edges, 50, 150);
        Cv2.BitwiseOr(mask, edges, mask);

        // 2. 破線・かすれの補強
        // 膨張と収縮処理（Closing操作）で、周囲の途切れた線や微細なかすれを結合
        using var repairedMask = new Mat();
        if (repair > 0)
        {
            // The kernel grows with repair, e.g. repair 1 gives a 3×3 ellipse with 2 iterations,
            // and repair 4 gives 6×6 with 3.
            int ksize = repair + 2;
            using var kernel1 = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(ksize, ksize));
            // 繰り返し回数も増やすことで、深い切れ目のない単一の形状にする
            Cv2.MorphologyEx(mask, repairedMask, MorphTypes.Close, kernel1, iterations: repair > 3 ? 3 : 2);
        }
        else
        {
            mask.CopyTo(repairedMask);
        }

        // 3. 輪郭抽出
        Cv2.FindContours(repairedMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        // Stays null when no contour is found, so the caller reports the extraction error and
        // saves nothing.
        Mat? outputMat = null;
        if (contours.Length > 0)
        {
            // Only the contour with the largest area decides the crop.
            var largest = contours.OrderByDescending(c => Cv2.ContourArea(c)).First();
                var rect = Cv2.BoundingRect(largest);
                
                outputMat = new Mat(rect.Height, rect.Width, MatType.CV_8UC4, new Scalar(0, 0, 0, 0));
                for (int y = 0; y < rect.Height; y++)
                {
                    for (int x = 0; x < rect.Width; x++)
                    {
                        // Every mask pixel inside the crop is copied, including smaller blobs that
                        // fall within the largest contour's box.
                        if (repairedMask.At<byte>(rect.Y + y, rect.X + x) > 0)
                        {
                            // The pixel is in BGRA order, so this is opaque red; pixels left unset
                            // stay fully transparent.
                            outputMat.Set(y, x, new Vec4b(0, 0, 200, 255));
                        }
                    }
                }
        }

        return outputMat;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

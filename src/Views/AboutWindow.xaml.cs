/*
 * Shows the version, runtime, database and settings file locations and license state. For an
 * installation that is not activated, it lets the user copy the machine ID, open the license site
 * and submit an activation code. ActivationService decides the state; when it reports not
 * activated, the activation panel is shown with the machine ID filled in. Copying tries the WPF
 * clipboard first and falls back to piping the text into clip.exe. Only when both fail does an
 * error reach the user.
 */
using System.Diagnostics;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using SelreNex.Services;

namespace SelreNex.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            LoadInfo();
        }

        private void LoadInfo()
        {
            // Version is null when the assembly name carries none, and the display then falls back
            // to 1.0.0.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            VersionTextBlock.Text = $"バージョン: {version}";
            FrameworkTextBlock.Text = $"ランタイム: {RuntimeInformation.FrameworkDescription}";
            DatabasePathTextBlock.Text = $"データベース: {SealRepository.DatabaseFilePath}";
            SettingsPathTextBlock.Text = $"設定ファイル: {AppSettingsService.SettingsFilePath}";

            if (ActivationService.IsActivated())
            {
                ActivationStatusTextBlock.Text = "ライセンス: 完全版";
                ActivationPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                ActivationStatusTextBlock.Text = "ライセンス: 制限版";
                ActivationPanel.Visibility = Visibility.Visible;
                MachineIdTextBox.Text = ActivationService.GetMachineId();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CopyMachineIdButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank machine ID box means there is nothing to copy, so the click is ignored
            // without a message.
            if (string.IsNullOrWhiteSpace(MachineIdTextBox.Text))
            {
                return;
            }

            try
            {
                CopyTextToClipboard(MachineIdTextBox.Text);
                MessageBox.Show("マシンIDをコピーしました。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"マシンIDのコピーに失敗しました。\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenLicenseSiteButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://mypage.license-portal.example",
                UseShellExecute = true
            });
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming removes surrounding spaces or newlines from a pasted code before it is
            // checked and submitted.
            var code = ActivationCodeTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("アクティベーションコードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ActivationService.Activate(code))
            {
                // The panel is hidden and the status updated right away, while the message still
                // asks the user to restart the app.
                MessageBox.Show("アクティベーションに成功しました。アプリを再起動してください。", "完了", MessageBoxButton.OK, MessageBoxImage.Information);
                ActivationStatusTextBlock.Text = "ライセンス: 完全版";
                ActivationPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                MessageBox.Show("アクティベーションコードが無効です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Flush keeps the text on the clipboard after this application exits. If either call
        /// throws, clip.exe is tried. Only when that also fails is an InvalidOperationException
        /// wrapping the first error thrown to the caller.
        /// </summary>
        private static void CopyTextToClipboard(string text)
        {
            try
            {
                Clipboard.SetText(text);
                Clipboard.Flush();
            }
            catch (Exception ex)
            {
                if (TryCopyTextWithClipExe(text))
                {
                    return;
                }

                throw new InvalidOperationException($"OpenClipboard に失敗しました。{ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs clip.exe without a window and writes the text to its standard input. Closing the
        /// input signals end of data so the process can exit. A nonzero exit code gives false, and
        /// so does any exception, including clip.exe not being found.
        /// </summary>
        private static bool TryCopyTextWithClipExe(string text)
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "clip.exe",
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };

                process.Start();
                process.StandardInput.Write(text);
                process.StandardInput.Close();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }
    }
}

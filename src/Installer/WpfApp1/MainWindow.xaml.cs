/*
 * Lets the user pick a game version from a remote list and installs it into a chosen folder. The
 * version list is loaded at startup and on refresh into the string array and the combo box, in the
 * same order, so a selected index maps straight back to its raw version text. The install button
 * opens a progress window, which the install routine shares and closes on every exit path. The
 * install routine builds a download URL from the selected version, saves the zip into a Game
 * folder under the chosen path, extracts it, and can then launch the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;

namespace WpfApp1
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the current install's progress window; the install routine writes progress into it
        /// and closes it on success and on every failure.
        /// </summary>
        ProgressWindow progressWindow;
        /// <summary>
        /// Raw lines from the remote version list, in the same order as the combo box items; stays
        /// null until a fetch succeeds.
        /// </summary>
        string[] versionList;
        public MainWindow()
        {
            InitializeComponent();
            // This call is not awaited, so the constructor finishes and the window shows before
            // the version list arrives.
            RefreshVersions();

            // Expands the 32-bit Program Files variable into a full path to use as the default
            // install location.
            string programFileDir = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");

            PathTextBox.Text = programFileDir;
        }

        /// <summary>
        /// Downloads the newline-separated version list, stores it, and rebuilds the combo box from
        /// it; on a network error, timeout or non-success status it logs and returns, leaving the
        /// current list unchanged.
        /// </summary>
        private async void RefreshVersions()
        {

            HttpClient client = new HttpClient();

            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync("https://game-site.example/download/index.txt");
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {

                Console.WriteLine("Failed to get version info. " + ex.Message);

                return;
            }
            if (!response.IsSuccessStatusCode)
            {

                Console.WriteLine("Failed to get version info. Status code: " + response.StatusCode);

                return;
            }

            string content = await response.Content.ReadAsStringAsync();

            Console.WriteLine(content);

            // The items are filled in the same order as this array, which lets the install button
            // use the selected index as an array index.
            versionList = content.Split('\n');
            Versions.Items.Clear();
            for (int i = 0; i < versionList.Length; i++)
            {
                ComboBoxItem ci = new ComboBoxItem();

                ci.Content = versionList[i];
                // The check compares text, so the first entry and any entry equal to it get the
                // latest-version label and become the selection.
                if (versionList[i] == versionList[0])
                {
                    ci.Content += "（最新版）";
                    Versions.SelectedValue = ci;
                }
                Versions.Items.Add(ci);
            }
        }

        /// <summary>
        /// Runs the install in a fixed order: download, clear the target Game folder, write the
        /// zip, extract it, then delete the zip. The bar moves 0, 33, 66, 100 across these stages.
        /// Each failure sets the failure text, shows a message and closes the progress window
        /// before returning.
        /// </summary>
        private async Task Install(string from, string to)
        {

            Console.WriteLine("Installing " + from + " to " + to);

            progressWindow.InstallProgress.Value = 0;

            progressWindow.ProgressText.Content = "ダウンロード中... " + from;

            HttpClient client = new HttpClient();

            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(from);
            } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {

                progressWindow.ProgressText.Content = "失敗";

                MessageBox.Show(progressWindow, "ゲームファイルのダウンロードに失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                progressWindow.Close();

                return;
            }
            if (!response.IsSuccessStatusCode)
            {

                progressWindow.ProgressText.Content = "失敗";

                Console.WriteLine("Failed to download the game file. Status code: " + response.StatusCode);

                MessageBox.Show(progressWindow, "ゲームファイルのダウンロードに失敗しました。\nHTTP Status code: " + response.StatusCode.ToString(), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                progressWindow.Close();

                return;
            }

            progressWindow.InstallProgress.Value = 33;

            progressWindow.ProgressText.Content = "保存中... " + to;

            // Reading the body comes after the status check, so only a successful response is
            // written to disk.
            Stream stream = await response.Content.ReadAsStreamAsync();

            // Creates both the install folder and its Game subfolder only when the install folder
            // is missing.
            if (!Directory.Exists(to + @"\ゲーム開発部"))
            {

                Console.WriteLine("Directory not found");

                try
                {

                    Directory.CreateDirectory(to + @"\ゲーム開発部");
                    Directory.CreateDirectory(to + @"\ゲーム開発部\Game");

                } catch (UnauthorizedAccessException)
                {

                    progressWindow.ProgressText.Content = "失敗";

                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    progressWindow.Close();

                    return;
                }
            }

            DirectoryInfo gameDir = new DirectoryInfo(to + @"\ゲーム開発部\Game");

            // Emptying the Game folder first lets an update replace an older install, because
            // extracting without an overwrite option throws when a file already exists.
            foreach (FileInfo file in gameDir.GetFiles()) {

                try
                {

                    file.Delete();

                }
                catch (UnauthorizedAccessException)
                {

                    progressWindow.ProgressText.Content = "失敗";

                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    progressWindow.Close();

                    return;
                }
            }
            foreach (DirectoryInfo dir in gameDir.GetDirectories()) {

                try
                {

                    dir.Delete(true);

                }
                catch (UnauthorizedAccessException)
                {

                    progressWindow.ProgressText.Content = "失敗";

                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    progressWindow.Close();

                    return;
                }
            }
            FileStream fs;

            try
            {

                // The zip is saved inside the Game folder it will be extracted into, after that
                // folder has been emptied.
                fs = File.Create(to + @"\ゲーム開発部\Game\temp.zip");

            } catch (UnauthorizedAccessException)
            {

                progressWindow.ProgressText.Content = "失敗";

                MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                progressWindow.Close();

                return;
            }
            

            // Rewinds the response stream so the whole body is copied from its first byte.
            stream.Seek(0, SeekOrigin.Begin);

            stream.CopyTo(fs);

            fs.Close();

            progressWindow.InstallProgress.Value = 66;

            progressWindow.ProgressText.Content = "解凍中... " + to;

            try
            {
                // If extraction fails for any reason, the partly used zip is removed so a retry
                // starts from an empty temp file.
                System.IO.Compression.ZipFile.ExtractToDirectory(to + @"\ゲーム開発部\Game\temp.zip", to + @"\ゲーム開発部\Game");
            } catch
            {

                File.Delete(to + @"\ゲーム開発部\Game\temp.zip");

                progressWindow.ProgressText.Content = "失敗";

                MessageBox.Show(progressWindow, "ゲームファイルの解凍に失敗しました。\nもう一度インストールしてみてください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                progressWindow.Close();

                return;
            }

            File.Delete(to + @"\ゲーム開発部\Game\temp.zip");

            progressWindow.InstallProgress.Value = 100;

            progressWindow.ProgressText.Content = "完了";

            MessageBox.Show(progressWindow, "インストールが完了しました。楽しんでね～", "インストール完了", MessageBoxButton.OK, MessageBoxImage.Information);

            progressWindow.Close();

            // Closing the main window does not stop this method, so the launch below still runs.
            Close();

            if (LaunchCheckBox.IsChecked == true)
            {
                // Sets the working directory to the Game folder, which the started process
                // inherits, so relative paths in the game resolve there.
                Directory.SetCurrentDirectory(to + @"\ゲーム開発部\Game");
                System.Diagnostics.Process.Start(to + @"\ゲーム開発部\Game\Game.exe");
            }
        }

        /// <summary>
        /// Checks that a version is selected before building the URL; with an index of -1 the array
        /// lookup would throw.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (versionList == null || Versions.SelectedIndex < 0)
            {
                MessageBox.Show(this, "インストールするバージョンを選択してください。\n一覧が空の場合は「更新」を押してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Uses the raw array entry rather than the item text, so the latest-version label
            // never ends up in the URL.
            string gameURL = "https://game-site.example/download/Game-" + versionList[Versions.SelectedIndex] + ".zip";
            // Closes any progress window left from an earlier attempt so that only one is shown at
            // a time.
            if (progressWindow != null)
            {
                progressWindow.Close();
            }
            progressWindow = new ProgressWindow();
            progressWindow.Owner = this;
            progressWindow.Show();

            progressWindow.ProgressText.Content = "待機中...";

            await Install(gameURL, PathTextBox.Text);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshVersions();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            // Starts the folder dialog at the current path and only replaces it when the user
            // confirms with OK.
            dialog.SelectedPath = PathTextBox.Text;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathTextBox.Text = dialog.SelectedPath;
            }
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "ゲームインストールプログラム\n\nゲームをダウンロードするためのプログラムです。初回のインストールのみならずアップデートにも使えます。\n\n© 2023 Hanako Example", "ゲームインストールプログラムについて", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

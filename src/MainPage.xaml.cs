using System.Text.Json;
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
#if ANDROID
using Android.Content;
using System.Numerics;
#endif
using System.Runtime;

namespace OthelloDataAnalyzer
{
    public partial class MainPage : ContentPage
    {
        private int count = 0;

        public MainPage()
        {
            InitializeComponent();
        }
        private void OnAnalyzeButtonClicked(object sender, EventArgs e)
        {
            LoadJsonButton.IsEnabled = true;
            JsonContentLabel.Text = "分析モードです。Jsonを読み込んでください。";
        }

        private async void OnLoadJsonButtonClicked(object sender, EventArgs e)
        {
            ClearCache();
            var file = await PickJsonFileAsync();
            if (file == null)
            {
                JsonContentLabel.Text = "ファイルが選択されませんでした。";
                return;
            }

            var secondPage = new SecondPage(file, true);
            NavigationPage.SetHasNavigationBar(secondPage, false);
            await Navigation.PushAsync(secondPage);
        }

        private async Task<FileResult?> PickJsonFileAsync()
        {
            try
            {
                return await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "JSONファイルを選択してください"
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async void OpenSaveFilesButtonClicked(object sender, EventArgs e)
        {
            string saveDir = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory,
                "EdaxSave"
            );

            if (!Directory.Exists(saveDir))
            {
                await DisplayAlert("確認", "保存ファイルがありません", "OK");
                return;
            }

            string[] files = Directory.GetFiles(saveDir, "*.json");

            if (files.Length == 0)
            {
                await DisplayAlert("確認", "保存ファイルがありません", "OK");
                return;
            }

            var fileNames = files
                .Select(Path.GetFileName)
                .ToArray();

            string selected = await DisplayActionSheet(
                "保存ファイル選択",
                "キャンセル",
                null,
                fileNames);

            if (string.IsNullOrEmpty(selected) || selected == "キャンセル")
                return;

            var fullPath = files.First(f => Path.GetFileName(f) == selected);

            var secondPage = new SecondPage(fullPath, false);
            NavigationPage.SetHasNavigationBar(secondPage, false);
            await Navigation.PushAsync(secondPage);
        }

        private async void DeleteSaveFilesButtonClicked(object sender, EventArgs e)
        {
            string saveDir = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.Current.AppDataDirectory,
                "EdaxSave");

            if (!Directory.Exists(saveDir))
                return;

            string[] files = Directory.GetFiles(saveDir, "*.json");

            if (files.Length == 0)
            {
                await DisplayAlert("確認", "保存ファイルがありません", "OK");
                return;
            }

            var fileNames = files.Select(Path.GetFileName).ToArray();

            string selected = await DisplayActionSheet(
                "削除するファイル",
                "キャンセル",
                null,
                fileNames);

            if (string.IsNullOrEmpty(selected) || selected == "キャンセル")
                return;

            bool answer = await DisplayAlert(
                "確認",
                $"{selected} を削除しますか？",
                "はい",
                "いいえ");

            if (!answer)
                return;

            var fullPath = files.First(f => Path.GetFileName(f) == selected);

            File.Delete(fullPath);

            await DisplayAlert("完了", "削除しました", "OK");
        }

        public void ClearCache()
        {
            var context = global::Android.App.Application.Context; // ★namespace回避
            if (context == null)
                return;

            var file = context.CacheDir; // ★Java.IO.File
            if (file == null)
                return;

            var path = file.AbsolutePath;

            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception)
            {
            }
        }
    }
}

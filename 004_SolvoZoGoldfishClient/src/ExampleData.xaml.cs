/*
 * Window that fetches a JSON list of sample datasets and shows each with a name and description in
 * the current culture where one is given. A row's button downloads the chosen file into the temp
 * directory and imports it through the main window's DoMTPImport, then deletes the file. A failure
 * to download or parse the list shows an error and closes the window. A failed file download shows
 * an error but keeps the window open for another choice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Net;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolvoZo.SMS.Error;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using SolvoZo.GUILibrary;
using System.IO;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for ExampleData.xaml
    /// </summary>
    public partial class ExampleData : Window
    {
        private const string WEBSITE = "https://distributor.example";
        private const string SAMPLE_DATA_LIST = "https://update.solvozo.example/exampledata/samples.json";
        /// <summary>
        /// Each sample is fetched from this base address joined with the item's URL value.
        /// </summary>
        private const string SAMPLE_DATA_DIR = "https://update.solvozo.example/exampledata/";

        /// <summary>
        /// One entry per element of the downloaded array. Url is a relative name, appended both to
        /// the download base address and to the temp path.
        /// </summary>
        private class ExampleItem
        {
            public string Name
            {
                get;
                set;
            }

            public string Description
            {
                get;
                set;
            }

            public string Url
            {
                get;
                set;
            }
        }

        private Main mainWindow;
        private List<ExampleItem> exampleItemList;

        public ExampleData(Main mainWindow)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;

            exampleItemList = new List<ExampleItem>();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Languages.Language.DownloadSampleData;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            btnCancel.Content = SquidLanguage.Cancel;
            // Exposes the localised "Download" text under the resource key DownloadText.
            this.Resources.Add("DownloadText", SquidLanguage.Download);

            // Declared outside the try so a parse failure can log the raw text that failed.
            string json= "";
            try
            {
                using (WebClient wc = new WebClient())
                {
                    json = await wc.DownloadStringTaskAsync(SAMPLE_DATA_LIST);
                }

                foreach (JToken t in JArray.Parse(json))
                {
                    // get the best match for the localised strings
                    var name = t.Value<string>("Name." + SolvoZo.Localisation.LocalisationHelper.GetCurrentCulture().Name) ??
                        t.Value<string>("Name." + SolvoZo.Localisation.LocalisationHelper.GetCurrentCulture().TwoLetterISOLanguageName) ??
                        t.Value<string>("Name");
                    var description = t.Value<string>("Description." + SolvoZo.Localisation.LocalisationHelper.GetCurrentCulture().Name) ??
                        t.Value<string>("Description." + SolvoZo.Localisation.LocalisationHelper.GetCurrentCulture().TwoLetterISOLanguageName) ??
                        t.Value<string>("Description");

                    exampleItemList.Add(new ExampleItem()
                    {
                        Name = name,
                        Description = description,
                        Url = t.Value<string>("URL")
                    });
                }

                // The list is bound only after every element has been parsed, so a parse error
                // never leaves a partial list on screen.
                lstExamples.ItemsSource = exampleItemList;
            }
            catch (WebException exp)
            {
                Logger.Warning(exp, "Info.ExampleData", "Failed to download list");
                System.Windows.Forms.MessageBox.Show(Languages.Language.SampleDownloadError + "\nhttps://distributor.example", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                this.Close();
                return;
            }
            catch (JsonException exp)
            {
                Logger.Warning(exp, "Info.ExampleData", "Error parsing downloaded json", json);
                System.Windows.Forms.MessageBox.Show(Languages.Language.SampleDownloadError + "\nhttps://distributor.example", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                this.Close();
                return;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                // Each row's button carries its ExampleItem in Tag; clicks from anything else are
                // ignored.
                ExampleItem item = btn.Tag as ExampleItem;
                if (item != null)
                {
                    ProgressPopup progress = new ProgressPopup(Languages.Language.NoiseTools)
                    {
                        Status = Languages.Language.Downloading,
                        Progress = -1
                    };
                    progress.Show();
                    try
                    {
                        string tempDir = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                        // The temp path joined with item.Url is resolved. A value that escapes the
                        // temp directory, e.g. "..\\file", shows the error and stops before any
                        // download.
                        string tempSampleFile = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath() + item.Url);
                        if (!tempSampleFile.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                        {
                            System.Windows.Forms.MessageBox.Show(Languages.Language.SampleDownloadError + "\nhttps://distributor.example", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            progress.Close();
                            return;
                        }
                        using (WebClient wc = new WebClient())
                        {
                            await wc.DownloadFileTaskAsync(new Uri(SAMPLE_DATA_DIR + item.Url), tempSampleFile);
                        }
                        progress.Close();

                        // Disabling this row's button keeps the same sample from being imported
                        // again from this window.
                        btn.IsEnabled = false;
                        mainWindow.DoMTPImport(tempSampleFile, false, null);

                        try
                        {
                            // The file is deleted only after DoMTPImport returns; a failed delete
                            // is ignored.
                            System.IO.File.Delete(tempSampleFile);
                        }
                        catch (Exception) { }
                    }
                    catch (WebException exp)
                    {
                        Logger.Warning(exp, "Info.ExampleData", "Failed to download file");
                        System.Windows.Forms.MessageBox.Show(Languages.Language.SampleDownloadError + "\nhttps://distributor.example", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        progress.Close();
                    }
                }
            }
        }

    }
}

using System.Windows;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Media;
using SolvoZo.Betta.Database;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.Measurement
{
	/// <summary>
	/// Class that facilitates the management of a picture for a measurement
	/// </summary>
    public partial class MeasurementPicture : Window
    {
        /// <summary>
        /// The file path for where photos are pulled from
        /// </summary>
        private static readonly string PHOTOS_PATH = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) + System.IO.Path.DirectorySeparatorChar + "NoiseTools" + System.IO.Path.DirectorySeparatorChar;
        
        /// <summary>
        /// The maximum offset in seconds that can be relevant to score a photo-measurement match, beyond which the score drops to 0.
        /// </summary>
        const int maxOffsetScore = 300;

        /// <summary>
        /// The maximum offset in seconds that can be relevant to score a photo-measurement match, beyond which the photo is ignored.
        /// </summary>
        const int maxOffset = 1800;

        /// <summary>
        /// Data structure to retain image filename, EXIF creation time and a calculated score
        /// </summary>
        public class ImageWithScore : IComparable
        {
            /// <summary>
            /// Score is set after construction. It is 0 when the photo is outside the scoring
            /// window and 100 when taken during the measurement.
            /// </summary>
            private string fileName;
            private ExifData exif;
            private int score;

            public string FileName { get { return fileName; } }

            public ExifData Exif { get { return exif; } }

            public int Score { get { return score; } set { score = value; } }

            /// <summary>
            /// Scores of 0 and 100 are shown blank, so only partial matches display a number.
            /// </summary>
            public string ScoreString { get { if (score > 0 && score < 100) { return score.ToString(); } else { return ""; } } }

            public ImageWithScore(string f, ExifData e) 
            {
                fileName = f;
                exif = e;
            }

            /// <summary>
            /// Photos are ordered by EXIF creation time only; comparing against anything that is
            /// not an ImageWithScore throws.
            /// </summary>
            public int CompareTo(object obj) { return exif.CreationTime.CompareTo(((ImageWithScore)obj).exif.CreationTime); }
        }
        
        private GoldfishCore core;
        private GoldfishMeasurement measurement;
        /// <summary>
        /// Holds the picture bytes from when the window opened, so Cancel can undo selections that
        /// changed the measurement directly.
        /// </summary>
        private byte[] backup;

        private ObservableCollection<ImageWithScore> images;
                
        /// <summary>
        /// Initializes a new instance of the MeasurementPicture class
        /// </summary>
        /// <param name="core">The Goldfish core context to use in the window</param>
        /// <param name="measurement">The measurement that this panel will change</param>
        public MeasurementPicture (GoldfishCore core, GoldfishMeasurement measurement)
        {
            InitializeComponent();

            this.core = core;
            this.measurement = measurement;

            images = new ObservableCollection<ImageWithScore>();
            lstPhotos.ItemsSource = images;

            Title = SolvoZo.Goldfish.Languages.Language.Picture;
            Icon = BitmapFrame.Create(new System.Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));

            btnCancel.Content = Squid.Languages.Language.Cancel;
            txtFind.Text = SolvoZo.Goldfish.Languages.Language.FindPictures;
            btnSave.Content = SolvoZo.Goldfish.Languages.Language.AttachSelectedPicture;
            lblNotFound.Text = SolvoZo.Goldfish.Languages.Language.NoPicturesFound;
            lblNotFound2.Text = SolvoZo.Goldfish.Languages.Language.NoPicturesFoundDetail;
            txtBrowse.Text = SolvoZo.Goldfish.Languages.Language.BrowseForPicture;
            txtBrowse2.Text = SolvoZo.Goldfish.Languages.Language.BrowseForPicture;

            btnFind.Visibility = Visibility.Collapsed;
            btnBrowse.Visibility = Visibility.Collapsed;
            btnBrowse2.Visibility = Visibility.Collapsed;
            lblNotFound.Visibility = Visibility.Collapsed;
            lblNotFound2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The backup must be taken before the search runs, because selecting a photo
            // overwrites measurement.Picture straight away.
            backup = measurement.Picture;
            imgPicture.Source = measurement.PictureFull;

            // The folder is created if needed so the background GetFiles call does not fail on a
            // missing directory.
            if (!Directory.Exists(PHOTOS_PATH))
            {
                Directory.CreateDirectory(PHOTOS_PATH);
            }

            // A search starts automatically on open, reusing the Find button handler with null
            // arguments.
            btnFind_Click(null, null);           
        }

        /// <summary>
        /// Handles the Click event of the btnFind control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnFind_Click(object sender, RoutedEventArgs e)
        {
            // The Find and Browse controls stay hidden while the worker runs; the completed
            // handler decides what to show.
            lstPhotos.Cursor = System.Windows.Input.Cursors.Wait;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.RunWorkerAsync();

            btnFind.Visibility = Visibility.Collapsed;
            btnBrowse.Visibility = Visibility.Collapsed;
            btnBrowse2.Visibility = Visibility.Collapsed;
            lblNotFound.Visibility = Visibility.Collapsed;
            lblNotFound2.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Handles the DoWork event of the bw control.
        /// </summary>
        /// <remarks>
        /// This waits for a second before searching the photos folder in the background.
        /// </remarks>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {                        
            // Runs on a worker thread; images may only be changed through the Dispatcher.
            Thread.Sleep(1000);

            // find all possible attachments (and make sure they are images types)
            List<String> files = new List<String>();
            // The two patterns are searched separately and added to one list; a file matching both
            // would be listed twice.
            files.AddRange(Directory.GetFiles(PHOTOS_PATH, "*.jpg", System.IO.SearchOption.AllDirectories));
            files.AddRange(Directory.GetFiles(PHOTOS_PATH, "*.jpeg", System.IO.SearchOption.AllDirectories));

            // loop through them
            foreach (String file in files)
            {
                // read the revelant EXIF data                    
                ExifData exif = ExifData.Extract(file);

                // check it is within our time frame
                if (exif.CreationTime >= measurement.StartTime.AddSeconds(-maxOffset) &&
                    exif.CreationTime <= measurement.EndTime.AddSeconds(maxOffset))
                {

                    ImageWithScore img = new ImageWithScore(file, exif);
                    img.Score = this.CalculateScore(exif);

                    // Insertion sort by creation time keeps the list in time order as items
                    // arrive. The index is read from the worker thread before the Dispatcher
                    // insert.
                    int insertIndex = images.Count;
                    for (int i = 0; i < images.Count; i++)
                    {
                        if (img.CompareTo(images[i]) < 0)
                        {
                            insertIndex = i;
                            break;
                        }
                    }

                    this.Dispatcher.Invoke(new System.Action(() => { images.Insert(insertIndex, img); }));
                }
            }
        }

        /// <summary>
        /// Handles the RunWorkerCompleted event of the bw control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            lstPhotos.Cursor = System.Windows.Input.Cursors.Arrow;

            // Nothing is listed when no photo falls within the time window, so the not-found
            // message and the Find and Browse buttons are shown instead.
            if (images.Count > 0)
            {
                ImageWithScore preselect = null;

                foreach (ImageWithScore img in images)
                {
                    // The strict greater-than means ties keep the earliest photo, since the list
                    // is in time order.
                    if (preselect == null || img.Score > preselect.Score)
                    {
                        preselect = img;
                    }
                }

                lstPhotos.ScrollIntoView(preselect);
                // A photo is auto-selected only when the measurement has no picture yet, because
                // selecting it replaces measurement.Picture.
                if (measurement.Picture == null || measurement.Picture.Length == 0)
                {
                    lstPhotos.SelectedItem = preselect;
                }
                btnBrowse2.Visibility = Visibility.Visible;                
            }
            else
            {
                btnFind.Visibility = Visibility.Visible;
                btnBrowse.Visibility = Visibility.Visible;
                lblNotFound.Visibility = Visibility.Visible;
                lblNotFound2.Visibility = Visibility.Visible;
            }
                        
        }

        /// <summary>
        /// Calculates the score.
        /// </summary>
        /// <param name="exif">The exif.</param>
        /// <returns>Integer score.</returns>
        private int CalculateScore(ExifData exif)
        {
            int result = 0;

            // Within the measurement the score is 100. Outside it, the score falls linearly with
            // the distance to the nearer end, down to 0 at 300 s. Example: 60 s past the end gives
            // (240/300)*100 = 80.
            if (exif.CreationTime >= measurement.StartTime && exif.CreationTime <= measurement.EndTime)
            {
                result = 100;
            }
            else
            {
                double offset1 = exif.CreationTime.Subtract(measurement.StartTime).TotalSeconds;
                double offset2 = exif.CreationTime.Subtract(measurement.EndTime).TotalSeconds;

                double offset = Math.Min(Math.Abs(offset1), Math.Abs(offset2));
                if (offset < maxOffsetScore)
                {
                    result = (int)(((maxOffsetScore - offset) / maxOffsetScore)*100);
                }
            }

            return result;
        }

        /// <summary>
        /// Handles the SelectionChanged event of the lstPhotos control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void lstPhotos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lstPhotos.SelectedItem != null)
            {
                try
                {
                    // Choosing an item replaces measurement.Picture at once, before Save; Cancel
                    // restores the backup.
                    byte[] input = System.IO.File.ReadAllBytes(((ImageWithScore)lstPhotos.SelectedItem).FileName);
                    measurement.Picture = ResizeImage(input, 1000);
                    imgPicture.Source = measurement.PictureFull;
                    btnSave.IsEnabled = true;
                }
                catch (System.ArgumentException)
                {
                    btnSave.IsEnabled = false;
                }
                catch (System.IO.IOException)
                {
                    btnSave.IsEnabled = false;
                }
                catch (System.UnauthorizedAccessException)
                {
                    btnSave.IsEnabled = false;
                }
            }
            else
            {
                btnSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// Resizes the image.
        /// </summary>
        /// <param name="imageFile">The image file.</param>
        /// <param name="targetSize">Size of the target.</param>
        /// <returns>The resized image byte buffer</returns>
        public static byte[] ResizeImage(byte[] imageFile, int targetSize)
        {
            System.Drawing.Image oldImage = System.Drawing.Image.FromStream(new System.IO.MemoryStream(imageFile));

            int newHeight;
            int newWidth;

            // The longer side is scaled to targetSize and the aspect ratio is kept. Example:
            // 4000x3000 at 1000 becomes 1000x750. Images already within the limit keep their size.
            if (oldImage.Height > oldImage.Width)
            {
                if (oldImage.Height > targetSize)
                {
                    newHeight = targetSize;
                    newWidth = (int)(oldImage.Width * ((float)targetSize / (float)oldImage.Height));
                }
                else
                {
                    newHeight = oldImage.Height;
                    newWidth = oldImage.Width;
                }
            }
            else
            {
                if (oldImage.Width > targetSize)
                {
                    newWidth = targetSize;
                    newHeight = (int)(oldImage.Height * ((float)targetSize / (float)oldImage.Width));
                }
                else
                {
                    newHeight = oldImage.Height;
                    newWidth = oldImage.Width;
                }
            }

            // Output is always 24-bit RGB JPEG at 72 dpi, so any transparency is lost.
            System.Drawing.Bitmap newImage = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            newImage.SetResolution(72, 72);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(newImage))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(oldImage, new System.Drawing.Rectangle(0, 0, newWidth, newHeight), 0, 0, oldImage.Width, oldImage.Height, System.Drawing.GraphicsUnit.Pixel);
                oldImage.Dispose();
            }

            using (MemoryStream ms = new MemoryStream())
            {
                newImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                newImage.Dispose();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Handles the Click event of the btnSave control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Only the picture and the modified time are written; other measurement fields are not
            // saved here.
            measurement.LastModified = DateTime.UtcNow;

            // save the picture
            DBCommand query = new DBCommand();
            query.CommandText = "UPDATE Measurement SET Picture = @Picture, LastModified = @Modified WHERE ID = @ID";
            query.AddParameter("@ID", measurement.Id);
            query.AddParameter("@Picture", measurement.Picture);
            query.AddParameter("@Modified", measurement.LastModified);

            using (DBConnection con = core.MainDatabase)
            {
                con.Open();
                con.Execute(query);
                con.Close();
            }

            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Handles the Click event of the btnCancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            // This restores the picture that was replaced by a list or browse selection made
            // before cancelling.
            measurement.Picture = backup;

            this.Close();
        }

        /// <summary>
        /// Handles the Click event of the btnBrowse control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog od = new System.Windows.Forms.OpenFileDialog();
            od.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
            od.Filter = SolvoZo.Squid.Languages.Language.SaveImageFilter;
            // The filter index is 1-based and picks the third entry of the localized filter
            // string.
            od.FilterIndex = 3;
            od.DefaultExt = "jpg";

            if (od.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                String path = od.FileName;

                try
                {
                    byte[] input = System.IO.File.ReadAllBytes(path);
                    measurement.Picture = ResizeImage(input, 1000);
                    imgPicture.Source = measurement.PictureFull;
                    btnSave.IsEnabled = true;
                }
                catch (System.ArgumentException)
                {
                }
                catch (System.IO.IOException)
                {
                }
                catch (System.UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

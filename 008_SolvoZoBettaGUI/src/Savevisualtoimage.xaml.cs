/*
 * Saves any WPF element as an image file at a chosen size. The element is measured and arranged at
 * that size, rendered at 300 DPI into a bitmap, and then its layout and its parent's are
 * invalidated so the next layout pass rebuilds the on-screen layout. The file extension picks the
 * encoder, with PNG as the fallback. Size choice, clamping, error reporting and the remembered
 * export folder follow the same pattern as the graph image dialog, but the file dialog here is the
 * Windows Forms one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.IO;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.GUI
{
    public partial class SaveVisualToImage : Window
    {
        /// <summary>
        /// The element is laid out again in place during export, so its on-screen layout changes
        /// until the next layout pass.
        /// </summary>
        private FrameworkElement visual;

        public SaveVisualToImage(FrameworkElement visual)
        {
            InitializeComponent();
            this.visual = visual;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Squid.Languages.Language.SaveImage;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            label1.Content = Goldfish.Languages.Language.Size;
            // The order of these items gives indices 0–3 their meaning in
            // comboBox1_SelectionChanged and button1_Click.
            comboBox1.Items.Add(Goldfish.Languages.Language.OnScreen);
            comboBox1.Items.Add(Goldfish.Languages.Language.Large + " (1200x1000)");
            comboBox1.Items.Add(Goldfish.Languages.Language.Small + " (600x500)");
            comboBox1.Items.Add(Goldfish.Languages.Language.CustomImage);
            comboBox1.SelectedIndex = 0;
            label2.Content = Squid.Languages.Language.Width;
            label3.Content = Squid.Languages.Language.Height;
            checkBox1.Content = Goldfish.Languages.Language.OpenAfterSaving;
            button1.Content = Squid.Languages.Language.Save;
            button2.Content = Squid.Languages.Language.Cancel;
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (comboBox1.SelectedIndex == 3)
                {
                    textBox1.IsEnabled = true;
                    textBox2.IsEnabled = true;
                    label2.IsEnabled = true;
                    label3.IsEnabled = true;
                }
                else
                {
                    textBox1.IsEnabled = false;
                    textBox2.IsEnabled = false;
                    label2.IsEnabled = false;
                    label3.IsEnabled = false;
                }
            }
            catch (NullReferenceException)
            { }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Starts from the on-screen size truncated to whole units; case 0 has no branch, and a
            // failed custom parse also keeps these values, e.g. width "abc" leaves both sides at
            // their on-screen size.
            int width = (int)visual.ActualWidth;
            int height = (int)visual.ActualHeight;

            switch (comboBox1.SelectedIndex)
            {
                case 1: 
                    width = 1200;
                    height = 1000;
                    break;
                case 2: 
                    width = 600;
                    height = 500;
                    break;
                case 3: 
                    try
                    {
                        width = int.Parse(textBox1.Text);
                        height = int.Parse(textBox2.Text);
                    }
                    catch (FormatException) 
                    { }
                    catch (OverflowException) 
                    { }
                    break;
            }

            // Clamps each side to 100–5000, the same range as the graph dialog.
            width = Math.Max(width, 100);
            height = Math.Max(height, 100);

            width = Math.Min(width, 5000);
            height = Math.Min(height, 5000);

            try
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.InitialDirectory = ExportHelper.LastExportDirectory;

                dlg.AddExtension = true;
                dlg.DefaultExt = ".png";
                dlg.Filter = Squid.Languages.Language.SaveImageFilter;

                // The Windows Forms dialog reports success as DialogResult.OK rather than a
                // nullable bool.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string extention = System.IO.Path.GetExtension(dlg.FileName);
                    
                    // The existing file is removed before rendering starts, so it is already gone
                    // if a later step throws.
                    if (System.IO.File.Exists(dlg.FileName))
                    {
                        System.IO.File.Delete(dlg.FileName);
                    }
       
                    // Lays the element out at the requested size in device-independent units
                    // instead of its current screen size.
                    visual.Measure(new Size(width, height));
                    visual.Arrange(new Rect(0, 0, width, height));
                    visual.UpdateLayout();

                    // 3.125 is 300/96, so the pixel size matches 300 DPI for a layout made in
                    // 96-DPI units, e.g. 600 by 500 gives 1875 by 1562 pixels.
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)(width * 3.125), (int)(height * 3.125), 300, 300, PixelFormats.Pbgra32);
                    rtb.Render(visual);

                    // Invalidating after rendering makes the next layout pass return the element,
                    // and below its parent, to their normal on-screen arrangement.
                    visual.InvalidateMeasure();
                    visual.InvalidateArrange();

                    if (visual.Parent != null)
                    {
                        ((FrameworkElement)visual.Parent).InvalidateMeasure();
                        ((FrameworkElement)visual.Parent).InvalidateArrange();
                    }

                    BitmapEncoder encoder;
                    // Extensions are compared exactly, so ".JPG" or ".jpeg" fall through to the
                    // PNG encoder.
                    if (extention == ".bmp")
                    {
                        encoder = new BmpBitmapEncoder();
                    }
                    else if (extention == ".jpg")
                    {
                        encoder = new JpegBitmapEncoder();
                    }
                    else if (extention == ".gif")
                    {
                        encoder = new GifBitmapEncoder();
                    }
                    else if (extention == ".tif")
                    {
                        encoder = new TiffBitmapEncoder();
                    }
                    else
                    {
                        encoder = new PngBitmapEncoder();
                    }

                    encoder.Frames.Add(BitmapFrame.Create(rtb));

                    // The using block closes the file even if encoding throws; the outer catch
                    // then reports the error.
                    using (Stream stm = System.IO.File.Create(dlg.FileName))
                    {
                        encoder.Save(stm);
                    }

                    ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(dlg.FileName);

                    if (checkBox1.IsChecked.Value)
                    {
                        try
                        {
                            // Opens the saved image with its default program; failures are
                            // ignored.
                            System.Diagnostics.Process.Start(dlg.FileName);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Closes on save, cancel or after a reported exception alike.
            Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

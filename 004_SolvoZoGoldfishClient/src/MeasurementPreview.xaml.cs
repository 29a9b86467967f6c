/*
 * Shows a read-only summary of one measurement: localized captions, its name, time, duration,
 * place, person, project and instrument, a type picture and a preview image. Load fills the labels
 * from a core and a measurement. It opens a read-only database from the core to fetch the picture
 * and the preview. The Core and Measurement dependency properties each pair their new value with
 * the last value the other one passed through Load. So the control fills only once both are set,
 * whichever comes first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementPreview.xaml
    /// </summary>
    public partial class MeasurementPreview : UserControl
    {
        /// <summary>
        /// These hold the last values handed to Load, stored even when one of them is null. The
        /// property callbacks read them to supply the partner argument.
        /// </summary>
        private GoldfishCore core;
        private GoldfishMeasurement measurement;

        public MeasurementPreview()
        {
            InitializeComponent();

            label1.Content=Squid.Languages.Language.Time;
            label2.Content=Squid.Languages.Language.Duration;
            label4.Content=Squid.Languages.Language.Name;
            label5.Content=Squid.Languages.Language.Instrument;
            label6.Content=Goldfish.Languages.Language.Person;
            label7.Content=Goldfish.Languages.Language.Place;
            label8.Content=Goldfish.Languages.Language.Project;
            lblNoPreview.Content=Goldfish.Languages.Language.NoPreviewAvailable;
        }

        /// <summary>
        /// Fills the captions through the parameterless constructor first, then loads the given
        /// data.
        /// </summary>
        public MeasurementPreview(GoldfishCore core, GoldfishMeasurement measurement)
            : this()
        {
            Load(core, measurement);
        }
        public void Load(GoldfishCore core, GoldfishMeasurement measurement)
        {
            this.core=core;
            this.measurement=measurement;
            // Without both objects nothing is displayed or fetched, and the labels keep whatever
            // they showed before.
            if(this.core==null||this.measurement==null)
                return;
            lblName.Content=this.measurement.Name;
            lblTime.Content=this.measurement.StartTime.ToString();
            lblDuration.Content=this.measurement.Duration.ToString();
            // Place, Person and Project may be null; a null clears that label.
            if(this.measurement.Place!=null)
                lblPlace.Content=this.measurement.Place.ToString();
            else
                lblPlace.Content=null;
            if(this.measurement.Person!=null)
                lblPerson.Content=this.measurement.Person.ToString();
            else
                lblPerson.Content=null;
            if(this.measurement.Project!=null)
                lblProject.Content=this.measurement.Project.ToString();
            else
                lblProject.Content=null;
            lblInstrument.Content=this.measurement.Instrument;


            // The read-only database is disposed as soon as this block ends, so the picture and
            // the preview must both be fetched inside it.
            using(var db=core.MainDatabaseReadOnly)
            {
                this.measurement.LoadPicture(db);
                // A measurement without a stored picture falls back to the image at its ImagePath.
                // That path must form a valid absolute URI, or the Uri constructor throws.
                if(this.measurement.Picture!=null)
                    imgType.Source=this.measurement.PictureThumbnail;
                else
                    imgType.Source=new BitmapImage(new Uri(this.measurement.ImagePath));

                this.measurement.LoadPreview(db);
                // Any Preview that is not an ImageSource, including null, makes the no-preview
                // label visible instead of setting imgPreview.
                if(this.measurement.Preview is ImageSource src)
                {
                    imgPreview.Source=src;
                    lblNoPreview.Visibility=Visibility.Collapsed;
                }
                else
                    lblNoPreview.Visibility=Visibility.Visible;
            }
        }
            
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        #region Properties

        private static DependencyProperty CoreProperty = DependencyProperty.Register(
            "Core", typeof(GoldfishCore), typeof(MeasurementPreview), new UIPropertyMetadata(null, new PropertyChangedCallback(CoreChangedCallBack)));

        private static DependencyProperty MeasurementProperty = DependencyProperty.Register
            ("Measurement", typeof(GoldfishMeasurement), typeof(MeasurementPreview), new UIPropertyMetadata(null, new PropertyChangedCallback(MeasurementChangedCallBack)));

        public GoldfishCore Core
        {
            get { return (GoldfishCore)this.GetValue(CoreProperty); }
            // Setting through the CLR property stores the value and also calls Load directly with
            // the stored measurement.
            set 
            {
                this.SetValue(CoreProperty, value);
                this.Load(value, this.measurement);
            }
        }
        public GoldfishMeasurement Measurement
        {
            get { return (GoldfishMeasurement)this.GetValue(MeasurementProperty); }
            set 
            {
                this.SetValue(MeasurementProperty, value);
                this.Load(this.core, value);
            }
        }

        /// <summary>
        /// Runs on any change of the dependency property, including changes made by bindings that
        /// bypass the CLR setter, and reloads with the stored core.
        /// </summary>
        private static void MeasurementChangedCallBack(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var preview=(MeasurementPreview)obj;
            preview.Load(preview.core, (GoldfishMeasurement)args.NewValue);
        }
        private static void CoreChangedCallBack(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var preview=(MeasurementPreview)obj;
            preview.Load((GoldfishCore)args.NewValue, preview.measurement);
        }
        #endregion
    }
}

/*
 * Runs a dialog that creates or edits one Person in place. The two constructors pick create or
 * edit mode. Window_Loaded copies the person's fields into the text boxes, and each TextChanged
 * handler writes its box straight back into the same Person object, so edits take effect as they
 * are typed. OK asks the core to add or update the person and closes with a true result only if
 * that call succeeds. In edit mode, Cancel restores the fields from a copy taken at construction.
 */
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using forms = System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Organisation {
    /// <summary>
    /// Interaction logic for EditPerson.xaml
    /// </summary>
    public partial class EditPerson : Window {

        /// <summary>
        /// Used only by the OK handler, to add or update the person.
        /// </summary>
        GoldfishCore core;

        /// <summary>
        /// Set to true by the core-only constructor and cleared by the edit constructor. It chooses
        /// between AddPerson and UpdatePerson, and whether Cancel restores fields.
        /// </summary>
        bool create;
        Person person;
        /// <summary>
        /// Set only in edit mode, so it stays null when creating. That is why Cancel checks create
        /// before reading it.
        /// </summary>
        Person backup;
        /// <summary>
        /// Returns the edited object itself, including any changes already written by the
        /// TextChanged handlers.
        /// </summary>
        public Person Person {
            get { return person; }
        }

        GUILibrary.ErrorProvider ep;

        /// <summary>
        /// Create-mode constructor. It also sets all localised captions and the icon, so the edit
        /// constructor chains to it first.
        /// </summary>
        public EditPerson(GoldfishCore core) {
            InitializeComponent();

            this.core = core;
            create = true;
            person = new Person();
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = Goldfish.Languages.Language.Person;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            lblId.Content = Goldfish.Languages.Language.IDNumber;
            lblLname.Content = Goldfish.Languages.Language.LastName;
            lblFname.Content = Goldfish.Languages.Language.FirstNames;
            lblJobTitle.Content = Goldfish.Languages.Language.JobTitle;
            lblDepartment.Content = Goldfish.Languages.Language.Department;
            lblNotes.Content = Squid.Languages.Language.Notes;
            btnPicture.Content = Goldfish.Languages.Language.ChangePicture;
            imgPicture.ToolTip = Goldfish.Languages.Language.ClickToEnlarge;
            ep = new ErrorProvider();
        }

        /// <summary>
        /// The chained constructor has already set create to true and made a blank Person; both are
        /// overridden here.
        /// </summary>
        public EditPerson(GoldfishCore core, Person person)
            : this(core) {
            create = false;
            this.person = person;
            // Snapshot taken before any edits, so Cancel can copy the original values back.
            backup = new Person(person);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            txtID.Text = person.Identifier;
            txtFirstNames.Text = person.FirstNames;
            txtLastName.Text = person.LastName;
            txtJobTitle.Text = person.JobTitle;
            txtDepartment.Text = person.Department;
            txtNotes.Text = person.Notes;
            imgPicture.Source = person.PictureThumbnail;
            // The image is stretched uniformly only when a real picture exists.
            if(person.Picture != null)
                imgPicture.Stretch = System.Windows.Media.Stretch.Uniform;

            txtID.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            ep.ClearAll();

            // First names is the only required field; every other field may be left empty.
            if (txtFirstNames.Text.Length <= 0) {
                ep.DisplayError(txtFirstNames, Squid.Languages.Language.Input_NotBlank);
                return;
            }

            bool result;
            // If the core call returns false, the dialog stays open with the edits still held in
            // person.
            if (create)
                result = core.AddPerson(this.person);
            else
                result = core.UpdatePerson(person);

            if (result == true) {
                DialogResult = true;
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            // In create mode there is no backup, so the new Person is left as edited and only the
            // false dialog result marks it as discarded.
            if (!create) {
                person.Identifier = backup.Identifier;
                person.FirstNames = backup.FirstNames;
                person.LastName = backup.LastName;
                person.JobTitle = backup.JobTitle;
                person.Department = backup.Department;
                person.Notes = backup.Notes;
                person.Picture = backup.Picture;
            }
            this.DialogResult = false;
            this.Close();
        }

        private void txtID_TextChanged(object sender, TextChangedEventArgs e) {
            person.Identifier = txtID.Text;
        }

        private void txtFirstNames_TextChanged(object sender, TextChangedEventArgs e) {
            person.FirstNames = txtFirstNames.Text;
        }

        private void txtLastName_TextChanged(object sender, TextChangedEventArgs e) {
            person.LastName = txtLastName.Text;
        }

        private void txtDepartment_TextChanged(object sender, TextChangedEventArgs e) {
            person.Department = txtDepartment.Text;
        }

        private void txtJobTitle_TextChanged(object sender, TextChangedEventArgs e) {
            person.JobTitle = txtJobTitle.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e) {
            person.Notes = txtNotes.Text;
        }

        private void btnPicture_Click(object sender, RoutedEventArgs e) {
            forms.OpenFileDialog dialog = new forms.OpenFileDialog();
            dialog.Filter = Squid.Languages.Language.SaveImageFilter;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (dialog.ShowDialog() == forms.DialogResult.OK) {
                try {
                    // Reads the whole file and passes the raw bytes with 1000 to ResizeImage; the
                    // result replaces the stored picture.
                    this.person.Picture = MeasurementPicture.ResizeImage(File.ReadAllBytes(dialog.FileName), 1000);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) { }
                // Runs even when reading failed with an I/O or access error. In that case the
                // picture is unchanged and the thumbnail is just redrawn.
                imgPicture.Source = person.PictureThumbnail;
                imgPicture.Stretch = Stretch.Uniform;
            }
        }

        /// <summary>
        /// Shows the full-size picture at the mouse position. Because StaysOpen is false, a click
        /// outside closes it, and the image's own MouseUp handler closes it too.
        /// </summary>
        private void imgPicture_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            var popup = new System.Windows.Controls.Primitives.Popup();
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            popup.StaysOpen = false;
            var image = new System.Windows.Controls.Image();
            image.Source = person.PictureFull;
            image.MouseUp += (object s, MouseButtonEventArgs e1) => { popup.IsOpen = false; };
            var panel = new StackPanel();
            panel.Background = Brushes.White;
            panel.Children.Add(image);
            popup.Child = panel;
            popup.IsOpen = true;
        }
    }
}

/*
 * Provides a dialog that creates a hearing-defender record or edits an existing one, and writes it
 * to the Defender table. The add constructor starts from a fresh HearingDefender. The edit
 * constructor chains to it, swaps in the given object, remembers its original manufacturer and
 * name, and fills the text boxes. Each box's TextChanged handler writes straight into the shared
 * defender field, with the APV boxes passed through Parse, so the object follows the form as it is
 * typed. Saving deletes the row under the remembered key when editing and then inserts the current
 * values; the static Delete removes a row without opening the window.
 */
using System;
using System.Linq;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Languages;
using System.Windows.Forms;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Class for adding and editing HearingDefenders.
    /// </summary>
    public partial class Defenders : System.Windows.Window
    {
        /// <summary>
        /// The record the form works on; the TextChanged handlers, button1_Click and the Defender
        /// property all use this same instance.
        /// </summary>
        private HearingDefender defender;
        /// <summary>
        /// Stays null in add mode; button1_Click treats both originals being non-null as edit mode
        /// and uses them, not the possibly changed current values, as the key of the row to
        /// replace.
        /// </summary>
        private string originalName = null; //Original name of the defender. This is used to edit the defender.
        private string originalManufacturer = null; //Original manufacturer of the defender. This is used to edit the defender.
        /// <summary>
        /// Opened only for a save; button1_Click closes it but does not dispose it, so the window
        /// can try to save again after an error.
        /// </summary>
        private DBConnection connection;

        /// <summary>
        /// Constructor for adding a new HearingDefender
        /// </summary>
        /// <param name="connection">Connection to the defender database</param>
        public Defenders(DBConnection connection)
        {
            this.connection = connection;
            // Created before InitializeComponent, so the field is set before any control event
            // that writes to it can run.
            defender = new HearingDefender();
            InitializeComponent();
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            Title = SolvoZo.Goldfish.Languages.Language.Defenders;
        }

        /// <summary>
        /// Constructor for editing an existing defender
        /// </summary>
        /// <param name="def">Defender to edit</param>
        /// <param name="connection">Connection to the defender database</param>
        public Defenders(HearingDefender def, DBConnection connection) : this(connection)
        {
            // Replaces the empty object made by the chained constructor; the caller's own instance
            // is edited, so changes typed into the boxes reach it as they happen, whether or not
            // the user saves.
            defender = def;
            originalManufacturer = defender.Manufacturer;
            originalName = defender.Name;
            //Fill in data
            txtManufacturer.Text = defender.Manufacturer;
            txtProduct.Text = defender.Name;
            txtType.Text = defender.Type;
            txtApproval.Text = defender.Approval;
            txtNotes.Text = defender.Notes;
            // Each APV value goes through ShowApv, so the 999 marker that Parse stores for a blank
            // or invalid entry comes back as an empty box.
            txt31.Text = ShowApv(defender.Apv31);
            txt63.Text = ShowApv(defender.Apv63);
            txt125.Text = ShowApv(defender.Apv125);
            txt250.Text = ShowApv(defender.Apv250);
            txt500.Text = ShowApv(defender.Apv500);
            txt1k.Text = ShowApv(defender.Apv1000);
            txt2k.Text = ShowApv(defender.Apv2000);
            txt4k.Text = ShowApv(defender.Apv4000);
            txt8k.Text = ShowApv(defender.Apv8000);
            txt16k.Text = ShowApv(defender.Apv16000);
        }

        /// <summary>
        /// Turns a stored APV into box text: values from 0 up to but not including 999 print as
        /// numbers, e.g. 27.5 gives "27.5", while 999 or any negative value gives an empty string.
        /// </summary>
        private string ShowApv(float apv)
        {
            if (apv >= 0 && apv < 999)
                return apv.ToString();
            else
                return "";
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Saves the form. If any value enumerated by the defender equals zero, the user must
        /// confirm; the prompt defaults to the second button, so anything but an explicit Yes ends
        /// the save before the database is touched.
        /// </summary>
        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (defender.Any(x => x == 0))
            {
                if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.HearingDefenderZeroPrompt, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
                    return;
            }

            // A database error closes the connection, shows the error and leaves the window open
            // with DialogResult unset, so the user can save again.
            try
            {
                connection.Open();

                //If editing, there's an original name and manufacturer. Remove the entry. Then add new entry
                if (originalName != null && originalManufacturer != null)
                {
                    // Editing is done as delete-then-insert, so a changed manufacturer or name
                    // still replaces the old row, which is found by the original key rather than
                    // the new one.
                    DBCommand comDel = new DBCommand("DELETE FROM Defender WHERE Manufacturer = @Manufacturer AND Name = @Name");
                    comDel.AddParameter("@Name", originalName);
                    comDel.AddParameter("@Manufacturer", originalManufacturer);
                    connection.Execute(comDel);
                }

                // Favourite is always written as 0, so a replaced row does not keep an earlier
                // favourite setting.
                DBCommand comAdd = new DBCommand("INSERT INTO Defender (Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000, Favourite) VALUES (@Manufacturer, @Name, @Type, @Approval, @Notes, @APV31, @APV63, @APV125, @APV250, @APV500, @APV1000, @APV2000, @APV4000, @APV8000, @APV16000, 0)");
                comAdd.AddParameter("@Manufacturer", defender.Manufacturer);
                comAdd.AddParameter("@Name", defender.Name);
                comAdd.AddParameter("@Type", defender.Type);
                comAdd.AddParameter("@Approval", defender.Approval);
                comAdd.AddParameter("@Notes", defender.Notes);
                // The APV columns get the values produced by Parse, so an empty or out-of-range
                // box is stored as 999.
                comAdd.AddParameter("@APV31", defender.Apv31);
                comAdd.AddParameter("@APV63", defender.Apv63);
                comAdd.AddParameter("@APV125", defender.Apv125);
                comAdd.AddParameter("@APV250", defender.Apv250);
                comAdd.AddParameter("@APV500", defender.Apv500);
                comAdd.AddParameter("@APV1000", defender.Apv1000);
                comAdd.AddParameter("@APV2000", defender.Apv2000);
                comAdd.AddParameter("@APV4000", defender.Apv4000);
                comAdd.AddParameter("@APV8000", defender.Apv8000);
                comAdd.AddParameter("@APV16000", defender.Apv16000);
                connection.Execute(comAdd);

                connection.Close();
                // In WPF, setting DialogResult closes a window shown with ShowDialog; true tells
                // the caller that the row was written and the Defender property holds it.
                DialogResult = true;
            }
            catch (DBException ex)
            {
                connection.Close();
                System.Windows.Forms.MessageBox.Show(ex.Message, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The HearingDefender created or edited by the Defenders window
        /// </summary>
        public HearingDefender Defender
        {
            get { return defender; }
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void txtManufacturer_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Every handler copies its box into the matching field on each change, so
            // button1_Click needs no separate pass to read the form.
            defender.Manufacturer = txtManufacturer.Text;
        }

        private void txtProduct_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Name = txtProduct.Text;
        }

        private void txtType_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Type = txtType.Text;
        }

        private void txtApproval_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Approval = txtApproval.Text;
        }

        private void txtNotes_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Notes = txtNotes.Text;
        }

        private void txt31_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv31 = Parse(txt31.Text);
        }

        /// <summary>
        /// Converts an APV box to a float in the accepted range 0 to 100, using float.Parse and so
        /// the current culture. "12.5" gives 12.5 and "100" gives 100, while "150" gives 999, and
        /// "" or "abc" throw FormatException and also give 999.
        /// </summary>
        private float Parse(string text)
        {
            try
            {
                float val = float.Parse(text);
                if (val >= 0 && val <= 100)
                    return val;
            }
            catch (FormatException)
            { }
            catch (OverflowException)
            { }
            // Reached for out-of-range numbers as well as for parse failures; ShowApv maps this
            // value back to an empty box.
            return 999f;
        }

        private void txt63_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv63 = Parse(txt63.Text);
        }

        private void txt125_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv125 = Parse(txt125.Text);
        }

        private void txt250_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv250 = Parse(txt250.Text);
        }

        private void txt500_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv500 = Parse(txt500.Text);
        }

        private void txt1k_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv1000 = Parse(txt1k.Text);
        }

        private void txt2k_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv2000 = Parse(txt2k.Text);
        }

        private void txt4k_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv4000 = Parse(txt4k.Text);
        }

        private void txt8k_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv8000 = Parse(txt8k.Text);
        }

        private void txt16k_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            defender.Apv16000 = Parse(txt16k.Text);
        }

        /// <summary>
        /// Delete a HearingDefender from the database
        /// </summary>
        /// <param name="hearingDefender">HearingDefender to delete</param>
        /// <param name="connection">Database connection</param>
        internal static void Delete(HearingDefender hearingDefender, DBConnection connection)
        {
            // Removes the row keyed by the defender's current manufacturer and name. A DBException
            // is swallowed, so the caller gets no sign that nothing was deleted.
            try
            {
                connection.Open();

                DBCommand comDel = new DBCommand("DELETE FROM Defender WHERE Manufacturer = @Manufacturer AND Name = @Name");
                comDel.AddParameter("@Name", hearingDefender.Name);
                comDel.AddParameter("@Manufacturer", hearingDefender.Manufacturer);
                connection.Execute(comDel);
            }
            catch (DBException)
            { }
            finally
            {
                // The connection is closed and disposed here in every case, so the caller must not
                // reuse the one it passed in.
                connection.Close();
                connection.Dispose();
            }
        }
    }
}

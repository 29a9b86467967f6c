/*
 * A WPF dialog that either creates a new group or edits an existing one in place. The text boxes
 * write straight into the group object on every change. In edit mode, a backup built before any
 * typing is used to put the name and notes back on Cancel, or when the window closes without OK.
 * OK passes a new group to the core, or an edited one to the main window for renaming.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// Interaction logic for EditGroup.xaml
    /// </summary>
    public partial class EditGroup : Window
    {
        
        private Main mainWindow;
        private GoldfishCore core;
        private bool create;
        private GoldfishGroup group, backup;
        /// <summary>
        /// Create mode starts from an empty group. Captions are set here, so edit mode, which
        /// chains to this constructor, gets them too.
        /// </summary>
        public EditGroup(GoldfishCore core)
        {
            InitializeComponent();

            this.core = core;
            create = true;
            group = new GoldfishGroup();

            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            Title = Squid.Languages.Language.Group;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            lblName.Content = Squid.Languages.Language.Name;
            lblNotes.Content = Squid.Languages.Language.Notes;
        }

        /// <summary>
        /// Replaces the empty group from the chained constructor with the caller's object, so edits
        /// change that object directly.
        /// </summary>
        public EditGroup(Main mainWindow, GoldfishCore core, GoldfishGroup group) : this (core)
        {
            this.mainWindow = mainWindow;
            create = false;
            this.group = group;
            backup = new GoldfishGroup(group);
            // Only edit mode hooks Closing; a new group has nothing to restore.
            Closing += EditGroup_Closing;
        }

        private void EditGroup_Closing(object sender, CancelEventArgs e)
        {
            // Closing without OK (including the title-bar button) restores the snapshot.
            if (!create && DialogResult != true)
            {
                group.Name = backup.Name;
                group.Notes = backup.Notes;
            }
        }

        public GoldfishGroup Group
        {
            get { return group; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Filling the boxes fires the TextChanged handlers, which write the same values back.
            txtName.Text = group.Name;
            txtNotes.Text = group.Notes;

            txtName.Focus();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // In edit mode with no main window, no call is made, yet the group already holds the
            // typed values.
            if (create) core.CreateGroup(group);
            else if (mainWindow != null) mainWindow.RenameGroup(group);

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (!create)
            {
                group.Name = backup.Name;
                group.Notes = backup.Notes;
            }

            DialogResult = false;
            Close();
        }

        private void txtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writes on every keystroke, so until OK the group holds unconfirmed text.
            group.Name = txtName.Text;
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {
            group.Notes = txtNotes.Text;
        }
    }
}

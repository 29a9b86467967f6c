/*
 * Sorts measurements into places, people or projects, depending on which radio button is checked,
 * and lets the user drag measurements between an uncategorised list and the group list. Refresh
 * rebuilds both lists. It clears each group's Measurements, puts each deduplicated measurement
 * into its group for the active mode or into the uncategorised list, then asks the main window to
 * refresh its trees. A drop on the group list goes through OrgAdd and a drop on the uncategorised
 * list through OrgRemove. Both write the column for the active mode, with a UTC LastModified
 * stamp, to the database and then call Refresh. A single drag adorner follows the pointer while a
 * drag runs.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.Organisation
{
    /// <summary>
    /// Interaction logic for OrganisationView.xaml
    /// </summary>
    public partial class OrganisationView : UserControl
    {
        #region Variables
        /// <summary>
        /// Supplies the place, people and project collections and the database connection; Refresh
        /// does nothing while this is null.
        /// </summary>
        private GoldfishCore core;
        private Main mainWindow;
        /// <summary>
        /// May hold several entries that are ExactEquals to each other; Refresh reads it only
        /// through AllMeasurementsIgnoreGroups, so repeats are placed once.
        /// </summary>
        private List<GoldfishMeasurement> allMeasurements;
        /// <summary>
        /// Created once in the constructor and bound to lstOrgMeasurements on load; Refresh refills
        /// this same instance so that binding stays attached.
        /// </summary>
        private List<GoldfishMeasurement> uncategorisedMeasurements;
        /// <summary>
        /// At most one adorner is kept; every path that creates one first calls RemoveAdorner.
        /// </summary>
        private DragDropAdorner adorner;
        /// <summary>
        /// True only while the main window refreshes its trees, so any Refresh call made during
        /// that returns at once instead of starting another rebuild.
        /// </summary>
        private bool refreshingMain = false;
        #endregion

        #region Properties
        public GoldfishCore Core
        {
            get { return core; }
            set { core = value; }
        }

        public Main MainWindow
        {
            get { return mainWindow; }
            set { mainWindow = value; }
        }

        /// <summary>
        /// Before the control has loaded, the new list is only stored; once loaded, setting it
        /// rebuilds both lists straight away.
        /// </summary>
        public List<GoldfishMeasurement> AllMeasurements
        {
            get { return allMeasurements; }
            set
            {
                allMeasurements = value;
                if (IsLoaded)
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Order is kept and later duplicates are dropped, for example [A, B, A2] with A2
        /// ExactEquals A gives [A, B]; the Exists scan makes this quadratic in the list length.
        /// </summary>
        private List<GoldfishMeasurement> AllMeasurementsIgnoreGroups
        {
            get
            {
                // There may be multiple groups which are the same.
                // This method ignores any of the same and returns the first.
                List<GoldfishMeasurement> uniqueMeasurements = new List<GoldfishMeasurement>();

                foreach (GoldfishMeasurement m in allMeasurements)
                {
                    if (!uniqueMeasurements.Exists(mn => m.ExactEquals(mn)))
                    {
                        uniqueMeasurements.Add(m);
                    }
                }

                return uniqueMeasurements;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Any exception during setup is caught and ignored, which leaves the remaining images and
        /// texts unset.
        /// </summary>
        public OrganisationView()
        {
            try
            {
                this.InitializeComponent();

                this.uncategorisedMeasurements = new List<GoldfishMeasurement>();

                this.imgCreatePerson.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_people")));
                this.imgCreatePlace.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_places")));
                this.imgCreateProject.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_project")));

                this.btnCreatePlace.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePlace;
                this.btnCreatePerson.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePerson;
                this.btnCreateProject.ToolTip = SolvoZo.Goldfish.Languages.Language.CreateProject;

                this.imgPeople.Source = new BitmapImage(new Uri(ImageManager.GetPath("people")));
                this.imgPlaces.Source = new BitmapImage(new Uri(ImageManager.GetPath("places")));
                this.imgProjects.Source = new BitmapImage(new Uri(ImageManager.GetPath("projects")));

                this.txtPlaces.Text = SolvoZo.Goldfish.Languages.Language.Places;
                this.txtPeople.Text = SolvoZo.Goldfish.Languages.Language.People;
                this.txtProjects.Text = SolvoZo.Goldfish.Languages.Language.Projects;

                this.radPlaces.ToolTip = SolvoZo.Goldfish.Languages.Language.Places;
                this.radPeople.ToolTip = SolvoZo.Goldfish.Languages.Language.People;
                this.radProjects.ToolTip = SolvoZo.Goldfish.Languages.Language.Projects;

                // ResourceDictionary.Add throws on a key that already exists, so both strings are
                // added only when the first key is absent.
                if (!this.Resources.Contains("DragToAdd"))
                {
                    this.Resources.Add("DragToAdd", SolvoZo.Goldfish.Languages.Language.DragMeasurementsHereToAdd);
                    this.Resources.Add("DragToRemove", SolvoZo.Goldfish.Languages.Language.DragMeasurementsHereToRemove);
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Binding here attaches the list instance that Refresh later fills; if no mode is chosen
        /// yet, Places becomes the default.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lstOrgMeasurements.ItemsSource = uncategorisedMeasurements;

            if (!radPeople.IsChecked.Value && !radPlaces.IsChecked.Value && !radProjects.IsChecked.Value)
            {
                radPlaces.IsChecked = true;
            }
        }

        /// <summary>
        /// Returns without doing anything while the main window is being refreshed, before Core is
        /// set, or before the named list elements exist.
        /// </summary>
        public void Refresh()
        {
            if (refreshingMain || core == null || lstOrgGroups == null || lstOrgMeasurements == null)
                return;
            
            try
            {
                // The group list takes the template and collection for the active mode, and each
                // group's Measurements is emptied so the loop below refills it from scratch;
                // without the clear, measurements would pile up across refreshes.
                if (radPlaces.IsChecked == true)
                {
                    lstOrgGroups.ItemTemplate = (DataTemplate)Resources["orgPlace"];
                    lstOrgGroups.ItemsSource = core.Places;

                    foreach (Place place in lstOrgGroups.ItemsSource)
                    {
                        place.Measurements.Clear();
                    }
                }
                else if (radPeople.IsChecked == true)
                {
                    lstOrgGroups.ItemTemplate = (DataTemplate)Resources["orgPerson"];
                    lstOrgGroups.ItemsSource = core.People;

                    foreach (Person person in lstOrgGroups.ItemsSource)
                    {
                        person.Measurements.Clear();
                    }
                }
                else if (radProjects.IsChecked == true)
                {
                    lstOrgGroups.ItemTemplate = (DataTemplate)Resources["orgProject"];
                    lstOrgGroups.ItemsSource = core.Projects;

                    foreach (Project project in lstOrgGroups.ItemsSource)
                    {
                        project.Measurements.Clear();
                    }
                }

                uncategorisedMeasurements.Clear();

                // A measurement goes to its group for the active mode only; e.g. in People mode
                // one with Place set but Person null lands in the uncategorised list, as does
                // every measurement when no radio button is checked.
                foreach (GoldfishMeasurement m in AllMeasurementsIgnoreGroups)
                {
                    if (radPlaces.IsChecked == true && m.Place != null)
                    {
                        m.Place.Measurements.Add(m);
                    }
                    else if (radPeople.IsChecked == true && m.Person != null)
                    {
                        m.Person.Measurements.Add(m);
                    }
                    else if (radProjects.IsChecked == true && m.Project != null)
                    {
                        m.Project.Measurements.Add(m);
                    }
                    else
                    {
                        uncategorisedMeasurements.Add(m);
                    }
                }

                // Uses GoldfishMeasurement's default ordering.
                uncategorisedMeasurements.Sort();

                // The uncategorised list is a plain List, which raises no change notifications, so
                // both views are told to re-read their sources.
                lstOrgGroups.Items.Refresh();
                lstOrgMeasurements.Items.Refresh();

                // Cleared in finally so a failure in the main window still lets later refreshes
                // run.
                refreshingMain = true;
                try
                {
                    mainWindow.RefreshOrganisationTrees();
                }
                finally
                {
                    refreshingMain = false;
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Finds the measurement under the pointer in the uncategorised list and starts a move drag
        /// with it. DoDragDrop runs a modal drag loop and returns only once the item is dropped or
        /// the drag is cancelled.
        /// </summary>
        void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            this.RemoveAdorner();

            GoldfishMeasurement gm = GetObjectDataFromPoint(lstOrgMeasurements, e.GetPosition(lstOrgMeasurements)) as GoldfishMeasurement;

            if (gm == null)
                return;

            // Create an adorner for our item that we're going to dragdrop
            adorner = new DragDropAdorner(gridMain, new List<GoldfishMeasurement> { gm });
            AdornerLayer.GetAdornerLayer(gridMain).Add(adorner);

            DragDrop.DoDragDrop(lstOrgMeasurements, gm, DragDropEffects.Move);
        }

        /// <summary>
        /// The drop target is the DataContext of the element under the pointer, either a group or a
        /// measurement shown inside a group. The data is used only when it carries exactly one
        /// format, the full type name of GroupedMeasurement or GoldfishMeasurement; anything else
        /// is ignored.
        /// </summary>
        private void DropHandler(object sender, DragEventArgs e)
        {
            this.RemoveAdorner();

            object orgObject = (e.OriginalSource as FrameworkElement).DataContext;

            if (orgObject == null)
                return;

            string[] formats = e.Data.GetFormats();
            GoldfishMeasurement gm = null;

            if (formats.Length == 1 && formats[0] == typeof(GroupedMeasurement).FullName)
            {
                gm = (GroupedMeasurement)(e.Data.GetData(typeof(GroupedMeasurement)));
            }
            else if (formats.Length == 1 && formats[0] == typeof(GoldfishMeasurement).FullName)
            {
                gm = (GoldfishMeasurement)(e.Data.GetData(typeof(GoldfishMeasurement)));
            }

            if (gm != null)
            {
                ((System.Collections.IList)lstOrgMeasurements.ItemsSource).Remove(gm);
                OrgAdd(orgObject, gm);
            }            
        }

        /// <summary>
        /// When the target is a measurement, its group for the active mode is used instead. For
        /// example, in Projects mode a drop on a measurement whose Project is P gives the dragged
        /// one Project P and writes P's Id. If that measurement has no group, no type matches
        /// below, so nothing is written, but LastModified is still stamped and Refresh still runs.
        /// </summary>
        void OrgAdd(object orgObject, GoldfishMeasurement meas)
        {
            if (orgObject == null)
                return;

            if (orgObject is GoldfishMeasurement)
            {
                if (radPlaces.IsChecked.Value)
                    orgObject = ((GoldfishMeasurement)orgObject).Place;
                else if (radPeople.IsChecked.Value)
                    orgObject = ((GoldfishMeasurement)orgObject).Person;
                else if (radProjects.IsChecked.Value)
                    orgObject = ((GoldfishMeasurement)orgObject).Project;
            }

            meas.LastModified = DateTime.UtcNow;
            DBCommand cmd = null;

            if (orgObject is Place)
            {
                meas.Place = (Place)orgObject;
                cmd = new DBCommand("UPDATE Measurement SET Place = @Place, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Place", meas.Place.Id);
            }
            else if (orgObject is Person)
            {
                meas.Person = (Person)orgObject;
                cmd = new DBCommand("UPDATE Measurement SET Person = @Person, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Person", meas.Person.Id);
            }
            else if (orgObject is Project)
            {
                meas.Project = (Project)orgObject;
                cmd = new DBCommand("UPDATE Measurement SET Project = @Project, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Project", meas.Project.Id);
            }

            // Only one grouping column is written per call, so the measurement's other groupings
            // stay as they are in the database.
            if (cmd != null)
            {
                cmd.AddParameter("@ID", meas.Id);
                cmd.AddParameter("@Modified", meas.LastModified);

                // Save to database
                using (DBConnection dbc = core.MainDatabase)
                {
                    dbc.Open();
                    dbc.Execute(cmd);
                    dbc.Close();
                }
            }

            // Refresh places measurements by their in-memory Place, Person or Project, so the
            // assignment above is what moves the item on screen.
            Refresh();
        }

        /// <summary>
        /// Clears only the grouping for the active mode. For example, removing a measurement with
        /// Place X and Person Y in People mode leaves Place X in memory and in the database. With
        /// no mode checked, nothing is written, but LastModified is still stamped and Refresh runs.
        /// </summary>
        void OrgRemove(GoldfishMeasurement meas)
        {
            meas.LastModified = DateTime.UtcNow;
            DBCommand cmd = null;

            if (radPlaces.IsChecked.Value)
            {
                // Remove from organisation and update database.
                meas.Place = null;
                cmd = new DBCommand("UPDATE Measurement SET Place = @Place, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Place", null);
            }
            else if (radPeople.IsChecked.Value)
            {
                meas.Person = null;
                cmd = new DBCommand("UPDATE Measurement SET Person = @Person, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Person", null);
            }
            else if (radProjects.IsChecked.Value)
            {
                meas.Project = null;
                cmd = new DBCommand("UPDATE Measurement SET Project = @Project, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Project", null);
            }

            if (cmd != null)
            {
                cmd.AddParameter("@ID", meas.Id);
                cmd.AddParameter("@Modified", meas.LastModified);

                // Save to database 
                using (DBConnection dbc = core.MainDatabase)
                {
                    dbc.Open();
                    dbc.Execute(cmd);
                    dbc.Close();
                }
            }

            Refresh();
        }

        /// <summary>
        /// Hit-tests at the point, then walks up the visual parents until ItemContainerGenerator
        /// maps an element to a list item. ItemFromContainer returns UnsetValue for elements that
        /// are not item containers, which keeps the loop going. The result is null when nothing is
        /// hit or the walk reaches the ListBox itself.
        /// </summary>
        static object GetObjectDataFromPoint(ListBox source, Point point)
        {
            UIElement element = source.InputHitTest(point) as UIElement;

            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;

                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);

                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }

                    if (element == source)
                    {
                        return null;
                    }
                }

                if (data != DependencyProperty.UnsetValue)
                {
                    return data;
                }
            }

            return null;
        }

        /// <summary>
        /// Only an accepted dialog switches to Places mode and reloads the group list from
        /// core.Places so the new place shows; the person and project buttons below follow the same
        /// flow for their own collections.
        /// </summary>
        private void btnCreatePlace_Click(object sender, RoutedEventArgs e)
        {
            EditPlace ap = new EditPlace(core);
            if (ap.ShowDialog().Value)
            {
                radPlaces.IsChecked = true;
                lstOrgGroups.ItemsSource = core.Places;
                lstOrgGroups.Items.Refresh();
                mainWindow.RefreshOrganisationTrees();
            }
        }

        private void btnCreatePerson_Click(object sender, RoutedEventArgs e)
        {
            EditPerson ap = new EditPerson(core);
            if (ap.ShowDialog().Value)
            {
                radPeople.IsChecked = true;
                lstOrgGroups.ItemsSource = core.People;
                lstOrgGroups.Items.Refresh();
                mainWindow.RefreshOrganisationTrees();
            }
        }

        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {

            EditProject ap = new EditProject(core);
            if (ap.ShowDialog().Value)
            {
                radProjects.IsChecked = true;
                lstOrgGroups.ItemsSource = core.Projects;
                lstOrgGroups.Items.Refresh();
                mainWindow.RefreshOrganisationTrees();
            }
        }

        /// <summary>
        /// Opens the editor that matches the selected group's type; the lists and main trees are
        /// refreshed whatever the dialog returns.
        /// </summary>
        private void mnuEditOrg_Click(object sender, RoutedEventArgs e)
        {
            if (lstOrgGroups.SelectedItem != null)
            {
                if (lstOrgGroups.SelectedItem is Place)
                {
                    EditPlace ap = new EditPlace(core, (Place)lstOrgGroups.SelectedItem);
                    ap.ShowDialog();
                }
                else if (lstOrgGroups.SelectedItem is Person)
                {
                    EditPerson ap = new EditPerson(core, (Person)lstOrgGroups.SelectedItem);
                    ap.ShowDialog();
                }
                else if (lstOrgGroups.SelectedItem is Project)
                {
                    EditProject ap = new EditProject(core, (Project)lstOrgGroups.SelectedItem);
                    ap.ShowDialog();
                }

                lstOrgGroups.Items.Refresh();
                mainWindow.RefreshOrganisationTrees();
            }
        }


        /// <summary>
        /// Asks for a Yes/No confirmation through a Windows Forms message box. Only on Yes does
        /// core remove the selected group and the list rebind to the updated collection. refreshUI
        /// stays false on No, so nothing is redrawn.
        /// </summary>
        private void mnuDeleteOrg_Click(object sender, RoutedEventArgs e)
        {
            if (lstOrgGroups.SelectedItem != null)
            {
                bool refreshUI = false;

                if (lstOrgGroups.SelectedItem is Place)
                {
                    if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.DeletePlace, SquidLanguage.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemovePlace((Place)lstOrgGroups.SelectedItem);
                        lstOrgGroups.ItemsSource = core.Places;
                        refreshUI = true;
                    }
                }
                else if (lstOrgGroups.SelectedItem is Person)
                {
                    if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.DeletePerson, SquidLanguage.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemovePerson((Person)lstOrgGroups.SelectedItem);
                        lstOrgGroups.ItemsSource = core.People;
                        refreshUI = true;
                    }
                }
                else if (lstOrgGroups.SelectedItem is Project)
                {
                    if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.DeleteProject, SquidLanguage.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemoveProject((Project)lstOrgGroups.SelectedItem);
                        lstOrgGroups.ItemsSource = core.Projects;
                        refreshUI = true;
                    }
                }

                if (refreshUI)
                {
                    lstOrgGroups.Items.Refresh();
                    mainWindow.RefreshOrganisationTrees();
                }
            }
        }

        /// <summary>
        /// Menu headers follow the active mode; with no radio button checked they keep their
        /// earlier text.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (radPlaces.IsChecked.Value)
            {
                this.mnuEditOrg.Header = SolvoZo.Goldfish.Languages.Language.EditPlace + "…";
                this.mnuDeleteOrg.Header = SquidLanguage.Delete;
            }
            else if (radPeople.IsChecked.Value)
            {
                this.mnuEditOrg.Header = SolvoZo.Goldfish.Languages.Language.EditPerson + "…";
                this.mnuDeleteOrg.Header = SquidLanguage.Delete;
            }
            else if (radProjects.IsChecked.Value)
            {
                this.mnuEditOrg.Header = SolvoZo.Goldfish.Languages.Language.EditProject + "…";
                this.mnuDeleteOrg.Header = SquidLanguage.Delete;
            }
        }

        /// <summary>
        /// The Preview event tunnels in before the ListBox handles the press. A drag starts only
        /// when the pressed element's DataContext is a measurement shown inside a group; pressing a
        /// group itself just removes any old adorner.
        /// </summary>
        private void lstOrgGroups_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.RemoveAdorner();

            if (e.OriginalSource != null && e.OriginalSource is FrameworkElement)
            {
                GoldfishMeasurement gm = (e.OriginalSource as FrameworkElement).DataContext as GoldfishMeasurement;

                if (gm == null)
                    return;

                // Create an adorner for our item that we're going to dragdrop
                adorner = new DragDropAdorner(gridMain, new List<GoldfishMeasurement> { gm });
                AdornerLayer.GetAdornerLayer(gridMain).Add(adorner);

                DragDrop.DoDragDrop(lstOrgGroups, gm, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Each accepted form ends in OrgRemove. Each OrgRemove writes to the database and calls
        /// Refresh, so a dropped list of n measurements means n UPDATEs and n rebuilds.
        /// </summary>
        private void lstOrgMeasurements_Drop(object sender, DragEventArgs e)
        {
            this.RemoveAdorner();

            // Try a single item
            GoldfishMeasurement gm = (GoldfishMeasurement)e.Data.GetData(typeof(GoldfishMeasurement));

            // Otherwise try a list of them
            if (gm == null)
            {
                gm = (GroupedMeasurement)e.Data.GetData(typeof(GroupedMeasurement));
            }

            // Otherwise a list of them all
            if (gm == null)
            {
                // Reached only when neither single-measurement format yields data; an unrecognised
                // drop finds no list here and returns without changes.
                List<GoldfishMeasurement> allMeasurements = (List<GoldfishMeasurement>)e.Data.GetData(typeof(List<GoldfishMeasurement>));

                if(allMeasurements != null)
                {
                    foreach (GoldfishMeasurement m in allMeasurements)
                    {
                        OrgRemove(m);
                    }
                }

                return;
            }

            OrgRemove(gm);
        }

        /// <summary>
        /// The position is taken relative to gridMain, the element the adorner was attached to, so
        /// the adorner tracks the pointer.
        /// </summary>
        private void ListBox_DragOver(object sender, DragEventArgs e)
        {
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(this.gridMain));
            }
        }

        /// <summary>
        /// The field is cleared after removal, so repeated calls do nothing.
        /// </summary>
        private void RemoveAdorner()
        {
            // If we have an adorner present, remove it from the adorner layer
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(gridMain).Remove(adorner);
                adorner = null;
            }
        }

        /// <summary>
        /// Refresh reads the radio buttons itself, so this handler only has to trigger a rebuild
        /// for the newly chosen mode.
        /// </summary>
        private void RadioButton_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            Refresh();
        }
        #endregion
    }
}

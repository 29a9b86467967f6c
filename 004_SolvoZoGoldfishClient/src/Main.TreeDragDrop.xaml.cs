/*
 * Drag and drop across the window's measurement trees lets the user regroup measurements or set
 * their favourite, place, person or project by dropping them onto a node. SetupTreeDragEvents must
 * run once the trees exist; it attaches the same start, drop and completion handlers to all eleven
 * trees, and a hover handler chosen per tree. At drag start only selections of measurements are
 * allowed. While hovering, a handler picks Copy or None and sets the hint text for the node under
 * the pointer. On drop, the action is reset to None, and the real change is made on
 * DragDropCompleted, which sends a drop to the handler for the target tree. GetTreeDragInfo is
 * shared by the hover and completion handlers to pull the payload out of the event.
 */
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;
using Telerik.Windows.DragDrop;
using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;


namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for Main.xaml
	/// </summary>

	#region partial class
	public partial class Main : Window
    {
		#region RadTreeView draging and drop

		/// <summary>
		/// Add the drags and drop event handlers to the components tree
		/// </summary>
		private void SetupTreeDragEvents()
		{
			// The last argument asks for the handler to run even when the tree has already marked
			// the event handled; without it, RadTreeView's own drag handling could stop these
			// handlers from being called.
			DragDropManager.AddDragInitializeHandler(rTreeRecent, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeRecentUsed, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeRecentImported, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeFav, RadTreeView_DragInitialize, true);
			DragDropManager.AddDragInitializeHandler(rTreePlaces, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreePeople, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeProjects, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeInstruments, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeAllDate, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeAllGroup, RadTreeView_DragInitialize, true);
            DragDropManager.AddDragInitializeHandler(rTreeCloud, RadTreeView_DragInitialize, true);

            // Four trees get a hover handler of their own, because dropping there also sets a
            // favourite, place, person or project; the other seven share the group-only handler.
            DragDropManager.AddDragOverHandler(rTreeRecent, RadTreeView_DragOver, true);
			DragDropManager.AddDragOverHandler(rTreeRecentUsed, RadTreeView_DragOver, true);
			DragDropManager.AddDragOverHandler(rTreeRecentImported, RadTreeView_DragOver, true);
			DragDropManager.AddDragOverHandler(rTreeFav, rTreeFav_DragOver, true);
			DragDropManager.AddDragOverHandler(rTreePlaces, rTreePlaces_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreePeople, rTreePeople_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreeProjects, rTreeProjects_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreeInstruments, RadTreeView_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreeAllDate, RadTreeView_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreeAllGroup, RadTreeView_DragOver, true);
            DragDropManager.AddDragOverHandler(rTreeCloud, RadTreeView_DragOver, true);

            // Every tree gets the same Drop handler, which only clears the drop action; the data
            // changes happen on completion.
            DragDropManager.AddDropHandler(rTreeRecent, RadTreeView_Drop, true);
			DragDropManager.AddDropHandler(rTreeRecentUsed, RadTreeView_Drop, true);
			DragDropManager.AddDropHandler(rTreeRecentImported, RadTreeView_Drop, true);
			DragDropManager.AddDropHandler(rTreeFav, RadTreeView_Drop, true);
			DragDropManager.AddDropHandler(rTreePlaces, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreePeople, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreeProjects, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreeInstruments, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreeAllDate, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreeAllGroup, RadTreeView_Drop, true);
            DragDropManager.AddDropHandler(rTreeCloud, RadTreeView_Drop, true);

            // DragDropCompleted is raised on the tree the drag started from, so every tree has the
            // same handler: it hands a drop on the Favourite, Places, People or Projects tree to
            // that tree's own handler. On the rest only dropping onto a group is handled.
            DragDropManager.AddDragDropCompletedHandler(rTreeRecent, RadTreeView_DragDropCompleted, true);
			DragDropManager.AddDragDropCompletedHandler(rTreeRecentUsed, RadTreeView_DragDropCompleted, true);
			DragDropManager.AddDragDropCompletedHandler(rTreeRecentImported, RadTreeView_DragDropCompleted, true);
			DragDropManager.AddDragDropCompletedHandler(rTreeFav, RadTreeView_DragDropCompleted, true);
			DragDropManager.AddDragDropCompletedHandler(rTreePlaces, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreePeople, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreeProjects, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreeInstruments, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreeAllDate, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreeAllGroup, RadTreeView_DragDropCompleted, true);
            DragDropManager.AddDragDropCompletedHandler(rTreeCloud, RadTreeView_DragDropCompleted, true);
        }

        /// <summary>
        /// Handler for drag start/initializi for treeview
        /// Only permit measurements to be draged
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Drag event args</param>
        private void RadTreeView_DragInitialize(System.Object sender, DragInitializeEventArgs e)
		{
			
			// SelectedItems is cast to ObservableCollection<object> so LINQ's All can test each
			// item's type; any group, place or other node in the selection cancels the whole drag.
			// An empty selection passes, because All is true for an empty sequence.
			if (!((ObservableCollection<object>)((RadTreeView)sender).SelectedItems).All(x => x is GoldfishMeasurement))
			{
				// Cancelling here means no drag visual is shown and no DragOver, Drop or
				// completion handler runs for this gesture.
				e.Cancel = true;
			}
		}

        /// <summary>
        /// Get the info about a drag event on a tree
        /// </summary>
        /// <param name="data">Event data</param>
        /// <param name="measurements">Measurements that were dragged</param>
        /// <param name="dropTarget">The tree node that the drop was targeted on</param>
        /// <param name="options">Drag options</param>
        /// <returns>True if valid drag</returns>
        private bool GetTreeDragInfo(object data, out IEnumerable<GoldfishMeasurement> measurements, out RadTreeViewItem dropTarget, out TreeViewDragDropOptions options)
        {
            // All three out values must be assigned before any return. The first two are cleared
            // so a caller that gets false never sees stale values.
            measurements = null;
            dropTarget = null;

            // GetDataFromObject returns null when the payload has no tree options under this key,
            // for example a drag that did not start in a RadTreeView. The options are assigned
            // before the other checks, so a false result can still come with options, and the
            // hover handlers rely on that to show the "no drop" visual.
            options = DragDropPayloadManager.GetDataFromObject(data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options == null)
            {
                return false;
            }

            // Cast is lazy, so each enumeration of measurements casts DraggedItems again. The cast
            // holds because RadTreeView_DragInitialize only lets measurement-only selections
            // start.
            measurements = options.DraggedItems.Cast<GoldfishMeasurement>();
            // Count() walks the whole sequence once. An empty drag is treated as invalid, so
            // callers never act on zero measurements.
            if (measurements == null || measurements.Count() == 0)
            {
                return false;
            }

            // DropTargetItem is null when the pointer is over empty space in a tree rather than
            // over a node; that case returns false with options still set.
            dropTarget = options.DropTargetItem as RadTreeViewItem;
            if (dropTarget == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Action for mouse dragging over a tree view node
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Event args</param>
        private void RadTreeView_DragOver(System.Object sender, DragEventArgs e)
		{
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            // On false, options is null only when the payload has no tree options; in that case
            // nothing can be updated and the handler just returns.
            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                // This is also run when the drag is over the TreeView's empty space,
                // but the options are still available.
                if (options != null)
                {
                    // IsDropPossible is set before UpdateDragVisual, so the refreshed visual shows
                    // the drop as impossible.
                    options.DropAction = DropAction.None;
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                    }
                    options.UpdateDragVisual();
                }

                return;
            }

            // In the shared trees, dropping is only allowed onto a group, or onto a measurement
            // that already belongs to a group. Copy is used because the dragged measurements stay
            // where they are shown; only their group changes.
            if (dropTarget.Item is GoldfishGroup)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    // The text is set only when the visual is a TreeViewDragVisual, since other
                    // visuals have no DropActionText.
                    dragVisual.DropActionText = "Add to group ";
                }
            }
            else if (dropTarget.Item is GoldfishMeasurement && ((GoldfishMeasurement)dropTarget.Item).Group != null)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Add to group with ";
                }
            }
            else
            {
                // Any other target, such as a measurement with no group or a node of another type,
                // is refused.
                options.DropAction = DropAction.None;
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.IsDropPossible = false;
                }
                options.UpdateDragVisual();
            }
        }

        /// <summary>
        /// Action for mouse dragging over the Favourite tree view node
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Event args</param>
        private void rTreeFav_DragOver(System.Object sender, DragEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                // This is also run when the drag is over the TreeView's empty space,
                // but the options are still available.
                if (options != null)
                {
                    options.DropAction = DropAction.None;
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                    }
                    options.UpdateDragVisual();
                }

                return;
            }

            // In the favourites tree every node accepts the drop, because each drop here at least
            // sets favourite; the branches only change the hint text.
            if (dropTarget.Item is GoldfishGroup)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set favourite and add to group ";
                }
            }
            else if (dropTarget.Item is GoldfishMeasurement)
            {
                GoldfishMeasurement gmitem = dropTarget.Item as GoldfishMeasurement;
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                // A grouped target measurement adds the group part to the hint, which matches the
                // SetGroup call in rTreeFav_DragDropCompleted for the same case.
                if (gmitem.Group != null)
                {
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.DropActionText = "Set favourite and add to group ";
                    }
                }
                else
                {
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.DropActionText = "Set favourite";
                    }
                }
            }
            else
            {
                // Any other node type in the favourites tree still allows the drop, with only the
                // favourite part in the hint.
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set favourite";
                }
            }
        }

        /// <summary>
        /// Action for mouse dragging over the Place tree view node
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Event args</param>
        private void rTreePlaces_DragOver(System.Object sender, DragEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                // This is also run when the drag is over the TreeView's empty space,
                // but the options are still available.
                if (options != null)
                {
                    options.DropAction = DropAction.None;
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                    }
                    options.UpdateDragVisual();
                }

                return;
            }

            // A Place node is the direct target: the measurements take that place and no group is
            // involved.
            if (dropTarget.Item is Place)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to place ";
                }
            }
            else if (dropTarget.Item is GoldfishGroup)
            {
                // For a group, the place name comes from the parent node, and stays empty if the
                // parent is not a Place. For example, a group under place "Lab" gives "Set to
                // place Lab and add to group ".
                string name = "";
                if (dropTarget.ParentItem.Item is Place)
                {
                    Place place = (Place)dropTarget.ParentItem.Item;
                    name = place.Name;
                }
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to place " + name + " and add to group ";
                }
            }
            else if (dropTarget.Item is GoldfishMeasurement)
            {
                GoldfishMeasurement gmitem = dropTarget.Item as GoldfishMeasurement;
                // A target measurement with no place gives an empty name in the hint. In that case
                // rTreePlaces_DragDropCompleted has no place to apply and changes nothing.
                string name = gmitem.Place != null ? gmitem.Place.Name : "";
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    if (gmitem.Group != null)
                    {
                        dragVisual.DropActionText = "Set to place " + name + " and add to group with ";
                    }
                    else
                    {
                        dragVisual.DropActionText = "Set to place " + name + " with ";
                    }
                }
            }
            else
            {
                // Nodes that are not a place, group or measurement refuse the drop.
                options.DropAction = DropAction.None;
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.IsDropPossible = false;
                }
                options.UpdateDragVisual();
            }

        }

        /// <summary>
        /// Action for mouse dragging over the Person tree view node
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Event args</param>
        private void rTreePeople_DragOver(System.Object sender, DragEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                // This is also run when the drag is over the TreeView's empty space,
                // but the options are still available.
                if (options != null)
                {
                    options.DropAction = DropAction.None;
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                    }
                    options.UpdateDragVisual();
                }

                return;
            }

            // Matches rTreePlaces_DragOver, but for Person nodes. The person name in the hints
            // comes from FullName instead of Name.
            if (dropTarget.Item is Person)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to person ";
                }
            }
            else if (dropTarget.Item is GoldfishGroup)
            {
                string name = "";
                // As in the places tree, a group takes the person from its parent node; if the
                // parent is not a Person, the name in the hint is empty.
                if (dropTarget.ParentItem.Item is Person)
                {
                    Person person = (Person)dropTarget.ParentItem.Item;
                    name = person.FullName;
                }
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to person " + name + " and add to group ";
                }
            }
            else if (dropTarget.Item is GoldfishMeasurement)
            {
                GoldfishMeasurement gmitem = dropTarget.Item as GoldfishMeasurement;
                // The hint names the person already set on the target measurement, which is the
                // person the dragged measurements will take.
                string name = gmitem.Person.FullName;
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    if (gmitem.Group != null)
                    {
                        dragVisual.DropActionText = "Set to person " + name + " and add to group with ";
                    }
                    else
                    {
                        dragVisual.DropActionText = "Set to person " + name + " with ";
                    }
                }
            }
            else
            {
                options.DropAction = DropAction.None;
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.IsDropPossible = false;
                }
                options.UpdateDragVisual();
            }

        }

        /// <summary>
        /// Action for mouse dragging over the Project tree view node
        /// </summary>
        /// <param name="sender">Tree view</param>
        /// <param name="e">Event args</param>
        private void rTreeProjects_DragOver(System.Object sender, DragEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                // This is also run when the drag is over the TreeView's empty space,
                // but the options are still available.
                if (options != null)
                {
                    options.DropAction = DropAction.None;
                    TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                    if (dragVisual != null)
                    {
                        dragVisual.IsDropPossible = false;
                    }
                    options.UpdateDragVisual();
                }

                return;
            }

            // Matches rTreePlaces_DragOver, but for Project nodes and their Name.
            if (dropTarget.Item is Project)
            {
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to project ";
                }
            }
            else if (dropTarget.Item is GoldfishGroup)
            {
                // A group takes the project from its parent node; if the parent is not a Project,
                // the name stays empty.
                string name = "";
                if (dropTarget.ParentItem.Item is Project)
                {
                    Project project = (Project)dropTarget.ParentItem.Item;
                    name = project.Name;
                }
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.DropActionText = "Set to project " + name + " and add to group ";
                }
            }
            else if (dropTarget.Item is GoldfishMeasurement)
            {
                GoldfishMeasurement gmitem = dropTarget.Item as GoldfishMeasurement;
                // If the target measurement has no project, the name is empty, giving a hint such
                // as "Set to project  with ".
                string name = gmitem.Project != null ? gmitem.Project.Name : "";
                options.DropAction = DropAction.Copy;
                options.UpdateDragVisual();
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    if (gmitem.Group != null)
                    {
                        dragVisual.DropActionText = "Set to project " + name + " and add to group with ";
                    }
                    else
                    {
                        dragVisual.DropActionText = "Set to project " + name + " with ";
                    }
                }
            }
            else
            {
                options.DropAction = DropAction.None;
                TreeViewDragVisual dragVisual = options.DragVisual as TreeViewDragVisual;
                if (dragVisual != null)
                {
                    dragVisual.IsDropPossible = false;
                }
                options.UpdateDragVisual();
            }
        }

        /// <summary>
        /// The method that handles the RadTreeView_Drop event
        /// of the RadTreeView controls in the RadTreeView application.
        /// </summary>
        /// <param name="sender">The source control object.</param>
        /// <param name="e">DragEventArgs object that contains the event data.</param>
        private void RadTreeView_Drop(System.Object sender, DragEventArgs e)
        {
            // The payload is read directly, without GetTreeDragInfo, because the action is cleared
            // whatever the target is.
            var options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            if (options != null)
            {
                // The Copy chosen during hover only drives the cursor and hint. Clearing it here
                // stops the RadTreeView from moving or copying the dragged nodes into the target
                // tree itself. The completion handlers do not read DropAction, so the real change
                // still happens there.
                options.DropAction = DropAction.None;
            }
        }

        /// <summary>
        /// The method that handles the RadTreeView_DragDropCompleted event
        /// of the RadTreeView.
        /// </summary>
        /// <param name="sender">The source control object.</param>
        /// <param name="e">DragDropCompletedEventArgs object that contains the event data.</param>
        private void RadTreeView_DragDropCompleted(System.Object sender, DragDropCompletedEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            // This runs on the source tree. An invalid payload, or a release over empty space
            // where DropTargetItem is null, ends the gesture with no change.
            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                return;
            }
            // The target node's FullPath is passed to SetGroup with the group.
            string fpath = dropTarget.FullPath;

            // A drop on a tree with its own handler is done as that tree's hint says.
            if (dropTarget.ParentTreeView == rTreeFav)
            {
                rTreeFav_DragDropCompleted(sender, e);
            }
            else if (dropTarget.ParentTreeView == rTreePlaces)
            {
                rTreePlaces_DragDropCompleted(sender, e);
            }
            else if (dropTarget.ParentTreeView == rTreePeople)
            {
                rTreePeople_DragDropCompleted(sender, e);
            }
            else if (dropTarget.ParentTreeView == rTreeProjects)
            {
                rTreeProjects_DragDropCompleted(sender, e);
            }
            else if (dropTarget.Item is GoldfishGroup)
            {
                // This and the next case repeat the acceptance rules of RadTreeView_DragOver, so a
                // drop does what its hint showed. A target measurement with no group matches
                // neither case, and nothing is changed.
                SetGroup(measurements, (GoldfishGroup)dropTarget.Item, fpath);
            }
            else if (dropTarget.Item is GoldfishMeasurement && ((GoldfishMeasurement)dropTarget.Item).Group != null)
            {
                SetGroup(measurements, ((GoldfishMeasurement)dropTarget.Item).Group, fpath);
            }
        }

        /// <summary>
        /// The method that handles the rTreeFav_DragDropCompleted event
        /// of the RadTreeView.
        /// </summary>
        /// <param name="sender">The source control object.</param>
        /// <param name="e">DragDropCompletedEventArgs object that contains the event data.</param>
        private void rTreeFav_DragDropCompleted(System.Object sender, DragDropCompletedEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                return;
            }
            // The path is read before PopulateFavouritesTree runs below, while dropTarget still
            // belongs to the tree as it was when the drop happened.
            string fpath = dropTarget.FullPath;

            // Every drop here sets the measurements favourite, as the hint in rTreeFav_DragOver
            // says. The group cases below match those in rTreeFav_DragOver.
            foreach (GoldfishMeasurement measurement in measurements)
            {
                // Each dragged measurement is passed to core.SetFavourite with true. Because
                // measurements is a lazy cast over DraggedItems, this loop and the SetGroup calls
                // below each enumerate it again.
                core.SetFavourite(measurement, true);
            }
            // PopulateFavouritesTree is called once, after all the measurements are marked,
            // instead of once for each measurement.
            PopulateFavouritesTree();

            // The group part runs after the tree refresh, and uses the dropTarget item captured
            // before it.
            if (dropTarget.Item is GoldfishGroup)
            {
                SetGroup(measurements, (GoldfishGroup)dropTarget.Item, fpath);
            }
            else if (dropTarget.Item is GoldfishMeasurement && ((GoldfishMeasurement)dropTarget.Item).Group != null)
            {
                SetGroup(measurements, ((GoldfishMeasurement)dropTarget.Item).Group, fpath);
            }
        }

        /// <summary>
        /// The method that handles the rTreePlaces_DragDropCompleted event
        /// of the RadTreeViews.
        /// </summary>
        /// <param name="sender">The source control object.</param>
        /// <param name="e">DragDropCompletedEventArgs object that contains the event data.</param>
        private void rTreePlaces_DragDropCompleted(System.Object sender, DragDropCompletedEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;

            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                return;
            }
            string fpath = dropTarget.FullPath;

            // place and group start as null. Whichever of them are still null after the target
            // node's type is examined decide which calls are made below.
            Place place = null;
            GoldfishGroup group = null;

            if (dropTarget.Item is Place)
            {
                place = (Place)dropTarget.Item;
            }
            else if (dropTarget.Item is GoldfishGroup)
            {
                // A group's place comes from its parent node. A group whose parent is not a Place
                // leaves place null, so only the group would be known, and the checks below then
                // make no change.
                if (dropTarget.ParentItem.Item is Place)
                {
                    place = (Place)dropTarget.ParentItem.Item;
                }
                group = (GoldfishGroup)dropTarget.Item;                
            }
            else if (dropTarget.Item is GoldfishMeasurement)
            {
                GoldfishMeasurement gmitem = (GoldfishMeasurement)dropTarget.Item;
                // Dropping onto a measurement copies that measurement's place and, if it has one,
                // its group; a target measurement with a null place leaves place null.
                place = gmitem.Place;
                if (gmitem.Group != null)
                {
                    group = gmitem.Group;
                }
            }

            // When both are known, SetPlace gets a null path and SetGroup gets the target's
            // FullPath, so the path is passed on only once.
            if (place != null && group != null)
            {
                SetPlace(measurements, place, null);
                SetGroup(measurements, group, fpath);
            }
            else if (place != null)
            {
                // A drop onto a Place node, or onto an ungrouped measurement that has a place,
                // sets only the place, and the path goes to SetPlace instead.
                SetPlace(measurements, place, fpath);
            }
        }

        #endregion

    }
    #endregion
}

/*
 * Mutable state for a closable tab being dragged: the tab item and flags for a finished, cancelled
 * or successful drop.
 */
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client.Helper {
    class TabDragDataObject {
        public bool dragFinished = false;
        public bool dragCancelled = false;
        public bool dragSuccessful = false;
        public ClosableTabItem cti;
    }
}

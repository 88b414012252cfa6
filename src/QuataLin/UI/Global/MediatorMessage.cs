using System.Linq;

namespace QuataLin.UI.Global
{
    /// <summary>
    /// Defines global messages between the viewModel and other interested viewModels.
    /// </summary>
    public class MediatorMessage
    {
        #region View-State

        /// <summary>
        /// These messages are sent when there is a state change between RunState and EditState
        /// </summary>
        public const string RegistrationChanged = "RegistrationRequired";

        /// <summary>
        /// When a schema has been successfully loaded and there is at least one file.
        /// </summary>
        public const string ReadyToStart = "ReadyToStart";

        /// <summary>
        /// When the number of selected files to read is changed.
        /// </summary>
        public const string FilesToReadChanged = "FilesToReadChanged";

        /// <summary>
        /// When the number of files to include in a query changes (forced selection).
        /// </summary>
        public const string FilesToQueryChanged = "FilesToQueryChanged";

        /// <summary>
        /// When a file has been identified for deletion.
        /// </summary>
        public const string FileUseChanged = "FileUseChanged";

        /// <summary>
        /// When a file is added, possibly adjusting forced file to use.
        /// </summary>
        public const string FileAdded = "FileAdded";

        /// <summary>
        /// After all deletions, this should be sent to adjust the global deletion settings.
        /// </summary>
        public const string FilesDeleted = "FilesDeleted";

        /// <summary>
        /// Sending the name of the file to delete from the schema evidence collection.
        /// </summary>
        public const string FileToDelete = "FileToDelete";

        /// <summary>
        /// When a node is selected/Unselected, set to state so that nav buttons function appropriately.
        /// </summary>
        public const string RunStateChanged = "RunStateChanged";

        #endregion

        #region Query-Change

        /// <summary>
        /// When a node is added to the selection tree.
        /// </summary>
        public const string QueryNodesAdded = "QueryNodesAdded";

        /// <summary>
        /// When the query changes.
        /// </summary>
        public const string QueryChanged = "QueryChanged";

        /// <summary>
        /// When a node is removed from the selection tree.
        /// </summary>
        public const string QueryNodesDeleted = "QueryNodesDeleted";

        /// <summary>
        /// When the property name changes and existing query-condition should be removed.
        /// </summary>
        public const string QueryStopRequested = "QueryStopRequested";

        /// <summary>
        /// Base messages between areas.
        /// </summary>
        public const string ChangeAllFilesLoad = "ChangeAllFilesLoad";
        /// <summary>
        /// Like ChangeAllFilesLoad, this is a base message between areas. A mediator key is the
        /// string value, not the field name, so each value here must stay unique across the class.
        /// </summary>
        public const string ChangeAllFilesRequest = "ChangeAllFilesRequest";
        /// <summary>
        /// The value, not the name, is what senders and receivers share. RegistrationChanged
        /// carries "RegistrationRequired", so a listener keyed on the literal "RegistrationChanged"
        /// would receive nothing.
        /// </summary>
        public const string DeleteAllFiles = "DeleteAllFiles";

        /// <summary>
        /// When a tree element is newly selected when we should switch to that viewmodel for editing.  That will
        /// disable the other one from requesting additional queries.
        /// </summary>
        public const string QueryNodeSelected = "QueryNodeSelected";

        /// <summary>
        /// When a condition is newly selected when we should switch to that viewmodel for editing.  That will
        /// disable the other one from requesting additional queries.
        /// </summary>
        public const string ConditionSelected = "ConditionSelected";

        /// <summary>
        /// Called when the files are set but not loaded.
        /// </summary>
        public const string OpenAndLoadFiles = "OpenAndLoadFiles";

        #endregion

        #region Schema-Evidence

        /// <summary>
        /// Load a new set of Structures from a schema.
        /// </summary>
        public const string LoadStructure = "LoadStructure";

        /// <summary>
        /// Add the files to the schema evidence tree hierarchy.
        /// </summary>
        public const string OpenFiles = "OpenFiles";

        #endregion

        #region XmlSchema-TreeView

        /// <summary>
        /// Load the tree with the schema elements.
        /// </summary>
        public const string LoadXsd = "LoadXsd";

        #endregion
    }
}

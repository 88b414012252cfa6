namespace QuataLin.UI.Global
{
    /// <summary>
    /// Define global state variables for the MainViewModel.
    /// </summary>
    public class ViewState
    {
        public const string EDIT_STATE = "EditQuery";
        /// <summary>
        /// This has the same string as BackgroundTask.RUN_QUERY, so the two can't be told apart by
        /// value alone.
        /// </summary>
        public const string RUN_STATE = "RunQuery";
        public const string RUN_EDIT_STATE = "RunQueryEdit";
    }

    /// <summary>
    /// Define nearly all the possible application states.  The process starts in an
    /// unloaded state, which requires a schema load.  The schema then repeatedly loads
    /// files, where it might be registered or unregistered.  As files are selected and
    /// loaded, it turns into a loaded state.
    /// </summary>
    public enum XmlQueryButtonState
    {
        // When the number/state of files changes.
        RegistrationChanged,

        // Basic state
        Loaded,
        UnLoaded,

        // A set of files might exist without a set (like in edit mode) as long as there are no
        // forced selections.
        FilesChanged,
        /// <summary>
        /// Members take implicit values from declaration order, so inserting or reordering one
        /// shifts every later value.
        /// </summary>
        FilesToLoadChanged,
        FilesToQueryChanged,
        SchemaExtracting,

        // Change max-tree/query-tree states that affect the condition or run buttons.
        QueryChanged,

        // When we are running a query, the state could be unset by query button.
        QueryRunning,

        // When the query has completed, this might be an alternative or post-query state.
        QueryFinished
    }
}

namespace QuataLin.UI.ViewModel
{
using Cinch;
using MEFedMVVM.ViewModelLocator;

/// <summary>
/// A UI View Model class for the DeleteAllFilesCommand view.
/// </summary>
[ExportViewModel("DeleteAllFilesViewModel")]
public class DeleteAllFilesViewModel : ViewModelBase
    {
        private SimpleCommand<object, object> deleteAllFilesCommand;

        public SimpleCommand<object, object> DeleteAllFilesCommand 
        { 
            get { return this.deleteAllFilesCommand; } 
        }
        public DeleteAllFilesViewModel ()
        {
            SetDeleteAllFilesCommand(new SimpleCommand<object, object>(OnDeleteAllFilesExecute));
        }

        private void SetDeleteAllFilesCommand (SimpleCommand<object, object> value)
        { 
            this.deleteAllFilesCommand = value; 
        }
        /// <summary>
        /// The argument is ignored. FilesListViewModel.DeleteFiles receives the true value,
        /// replaces the list and then sends FilesDeleted.
        /// </summary>
        private void OnDeleteAllFilesExecute (object arg)
        {
            Mediator.Instance.NotifyColleagues<bool>("DeleteAllFiles", true);
        }
    }
}

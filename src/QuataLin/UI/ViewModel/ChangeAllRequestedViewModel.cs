/*
 * Works like the loaded command but for the requested state. The bound command's bool is sent
 * through the Mediator as ChangeAllFilesRequest, and FilesListViewModel.ChangeRequestedAll applies
 * it to each file's IsRequested.
 */
namespace QuataLin.UI.ViewModel
{
using Cinch;
using MEFedMVVM.ViewModelLocator;

/// <summary>
/// A UI View Model class for the ChangeAllRequestedCommand view.
/// </summary>
[ExportViewModel("ChangeAllRequestedViewModel")]
public class ChangeAllRequestedViewModel : ViewModelBase
    {
        private SimpleCommand<object, bool> changeAllRequestedCommand;

        public SimpleCommand<object, bool> ChangeAllRequestedCommand 
        { 
            get { return this.changeAllRequestedCommand; } 
        }
        public ChangeAllRequestedViewModel ()
        {
            SetChangeAllRequestedCommand(new SimpleCommand<object, bool>(OnChangeAllRequestedExecute));
        }

        private void SetChangeAllRequestedCommand (SimpleCommand<object, bool> value)
        { 
            this.changeAllRequestedCommand = value; 
        }
        private void OnChangeAllRequestedExecute (bool arg)
        {
            // Setting IsRequested on a file also sends FileUseChanged, so one execution yields one
            // such message per listed file.
            Mediator.Instance.NotifyColleagues<bool>("ChangeAllFilesRequest", arg);
        }
        
    }
}

/*
 * Exposes one bound command whose bool argument is broadcast through the Cinch Mediator as the
 * ChangeAllFilesLoad message. FilesListViewModel.ChangeLoadedAll receives it and sets
 * IsSchemaLoaded on every listed file.
 */
namespace QuataLin.UI.ViewModel
{
using Cinch;
using MEFedMVVM.ViewModelLocator;

/// <summary>
/// A UI View Model class for the ChangeAllLoadedCommand view.
/// </summary>
[ExportViewModel("ChangeAllLoadedViewModel")]
public class ChangeAllLoadedViewModel : ViewModelBase
    {
        private SimpleCommand<object, bool> changeAllLoadedCommand;

        public SimpleCommand<object, bool> ChangeAllLoadedCommand 
        { 
            get { return this.changeAllLoadedCommand; } 
        }
        public ChangeAllLoadedViewModel ()
        {
            SetChangeAllLoadedCommand(new SimpleCommand<object, bool>(OnChangeAllLoadedExecute));
        }

        private void SetChangeAllLoadedCommand (SimpleCommand<object, bool> value)
        { 
            this.changeAllLoadedCommand = value; 
        }
        private void OnChangeAllLoadedExecute (bool arg)
        {
            // The view model keeps no state of its own. The bool is forwarded unchanged as the
            // message payload.
            Mediator.Instance.NotifyColleagues<bool>("ChangeAllFilesLoad", arg);
        }
        
    }
}

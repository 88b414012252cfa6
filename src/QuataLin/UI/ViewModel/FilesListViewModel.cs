namespace QuataLin.UI.ViewModel
{
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using Cinch;
using Global;
using MEFedMVVM.ViewModelLocator;

using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

/// <summary>
/// A managed extensibilty framework driven ViewModel
/// </summary>
[ExportViewModel("FilesListViewModel", true)]
public class FilesListViewModel : ViewModelBase
    {   
        // list of the files to load
        private DispatcherNotifiedObservableCollection<FileViewModel> filesList ;
        private static PropertyChangedEventArgs FilesListChangeArgs;
        private SimpleCommand<object, int> openFileCommand;
        private SimpleCommand<object, int> addFileCommand;

        static FilesListViewModel ()
        {   
            FilesListChangeArgs = ObservableHelper.CreateArgs<FilesListViewModel>(x => x.FilesList);
        }

        /// <summary>
        /// documentation
        /// </summary>
        public DispatcherNotifiedObservableCollection<FileViewModel> FilesList
        {
            get { return this.filesList; }
            set
            {   
                this.filesList = value;
                NotifyPropertyChanged (FilesListChangeArgs); 
            }
        }
    #region Commands

        public SimpleCommand<object, int> OpenFileCommand 
        {
            get { return this.openFileCommand; } 
        }
        private void SetOpenFileCommand (SimpleCommand<object, int> value)
        { 
            this.openFileCommand = value; 
        }
        /// <summary>
        /// The command parameter decides whether OpenFiles replaces the list (0) or appends to it
        /// (any other value).
        /// </summary>
        private void OnOpenFileExecute (int param)
        {
            OpenFiles(param);
        }

        public SimpleCommand<object, int> AddFileCommand 
        {
            get { return this.addFileCommand; } 
        }
        /// <summary>
        /// Both commands open files: 0 replaces the list, 1 appends to it.
        /// </summary>
        public FilesListViewModel ()
        {
            Mediator.Instance.Register(this);
            FilesList = new DispatcherNotifiedObservableCollection<FileViewModel>();
            SetOpenFileCommand(new SimpleCommand<object, int>(OnOpenFileExecute));
            SetAddFileCommand(new SimpleCommand<object, int>(OnOpenFileExecute));
        }

        private void SetAddFileCommand (SimpleCommand<object, int> value)
        { 
            this.addFileCommand = value; 
        }
    #endregion

    /// <summary>
    ///  remove a file from the files list
    /// </summary>
    /// <param name="fvm">File to delete</param>
    [MediatorMessageSink( "FileToDelete" )]
    void RemoveFile (FileViewModel fvm)
    {
        // Removing a file that is not in the list leaves the list unchanged. An empty list,
        // however it was reached, sends FilesDeleted with this view model.
        filesList.Remove(fvm);
        if(filesList.Count == 0)
        {
            Mediator.Instance.NotifyColleagues<FilesListViewModel>(MediatorMessage.FilesDeleted,this);
        }
    }
        /// <summary>
        /// Listen to clicking on Load All Selected Files
        /// </summary>
        /// <param name="arg">True if set to loaded</param>
        [MediatorMessageSink( "ChangeAllFilesLoad" )]
        private void ChangeLoadedAll ( bool arg)
        {
            // Each IsSchemaLoaded set also sends FileUseChanged, so this loop raises one
            // message per file.
            foreach (FileViewModel fvm in this.FilesList)
            {
                fvm.IsSchemaLoaded = arg;
            }
        }

        /// <summary>
        /// Listen to clicking on requested All Selected Files
        /// </summary>
        /// <param name="arg">True if set to requested</param>
        [MediatorMessageSink( "ChangeAllFilesRequest" )]
        private void ChangeRequestedAll ( bool arg)
        {
            foreach (FileViewModel fvm in this.FilesList)
            {
                fvm.IsRequested = arg;
            }
        }

        /// <summary>
        /// Listen to clicking on delete All File
        /// </summary>
        /// <param name="arg">param is not used</param>
        [MediatorMessageSink( "DeleteAllFiles" )]
        private void DeleteFiles ( bool arg)
        {
            // A new collection is assigned rather than the old one cleared, so FilesList raises a
            // property change and views rebind.
            FilesList = new DispatcherNotifiedObservableCollection<FileViewModel>();
            Mediator.Instance.NotifyColleagues<FilesListViewModel>(MediatorMessage.FilesDeleted,this);
        }

        ///<summary>
        ///Open files in read only, creste the FileViewModel for each one.
        ///</summary>
        ///<param name="param">When staying on file selection, param should be 0</param>
        public bool OpenFiles(int param)
        {
            OpenFileDialog openFileDialog;
            try
            {
                //opens the file browser
                openFileDialog = new OpenFileDialog();
                openFileDialog.DefaultExt = ".xml";
                openFileDialog.CheckFileExists = true;
                openFileDialog.Filter = "Xml file (*.xml)|*.xml";
                openFileDialog.Multiselect = true;

                // ShowDialog blocks until the user closes the dialog. Any result other than OK
                // returns false and leaves the list as it was.
                DialogResult res = openFileDialog.ShowDialog();

                //process the result
                if(res == DialogResult.OK)
                {
                    // Zero replaces the current list. Any other value appends the chosen files,
                    // and duplicates are not checked.
                    if(param == 0)
                    {
                        FilesList = new DispatcherNotifiedObservableCollection<FileViewModel>();
                    }
                    // create one FileViewModel foreach file selected
                    foreach (String name in openFileDialog.FileNames)
                    {
                        this.FilesList.Add(new FileViewModel(new FileInfo(name)));
                    }
                // FileAdded is sent only after an OK result, once all chosen files have
                // been added.
                Mediator.Instance.NotifyColleagues<FilesListViewModel>(MediatorMessage.FileAdded,this);
                }else return false;
            }
            catch (Exception ex)
            {
                // Any exception from the dialog or from FileInfo is shown in a message box, and
                // the method still returns true.
                System.Windows.Forms.MessageBox.Show("XSLLoad error : " + ex.Message, "Fabrikam XML Index", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        return true;
        }
    }
}

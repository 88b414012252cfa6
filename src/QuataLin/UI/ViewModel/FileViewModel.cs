namespace QuataLin.UI.ViewModel
{
using System;
using System.ComponentModel;
using Cinch;
using Global;
using MEFedMVVM.ViewModelLocator;
using System.IO;
using System.Windows;

/// <summary>
///  This class represent each file in the opened file list
/// </summary>
public class FileViewModel : ViewModelBase
    {   // fileInfo from System.IO
        private FileInfo file ;
        // size in a proper string 
        private string formatedlength ;
        // states of the File
        private bool isSchemaLoaded, isRequested, isInProgress ;
        // value of the progress of the loading
        private int currentProgress;

        private static PropertyChangedEventArgs FileChangeArgs;
        private static PropertyChangedEventArgs IsSchemaLoadedChangeArgs;
        private static PropertyChangedEventArgs IsRequestedChangeArgs;
        private static PropertyChangedEventArgs IsInProgressChangeArgs;
        private static PropertyChangedEventArgs FormatedLengthChangeArgs;
        private static PropertyChangedEventArgs CurrentProgressChangeArgs;
        private SimpleCommand<object, object> deleteFileCommand;

        /// <summary>
        /// A file just opened is both loaded into the schema and requested for the query.
        /// </summary>
        public FileViewModel (FileInfo file)
        {
            this.file = file;
            this.formatedlength = WriteSpaceInfo(file.Length, 1);
            this.isSchemaLoaded = true;
            this.isRequested = true;
            this.deleteFileCommand = new SimpleCommand<object, object>(OnDeleteFileExecute);
        }

        static FileViewModel ()
        {   
            FileChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.File);
            IsSchemaLoadedChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.IsSchemaLoaded);
            IsRequestedChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.IsRequested);
            IsInProgressChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.IsInProgress);
            FormatedLengthChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.FormatedLength);
            CurrentProgressChangeArgs = ObservableHelper.CreateArgs<FileViewModel>(x => x.CurrentProgress);
        }

        ///<summary>
        ///File Information
        ///</summary>
        public FileInfo File
        {
            get { return this.file; }
            set
            {   
                this.file = value;
                NotifyPropertyChanged (FileChangeArgs); 
            }
        }

        ///<summary>
        ///Is file Schema has been successfully loaded
        ///</summary>
        public bool IsSchemaLoaded
        {
            get { return this.isSchemaLoaded; }
            set
            {   
                this.isSchemaLoaded = value;
                NotifyPropertyChanged (IsSchemaLoadedChangeArgs);
                // IsSchemaLoaded and IsRequested also broadcast FileUseChanged after notifying
                // bindings. IsInProgress, FormatedLength and CurrentProgress only notify bindings.
                PropChanged();
            }
        }

        ///<summary>
        ///Is file requested for processing 
        ///</summary>
        public bool IsRequested
        {
            get { return this.isRequested; }
            set
            {   
                this.isRequested = value;
                NotifyPropertyChanged (IsRequestedChangeArgs);
                PropChanged();
            }
        }
        ///<summary>
        ///Is file in progress load(if read only or other progress)
        ///</summary>
        public bool IsInProgress
        {
            get { return this.isInProgress; }
            set
            {   
                this.isInProgress = value;
                NotifyPropertyChanged (IsInProgressChangeArgs); 
            }
        }
        ///<summary>
        ///Size of the file(ex 13,4 Mb )
        ///</summary>
        public string FormatedLength
        {
            get { return this.formatedlength; }
            set
            {   
                this.formatedlength = value;
                NotifyPropertyChanged (FormatedLengthChangeArgs); 
            }
        }
        ///<summary>
        ///Value of progress on the single load of the file
        ///</summary>
        public int CurrentProgress
        {
            get { return this.currentProgress; }
            set
            {   
                this.currentProgress = value;
                NotifyPropertyChanged (CurrentProgressChangeArgs); 
            }
        }
    #region Commands
        /// <summary>
        /// We expose a Command so our View can inform our ViewModel that the 'Delete File' button was pressed
        /// </summary>
        public SimpleCommand<object, object> DeleteFileCommand 
        {
            get { return deleteFileCommand; } 
            // Unlike the other view models' commands, this one has a public setter so the owner
            // can assign it.
            set{deleteFileCommand = value;}
        }
    #endregion

        /// <summary>
        /// Notification of a change of property
        /// </summary>
        private void PropChanged()
        {
            Mediator.Instance.NotifyColleagues<FileViewModel>(MediatorMessage.FileUseChanged,this);
        }

    #region Commands action
        /// <summary>
        /// FilesListViewModel.RemoveFile receives this message and removes this instance from its
        /// list.
        /// </summary>
        private void OnDeleteFileExecute(object param)
        {
            Mediator.Instance.NotifyColleagues<FileViewModel>("FileToDelete",this);
        }
        /// <summary>
        /// Formats a byte count as kb, Mb or Gb, rounded to precision decimals. The text uses the
        /// current culture's decimal separator, for example "13,4".
        /// </summary>
        private string WriteSpaceInfo(long param, int precision)
        {

           // param/1024 is long division, so the kb value drops any remainder before the cast. For
           // example, 1536 bytes gives 1 kb.
           decimal size = (decimal)(param/1024);

           decimal nextSizeUp = size/1024;
           decimal secondNextSizeUp = nextSizeUp/1024;

            // Units switch above 999 rather than 1024. For example, 5,000,000 bytes gives 4882 kb,
            // which exceeds 999, so with precision 2 it is shown as 4.77 Mb.
            if(size > 999)
            {
                if(nextSizeUp > 999)
                {
                //GB
                    return Math.Round(secondNextSizeUp,precision).ToString()+ " Gb";
                }else
                {
                //MB
                    return Math.Round(nextSizeUp,precision).ToString()+ " Mb";
                }
            }else
            {
            //KB
                return (Math.Round(size,precision)).ToString()+ " kb";
            }
        }
    #endregion
    }
}

/*
 * Backs an XML structure tree panel with a collection of root nodes, three status flags and four
 * commands. Each command only broadcasts a mediator message with the value true, so the actual
 * work is done by whichever colleagues listen for that message. The flags HasFile and
 * HasFileButNoSchema are driven by the "FileAdded" and "FilesDeleted" message sinks. On a file
 * add, the current size of Root decides whether the view is told a file exists without a loaded
 * structure. The mediator registration in the constructor has to happen before any of these sinks
 * can receive messages.
 */
namespace QuataLin.UI.ViewModel
{
    using Cinch;
    using MEFedMVVM.ViewModelLocator;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using QuataLin.Service;
    using QuataLin.UI.Global;

    /// <summary>
    /// XmlSchemaTreeViewModel
    /// </summary>
    [ExportViewModel("XmlSchemaTreeViewModel", true)]
    public class XmlSchemaTreeViewModel : ViewModelBase, IDesignTimeAware
    {
        #region Ctor

        public XmlSchemaTreeViewModel()
        {
            // Registers this instance so the mediator can route "FileAdded" and "FilesDeleted" to
            // the sink methods below; without it those flags would never change from these
            // messages.
            Mediator.Instance.Register(this);
            // Root starts empty, and OnFileAdded reads an empty Root as meaning that no structure
            // has been loaded yet.
            Root = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
            // Each command wraps a private method whose only action is to send one mediator
            // message.
            OpenFilesCommand = new SimpleCommand<object, object>(OpenFiles);
            OpenAndLoadFilesCommand = new SimpleCommand<object, object>(OpenAndLoads);
            LoadStructureCommand = new SimpleCommand<object, object>(LoadStructure);
            LoadXsdCommand = new SimpleCommand<object, object>(LoadXsd);
        }

        #endregion

        #region IDesignTimeAware

        /// <summary>
        /// Design time initialization code should be placed here
        /// </summary>
        public void DesignTimeInitialization()
        {
            // Builds a fixed sample tree for the designer: one expanded root holding two attribute
            // nodes and two collapsed element nodes, of which only the first is marked as having
            // children.
            var root = new XmlStructureElementViewModel();
            root.NodeName = "Test Root";
            root.NodeType = XmlStructureType.Element;
            root.IsExpanded = true;
            root.HasChildren = true;
            Root.Add(root);

            
            var att1 = new XmlStructureElementViewModel();
            att1.NodeName = "Attrib1";
            att1.NodeType = XmlStructureType.Attrib;
            var att2 = new XmlStructureElementViewModel();
            att2.NodeName = "Attrib1";
            att2.NodeType = XmlStructureType.Attrib;

            var elem1 = new XmlStructureElementViewModel();
            elem1.NodeName = "Elem1";
            elem1.NodeType = XmlStructureType.Element;
            elem1.IsExpanded = false;
            elem1.HasChildren = true;
            var elem2 = new XmlStructureElementViewModel();
            elem2.NodeName = "Elem1";
            elem2.NodeType = XmlStructureType.Element;
            elem2.IsExpanded = false;
            elem2.HasChildren = false;

            // The children are appended after the root is already in Root; they still show because
            // Root holds that same root object.
            root.Children.Add(att1);
            root.Children.Add(att2);
            root.Children.Add(elem1);
            root.Children.Add(elem2);
        }
        #endregion
        #region Private Data

        DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> _root;
        bool _hasFute;
        bool _hasFileButNoSchema;
        bool _hasSchema;

        /// <summary>
        /// The event args are built once per type from the property lambdas, so each setter raises
        /// PropertyChanged without creating new args.
        /// </summary>
        private static PropertyChangedEventArgs RootChangedEventArgs =
            ObservableHelper.CreateArgs<XmlSchemaTreeViewModel>(x => x.Root);
        private static PropertyChangedEventArgs HasFileChangedEventArgs =
            ObservableHelper.CreateArgs<XmlSchemaTreeViewModel>(x => x.HasFile);
        private static PropertyChangedEventArgs HasFileButNoSchemaChangedEventArgs =
            ObservableHelper.CreateArgs<XmlSchemaTreeViewModel>(x => x.HasFileButNoSchema);
        private static PropertyChangedEventArgs HasSchemaChangedEventArgs =
            ObservableHelper.CreateArgs<XmlSchemaTreeViewModel>(x => x.HasSchema);
        #endregion

        #region Public Properties

        /// <summary>
        /// Expose the Root
        /// </summary>
        public DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> Root
        {
            get { return _root; }
            set
            {
                // Raises PropertyChanged on every assignment, even when the new collection is the
                // same one already held.
                _root = value;
                NotifyPropertyChanged(RootChangedEventArgs);
            }
        }

        /// <summary>
        /// Expose the HasFile
        /// </summary>
        public bool HasFile
        {
            get { return _hasFute; }
            set
            {
                // The stored value and the HasFile property have different names; the notification
                // always reports the change as HasFile.
                _hasFute = value;
                NotifyPropertyChanged(HasFileChangedEventArgs);
            }
        }

        /// <summary>
        /// Expose the HasFileButNoSchema
        /// </summary>
        public bool HasFileButNoSchema
        {
            get { return _hasFileButNoSchema; }
            set
            {
                _hasFileButNoSchema = value;
                NotifyPropertyChanged(HasFileButNoSchemaChangedEventArgs);
            }
        }

        /// <summary>
        /// Expose the HasSchema
        /// </summary>
        public bool HasSchema
        {
            get { return _hasSchema; }
            set
            {
                _hasSchema = value;
                NotifyPropertyChanged(HasSchemaChangedEventArgs);
            }
        }

        /// <summary>
        /// OpenFilesCommand
        /// </summary>
        public SimpleCommand<object, object> OpenFilesCommand
        { get; private set; }

        /// <summary>
        /// OpenAndLoadFilesCommand
        /// </summary>
        public SimpleCommand<object, object> OpenAndLoadFilesCommand
        { get; private set; }

        /// <summary>
        /// LoadStructureCommand
        /// </summary>
        public SimpleCommand<object, object> LoadStructureCommand
        { get; private set; }

        /// <summary>
        /// LoadXsdCommand
        /// </summary>
        public SimpleCommand<object, object> LoadXsdCommand
        { get; private set; }
        #endregion

        #region EventHandling

        /// <summary>
        /// FileAdded handler
        /// </summary>
        [MediatorMessageSink("FileAdded")]
        private void OnFileAdded(FilesListViewModel filesListViewModel)
        {
            // HasFile is set on every add. HasFileButNoSchema only becomes true when Root is empty
            // at that moment, for example when the first file arrives before any structure is
            // loaded; if Root already holds nodes, it keeps its previous value.
            HasFile = true;
            if (Root.Count == 0)
            {
                HasFileButNoSchema = true;
            }
        }

        /// <summary>
        /// OnFilesDeleted handler
        /// </summary>
        [MediatorMessageSink("FilesDeleted")]
        private void OnFilesDeleted(FilesListViewModel filesListViewModel)
        {
            // Both flags are cleared on any delete message; the filesListViewModel argument is not
            // consulted, so remaining files are not counted.
            HasFileButNoSchema = false;
            HasFile = false;
        }

        /// <summary>
        /// OpenFiles
        /// </summary>
        private void OpenFiles(object obj)
        {
            // Sends OpenFiles with the payload true; what happens next depends entirely on the
            // colleagues registered for that message.
            Mediator.Instance.NotifyColleagues<bool>(MediatorMessage.OpenFiles, true);
        }

        /// <summary>
        /// LoadXsd
        /// </summary>
        private void LoadXsd(object obj)
        {
            // Asks the listening colleagues to load an XSD; nothing here changes HasSchema.
            Mediator.Instance.NotifyColleagues<bool>(MediatorMessage.LoadXsd, true);
        }

        /// <summary>
        /// LoadStructure
        /// </summary>
        private void LoadStructure(object obj)
        {
            // Requests a structure load; Root is not filled from this method.
            Mediator.Instance.NotifyColleagues<bool>(MediatorMessage.LoadStructure, true);
        }

        /// <summary>
        /// OpenAndLoads
        /// </summary>
        private void OpenAndLoads(object obj)
        {
            // Sends a single combined open-and-load message rather than OpenFiles followed by
            // LoadStructure.
            Mediator.Instance.NotifyColleagues<bool>(MediatorMessage.OpenAndLoadFiles, true);
        }
        #endregion
    }
}

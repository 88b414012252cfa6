namespace QuataLin.UI.View
{
    using QuataLin.UI.ViewModel;

    /// <summary>
    /// The task pane.
    /// </summary>
    public partial class XmlQueryView : System.Windows.Controls.UserControl
    {
        public XmlQueryView()
        {
            this.InitializeComponent();
        }

        public XmlQueryViewModel XmlQueryViewModel { get; private set; }
    }
}

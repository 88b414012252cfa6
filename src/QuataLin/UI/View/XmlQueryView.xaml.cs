namespace QuataLin.UI.View
{
    using System.Windows;
    using System.Windows.Input;
    using Cinch;
    using QuataLin.UI.ViewModel;

    /// <summary>
    /// The task pane: it creates its view model and binds every part of it.
    /// </summary>
    public partial class XmlQueryView : System.Windows.Controls.UserControl
    {
        public XmlQueryView()
        {
            this.XmlQueryViewModel = new XmlQueryViewModel();
            this.DataContext = this.XmlQueryViewModel;
            this.InitializeComponent();
        }

        public XmlQueryViewModel XmlQueryViewModel { get; private set; }

        /// <summary>
        /// Hands the mouse event to the command in the element's Tag; the condition commands act
        /// on a double-click, which then does not also open or close the set.
        /// </summary>
        private void OnCommandMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((ICommand)((FrameworkElement)sender).Tag).Execute(new EventToCommandArgs(e));
            e.Handled = e.ClickCount == 2;
        }
    }
}

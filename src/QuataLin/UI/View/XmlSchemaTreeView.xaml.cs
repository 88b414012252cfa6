namespace QuataLin.UI.View
{
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Cinch;


/// <summary>
/// XmlSchemaTreeView
/// </summary>
public partial class XmlSchemaTreeView : System.Windows.Controls.UserControl {
    public XmlSchemaTreeView() {
        this.InitializeComponent();
    }

    /// <summary>
    /// Hands the mouse event to the node's command, which acts on a double-click; that
    /// double-click then does not also open or close the node.
    /// </summary>
    private void OnNodeMouseDown(object sender, MouseButtonEventArgs e) {
        ((ICommand)((FrameworkElement)sender).Tag).Execute(new EventToCommandArgs(e));
        e.Handled = e.ClickCount == 2;
    }
}
}

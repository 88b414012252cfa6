namespace QuataLin.UI.View
{
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


/// <summary>
/// XmlSchemaTreeView
/// </summary>
public partial class XmlSchemaTreeView : System.Windows.Controls.UserControl {
}
}

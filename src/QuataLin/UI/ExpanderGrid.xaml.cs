/*
 * Code-behind for a user control whose content is loaded from its XAML.
 */
using System.Windows.Controls;
using QuataLin.UI.Global;

namespace QuataLin.UI
{
  public partial class ExpanderGrid : UserControl
  {
    public ExpanderGrid()
    {
      this.InitializeComponent();
    }
  }
}

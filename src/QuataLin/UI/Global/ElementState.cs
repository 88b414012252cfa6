using System.Windows;
using System.Windows.Controls;

namespace QuataLin.UI.Global
{
    /// <summary>
    /// Define global state variables for XmlElements.
    /// </summary>
    public class ElementState
    {
        /// <summary>
        /// These are the only two element states defined here.
        /// </summary>
        public const string SELECTED = "Selected";
        public const string UN_SELECTED = "UnSelected";
    }
}

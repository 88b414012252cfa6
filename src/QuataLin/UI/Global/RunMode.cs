/*
 * Four run modes, with Load as the zero default beside Excel, Csv and Xml.
 */
namespace QuataLin.UI.Global
{
    public enum RunMode
    {
        Load,
        Excel,
        Csv,
        Xml
    }
}

/*
 * Kinds of drag-drop item, with None as the zero default value.
 */
namespace QuataLin.UI.Controls.DragDrop
{
    public enum DragDropItemType
    {
        None,
        XmlSchemaElementsTree,
        XmlSelectNodes,
        XmlConditionsTree
    }
}

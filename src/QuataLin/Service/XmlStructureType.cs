/*
 * Kinds of schema structure, with Unknown as the zero default value.
 */
namespace QuataLin.Service
{
    public enum XmlStructureType
    {
        Unknown,
        Annot,
        Attrib,
        Facet,
        Doc,
        AppInfo,
        Element,
        SimpleType,
        ComplexType
    }
}

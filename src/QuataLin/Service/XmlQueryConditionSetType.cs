/*
 * Two ways, And or Or, of joining a set of query conditions.
 */
namespace QuataLin.Service
{
    public enum XmlQueryConditionSetType
    {
        And,
        Or
    }
}

/*
 * Eight kinds of query condition, from Equal and Like through InList and Null.
 */
namespace QuataLin.Service
{
    public enum XmlQueryConditionType
    {
        Equal,
        Like,
        Contain,
        BeginWith,
        EndWith,
        MatchPattern,
        InList,
        Null
    }
}

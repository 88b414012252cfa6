/*
 * Two severity levels, Warning and Error, visible only inside this assembly.
 */
namespace QuataLin.Service
{
    internal enum SchemaErrorType
    {
        Warning,
        Error
    }
}

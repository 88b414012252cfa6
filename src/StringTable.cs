using System.Globalization;

/// <summary>
/// The product's hidden strings. They are not decoded here: each key, or each id written as a
/// number, is its own stand-in text, so the separators and markers taken from here still agree
/// wherever they are used.
/// </summary>
internal static class StringTable
{
    public static string GetString(string key)
    {
        return key;
    }

    public static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}

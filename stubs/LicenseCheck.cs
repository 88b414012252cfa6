/// <summary>
/// Stand-in for the vendor's licence check, which can't be had here: it refuses every key.
/// </summary>
public static class LicenseCheck
{
    public static bool Verify(string name, string key)
    {
        return false;
    }
}

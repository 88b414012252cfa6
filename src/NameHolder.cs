/// <summary>
/// Carries a name together with a description, a default flag and a pattern.
/// </summary>
internal sealed class NameHolder
{
    private string name;
    private string description;
    private bool defaultValue;
    private string regExCheck;

    private int touchedCount;

    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;
        }
    }
}

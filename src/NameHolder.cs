using System;
using System.Globalization;
using System.IO;

/// <summary>
/// Carries a name together with a description, a default flag and a pattern.
/// </summary>
internal sealed class NameHolder
{
    private const int TrialDays = 30;

    private string name;
    private string description;
    private bool defaultValue;
    private string regExCheck;

    private int touchedCount;

    private string key;
    private DateTime trialStart = DateTime.Today;

    public NameHolder()
    {
    }

    public NameHolder(string name, string key)
    {
        this.name = name;
        this.key = key;
    }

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

    public string Key()
    {
        return this.key;
    }

    /// <summary>
    /// The registration file: name, key and trial start, one a line, in the user's application
    /// data folder.
    /// </summary>
    private static string GetPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "QuataLin", "registration.txt");
    }

    /// <summary>
    /// With no file yet, this is the first run: its date is kept as the trial start.
    /// </summary>
    public void Read()
    {
        if (!File.Exists(GetPath()))
        {
            this.trialStart = DateTime.Today;
            this.Write();
            return;
        }
        string[] lines = File.ReadAllLines(GetPath());
        this.name = lines[0];
        this.key = lines[1];
        this.trialStart = DateTime.ParseExact(lines[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the trial start already on file, so registering does not restart the trial.
    /// </summary>
    public void Write()
    {
        if (File.Exists(GetPath()))
        {
            this.trialStart = DateTime.ParseExact(File.ReadAllLines(GetPath())[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllLines(GetPath(), new string[] { this.name ?? string.Empty, this.key ?? string.Empty, this.trialStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Trial days left, from 30 down to 0; a trial start after today counts as expired.
    /// </summary>
    public int GetRemainingDays()
    {
        int used = (int)(DateTime.Today - this.trialStart).TotalDays;
        return used < 0 ? 0 : Math.Max(0, TrialDays - used);
    }

    public bool IsValid()
    {
        return LicenseCheck.Verify(this.name, this.key);
    }

    /// <summary>
    /// Whether the product may be used now: a valid key, or trial days left.
    /// </summary>
    public bool GetOkCommand()
    {
        return this.IsValid() || this.GetRemainingDays() > 0;
    }
}

/*
 * Carries one progress report: the file plus a per-file and a total figure, all fixed when it is
 * built and read-only afterwards.
 */
using System;
using System.IO;

internal sealed class ProgressEventArgs : EventArgs
{
    private int currentFileProgress;
    private int totalProgress;

    private FileInfo file;

    /// <summary>
    /// Values are stored as given, with no range check.
    /// </summary>
    public ProgressEventArgs(FileInfo file, int currentFileProgress, int totalProgress)
    {
        this.file = file;
        this.currentFileProgress = currentFileProgress;
        this.totalProgress = totalProgress;
    }

    public int CurrentFileProgress
    {
        get
        {
            return this.currentFileProgress;
        }
    }
    public int TotalProgress
    {
        get
        {
            return this.totalProgress;
        }
    }
    public FileInfo File
    {
        get
        {
            return file;
        }
    }
}

/*
 * Carries one loader result to its listeners: either a file with its rows, each row a map from an
 * int key to text, or one extracted record as XML text. Each constructor fills only its own fields
 * and leaves the others null.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed partial class FileEventArgs : EventArgs
{
    private List<Dictionary<int, string>> rows;
    private string xml;

    private FileInfo file;

    public FileEventArgs(FileInfo file, List<Dictionary<int, string>> rows)
    {
        this.file = file;
        this.rows = rows;
    }

    /// <summary>
    /// An extracted record element as XML text.
    /// </summary>
    public FileEventArgs(string xml)
    {
        this.xml = xml;
    }

    public List<Dictionary<int, string>> GetRows()
    {
        return this.rows;
    }

    public string GetXml()
    {
        return this.xml;
    }

    public FileInfo File
    {
        get
        {
            return this.file;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;

public sealed partial class FileEventArgs : EventArgs
{
    /// <summary>
    /// Each record maps a column index to a value; OnXmlProduct treats a non-empty list as a match.
    /// </summary>
    private List<Dictionary<int, string>> products;
    private string sql;

    private FileInfo file;

    public FileEventArgs(FileInfo file, List<Dictionary<int, string>> rows)
    {
        this.file = file;
        this.products = rows;
    }

    /// <summary>
    /// An extracted record element as XML text.
    /// </summary>
    public FileEventArgs(string xml)
    {
        this.sql = xml;
    }

    public List<Dictionary<int, string>> GetRows()
    {
        return this.products;
    }

    public string GetXml()
    {
        return this.sql;
    }

    public FileInfo File
    {
        get
        {
            return this.file;
        }
    }
}

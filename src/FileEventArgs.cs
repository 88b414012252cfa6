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

    public FileInfo File
    {
        get
        {
            return this.file;
        }
    }
}

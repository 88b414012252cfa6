/*
 * Records one schema problem: its SchemaErrorType, an optional FileInfo, and either an exception
 * or a summary text, and exposes them to callers through a single Description.
 */
using System;
using System.IO;
using QuataLin.Service;

internal sealed class SchemaIssue
{
    private SchemaErrorType _ErrorType;
    private FileInfo _File;
    private Exception _Error;
    private string _Summary;

    public SchemaIssue(SchemaErrorType type, Exception error)
    {
        this.ErrorType = type;
        this.Error = error;
    }

    public SchemaIssue(SchemaErrorType type, string summary)
    {
        this.ErrorType = type;
        this.Summary = summary;
    }

    public SchemaIssue(SchemaErrorType type, FileInfo file, Exception error)
        : this(type, error)
    {
        this.File = file;
    }

    public SchemaIssue(SchemaErrorType type, FileInfo file, string summary)
        : this(type, summary)
    {
        this.File = file;
    }

    public SchemaErrorType ErrorType
    {
        get { return this._ErrorType; }
        set { this._ErrorType = value; }
    }

    public FileInfo File
    {
        get { return this._File; }
        set { this._File = value; }
    }

    public Exception Error
    {
        // Error and Summary can only be read inside the class, so callers read Description
        // instead.
        private get { return _Error; }
        set { _Error = value; }
    }

    public string Summary
    {
        private get { return _Summary; }
        set { _Summary = value; }
    }

    public string Description
    {
        get 
        {
            // An exception wins over a summary: when both are set, Description shows the
            // exception's Message; when neither is set, it returns null.
            if (this.Error != null)
            {
                return this.Error.Message; 
            }
            return this.Summary; 
        }
    }
}

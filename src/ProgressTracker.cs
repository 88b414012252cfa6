/*
 * Turns per-file percentages into an overall percentage weighted by length and passes both to
 * subscribed ProgressHandler delegates. The file constructor sums file lengths as the total.
 * SetCurrentFile must be called as each file starts, so that finished lengths accumulate before
 * ReportProgress combines them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>読み込みの進捗を管理する</summary>
internal sealed class ProgressTracker
{
    /// <summary>全体の長さ</summary>
    private long totalLength;

    /// <summary>処理済みの長さ</summary>
    private long processedLength;

    /// <summary>処理中のファイル</summary>
    private FileInfo currentFile;

    /// <summary>進捗の通知先</summary>
    private ProgressHandler progressHandler;

    /// <summary>コンストラクタ</summary>
    public ProgressTracker()
    {
        // A total of 1 keeps the division in ReportProgress away from zero when no input is given.
        this.totalLength = 1L;
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aFiles">ファイル</param>
    public ProgressTracker(List<FileInfo> aFiles)
    {
        foreach (FileInfo file in aFiles)
        {
            this.totalLength = this.totalLength + file.Length;
        }
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aStrings">文字列</param>
    public ProgressTracker(List<string> aStrings)
    {
        foreach (string value in aStrings)
        {
            this.totalLength = this.totalLength + value.Length;
        }
    }

    /// <summary>処理中のファイルを取得する</summary>
    /// <returns>処理中のファイル</returns>
    public FileInfo GetCurrentFile()
    {
        return this.currentFile;
    }

    /// <summary>処理中のファイルを格納する</summary>
    /// <param name="aFile">処理中のファイル</param>
    public void SetCurrentFile(FileInfo aFile)
    {
        if (this.currentFile != null)
        {
            // The previous file counts as fully processed once the next one is set, so the last
            // file's length is never added to processedLength.
            this.processedLength += this.currentFile.Length;
        }
        this.currentFile = aFile;
    }

    /// <summary>通知先を追加する</summary>
    /// <param name="aHandler">通知先</param>
    public void AddHandler(ProgressHandler aHandler)
    {
        ProgressHandler current = this.progressHandler;
        ProgressHandler original;
        do
        {
            original = current;
            ProgressHandler combined = (ProgressHandler)Delegate.Combine(original, aHandler);
            // The swap happens only if the field still holds original; otherwise current gets the
            // newer value and the combine is retried on it, so concurrent adds are not lost.
            current = Interlocked.CompareExchange(ref this.progressHandler, combined, original);
        }
        while (current != original);
    }

    /// <summary>通知先を削除する</summary>
    /// <param name="aHandler">通知先</param>
    public void RemoveHandler(ProgressHandler aHandler)
    {
        ProgressHandler current = this.progressHandler;
        ProgressHandler original;
        do
        {
            original = current;
            ProgressHandler removed = (ProgressHandler)Delegate.Remove(original, aHandler);
            current = Interlocked.CompareExchange(ref this.progressHandler, removed, original);
        }
        while (current != original);
    }

    /// <summary>進捗を通知する</summary>
    /// <param name="sender">送信元</param>
    /// <param name="args">進捗</param>
    protected void OnProgress(object sender, ProgressEventArgs args)
    {
        // Reading the field once into a local means a handler removed on another thread between
        // the null check and the call cannot cause a null invocation.
        ProgressHandler handler = this.progressHandler;
        if (handler != null)
        {
            handler.Invoke(sender, args);
        }
    }

    /// <summary>処理中のファイルの進捗を通知する</summary>
    /// <param name="aFile">ファイル</param>
    /// <param name="aPercent">ファイル内の進捗率</param>
    public void ReportProgress(FileInfo aFile, int aPercent)
    {
        // Weights the current file's percent by its length: files of 200 and 300 bytes with the
        // second at 50% give floor((200*100 + 300*50) / 500) = 70. The file from GetCurrentFile is
        // used, not aFile.
        int total = (int)Math.Floor((double)(this.processedLength * 100L + this.GetCurrentFile().Length * aPercent) / (double)this.totalLength);
        this.OnProgress(this, new ProgressEventArgs(this.GetCurrentFile(), aPercent, total));
    }

    /// <summary>進捗通知のデリゲート</summary>
    /// <param name="sender">送信元</param>
    /// <param name="args">進捗</param>
    public delegate void ProgressHandler(object sender, ProgressEventArgs args);
}

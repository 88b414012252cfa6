/*
 * Streams XML from files or strings with XmlReader, walking a prepared tree of IndexedSchemaNode
 * levels alongside the reader and keeping values only for elements and attributes that tree
 * contains. Each time the walk leaves a level at the target depth, and once more when a document
 * ends, the rows gathered there are filtered by the ConditionGroup and passed out through
 * OnElementLoaded. Setup and read failures are stored in errors rather than thrown, and
 * LoadSources does nothing while any exist. The file constructor also gives a ProgressTracker byte
 * positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using QuataLin.Service;

/// <summary>設定可能なXmlReaderを読み込むための準備を行うクラス</summary>
internal sealed partial class SchemaLoader2 : SchemaLoaderBase
{
    /// <summary>コンストラクタ</summary>
    /// <param name="datas">データを格納する構造体</param>
    /// <param name="queryConditions">クエリ条件</param>
    public SchemaLoader2(List<SchemaNode> datas, ConditionGroup queryConditions)
    {
        this.rootNodes = datas;
        this.conditions = queryConditions;

        // 切り方が悪くてExceptionが出る系
        try
        {
            // Any exception from InitializeElements becomes a single error entry, which later
            // makes LoadSources return at once.
            this.InitializeElements(datas, queryConditions);
        }
        catch (Exception)
        {
            this.errors.Add(new SchemaIssue(SchemaErrorType.Error, "クエリ結果がXMLの階層制限によりサポートされていません"));
        }
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aFiles">ファイル</param>
    /// <param name="datas">データを格納する構造体</param>
    /// <param name="queryConditions">クエリ条件</param>
    public SchemaLoader2(List<FileInfo> aFiles, List<SchemaNode> datas, ConditionGroup queryConditions)
        : this(datas, queryConditions)
    {
        this.files = aFiles;
        this.SetProgressTracker(new ProgressTracker(aFiles));
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aFiles">文字列</param>
    /// <param name="datas">データを格納する構造体</param>
    /// <param name="queryConditions">クエリ条件</param>
    public SchemaLoader2(List<string> aFiles, List<SchemaNode> datas, ConditionGroup queryConditions)
        : this(datas, queryConditions)
    {
        this.xmlStrings = aFiles;
        // For strings the tracker total is a character count, and SetCurrentFile is not called for
        // them, so string-mode events carry no file set by this loader.
        this.SetProgressTracker(new ProgressTracker(aFiles));
    }

    /// <summary>参照すべき要素を渡す</summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    protected override void OnElementLoaded(object sender, FileEventArgs args)
    {
        base.OnElementLoaded(sender, args);
    }

    /// <summary>Xmlの実データを取得する</summary>
    public void LoadSources()
    {
        // 初期化の段階でエラーが起こっているみたい
        if (this.errors.Count > 0)
        {
            // The error list is never cleared here, so one error from setup or an earlier load
            // stops every later load.
            return;
        }

        // エンジンのパーセンテージ解析準備
        this.SetCancelled(false);

        // ファイル数だけ回す
        if (this.files != null)
        {
            foreach (System.IO.FileInfo file in this.files)
            {
                if (this.IsCancelled())
                {
                    return;
                }
                // 処理中のファイル
                this.GetProgressTracker().SetCurrentFile(file);
                // SetCurrentFile just above adds the previous file's length to the processed
                // total, which ReportProgress needs to weigh this file's percent.
                try
                {
                    using (ProgressStream stream = new ProgressStream(File.OpenRead(file.FullName)))
                    {
                        // Each stream event recomputes the percent from the stream's position and
                        // length, not from the event's args.
                        stream.AddHandler((sender, args) => this.ReportStreamProgress(file, stream));
                        XmlReaderSettings settings = new XmlReaderSettings();
                        // A document declaring a DTD still loads because the DTD is skipped;
                        // whitespace-only nodes are dropped, so the walk meets only elements, text
                        // and end tags.
                        settings.DtdProcessing = DtdProcessing.Ignore;
                        settings.IgnoreWhitespace = true;
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(stream, settings))
                        {
                            this.LoadSources(reader);
                        }
                    }
                    // Reached only after the file parses without exception, so the overall figure
                    // then includes this file's full share.
                    this.GetProgressTracker().ReportProgress(file, 100);
                }
                catch (Exception exception)
                {
                    this.errors.Add(new SchemaIssue(SchemaErrorType.Error, file, exception));
                    // The first failing file ends the whole load; later files and all strings are
                    // not read.
                    return;
                }
            }
        }

        // ストリーム数だけ回す
        if (this.xmlStrings != null)
        {
            foreach (string value in this.xmlStrings)
            {
                if (this.IsCancelled())
                {
                    return;
                }
                try
                {
                    using (System.IO.StringReader reader = new StringReader(value))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Ignore;
                        settings.IgnoreWhitespace = true;
                        using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(reader, settings))
                        {
                            this.LoadSources(xmlReader);
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.errors.Add(new SchemaIssue(SchemaErrorType.Error, exception));
                    return;
                }
            }
        }
    }

    /// <summary>Xmlの実データを取得する</summary>
    /// <param name="aReader"></param>
    private void LoadSources(System.Xml.XmlReader aReader)
    {
        // データ上位を作る
        this.current = new IndexedSchemaNode(new SchemaNode(string.Empty));
        // The nameless top level has the schema root as its only element child, so the document's
        // first element is matched by name like any other level.
        this.current.ElementChildren.Add(this.rootElement.Name, this.rootElement);

        // XMLリーダーの大元の回し方。
        while (!aReader.EOF)
        {
            aReader.MoveToNextElement();

            // A comment or instruction after the root leaves no element; the rows still held are
            // handed on below.
            if (aReader.EOF)
            {
                break;
            }

            if (this.IsCancelled())
            {
                return;
            }

            // 対象で無い場合
            if (!this.current.ElementChildren.TryGetOrDefault(aReader.LocalName, out this.current, this.current))
            {
                // TryGetOrDefault falls back to current itself, so an unknown element leaves the
                // schema position unchanged while Skip passes its whole subtree. If the reader
                // then sits on a sibling element, the next pass matches it; otherwise it falls
                // through to the end-tag handling below.
                aReader.Skip();
                if (aReader.NodeType == XmlNodeType.Element)
                {
                    continue;
                }
            }

            if (aReader.NodeType == XmlNodeType.Element)
            {
                if (this.current.AttributeCount > 0)
                {
                    // IDが無いならやる必要がない
                    // ※XML仕様では先にReadしない方が良いらしいが、回しにくいのでここで取る
                    this.ReadItemAttribute(aReader);
                }
                // A level with its own code is a value holder whose inner XML is stored whole;
                // other levels step into their children. An empty element has no EndElement, so
                // the else branch closes its level at once.
                if (!aReader.IsEmptyElement)
                {
                    if (this.current.OptionalCode.HasValue)
                    {
                        this.ReadItemAttributeInnerText(aReader);
                    }
                    else
                    {
                        aReader.Read();
                    }
                }
                else
                {
                    // 空要素だったら、保持してる値でitemを保持するために抜け出す
                    this.OutputWork();
                    // モードを変更してまるっと読み込む
                    aReader.Read();
                }
            }
            // Each end tag closes one schema level, and several can follow in a row: "</c></b>"
            // pops two levels.
            while (aReader.NodeType == XmlNodeType.EndElement)
            {
                // 抜け出す条件
                this.OutputWork();
                aReader.Read();
            }
        }

        // Rows still gathered when the document ends are filtered and emitted once more.
        this.OnElementLoaded(this, new FileEventArgs(this.GetProgressTracker().GetCurrentFile(), this.FilterRows(this.currentElement.GetRows())));
    }

    /// <summary>ファイルの読み込み率を通知する</summary>
    /// <param name="aFile">ファイル</param>
    /// <param name="aStream">読み込み中のストリーム</param>
    private void ReportStreamProgress(FileInfo aFile, ProgressStream aStream)
    {
        // Byte position over length as a whole percent: 512 of 2048 gives 25.
        this.GetProgressTracker().ReportProgress(aFile, (int)Math.Floor((double)aStream.Position / (double)aStream.Length * 100));
    }

    /// <summary>次に読むXMLを1件だけにする（前のものと置き換える）</summary>
    /// <param name="aXml">XML</param>
    public void AddXmlContent(string aXml)
    {
        // Replaces any strings given before; the tracker total is not updated.
        this.xmlStrings = new List<string>() { aXml };
    }

    /// <summary>XML参照階層を抜ける時の処理</summary>
    private void OutputWork()
    {
        // Rows go out only when the level being left is at this.depth; every exit then moves up to
        // Owner, which collects rows from the level just closed.
        if (this.current.Depth == this.depth)
        {
            // 値を確定して
            this.OnElementLoaded(this, new FileEventArgs(this.GetProgressTracker().GetCurrentFile(), this.FilterRows(this.currentElement.GetRows())));
        }
        this.current = this.current.Owner;
        if (this.current != null)
        {
            this.current.CollectRows();
        }
    }

    /// <summary>トップ要素で逐次作業する処理</summary>
    /// <param name="aReader">作業用XmlReader</param>
    private void ReadItemAttributeInnerText(System.Xml.XmlReader aReader)
    {
        // ReadInnerXml moves the reader past this element's end tag, so the end-tag loop never
        // sees it and the level has to be closed here.
        this.current.CodeValues.Add(this.current.OptionalCode.Value, aReader.ReadInnerXml());
        this.OutputWork();
    }

    /// <summary>要素属性の属性が構造体に存在するか調べて、値を取得する</summary>
    /// <param name="aReader">作業用XmlReader</param>
    private void ReadItemAttribute(System.Xml.XmlReader aReader)
    {
        // Attributes missing from the schema are ignored; matched ones are stored under their
        // node's code.
        while (aReader.MoveToNextAttribute())
        {
            IndexedSchemaNode structure;
            if (this.current.AttributeChildren.TryGetValue(aReader.LocalName, out structure))
            {
                this.current.CodeValues.Add(structure.OptionalCode.Value, aReader.Value);
            }
        }
        // Returns the reader from the last attribute to the element, so IsEmptyElement and the
        // next Read refer to the element again.
        aReader.MoveToElement();
    }

    /// <summary>検索条件に一致しない行を除き、不要な値を削る</summary>
    /// <param name="aRows">対象の行</param>
    /// <returns>絞り込み済みの行</returns>
    private List<Dictionary<int, string>> FilterRows(List<Dictionary<int, string>> aRows)
    {
        for (int i = 0; i < aRows.Count; i++)
        {
            if (!this.conditions.Evaluate(aRows[i]))
            {
                aRows.RemoveAt(i);
                // Stepping back re-checks the index the next row has shifted into: with r0 failing
                // and r1 passing, r0 is removed and r1, now at 0, is tested next.
                i--;
            }
            else
            {
                // Keys in conditionOnlyCodes are removed only after the row has passed, so
                // conditions can still test them.
                foreach (short? id in this.conditionOnlyCodes)
                {
                    aRows[i].Remove(id.Value);
                }
            }
        }
        return aRows;
    }
}

/*
 * Wraps another stream and passes every member through to it, raising a progress event from Read
 * once the inner position has moved more than about one hundredth of the length since the last
 * event. ReadByte and the async and write members never raise it. Close closes the wrapped stream,
 * so disposing the wrapper, which goes through Close, releases the inner stream too.
 */
using System;
using System.IO;

internal sealed partial class ProgressStream : Stream
{
    private Stream stream;

    private long lastReportedPosition;
    private long stepSize;

    private EventHandler progress;

    public ProgressStream(Stream stream)
    {
        this.stream = stream;

        // The step is the length divided by 100, rounded down: 1,050 bytes gives 10. Below 100
        // bytes the step is 0, so any read that moves the position fires. Length is read here, so
        // the wrapped stream must support it.
        this.stepSize = (long)Math.Floor((double)stream.Length/100);
    }

    /// <summary>
    /// Same retry loop as ProgressTracker.AddHandler.
    /// </summary>
    public void AddHandler(EventHandler handler)
    {
        // The loop combines the handler into the value it last read and stores the result only if
        // no other thread has changed the field meanwhile. Otherwise it retries with the newer
        // value, so handlers added at the same time are all kept.
        EventHandler current = this.progress;
        EventHandler original;
        do
        {
            original = current;
            EventHandler combined = (EventHandler)Delegate.Combine(original, handler);
            current = System.Threading.Interlocked.CompareExchange(ref this.progress, combined, original);
        }
        while (current != original);
    }

    public override void Close()
    {
        this.stream.Close();
    }
    public override void Flush()
    {
        stream.Flush();
    }

    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        return this.stream.BeginRead(buffer, offset, count, callback, state);
    }
    public override int EndRead(IAsyncResult asyncResult)
    {
        return this.stream.EndRead(asyncResult);
    }
    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        return this.stream.BeginWrite(buffer, offset, count, callback, state);
    }
    public override void EndWrite(IAsyncResult asyncResult)
    {
        this.stream.EndWrite(asyncResult);
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        return this.stream.Seek(offset, origin);
    }
    public override void SetLength(long value)
    {
        this.stream.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int readCount = this.stream.Read(buffer, offset, count);

        // Position already includes the bytes just read, and the test is strict. With a step of 10
        // from 0, reaching 10 fires nothing, but reaching 11 fires and records 11.
        if (this.stream.Position - this.lastReportedPosition > this.stepSize)
        {
            this.lastReportedPosition = this.stream.Position;

            if (this.progress != null)
            {
                // Handlers get an empty EventArgs and must read Position and Length themselves to
                // work out a percentage.
                this.progress(this, new EventArgs());
            }
        }

        return readCount;
    }
    public override int ReadByte()
    {
        // Bytes read here are not counted until the next Read compares positions.
        return this.stream.ReadByte();
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        this.stream.Write(buffer, offset, count);
    }
    public override void WriteByte(byte value)
    {
        this.stream.WriteByte(value);
    }

    public override bool CanRead
    {
        get
        {
            return this.stream.CanRead;
        }
    }
    public override bool CanSeek
    {
        get
        {
            return this.stream.CanSeek;
        }
    }
    public override bool CanTimeout
    {
        get
        {
            return this.stream.CanTimeout;
        }
    }
    public override bool CanWrite
    {
        get
        {
            return this.stream.CanWrite;
        }
    }
    public override long Length
    {
        get
        {
            return this.stream.Length;
        }
    }
    public override long Position
    {
        get
        {
            return this.stream.Position;
        }
        set
        {
            this.stream.Position = value;
        }
    }
    public override int ReadTimeout
    {
        get
        {
            return this.stream.ReadTimeout;
        }
        set
        {
            this.stream.ReadTimeout = value;
        }
    }
    public override int WriteTimeout
    {
        get
        {
            return this.stream.WriteTimeout;
        }
        set
        {
            this.stream.WriteTimeout = value;
        }
    }
}

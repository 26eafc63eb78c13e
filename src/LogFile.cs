/*
 * Wraps a FileStream opened on a stored path with helpers for opening, closing, locking, seeking,
 * reading and writing. Most helpers report failure by returning false or -1 instead of throwing,
 * but Seek, GetLength and GetPosition throw if Open never succeeded. Text is encoded on write with
 * the chosen Encoding, or UTF-8 when none is set, and ReadText decodes as UTF-8. The static
 * AppendLogEntry opens a fixed log path, appends one line built from the time, the machine name, a
 * setting and the message, and closes the file.
 */
using System;
using System.IO;
using System.Text;

internal sealed class LogFile
{
    private string path;
    private FileStream stream;
    private Encoding encoding;
    private int bufferSize;

    public LogFile(string path, int bufferSize = 512)
    {
        this.path = path;
        this.bufferSize = bufferSize;
    }

    /// <summary>
    /// Any exception is swallowed. On false, the stream field keeps whatever it held before.
    /// </summary>
    public bool Open(FileMode mode)
    {
        try
        {
            stream = File.Open(path, mode);
            return true;
        }
        catch (Exception)
        {
        }
        return false;
    }

    public bool Close()
    {
        try
        {
            if (stream != null)
            {
                stream.Close();
            }
            return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Any exception, including one caused by a null stream, becomes false. Unlock behaves the same
    /// way.
    /// </summary>
    public bool Lock(int position, int length)
    {
        try
        {
            stream.Lock(position, length);
        }
        catch
        {
            return false;
        }
        return true;
    }

    public bool Unlock(int position, int length)
    {
        try
        {
            stream.Unlock(position, length);
        }
        catch
        {
            return false;
        }
        return true;
    }

    public void SetEncoding(Encoding encoding)
    {
        this.encoding = encoding;
    }

    /// <summary>
    /// Seeks to the end first, so the text follows the existing content whatever the current
    /// position is.
    /// </summary>
    public void AppendText(string text)
    {
        Seek(0L, SeekOrigin.End);
        WriteText(text, 0, text.Length);
    }

    public long Seek(long offset, SeekOrigin origin)
    {
        return stream.Seek(offset, origin);
    }

    public bool WriteText(string text, int offset, int count)
    {
        var written = false;
        try
        {
            // The whole string is encoded, using UTF-8 when SetEncoding was never called. Any
            // exception from encoding or writing makes the method return false.
            var bytes = encoding != null ? encoding.GetBytes(text) : Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, offset, bytes.Length - offset);
            written = true;
        }
        catch
        {
            written = false;
        }
        return written;
    }

    public bool WriteBytes(byte[] buffer, int offset, int count)
    {
        try
        {
            stream.Write(buffer, offset, count);
            return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Allocates a new buffer of count bytes and reads up to count - offset bytes into it, starting
    /// at offset. For example, count 10 and offset 2 fills at most indexes 2 to 9. It returns 0 at
    /// end of file and -1 on an exception.
    /// </summary>
    public int ReadBytes(out byte[] buffer, int offset, int count)
    {
        buffer = new byte[count];
        try
        {
            return stream.Read(buffer, offset, buffer.Length - offset);
        }
        catch
        {
        }
        return -1;
    }

    public int ReadText(out string text, int offset, int count)
    {
        var read = 0;
        try
        {
            var bytes = new byte[count];
            read = stream.Read(bytes, offset, count - offset);
            // Decodes with UTF-8 regardless of SetEncoding, and decodes the whole count-sized
            // buffer rather than only the bytes read.
            text = Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            text = string.Empty;
            read = -1;
        }
        return read;
    }

    public int ReadBuffer(byte[] buffer, int offset, int count)
    {
        try
        {
            return stream.Read(buffer, offset, count);
        }
        catch
        {
        }
        return -1;
    }

    public long GetLength()
    {
        return stream.Length;
    }

    public long GetPosition()
    {
        return stream.Position;
    }

    /// <summary>
    /// Rewinds and reads the whole file length, then trims the buffer to the count actually read. A
    /// failed read returns -1, which Math.Max turns into 0, giving an empty array.
    /// </summary>
    public byte[] ReadAllBytes()
    {
        var bytes = new byte[0];
        try
        {
            Seek(0L, SeekOrigin.Begin);
            var read = ReadBytes(out bytes, 0, (int)GetLength());
            Array.Resize(ref bytes, Math.Max(read, 0));
        }
        catch
        {
        }
        return bytes;
    }

    public string ReadAllText()
    {
        var text = string.Empty;
        try
        {
            Seek(0L, SeekOrigin.Begin);
            ReadText(out text, 0, (int)GetLength());
        }
        catch
        {
        }
        return text;
    }

    public string GetPath()
    {
        return path;
    }

    /// <summary>
    /// Uses OpenOrCreate plus a seek to the end, so existing entries are kept and the new line is
    /// appended. Every exception is swallowed, so a failed log write never reaches the caller.
    /// </summary>
    public static void AppendLogEntry(string message)
    {
        try
        {
            var log = new LogFile(ResourceStrings.bet(120011399), 512);
            var opened = log.Open(FileMode.OpenOrCreate);
            if (opened)
            {
                var clock = new Clock();
                var bytes = Encoding.Default.GetBytes(clock.Readf(DateTime.Now) + ResourceStrings.bet(120010296) + Environment.MachineName + ResourceStrings.bet(120011447) + Clock.GetSetting(ResourceStrings.bet(120011453)) + ResourceStrings.bet(120011447) + message + ResourceStrings.bet(120011438));
                log.Seek(0L, SeekOrigin.End);
                log.WriteBytes(bytes, 0, bytes.Length);
                log.Close();
            }
        }
        catch
        {
        }
    }
}

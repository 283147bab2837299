/*
 * Buffers bytes in an in-memory stream behind a closed flag, so that once the wrapper is known to
 * be closed, reads return 0 or null and writes, seeks and resizes silently do nothing. Every
 * member checks the flag first. If the underlying stream throws ObjectDisposedException, the
 * member sets the flag instead of letting the exception escape. Dispose sets the flag directly.
 */
using System;
using System.IO;

#pragma warning disable CS1591

namespace LanlaTraNetFramework.WebModule
{
  public class MemoryStreamWrapper : IDisposable
  {
    public MemoryStreamWrapper() => _memoryStream = new MemoryStream();

    private MemoryStream _memoryStream;
    /// <summary>
    /// Only Dispose or a caught ObjectDisposedException sets this to true, and nothing resets it,
    /// so a closed wrapper stays inert.
    /// </summary>
    private bool isClosed;

    public bool IsOpen()
    {
      return !isClosed;
    }

    public long Length
    {
      get
      {
        if (!isClosed)
        {
          try
          {
            return _memoryStream.Length;
          }
          catch (ObjectDisposedException)
          {
            isClosed = true;
          }
        }
        // 0 is returned both for a closed wrapper and for an empty stream, so callers use IsOpen
        // to tell the two apart.
        return 0L;
      }
    }

    public long Position
    {
      get
      {
        if (isClosed)
        {
          return 0;
        }
        try
        {
          return _memoryStream.Position;
        }
        catch (ObjectDisposedException)
        {
          isClosed = true;
        }
        return 0L;
      }
      set
      {
        if (isClosed)
        {
          return;
        }
        try
        {
          _memoryStream.Position = value;
        }
        catch (ObjectDisposedException)
        {
          isClosed = true;
        }
      }
    }

    internal void SetLength(long value)
    {
      if (isClosed)
      {
        return;
      }
      try
      {
        _memoryStream.SetLength(value);
      }
      catch (ObjectDisposedException)
      {
        isClosed = true; ;
      }
    }

    internal void Seek(long offset, SeekOrigin origin)
    {
      if (isClosed)
      {
        return;
      }
      try
      {
        _memoryStream.Seek(offset, origin);
      }
      catch (ObjectDisposedException)
      {
        isClosed = true;
      }
    }

    internal byte[] ToArray()
    {
      if (!isClosed)
      {
        try
        {
          return _memoryStream.ToArray();
        }
        catch (ObjectDisposedException)
        {
          isClosed = true;
        }
      }
      // Null, not an empty array, marks a closed or disposed wrapper.
      return null;
    }

    internal void Close()
    {
      if (isClosed)
      {
        return;
      }
      try
      {
        _memoryStream.Close();
      }
      catch (ObjectDisposedException)
      {
        isClosed = true;
      }
    }

    internal void Write(byte[] buffer, int offset, int count)
    {
      if (isClosed)
      {
        return;
      }
      try
      {
        _memoryStream.Write(buffer, offset, count);
      }
      catch (ObjectDisposedException)
      {
        isClosed = true;
      }
    }

    #region IDisposable Support
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // The early return makes a repeated Dispose call a no-op.
      if (isClosed)
      {
        return;
      }
      if (disposing)
      {
        if (_memoryStream != null)
        {
          _memoryStream.Dispose();
        }
      }
      // This runs whether disposing is true or false, so later calls become no-ops either way.
      isClosed = true;
    }

    #endregion
  }
}
#pragma warning restore CS1591

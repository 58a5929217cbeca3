/*
 * Forwards every read, write, seek, length and flush call to another stream unchanged. Disposing
 * this wrapper does not dispose the stream it wraps, so code that disposes the stream it receives
 * leaves the caller's stream usable.
 */
using System;
using System.IO;

namespace RecycableMemoryStream
{
  /// <summary>
  /// Passes every call to the inner stream, but disposing it leaves the inner stream open.
  /// </summary>
  public class WrappingStream : Stream
  {
    private Stream inner;

    public WrappingStream(Stream inner)
    {
      // A null stream is rejected here, so until Dispose every member can forward without
      // checking.
      this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// Once disposed, inner is null and the three Can properties report false.
    /// </summary>
    public override bool CanRead => inner != null && inner.CanRead;
    public override bool CanSeek => inner != null && inner.CanSeek;
    public override bool CanWrite => inner != null && inner.CanWrite;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }
    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => inner.SetLength(value);
    public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
      // Drops the inner stream without closing it.
      inner = null;
      // The base Dispose still runs, so the wrapper itself finishes its own dispose.
      base.Dispose(disposing);
    }
  }
}

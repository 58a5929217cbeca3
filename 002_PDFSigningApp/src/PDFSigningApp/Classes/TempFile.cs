using System;
using System.IO;

namespace PDFSigningApp.Classes
{
  /// <summary>
  /// A temporary file name that is deleted on Dispose, or when it is collected; cast to string for
  /// its path.
  /// </summary>
  class TempFile : IDisposable
  {
    private readonly string path;

    private TempFile(string path)
    {
      this.path = path;
    }

    public static TempFile New() => new TempFile(Path.GetTempFileName());

    ~TempFile()
    {
      Dispose();
    }

    public static explicit operator string(TempFile file) => file.path;

    public void Dispose()
    {
      if (File.Exists(path))
        File.Delete(path);
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// An error of the PDF services.
  /// </summary>
  public class TorreliaException : Exception
  {
    public TorreliaException(string message) : base(message)
    {
    }
  }
}

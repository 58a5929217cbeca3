using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PDFSigningApp.Classes
{
  /// <summary>
  /// What ReadRow does with an empty line.
  /// </summary>
  enum EmptyLineBehavior
  {
    /// <summary>An empty line is a row of no columns.</summary>
    NoColumns,
    /// <summary>An empty line is a row of one empty column.</summary>
    EmptyColumn,
    /// <summary>Empty lines are skipped.</summary>
    Ignore,
    /// <summary>An empty line ends the reading.</summary>
    EndOfFile
  }

  /// <summary>
  /// Reads rows of comma-separated values; a quoted value may hold delimiters, doubled quotes and
  /// line breaks.
  /// </summary>
  class CsvFileReader : CsvFileCommon, IDisposable
  {
    private readonly StreamReader reader;
    private readonly EmptyLineBehavior emptyLineBehavior;

    public CsvFileReader(Stream stream, EmptyLineBehavior emptyLineBehavior = EmptyLineBehavior.NoColumns)
    {
      reader = new StreamReader(stream, Encoding.UTF8);
      this.emptyLineBehavior = emptyLineBehavior;
    }

    /// <summary>
    /// Fills columns with the next row; false at the end.
    /// </summary>
    public bool ReadRow(List<string> columns)
    {
      columns.Clear();
      string line;
      while ((line = reader.ReadLine()) != null && line.Length == 0)
      {
        if (emptyLineBehavior == EmptyLineBehavior.NoColumns)
          return true;
        if (emptyLineBehavior == EmptyLineBehavior.EmptyColumn)
        {
          columns.Add(string.Empty);
          return true;
        }
        if (emptyLineBehavior == EmptyLineBehavior.EndOfFile)
          return false;
      }
      if (line == null)
        return false;

      var value = new StringBuilder();
      bool quoted = false;
      for (int i = 0; ; i++)
      {
        if (i == line.Length)
        {
          if (!quoted)
            break;
          // A quoted value goes on over the line break.
          line = reader.ReadLine();
          if (line == null)
            break;
          value.Append('\n');
          i = -1;
          continue;
        }
        char c = line[i];
        if (quoted)
        {
          if (c == Quote && i + 1 < line.Length && line[i + 1] == Quote)
          {
            value.Append(c);
            i++;
          }
          else if (c == Quote)
            quoted = false;
          else
            value.Append(c);
        }
        else if (c == Quote)
          quoted = true;
        else if (c == Delimiter)
        {
          columns.Add(value.ToString());
          value.Clear();
        }
        else
          value.Append(c);
      }
      columns.Add(value.ToString());
      return true;
    }

    public void Dispose()
    {
      reader.Dispose();
    }
  }
}

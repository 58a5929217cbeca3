// Stand-in for NBidi, a Unicode bidirectional algorithm library that is not served (nor is any
// other). It reorders one line of Hebrew and Latin text from logical to visual order: the
// paragraph direction comes from the first strong character, right-to-left runs (Hebrew,
// Arabic) are reversed, left-to-right runs and numbers keep their order, neutral characters take
// the direction of the strong characters around them (else the paragraph's), and brackets in
// right-to-left runs are mirrored.
using System.Linq;
using System.Text;

namespace NBidi
{
  public static class NBidi
  {
    private enum Kind { L, R, Number, Neutral }

    private static Kind KindOf(char c)
    {
      if ((c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'))
        return Kind.R;
      if (char.IsDigit(c))
        return Kind.Number;
      return char.IsLetter(c) ? Kind.L : Kind.Neutral;
    }

    public static string LogicalToVisual(string logical)
    {
      if (string.IsNullOrEmpty(logical))
        return logical;
      var kinds = logical.Select(KindOf).ToArray();
      int paragraph = kinds.FirstOrDefault(k => k == Kind.L || k == Kind.R) == Kind.R ? 1 : 0;
      var levels = new int[logical.Length];
      for (int i = 0; i < logical.Length; i++)
      {
        if (kinds[i] == Kind.L) levels[i] = paragraph == 1 ? 2 : 0;
        else if (kinds[i] == Kind.R) levels[i] = 1;
        else if (kinds[i] == Kind.Number) levels[i] = paragraph == 1 ? 2 : 0;
      }
      // Neutrals between two strong characters of one direction take it (numbers count as R in
      // right-to-left text); else the paragraph's.
      for (int i = 0; i < logical.Length; i++)
      {
        if (kinds[i] != Kind.Neutral) continue;
        int end = i;
        while (end < logical.Length && kinds[end] == Kind.Neutral) end++;
        bool before = i > 0 ? Rtl(kinds[i - 1], paragraph) : paragraph == 1;
        bool after = end < logical.Length ? Rtl(kinds[end], paragraph) : paragraph == 1;
        int level = before == after ? (before ? 1 : (paragraph == 1 ? 2 : 0)) : paragraph;
        for (int j = i; j < end; j++) levels[j] = level;
        i = end - 1;
      }
      var chars = logical.ToCharArray();
      for (int level = levels.Max(); level >= 1; level--)
      {
        for (int i = 0; i < chars.Length; i++)
        {
          if (levels[i] < level) continue;
          int end = i;
          while (end < chars.Length && levels[end] >= level) end++;
          System.Array.Reverse(chars, i, end - i);
          System.Array.Reverse(levels, i, end - i);
          i = end - 1;
        }
      }
      var visual = new StringBuilder(chars.Length);
      for (int i = 0; i < chars.Length; i++)
        visual.Append(levels[i] % 2 == 1 ? Mirror(chars[i]) : chars[i]);
      return visual.ToString();
    }

    private static bool Rtl(Kind kind, int paragraph) => kind == Kind.R || (kind == Kind.Number && paragraph == 1);

    private static char Mirror(char c)
    {
      const string pairs = "()[]{}<>";
      int i = pairs.IndexOf(c);
      return i < 0 ? c : pairs[i ^ 1];
    }
  }
}

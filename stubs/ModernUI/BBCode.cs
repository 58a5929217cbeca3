// Stand-in for ModernUI's BBCode Token and Lexer (FirstFloor.ModernUI), which are not served:
// the members that 002's TokenBuffer uses.
namespace FirstFloor.ModernUI.Windows.Controls.BBCode
{
  /// <summary>
  /// A lexer's token; End (type int.MaxValue) closes the stream.
  /// </summary>
  public class Token
  {
    public static readonly Token End = new Token(string.Empty, int.MaxValue);

    public Token(string value, int tokenType)
    {
      Value = value;
      TokenType = tokenType;
    }

    public string Value { get; }

    public int TokenType { get; }
  }

  /// <summary>
  /// Hands out tokens until Token.End.
  /// </summary>
  public abstract class Lexer
  {
    public abstract Token NextToken();
  }
}

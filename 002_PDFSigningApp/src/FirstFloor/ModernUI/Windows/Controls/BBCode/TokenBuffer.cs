namespace FirstFloor.ModernUI.Windows.Controls.BBCode
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Token buffer.
    /// </summary>
    internal class TokenBuffer
    {
        private int position;
        private readonly List<Token> tokens = new List<Token>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TokenBuffer"/> class.
        /// </summary>
        /// <param name="lexer">The lexer.</param>
        /// <exception cref="System.ArgumentNullException">lexer is null.</exception>
        public TokenBuffer(Lexer lexer)
        {
            if (lexer == null)
            {
                throw new ArgumentNullException("lexer");
            }

            // The whole lexer output is read up front, so LA and Consume never call back into the
            // lexer.
            Token token;

            do
            {
                token = lexer.NextToken();
                tokens.Add(token);
            }
            while (token.TokenType != int.MaxValue);
        }

        /// <summary>
        /// Looks the ahead.
        /// </summary>
        /// <param name="count">The count.</param>
        /// <returns>Token instance.</returns>
        public Token LA(int count)
        {
            // count is 1-based: LA(1) is the token at the current position, LA(2) the one after
            // it.
            int index = position + count - 1;

            if (index < this.tokens.Count)
            {
                return this.tokens[index];
            }

            // Reading past the stored tokens yields Token.End instead of throwing, so Consume may
            // run beyond the end.
            return Token.End;
        }

        /// <summary>
        /// Consumes this instance.
        /// </summary>
        public void Consume()
        {
            position++;
        }
    }
}

/*
 * Parses a var statement into one declaration per comma-separated name, each with an optional
 * initializer after an assignment token.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal sealed class VarParselet : IPrefixStatementParselet
    {
        public Expressions.Expression Parse(Parser parser, Lexer.Token token)
        {
            var declarations = new List<VarExpression.Declaration>();
            Lexer.Token commaToken;
            // Loops while a comma follows. For example, "a = 1, b" gives two declarations: a with
            // an initializer and a comma token, and b with neither. The last declaration's comma
            // is null, which ends the loop.
            do
            {
                var identifierToken = parser.Take(Lexer.TokenType.Identifier);
                Expressions.Expression initializer = null;
                var assignmentToken = parser.MatchAndTakeToken(Lexer.TokenType.Assign);
                if (assignmentToken != null)
                    initializer = parser.ParseExpression();

                commaToken = parser.MatchAndTakeToken(Lexer.TokenType.Comma);

                declarations.Add(new VarExpression.Declaration(identifierToken, assignmentToken, initializer, commaToken));
            }
            while (commaToken != null);

            return new VarExpression(token, declarations);
        }
    }
}

/*
 * Infix parselet for a call's argument list after the callee expression. It collects arguments and
 * commas up to the right parenthesis, then takes that parenthesis. An empty list gives empty
 * arrays.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class CallParselet : IInfixExpressionParselet
	{
		public int Precedence => 17;

		public Expression Parse(Parser parser, Expression left, Token token)
		{
			IReadOnlyList<Expression> args;
			IReadOnlyList<Token> commas;

			if (!parser.Match(TokenType.RightParen))
			{
				var atoms = new List<Expression>(4);
				var commaTokens = new List<Token>(4);
				
				while (true)
				{
					// Empty `function()` argument check
					if (parser.Match(TokenType.Comma))
					{
						// An empty slot before a comma, as in f(a,,b), is filled with an
						// identifier carrying the placeholder value. It is made from the peeked
						// token.
						var implicitToken = new Token(parser.Peek()) {Value = "$$implicit_argument$$"};
						atoms.Add(new IdentifierExpression(implicitToken));
					}
					else if (parser.Match(TokenType.RightParen))
					{
						// A trailing comma, as in f(a,), leaves an empty last slot, filled the
						// same way before the loop ends. So f(a,) yields two arguments, a and the
						// placeholder, with one comma.
						var implicitToken = new Token(parser.Peek()) {Value = "$$implicit_argument$$"};
						atoms.Add(new IdentifierExpression(implicitToken));
						break;
					}
					else
					{
						atoms.Add(parser.ParseExpression(0, true));
					}
					
					Token comma = parser.MatchAndTakeToken(TokenType.Comma);
					if (comma == null)
						break;

					commaTokens.Add(comma);
				}

				args = atoms;
				commas = commaTokens;
			}
			else
			{
				args = Array.Empty<Expression>();
				commas = Array.Empty<Token>();
			}

			Token rightParenToken = parser.Take(TokenType.RightParen);
			
			return new CallExpression(token, rightParenToken, left, args, commas);
		}
	}
}

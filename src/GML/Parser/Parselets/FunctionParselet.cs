/*
 * Prefix parselet for a function literal. After the opening token it reads, in order, an optional
 * name and left parenthesis and the parameter list with optional defaults. Next come an optional
 * colon with an inheritance call, an optional constructor token, and then the body block. All of
 * these tokens and parts go into the FunctionExpression.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class FunctionParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			// Both the name and the left parenthesis are optional here, and either is null when
			// absent.
			Token nameToken = parser.MatchAndTakeToken(TokenType.Identifier);
			Token leftParen = parser.MatchAndTakeToken(TokenType.LeftParen);

			IReadOnlyList<FunctionExpression.Parameter> @params;

			if (!parser.Match(TokenType.RightParen))
			{
				var parameters = new List<FunctionExpression.Parameter>(4);

				// Each pass reads one parameter. The loop ends on a right parenthesis, a
				// non-identifier, or a parameter without a trailing comma. So (a, b,) is accepted
				// with two parameters.
				while (!parser.Match(TokenType.RightParen))
				{
					// Identifier is required, so we use Take rather than MatchAndTakeToken.
					Token parameterName = parser.Take(TokenType.Identifier);

					// Do not error, as the parser will handle the issue with unexpected tokens.
					if (parameterName.Type != TokenType.Identifier) break;

					Expression defaultValue = null;
					// A default follows an equals sign, as in (a, b = 2). Without one, assignment
					// and defaultValue stay null.
					Token assignment = parser.MatchAndTakeToken(TokenType.Assign);

					if (assignment != null)
					{
						defaultValue = parser.ParseExpression(0, true);
					}

					Token commaToken = parser.MatchAndTakeToken(TokenType.Comma);

					parameters.Add(new FunctionExpression.Parameter(parameterName, assignment, defaultValue, commaToken));

					if (commaToken == null)
						break;
				}

				@params = parameters;
			}
			else
			{
				@params = EmptyParameterArray;
			}

			Token rightParen = parser.Take(TokenType.RightParen);

			CallExpression inheritExpression = null;
			// A colon starts an inherited call, as in : Parent(x, y). It uses the same empty-slot
			// placeholder rules as call arguments and becomes a CallExpression whose callee is the
			// identifier.
			Token colonToken = parser.MatchAndTakeToken(TokenType.Colon);

			if (colonToken != null)
			{
				var name = new IdentifierExpression(parser.Take(TokenType.Identifier));
				Token leftInheritParen = parser.Take(TokenType.LeftParen);

				System.Collections.Generic.IReadOnlyList<Expression> args;
				System.Collections.Generic.IReadOnlyList<Token> commas;

				if (!parser.Match(TokenType.RightParen))
				{
					var atoms = new List<Expression>();
					var commaTokens = new List<Token>();

					while (true)
					{
						if (parser.Match(TokenType.Comma))
						{
							var implicitToken = new Token(parser.Peek()) {Value = "$$implicit_argument$$"};
							atoms.Add(new IdentifierExpression(implicitToken));
						}
						else if (parser.Match(TokenType.RightParen))
						{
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
					args = EmptyExpressionArray;
					commas = EmptyTokenArray;
				}

				Token rightInheritParen = parser.Take(TokenType.RightParen);
				inheritExpression = new CallExpression(leftInheritParen, rightInheritParen, name, args, commas);
			}

			// The constructor token is only looked for here, after the parameters and any
			// inheritance call and just before the body.
			Token constructorToken = parser.MatchAndTakeToken(TokenType.Constructor);
			Expression body = parser.ParseBlock(true);

			return new FunctionExpression(
				token, nameToken, leftParen, rightParen,
				@params, constructorToken, body, colonToken, inheritExpression
			);
		}

		private static readonly Expression[] EmptyExpressionArray = Array.Empty<Expression>();
		private static readonly Token[] EmptyTokenArray = Array.Empty<Token>();
		private static readonly FunctionExpression.Parameter[] EmptyParameterArray = Array.Empty<FunctionExpression.Parameter>();
	}
}

/*
 * Prefix parselet for an array literal. It parses comma-separated elements until a right square
 * bracket or end of stream, then takes the closing bracket. It returns the elements together with
 * the commas collected.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class ArrayLiteralParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			var atoms = new List<Expression>();
			var commas = new List<Token>();

			while (!parser.Match(TokenType.RightSquare) && !parser.Match(TokenType.EndOfStream))
			{
				atoms.Add(parser.ParseExpression(0, true));

				// Some trailing commas are allowed. 
				if (parser.Match(TokenType.RightSquare))
					break;

				// After each element a comma is expected. A null result from Take is not recorded,
				// so commas may hold fewer entries than atoms.
				Token comma = parser.Take(TokenType.Comma);
				if (comma != null) 
					commas.Add(comma);
			}

			Token nextToken = parser.Take(TokenType.RightSquare);

			return new ArrayLiteralExpression(token, nextToken, atoms, commas);
		}
	}
}

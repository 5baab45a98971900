/*
 * Prefix parselet that turns the current identifier token into an IdentifierExpression without
 * reading any further tokens.
 */
using System.Diagnostics.CodeAnalysis;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	[SuppressMessage("ReSharper", "ArrangeNamespaceBody")]
	[SuppressMessage("Style", "IDE0160:Convert to block scoped namespace", Justification = "Old codebase")]
	internal sealed class IdentifierParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			return new IdentifierExpression(token);
		}
	}
}

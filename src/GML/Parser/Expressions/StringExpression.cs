/*
 * Represents a string literal or a template string, with its text taken from the token's value. A
 * template also carries the expressions embedded in it. Equality checks the base data and the
 * template count first, then compares the embedded expressions pairwise, in order, with
 * NodeEquals.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

[DebuggerDisplay("String '{Value}'")]
public sealed class StringExpression : Expression
{
	public string Value => Token.Value;
	/// <summary>
	/// The token type decides the kind: either quote style counts as a literal, TemplateString
	/// counts as a template, and any other type is neither.
	/// </summary>
	public bool IsLiteral => Token.Type is TokenType.LiteralStringDouble 
	                                    or TokenType.LiteralStringSingle;
	public bool IsTemplate => Token.Type is TokenType.TemplateString;
	
	public IReadOnlyList<Expression> TemplateExpressions { get; }
	
	public StringExpression( Token token, IReadOnlyList<Expression> templateExpressions )
		: base( token ) { TemplateExpressions = templateExpressions; }

	public StringExpression( StringExpression expression, IReadOnlyList<Expression> templateExpressions )
		: base( expression ) { TemplateExpressions = templateExpressions; }

	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not StringExpression expression )
			return false;
		
		// Two strings are equal when their base fields and their template parts
		// match.
		if( !base.NodeEquals( expression ) || TemplateExpressions.Count != expression.TemplateExpressions.Count )
			return false;
		
		// The counts already match, so indexing the other list stays in range.
		for( int i = 0; i < TemplateExpressions.Count; i++ )
			if( !TemplateExpressions[i].NodeEquals( expression.TemplateExpressions[i] ) )
				return false;
		
		return true;
	}
}

/*
 * Holds an ordered sequence of child expressions that form a script or block body. Its span comes
 * from the braces when they are present, otherwise from the first and last children, otherwise
 * from the node's own token. Equality compares the child lists and the base data, and the hash
 * folds in every child in order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class ScriptExpression : Expression
{
    public IReadOnlyList<Expression> Expressions { get; }
    
    /// <summary>
    /// Example: an unbraced script whose children start at token A and end at token B has
    /// StartToken A and EndToken B. With a null or empty list, both fall back to Token.
    /// </summary>
    public override Token StartToken => LeftBraceToken ?? ( Expressions is null or { Count: 0 } ? Token : Expressions[0].StartToken );
    public override Token EndToken => RightBraceToken ?? ( Expressions is null or { Count: 0 } ? Token : Expressions[^1].EndToken );
    
    public ScriptExpression( Token             token, IReadOnlyList<Expression> expressions )
	    : base( token) { Expressions = expressions; }
	
	public ScriptExpression( ScriptExpression expression, IReadOnlyList<Expression> expressions )
		: base( expression ) { Expressions = expressions; }

    [DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

    public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;

        if( other is not ScriptExpression expression )
			return false;
		
		return CollectionEquals( Expressions, expression.Expressions )
		       && base.NodeEquals( other );
	}
	
	public override int GetHashCode()
	{
		unchecked
		{
			int hashCode = base.GetHashCode();

			// Children are folded in sequence, so the same children in a different order give a
			// different hash.
			for( int i = 0; i < Expressions.Count; i++ )
			{
				Expression item = Expressions[i];
				hashCode = ( hashCode * 397 ) ^ item.GetHashCode();
			}
			
			return hashCode;
		}
	}
}

/*
 * Represents an identifier qualified by a package id and a version. It is built from the raw token
 * runs the parser collected: package id tokens, a version delimiter, version tokens, a scope token
 * and the final identifier. The string forms are rebuilt on every read by joining token values.
 * EndToken walks back from the last possible piece until it finds one that is present.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using SolbeTec.Resources.Prefabs;

namespace DalroMex.Feather.GML.Parser.Expressions;

public sealed class ScopedIdentifierExpression : Expression
{
    public IReadOnlyList<Token> PackageIdTokens { get; }
    /// <summary>
    /// Joins token values with no separator, so tokens a, ., b give a.b. An empty list gives an
    /// empty string.
    /// </summary>
    public string PackageId => string.Join( "", PackageIdTokens.Select( x => x.Value ) );

    public Token VersionDelimiter { get; }
    public IReadOnlyList<Token> VersionTokens { get; }
    public string Version => string.Join( "", VersionTokens.Select( x => x.Value ) );

    /// <summary>
    /// Constructs a new PackageIdAndVersion on every access from the two joined strings.
    /// </summary>
    public PackageIdAndVersion PackageIdAndVersion => new(PackageId, Version);

    public Token IdentifierScopeToken { get; }
    
    public Token IdentifierToken { get; }
    public string Identifier => IdentifierToken.Value;
    
    /// <summary>
    /// Returns the latest token present, in this order: semicolon, right brace, identifier, scope
    /// token, last version token, delimiter, last package token. An empty list makes LastOrDefault
    /// return null, so the chain moves on to the next piece.
    /// </summary>
    public override Token EndToken => TerminatingSemicolon
                                      ?? RightBraceToken
                                      ?? IdentifierToken
                                      ?? IdentifierScopeToken
                                      ?? VersionTokens.LastOrDefault()
                                      ?? VersionDelimiter
                                      ?? PackageIdTokens.LastOrDefault();
    
    public ScopedIdentifierExpression( Token                token, IReadOnlyList<Token> packageIdTokens, Token versionDelimiter,
                                       IReadOnlyList<Token> versionTokens, Token       identifierScopeToken, Token identifierToken )
	    : base( token )
    {
	    PackageIdTokens       = packageIdTokens;
	    VersionDelimiter      = versionDelimiter;
	    VersionTokens         = versionTokens;
	    IdentifierScopeToken  = identifierScopeToken;
	    IdentifierToken       = identifierToken;
    }
	
	/// <summary>
	/// The copy reuses the same token lists and token objects rather than copies. A change to a
	/// token's value therefore shows in both nodes.
	/// </summary>
	public ScopedIdentifierExpression( ScopedIdentifierExpression expression )
		: base( expression )
	{
		PackageIdTokens       = expression.PackageIdTokens;
		VersionDelimiter      = expression.VersionDelimiter;
		VersionTokens         = expression.VersionTokens;
		IdentifierScopeToken  = expression.IdentifierScopeToken;
		IdentifierToken       = expression.IdentifierToken;
	}
	
	[DebuggerStepThrough]
	public override T Accept<T>( IExpressionVisitor<T> visitor )
		=> visitor.Visit( this );

	public override bool NodeEquals( Expression? other )
	{
		if( ReferenceEquals( this, other ) )
			return true;
		
		if( other is not ScopedIdentifierExpression expression )
			return false;
		
		return base.NodeEquals( other );
	}
}

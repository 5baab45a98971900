/*
 * Moves one variable, picked by token equality, between local and instance scope. In a `var`
 * statement, the matching declaration becomes a plain assignment `name = initializer`.
 * Declarations before and after it are split into separate `var` statements, and the three parts
 * are returned together in a block. A bare identifier with the matching token is instead replaced
 * by a `var name` declaration with no initializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

internal sealed class ScopeVariable : RewriteVisitor
{
	private readonly Token toScope;

	public ScopeVariable(Token toScope)
	{
		#region Contract

		if (toScope is null)
		{
			throw new ArgumentNullException(nameof(toScope));
		}

		#endregion

		this.toScope = toScope;
	}
	
	public override Expression Visit(VarExpression expression)
	{
        // Uses the first declaration whose token equals the target; a var statement without one is
        // returned unchanged.
        var targetVariable = expression.Declarations.FirstOrDefault(x => Equals(x.Token, toScope));
        if (targetVariable is null)
        {
	        return expression;
        }
        
        // The new `=` token takes the declaration's source position, with one space of leading
        // whitespace.
        var variableAssignmentToken = new Token(
	        TokenType.Assign,
	        "=",
	        " ",
	        targetVariable.Token.Resource,
	        targetVariable.Token.Line,
	        targetVariable.Token.Column,
	        targetVariable.Token.Position);
		// The left side reuses the name token but takes the whitespace that preceded `var`, so the
		// assignment starts where the statement did.
		var variableAssignment = new BinaryOperatorExpression(variableAssignmentToken,
			new IdentifierExpression(new Token(targetVariable.Token)
			{
				Whitespace = expression.Token.Whitespace
			}), TokenType.Assign, targetVariable.Initializer)
		{
			// Parentheses, braces and the terminating semicolon of the var statement move to the
			// assignment so surrounding punctuation is kept.
			LeftParenToken = expression.LeftParenToken,
			RightParenToken = expression.RightParenToken,
			LeftBraceToken = expression.LeftBraceToken,
			RightBraceToken = expression.RightBraceToken,
			TerminatingSemicolon = expression.TerminatingSemicolon,
		};

        // With a single declaration no block is needed: `var x = 5;` becomes `x = 5;`.
        if (expression.Declarations.Count == 1)
        {
	        return variableAssignment;
        }
        
        // Index of the target; for `var a, b = 1, c` with `b` targeted this ends at 1.
        var declarationPosition = 0;
        foreach (var declaration in expression.Declarations)
        {
	        if (declaration.Equals(targetVariable))
	        {
		        break;
	        }
	        
	        declarationPosition++;
        }

        var newStatements = new List<Expression>();
        var leftDeclarations = expression.Declarations
	        .Take(declarationPosition)
	        .ToList();
        var leftPosition = leftDeclarations.Count;
        if (leftPosition > 0)
        {
	        // The last left declaration is rebuilt without its comma token because it now ends its
	        // own statement.
	        var finalLeftDeclaration = leftDeclarations[leftPosition - 1];
	        leftDeclarations[leftPosition - 1] = new VarExpression.Declaration(finalLeftDeclaration.Token,
		        finalLeftDeclaration.AssignmentToken,
		        finalLeftDeclaration.Initializer);
	        newStatements.Add(new VarExpression(expression, leftDeclarations));
        }
        
        newStatements.Add(variableAssignment);
        
        var rightDeclarations = expression.Declarations
	        .Skip(declarationPosition + 1)
	        .ToList();
        if (rightDeclarations.Count > 0)
        {
	        var mostLeftRightDeclaration = rightDeclarations[0];
	        // The first right declaration gets exactly one space of leading whitespace instead of
	        // the whitespace it had after the comma.
	        rightDeclarations[0] = new VarExpression.Declaration(new Token(mostLeftRightDeclaration.Token)
	        {
		        Whitespace = " ",
	        }, mostLeftRightDeclaration.AssignmentToken, mostLeftRightDeclaration.Initializer,
	        mostLeftRightDeclaration.CommaToken);
	        newStatements.Add(new VarExpression(expression, rightDeclarations));
        }

        // For `var a, b = 1, c` with `b` targeted, the block holds `var a`, `b = 1` and `var c`.
        return new BlockExpression(expression.Token, newStatements);
	}

	public override Expression Visit(IdentifierExpression expression)
	{
		if (!Equals(expression.Token, toScope))
		{
			return expression;
		}
		
		// The `var` keyword takes the identifier's position and leading whitespace; the name gets
		// one space, and no assignment token or initializer.
		return new VarExpression(new Token(TokenType.Var,
				"var",
				expression.Token.Whitespace,
				expression.Token.Resource,
				expression.Token.Line,
				expression.Token.Column,
				expression.Token.Position),
			new List<VarExpression.Declaration>
			{
				new VarExpression.Declaration(new Token(expression.Token)
				{
					Whitespace = " ",
				}, null, null)
			});
	}
}

/*
 * Checks member access through `all` (rule GM2020) and picks one of three quick fixes from the
 * context. A with depth counter covers both the capture and the body of each with. An assignment
 * depth counter covers only the right-hand side of `=`. Inside a with the fix removes `all.`; on
 * the right of an assignment it swaps `all` for `global`; elsewhere it rewrites `all.x` as
 * `with(all) x`. Each fix is a nested rewriter that finds the target token with Equals, staged
 * only when the fix is applied.
 */
using System;
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
// GM2020
internal sealed class ValidAllIdentifierRule : ContextualVisitor
{
	/// <summary>
	/// Depth of assignment right-hand sides being visited.
	/// </summary>
	private int assignmentStack;
	/// <summary>
	/// Depth of with statements being visited, counting their captures as well as their bodies.
	/// </summary>
	private int withStack;

	private bool InAssignment => assignmentStack > 0;
	private bool InWithStatement => withStack > 0;
    
	public ValidAllIdentifierRule(ResourceContext context)
		: base(context)
    {
    }

	public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2020 == LintType.Ignore)
        {
            return 0;
        }

        return base.Visit(expression);
    }
    
	public override int Visit(WithExpression expression)
    {
        withStack++;
        // The capture is inside the count, so `with (all.x)` is treated as being in a with and
        // gets the removal fix.
        expression.Capture.Accept(this);
        expression.Body.Accept(this);
        withStack--;
        
        return 0;
    }
	
	public override int Visit(BinaryOperatorExpression expression)
    {
        // Only special case is for assignment on lefts and rights
        if (expression.Operator == TokenType.Assign)
        {
            // The left side is visited outside the assignment count, so outside a with, `all.x =
            // 1` gets the wrap fix while `y = all.x` gets the global fix.
            expression.Left.Accept(this);

            assignmentStack++;
            expression.Right.Accept(this);
            assignmentStack--;

            return 0;
        }

        if (expression.Operator != TokenType.Dot)
        {
            return base.Visit(expression);
        }

        if (expression.Left is IdentifierExpression leftIdentifier &&
            leftIdentifier.Value == "all")
        {
            // Being in a with wins over being in an assignment, so `with (o) { y = all.x; }` gets
            // the removal fix.
            if (InWithStatement)
            {
                MarkForRemoval(leftIdentifier.Token);
            }
            else if (InAssignment)
            {
                MarkForRewriteAsGlobal(leftIdentifier.Token);
            }
            else
            {
                MarkForWrapping(leftIdentifier.Token);
            }
        }

        return base.Visit(expression);
    }

    private void MarkForWrapping(Token token)
    {
        #region Contract

        if (token is null)
        {
            throw new ArgumentNullException(nameof(token));
        }

        #endregion
        
        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Wrap in with(all)", () =>
        {
            RewriteEngine.Stage(new WrapRewriter(token), Context).Commit();
        });
    }
    
    private void MarkForRemoval(Token token)
    {
        #region Contract

        if (token is null)
        {
            throw new ArgumentNullException(nameof(token));
        }

        #endregion
        
        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Remove usage of all", () =>
        {
            RewriteEngine.Stage(new RemoveRewriter(token), Context).Commit();
        });
    }
    
    private void MarkForRewriteAsGlobal(Token token)
    {
        #region Contract

        if (token is null)
        {
            throw new ArgumentNullException(nameof(token));
        }

        #endregion
        
        Context.RaiseLintMessage(token, "GM2020");
        Context.RaiseQuickFix(token, "Replace with 'global'", () =>
        {
            RewriteEngine.Stage(new ReplaceWithGlobalRewriter(token), Context).Commit();
        });
    }
    
    private sealed class WrapRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public WrapRewriter(Token targetToken)
        {
            #region Contract

            if (targetToken is null)
            {
                throw new ArgumentNullException(nameof(targetToken));
            }

            #endregion
            
            this.targetToken = targetToken;
        }

        public override Expression Visit(BinaryOperatorExpression expression)
        {
            if (expression.Operator != TokenType.Dot)
            {
                return base.Visit(expression);
            }

            if (expression.Left is IdentifierExpression leftIdentifier && Equals(leftIdentifier.Token, targetToken))
            {
                // Rebuilds `all.x` as `with(all) x`, taking `{Right}` from this dot expression.
                var result = AstBuilder.BuildFrom("with(all) {Right}", expression);
                // The leading whitespace of `all` is put before the new `with` keyword so the
                // statement keeps its indentation.
                result.Token.Whitespace = result.Token.Whitespace.Insert(0, leftIdentifier.Token.Whitespace);
                return result;
            }

            return base.Visit(expression);
        }
    }
    
    private sealed class RemoveRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public RemoveRewriter(Token targetToken)
        {
            #region Contract

            if (targetToken is null)
            {
                throw new ArgumentNullException(nameof(targetToken));
            }

            #endregion
            
            this.targetToken = targetToken;
        }

        public override Expression Visit(BinaryOperatorExpression expression)
        {
            if (expression.Operator != TokenType.Dot)
            {
                return base.Visit(expression);
            }

            if (expression.Left is IdentifierExpression leftIdentifier && Equals(leftIdentifier.Token, targetToken))
            {
                // `all.x` becomes `x`, and the token of `x` is changed in place to take the
                // whitespace that preceded `all`.
                expression.Right.Token.Whitespace = expression.Left.Token.Whitespace;
                return expression.Right;
            }

            return base.Visit(expression);
        }
    }
    
    private sealed class ReplaceWithGlobalRewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public ReplaceWithGlobalRewriter(Token targetToken)
        {
            #region Contract

            if (targetToken is null)
            {
                throw new ArgumentNullException(nameof(targetToken));
            }

            #endregion
            
            this.targetToken = targetToken;
        }

        public override Expression Visit(IdentifierExpression expression)
        {
            if (Equals(expression.Token, targetToken))
            {
                // Only the identifier is replaced, so `all.x` becomes `global.x`.
                return AstBuilder.BuildFrom("global", expression);
            }

            return base.Visit(expression);
        }
    }
}

/*
 * Flags `var` declarations without an initializer inside a do-until, for, repeat, while or with
 * body, unless rule GM2018 is set to Ignore. A depth counter is raised before each body and
 * lowered after it, so nested bodies stay counted while conditions, for-headers and with captures
 * are visited at the enclosing depth. Each flagged declaration raises a lint message and a quick
 * fix. The fix's nested rewriter gives that one declaration an `= undefined` initializer and
 * copies every other declaration in the statement unchanged.
 */
using System;
using System.Collections.Generic;
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
// GM2018
internal sealed class PotentiallyDangerousVariableDeclarationRule : ContextualVisitor
{
    /// <summary>
    /// Nesting depth of loop and with bodies being visited; every increment is paired with a
    /// decrement after the body.
    /// </summary>
    private int loopStack;

    private bool InLoopBody => loopStack > 0;

    public PotentiallyDangerousVariableDeclarationRule(ResourceContext context)
        : base(context)
    {
    }

    public override int Visit(ScriptExpression expression)
    {
        // Returns without visiting the script, so no messages or quick fixes are raised for this
        // rule.
        if (FeatherRuntime.Settings.LintRule.GM2018 == LintType.Ignore)
        {
            return 0;
        }

        return base.Visit(expression);
    }
    
    public override int Visit(DoUntilExpression expression)
    {
        // Only the body counts as inside the loop; the until-condition is visited after the
        // decrement.
        loopStack++;
        expression.Body.Accept(this);
        loopStack--;
        
        expression.Conditional.Accept(this);
        return 0;
    }

    public override int Visit(ForExpression expression)
    {
        // Header parts may be null and are visited at the enclosing depth, so a `var` in the
        // initializer is flagged only when this for is itself nested in a body.
        if (expression.Initializer is not null)
        {
            expression.Initializer.Accept(this);
        }

        if (expression.Conditional is not null)
        {
            expression.Conditional.Accept(this);
        }

        if (expression.Statement is not null)
        {
            expression.Statement.Accept(this);
        }

        loopStack++;
        expression.Body.Accept(this);
        loopStack--;

        return 0;
    }
  
    public override int Visit(RepeatExpression expression)
    {
        expression.Conditional.Accept(this);
        
        loopStack++;
        expression.Body.Accept(this);
        loopStack--;
        
        return 0;
    }
    
    public override int Visit(WhileExpression expression)
    {
        expression.Conditional.Accept(this);
        
        loopStack++;
        expression.Body.Accept(this);
        loopStack--;
        
        return 0;
    }
    
    public override int Visit(WithExpression expression)
    {
        expression.Capture.Accept(this);
        
        // A with body is treated like a loop body for this rule.
        loopStack++;
        expression.Body.Accept(this);
        loopStack--;
        
        return 0;
    }
    
    public override int Visit(VarExpression expression)
    {
        // Outside any body no declaration is marked and only the base visit runs.
        if (!InLoopBody)
        {
            return base.Visit(expression);
        }

        foreach (var declaration in expression.Declarations)
        {
            // Only declarations lacking an initializer are marked: inside a loop, `var a = 0, b;`
            // marks just `b`.
            if (declaration.Initializer is null)
            {
                Mark(declaration.Token);
            }
        }
        
        return base.Visit(expression);
    }
    
    private void Mark(Token token)
    {
        Context.RaiseLintMessage(token, "GM2018");
        // The rewrite does not run during linting; it is staged and committed only when the quick
        // fix is applied.
        Context.RaiseQuickFix(token, "Fix potentially dangerous variable declaration", () => RewriteEngine.Stage(
                new Rewriter(token),
                Context)
            .Commit());
    }

    private sealed class Rewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public Rewriter(Token targetToken)
        {
            #region Contract

            if (targetToken is null)
            {
                throw new ArgumentNullException(nameof(targetToken));
            }

            #endregion
            
            this.targetToken = targetToken;
        }

        public override Expression Visit(VarExpression expression)
        {
            var newDeclarations = new List<VarExpression.Declaration>(expression.Declarations.Count);
            foreach (var declaration in expression.Declarations)
            {
                // Declarations are matched to the flagged token with Equals; the others are
                // rebuilt from their own tokens and initializer.
                if (!Equals(declaration.Token, targetToken))
                {
                    newDeclarations.Add(new VarExpression.Declaration(declaration.Token,
                        declaration.AssignmentToken,
                        declaration.Initializer,
                        declaration.CommaToken));
                    continue;
                }

                // Parses a small `var _ = undefined` snippet in the same resource only to borrow
                // its assignment token and initializer; the placeholder name is dropped.
                var varInitGarbage = AstBuilder
                        .Build($"var _ = undefined", expression.Token.Resource) as BlockExpression;
                var varInitGarber = varInitGarbage.Expressions[0] as VarExpression;
                var niceDec = varInitGarber.Declarations[0];
                // Keeps the original name and trailing comma, so with `a` targeted, `var a, b;`
                // becomes `var a = undefined, b;`.
                newDeclarations.Add(new VarExpression.Declaration(declaration.Token,
                    niceDec.AssignmentToken,
                    niceDec.Initializer,
                    declaration.CommaToken));
            }

            // A new VarExpression is returned for every var statement visited, even when no
            // declaration matched the token.
            return new VarExpression(expression, newDeclarations);
        }
    }
}

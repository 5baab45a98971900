/*
 * Reports GM2007 for a var statement without a terminating semicolon when the next statement is
 * not a var and has a LeftParenToken, and offers a quick fix that adds the semicolon. As the walk
 * goes, previousVar carries the last single var statement from one unbraced single-expression
 * block to the next. Braced blocks reset it on entry and again after their walk. The fix stages
 * Rewriter, which finds the var statement again by its keyword token and sets its
 * TerminatingSemicolon.
 */
using System.Linq;
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
sealed class VarStatementValidatorRule : ContextualVisitor
{
    VarExpression? previousVar;

    public VarStatementValidatorRule(ResourceContext context) : base(context)
    {
        previousVar = default;
    }

    public override int Visit(ScriptExpression expression)
    {
        if(FeatherRuntime.Settings.LintRule.GM2007 == LintType.Ignore) return 0;

        return base.Visit(expression);
    }

    public override int Visit(BlockExpression expression)
    {
        // A brace starts a fresh sequence, so a var before the brace is never paired with a
        // statement inside it.
        if(expression.LeftBraceToken != null)
        {
            previousVar = default;
        }
        else
        {
            var expressions = expression.Expressions;
            // Only single-expression unbraced blocks update previousVar; blocks with any other
            // count leave it as it was.
            if(expressions.Count == 1)
            {
                var expr = expressions[0];
                var varExpression = expr as VarExpression;
                if(varExpression == null && previousVar != null
                  && !previousVar.IsSemicolonTerminated && expr.LeftParenToken != null)
                    Mark(previousVar);
                // A following var becomes the new candidate, while any other statement sets
                // previousVar to null and ends the pairing.
                previousVar = varExpression;
            }
        }

        int n = base.Visit(expression);
        if(expression.RightBraceToken != null)
        {
            previousVar = default;
        }

        return n;
    }

    void Mark(VarExpression expression)
    {
        // lastToken is null when the statement has no declarations; otherwise the message spans
        // from the statement's start to its last declared name.
        var lastToken = expression.Declarations.LastOrDefault()?.Token;
        Context.RaiseLintMessage(expression.StartToken, lastToken, "GM2007");
        Context.RaiseQuickFix(expression.StartToken, lastToken, "Append ';' to end of var statement", () =>
        {
            var rewriter = new Rewriter(expression.Token);
            RewriteEngine.Stage(rewriter, Context).Commit();
        });
    }
    
    sealed class Rewriter : RewriteVisitor
    {
        readonly Token targetToken;

        public Rewriter(Token targetToken)
        {
            this.targetToken = targetToken ?? throw new System.ArgumentNullException(nameof(targetToken));
        }

        public override Expression Visit(VarExpression expression)
        {
            // Only the var statement whose Token equals the target is changed; every other one
            // just goes through the base visitor.
            if(!Equals(expression.Token, targetToken))
                return base.Visit(expression);

            var result = base.Visit(expression);
            // The semicolon is attached to the rewritten result, and its token takes the resource
            // of the statement's own token.
            result.TerminatingSemicolon = new Token(TokenType.Semicolon, ";", "", result.Token.Resource, 0, 0, 0);
            return result;
        }
    }
}

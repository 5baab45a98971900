/*
 * Walks a GML expression tree depth first and returns 0 from every Visit. Each node's children are
 * visited in source order, so a derived visitor overrides only the nodes it cares about and
 * inherits the traversal for the rest. The walk enters a function only when it is the context's
 * root expression; any other function expression in the tree is not entered. Children that may be
 * absent are reached through null-conditional calls, and required children are called directly.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Visitors;

/// <summary>
/// Visit methods return int only to satisfy IExpressionVisitor&lt;int&gt;. Every Visit here returns
/// 0.
/// </summary>
public abstract class ContextualVisitor : IExpressionVisitor<int>
{
    /// <summary> The resource context this visitor is associated with. </summary>
    public ResourceContext Context { get; }

    protected ContextualVisitor(ResourceContext context)
    {
        // A null context throws at construction, so Context is never null afterwards.
        Context = context ?? throw new ArgumentNullException(nameof(context));
    }

    // ------------------------
    // Default Expression visitors.
    // ------------------------
    #region Expressions - Expression

    /* If there's nothing special to do for a particular component, just delete
     * and let the default take over. */

    public virtual int Visit(FunctionExpression expression)
    {
        // The root is picked by reference equality, not structural equality. Function literals
        // nested inside the body fail this test, so a rule sees only the root function's own code.
        if (ReferenceEquals(Context.RootExpression, expression))
            expression.Body.Accept(this);

        return 0;
    }

    #endregion Expressions
    // ------------------------
    #region Expressions - Expression - On Map Key

    public virtual int Visit(NewExpression expression)
    {
        expression.FunctionExpression.Accept(this);
        return 0;
    }

    public virtual int Visit(DeleteExpression expression)
    {
        expression.Expression.Accept(this);
        return 0;
    }

    public virtual int Visit(TryCatchFinallyExpression expression)
    {
        expression.Try.Accept(this);
        // Catch and Finally may be absent, but Try is always walked.
        expression.Catch?.Accept(this);
        expression.Finally?.Accept(this);

        return 0;
    }

    public virtual int Visit(ThrowExpression expression)
    {
        expression.Expression.Accept(this);
        return 0;
    }

    public virtual int Visit(StructLiteralExpression expression)
    {
        var definitions = expression.Definitions;
        // The count is read once before the loop, and a definition whose Value is null is skipped.
        for (int i = definitions.Count, j = 0; j < i; j++)
            definitions[j].Value?.Accept(this);

        return 0;
    }

    public virtual int Visit(BreakExpression expression)
    {
        return 0;
    }

    public virtual int Visit(ContinueExpression expression)
    {
        return 0;
    }

    public virtual int Visit(DoUntilExpression expression)
    {
        // The body is walked before the condition, in the order a do-until runs them.
        expression.Body.Accept(this);
        expression.Conditional.Accept(this);
        return 0;
    }

    public virtual int Visit(ExitExpression expression)
    {
        return 0;
    }

    public virtual int Visit(ForExpression expression)
    {
        // Every part except the body may be missing. The step statement is walked after the body
        // because it runs after each iteration.
        expression.Initializer?.Accept(this);
        expression.Conditional?.Accept(this);
        expression.Body.Accept(this);
        expression.Statement?.Accept(this);
        return 0;
    }

    public virtual int Visit(IfExpression expression)
    {
        expression.Conditional.Accept(this);
        expression.Then.Accept(this);
        expression.Else?.Accept(this);
        return 0;
    }

    public virtual int Visit(RepeatExpression expression)
    {
        expression.Conditional.Accept(this);
        expression.Body.Accept(this);
        return 0;
    }

    public virtual int Visit(ReturnExpression expression)
    {
        // A return without a value has a null Body.
        expression.Body?.Accept(this);
        return 0;
    }


    public virtual int Visit(SwitchExpression expression)
    {
        expression.Conditional.Accept(this);

        var branches = expression.Branches;
        for (int j = 0; j < branches.Count; j++)
        {
            var branch = branches[j];

            var conditionals = branch.Conditionals;
            for (int k = 0; k < conditionals.Count; k++)
            {
                var conditional = conditionals[k];
                // A default label has no case value to walk. The other labels' values are visited
                // before the branch body.
                if (conditional.CaseToken.Type == Lexer.TokenType.Default)
                    continue;

                conditional.Expression.Accept(this);
            }
            branch.Body.Accept(this);
        }

        return 0;
    }

    public virtual int Visit(VarExpression expression)
    {
        var declarations = expression.Declarations;
        // Only initializers are walked, so a declaration without one contributes nothing.
        for (int j = declarations.Count, i = 0; i < j; i++)
            declarations[i].Initializer?.Accept(this);

        return 0;
    }

    public virtual int Visit(WhileExpression expression)
    {
        expression.Conditional.Accept(this);
        expression.Body.Accept(this);
        return 0;
    }

    public virtual int Visit(WithExpression expression)
    {
        expression.Capture.Accept(this);
        expression.Body.Accept(this);
        return 0;
    }

    public virtual int Visit(EnumExpression expression)
    {
        return 0;
    }
    
    public virtual int Visit(EmptyExpression expression)
    {
        return 0;
    }

    #endregion Expressions - Statements

    // ------------------------
    #region Expressions - Expression - Other

    public virtual int Visit(AccessorExpression expression)
    {
        expression.Left.Accept(this);
        // IndexX is required here, unlike ArrayExpression below, where both indexes may be null.
        expression.IndexX.Accept(this);
        expression.IndexY?.Accept(this);
        return 0;
    }

    public virtual int Visit(ArrayExpression expression)
    {
        expression.Left.Accept(this);
        expression.IndexX?.Accept(this);
        expression.IndexY?.Accept(this);
        return 0;
    }

    public virtual int Visit(ArrayLiteralExpression expression)
    {
        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        return 0;
    }

    public virtual int Visit(BinaryOperatorExpression expression)
    {
        expression.Left.Accept(this);
        expression.Right.Accept(this);
        return 0;
    }

    public virtual int Visit(BlockExpression expression)
    {
        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        return 0;
    }

    public virtual int Visit(BooleanExpression expression)
    {
        return 0;
    }

    public virtual int Visit(CallExpression expression)
    {
        expression.FunctionExpression.Accept(this);

        var arguments = expression.Arguments;
        for (int i = arguments.Count, j = 0; j < i; j++)
            arguments[j].Accept(this);

        return 0;
    }

    public virtual int Visit(IdentifierExpression expression)
    {
        return 0;
    }

    public virtual int Visit(ScopedIdentifierExpression expression)
    {
        return 0;
    }

    public virtual int Visit(MacroExpression expression)
    {
        return 0;
    }

    public virtual int Visit(NumberExpression expression)
    {
        return 0;
    }

    public virtual int Visit(PostfixOperatorExpression expression)
    {
        expression.Left.Accept(this);
        return 0;
    }

    public virtual int Visit(PrefixOperatorExpression expression)
    {
        expression.Right.Accept(this);
        return 0;
    }

    public virtual int Visit(ScriptExpression expression)
    {
        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        return 0;
    }

    public virtual int Visit(StringExpression expression)
    {
        return 0;
    }

    public virtual int Visit(TernaryExpression expression)
    {
        // All three parts are null-checked here, while IfExpression treats the condition and Then
        // as required.
        expression.Conditional?.Accept(this);
        expression.Then?.Accept(this);
        expression.Else?.Accept(this);
        return 0;
    }

    public virtual int Visit(EndOfScriptExpression expression)
    {
        return 0;
    }

    #endregion Expressions

}

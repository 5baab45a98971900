/*
 * Inserts one given expression into a parsed script's statement lists, either at the start or end
 * of the top-level script list or next to the statement that contains a target expression.
 * Visiting the script or a function's block body runs ProcessBlock, which clears the shared
 * isAnchorMatch flag before each statement, visits that statement, and reads the flag afterwards.
 * Every node visit ORs in whether that node equals the target, so a match anywhere inside a
 * statement counts for the statement itself. Before inserting, the code moves the neighbouring
 * statement's leading whitespace onto the inserted expression and puts that statement on a new
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.Rule.Rewriting;

internal sealed class AppendExpressionRewriter : RewriteVisitor
{
    /// <summary>
    /// Set by ProcessExpression when any node visited since the last reset equals anchorExpr;
    /// ProcessBlock resets it per statement and restores the caller's value on return.
    /// </summary>
    private bool isAnchorMatch;
    private readonly Expression toAppend;
    /// <summary>
    /// Null for the AtStart and AtEnd factories, which place the expression without looking for a
    /// target.
    /// </summary>
    private readonly Expression? anchorExpr;
    private readonly Anchor anchor;

    /// <summary>
    /// Private; instances come from the four static factories at the end, each fixing the anchor
    /// kind.
    /// </summary>
    private AppendExpressionRewriter(
        Expression toAppend,
        Anchor anchor,
        Expression? anchorExpr
    )
    {
        this.toAppend = toAppend ?? throw new ArgumentNullException(nameof(toAppend));
        this.anchor = anchor;
        this.anchorExpr = anchorExpr;
    }

    public override Expression Visit(ScriptExpression expression)
    {
        // Only the top-level script list passes isScript true, so Start and End insert there and
        // never inside function bodies.
        var block = ProcessBlock(expression.Expressions, true);
        return new ScriptExpression(expression, block);
    }

    public override Expression Visit(FunctionExpression expression)
    {
        ProcessExpression(expression);

        // A block body is processed once here by ProcessBlock, which visits its statements; any
        // other body is visited directly.
        var body = expression.Body is BlockExpression ? expression.Body : expression.Body?.Accept(this);
        // The base call is visited before ProcessBlock runs on the body, so a match in it stays in
        // isAnchorMatch; ProcessBlock restores that value after the body.
        var @base = expression.Base?.Accept(this) as CallExpression;

        if (body is BlockExpression block)
        {
            // False: a function body gets Before and After insertions for its own statements but
            // no Start or End ones.
            var b = ProcessBlock(block.Expressions, false);
            body = new BlockExpression(block, b);
        }

        return new FunctionExpression(
            expression,
            expression.FunctionToken,
            expression.Identifier,
            expression.LeftParametersParenToken,
            expression.RightParametersParenToken,
            expression.Parameters,
            expression.ConstructorToken,
            body,
            expression.ColonToken,
            @base
        );
    }

    private IReadOnlyList<Expression> ProcessBlock(
        IReadOnlyList<Expression> block,
        bool isScript
    )
    {
        // Room for one insertion; several matching statements each add toAppend, so the same
        // instance can appear more than once and the list just grows.
        var newBlock = new List<Expression>(block.Count + 1);
        var enclosingMatch = this.isAnchorMatch;

        if (isScript && anchor == Anchor.Start)
        {
            // On an empty script FirstOrDefault gives null, FormatWhitespace returns early and
            // toAppend is added with its own whitespace.
            FormatWhitespace(toAppend, block.FirstOrDefault());
            newBlock.Add(toAppend);
        }

        for (var i = 0; i < block.Count; i++)
        {
            var expression = block[i];

            // isAnchorMatch might have gotten programmed by a child
            this.isAnchorMatch = false;

            // Visiting may recurse into nested ProcessBlock calls, which restore isAnchorMatch on
            // return; the flag is read only after this call finishes.
            var visited = expression.Accept(this);

            if (this.isAnchorMatch)
            {
                // The whitespace swap happens for any anchor kind once the flag is set, before the
                // switches below choose where toAppend goes.
                FormatWhitespace(toAppend, visited);
            }

            switch (anchor)
            {
                case Anchor.BeforeExpression:
                {
                    if (this.isAnchorMatch)
                    {
                        newBlock.Add(toAppend);
                    }

                    break;
                }
            }

            // Example: for the list [a, b] with AfterExpression whose target is an identifier
            // inside b, visiting a leaves the flag false and a is added alone; visiting b sets it,
            // so b is followed by toAppend, giving [a, b, toAppend].
            newBlock.Add(visited);

            switch (anchor)
            {
                case Anchor.AfterExpression:
                {
                    if (this.isAnchorMatch)
                    {
                        newBlock.Add(toAppend);
                    }

                    break;
                }
            }
        }

        if (isScript)
        {
            switch (anchor)
            {
                case Anchor.End:
                {
                    // Uses the last original statement, so toAppend takes its leading whitespace
                    // and that statement is put on a fresh line.
                    FormatWhitespace(toAppend, block.LastOrDefault());
                    newBlock.Add(toAppend);
                    break;
                }
            }
        }

        // Restored so a match inside this list does not leak to the statement that contains it in
        // the enclosing list.
        this.isAnchorMatch = enclosingMatch;
        return newBlock;
    }

    /// <summary>
    /// Gives toExpr the leading whitespace fromExpr had, then replaces fromExpr's with a new line
    /// plus the indentation string that DetectTabString returns for the old whitespace. Both start
    /// tokens are changed in place, not copied.
    /// </summary>
    private static void FormatWhitespace(Expression toExpr, Expression? fromExpr)
    {
        if (toExpr == null)
        {
            throw new ArgumentNullException (nameof(toExpr));
        }

        if (fromExpr == null)
        {
            return;
        }

        // Read before fromExpr's whitespace is overwritten two lines below.
        var tab = JsDocParser.DetectTabString(fromExpr.StartToken.Whitespace);

        toExpr.StartToken.Whitespace = fromExpr.StartToken.Whitespace;
        fromExpr.StartToken.Whitespace = Environment.NewLine + tab;
    }

    #region Is Anchor?
    /// <summary>
    /// Uses |= so a match seen earlier in the same statement stays set while later children are
    /// visited.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ProcessExpression(Expression expression)
    {
        this.isAnchorMatch |= Expression.Equals(expression, anchorExpr);
    }

    /// <summary>
    /// Each override here only marks a match for its own node and then leaves the rewrite to the
    /// base visitor.
    /// </summary>
    public override Expression Visit(NewExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(DeleteExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(TryCatchFinallyExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ThrowExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(StructLiteralExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(BreakExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ContinueExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(DoUntilExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ExitExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ForExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(IfExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(RepeatExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ReturnExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(SwitchExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(VarExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(WhileExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(WithExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(EnumExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(EmptyExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(AccessorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ArrayExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(ArrayLiteralExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(BinaryOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    /// <summary>
    /// A nested block is only marked here, never passed to ProcessBlock, so a match inside it can
    /// only insert around the enclosing statement of the nearest script or function-body list.
    /// </summary>
    public override Expression Visit(BlockExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(BooleanExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(CallExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(IdentifierExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(MacroExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(NumberExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(PostfixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(PrefixOperatorExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(StringExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(TernaryExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }

    public override Expression Visit(EndOfScriptExpression expression)
    {
        ProcessExpression(expression);
        return base.Visit(expression);
    }
    #endregion

    /// <summary>
    /// Inserts before the first top-level statement of the script.
    /// </summary>
    public static AppendExpressionRewriter AtStart(Expression toAppend)
    {
        return new AppendExpressionRewriter(toAppend, Anchor.Start, null);
    }

    /// <summary>
    /// Inserts after the last top-level statement of the script.
    /// </summary>
    public static AppendExpressionRewriter AtEnd(Expression toAppend)
    {
        return new AppendExpressionRewriter(toAppend, Anchor.End, null);
    }

    /// <summary>
    /// Inserts before each statement, in the script or a function block body, that equals or
    /// contains target.
    /// </summary>
    public static AppendExpressionRewriter BeforeExpression(Expression toAppend, Expression target)
    {
        return new AppendExpressionRewriter(toAppend, Anchor.BeforeExpression, target);
    }

    /// <summary>
    /// Inserts after each statement, in the script or a function block body, that equals or
    /// contains target.
    /// </summary>
    public static AppendExpressionRewriter AfterExpression(Expression toAppend, Expression target)
    {
        return new AppendExpressionRewriter(toAppend, Anchor.AfterExpression, target);
    }

    private enum Anchor
    {
        Start,
        End,
        BeforeExpression,
        AfterExpression
    }
}

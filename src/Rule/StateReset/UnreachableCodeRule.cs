/*
 * Flags code that constant conditions make impossible to run, raising GM2047 over its span. Loop,
 * ternary and short-circuit visits evaluate a condition statically and mark the part that cannot
 * execute. An if instead opens a scope with one branch per arm and sets Discarded, which the block
 * visitor reads to mark each statement of a dead arm.
 */
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset;

/// <summary>
/// Checks for blocks that will never run.
/// </summary>
[GmlVisitor]
internal sealed class UnreachableCodeRule(ResourceContext context) : SemanticContextualVisitor(context)
{
    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2047 == LintType.Ignore)
            return VisitResult.Stop;
        return base.Visit(expression);
    }

    private void Mark(Expression? expression)
    {
        if (expression == null)
            return;

        // For a function expression only the keyword through its opening parenthesis is marked, or
        // the keyword alone when there is no parenthesis.
        var (start, end) = expression is FunctionExpression func
            ? (func.FunctionToken, func.LeftParenToken ?? func.FunctionToken)
            : (expression.StartToken, expression.EndToken);
        Context.RaiseLintMessage(start, end, "GM2047");
    }

    public override int Visit(ForExpression expression)
    {
        // Only a condition that evaluates to false marks the step statement and the body. Any
        // other result marks nothing.
        var condition = expression.Conditional.EvaluateBool();
        if (condition == false)
        {
            Mark(expression.Statement);
            Mark(expression.Body);
        }

        return base.Visit(expression);
    }

    public override int Visit(IfExpression expression)
    {
        var condition = expression.Conditional.EvaluateBool();
        expression.Conditional.Accept(this);

        // Then and Else form two branches of one scope, with Discarded set on the arm that a
        // constant condition rules out; for example, if (false) marks each statement of Then.
        // Returning Stop keeps the base visitor from walking the children again.
        ScopeBegin(true);
        if (condition == false)
            Discarded = true;
        expression.Then.Accept(this);

        ScopeBranch();
        if (condition == true)
            Discarded = true;
        expression.Else?.Accept(this);

        ScopeEnd();
        return VisitResult.Stop;
    }

    public override int Visit(RepeatExpression expression)
    {
        // A repeat count below 1, such as 0 or -2, never runs the body.
        if (expression.Conditional.EvaluateNumber() is < 1)
            Mark(expression.Body);
        return base.Visit(expression);
    }

    public override int Visit(WhileExpression expression)
    {
        if (expression.Conditional.EvaluateBool() == false)
            Mark(expression.Body);
        return base.Visit(expression);
    }

    public override int Visit(WithExpression expression)
    {
        // The body is marked when the capture evaluates to the builtin noone.
        if (!expression.Capture.EvaluatesToBuiltin("noone") == false)
            Mark(expression.Body);
        return base.Visit(expression);
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        switch (expression.Token.Type)
        {
            // The right operand is dead when the left already decides the result: false before &&
            // and true before ||.
            case TokenType.ConditionalAnd:
                if (expression.Left.EvaluateBool() == false)
                    Mark(expression.Right);
                break;
            case TokenType.ConditionalOr:
                if (expression.Left.EvaluateBool() == true)
                    Mark(expression.Right);
                break;
            case TokenType.NullishCoalesce:
                // A left side that cannot be nullish never reaches the right operand.
                if (expression.Left.EvaluatesToNullable() == false)
                    Mark(expression.Right);
                break;
        }

        return base.Visit(expression);
    }

    public override int Visit(BlockExpression expression)
    {
        for (var i = 0; i < expression.Expressions.Count; i++)
        {
            var e = expression.Expressions[i];
            if (Discarded)
                Mark(e);
            e.Accept(this);
        }

        return VisitResult.Stop;
    }

    public override int Visit(TernaryExpression expression)
    {
        var cond = expression.Conditional.EvaluateBool();
        if (cond == false)
            Mark(expression.Then);

        if (cond == true)
            Mark(expression.Else);
        return base.Visit(expression);
    }

    public override int Visit(ReturnExpression expression)
    {
        return base.Visit(expression);
    }
}

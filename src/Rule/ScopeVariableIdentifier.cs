/*
 * Offers scope-changing quick fixes through ScopeVariable without raising lint messages. Each
 * `var` declaration with an initializer gets "Scope as instance variable". A plain `=` assignment
 * to a non-built-in identifier that the resource's metadata lists as an instance variable gets
 * "Scope as local variable".
 */
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class ScopeVariableIdentifier : ContextualVisitor
{
    public ScopeVariableIdentifier(ResourceContext context)
        : base(context)
    {
    }

	public override int Visit(VarExpression expression)
    {
        foreach (var declaration in expression.Declarations)
        {
            // Only declarations with an initializer are offered the fix.
            if (declaration.Initializer is not null)
            {
                Mark(declaration.Token, "Scope as instance variable");
            }
        }

        return base.Visit(expression);
    }

	public override int Visit(BinaryOperatorExpression expression)
    {
        if (expression.Operator == TokenType.Assign &&
            expression.Left is IdentifierExpression leftIdentifier &&
            !GML.LanguageSpec.Spec.IsBuiltInIdentifier(leftIdentifier.Value))
        {
            if (Context.Meta.InstanceVariables.ContainsKey(leftIdentifier.Value))
            {
                Mark(leftIdentifier.Token, "Scope as local variable");
            }
        }

        return base.Visit(expression);
    }

	private void Mark(Token token, string message)
    {
        // The rewrite is staged only when the quick fix is applied.
        Context.RaiseQuickFix(token, message, () => RewriteEngine
			.Stage(new ScopeVariable(token), Context)
			.Commit());
    }
}

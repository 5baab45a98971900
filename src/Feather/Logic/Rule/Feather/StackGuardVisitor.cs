/*
 * Walks an expression tree depth-first and throws a FatalParserException once nesting goes deeper
 * than the configured maximum. Every child is entered through AcceptAndEnsureStackSafety, which
 * raises the shared stackDepth counter, dispatches to the matching Visit overload and lowers the
 * counter again afterwards. Each Visit overload only forwards its child expressions to that
 * helper, and leaf nodes return at once. Of all function expressions, only the context's root
 * function has its body descended into.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Parser.Expressions;

namespace Feather.Logic.Rule.Feather;

/// <summary>
/// A recursive visitor that ensures the stack is safe against stack overflows.
/// </summary>
/// <param name="context">The <see cref="ResourceContext"/> to be visited.</param>
internal sealed class StackGuardVisitor(ResourceContext context) : ContextualVisitor(context)
{
	/// <summary>
	/// Number of expressions currently entered through AcceptAndEnsureStackSafety on this instance;
	/// all Visit overloads share it.
	/// </summary>
	private int stackDepth;

	/// <summary>
	/// Accept <paramref name="expression"/>, throwing if we are recursing too deep into the same function.
	/// </summary>
	private int AcceptAndEnsureStackSafety(Expression? expression)
	{
		// Absent optional children, such as a missing else branch, for-initializer or finally
		// block, add no depth and yield 0.
		if (expression is null)
		{
			return 0;
		}

		// Incremented before the check, so the expression being entered counts toward the limit.
		stackDepth++;

		// A limit of zero or less turns the check off. With a limit of 3, an expression entered as
		// the fourth nested level through this helper raises the depth to 4, and 4 > 3 throws.
		if (FeatherRuntime.Settings.MaxStackDepth > 0 &&
			stackDepth > FeatherRuntime.Settings.MaxStackDepth)
		{
			// The token of the expression that crossed the limit is attached so the error can be
			// located in source.
			throw new FatalParserException($"Expression would dive deeper than maximum stack depth {FeatherRuntime.Settings.MaxStackDepth}", expression.Token);
		}

		int result = expression.Accept(this);

		// Decremented only after the child's whole subtree has been walked, so siblings visited
		// one after another each start from the same depth.
		stackDepth--;

		return result;
	}

	/// <inheritdoc />
	public override int Visit(ScriptExpression expression)
	{
		var expressions = expression.Expressions;
		var count = expressions.Count;

		for (int index = 0; index < count; index++)
		{
			AcceptAndEnsureStackSafety(expressions[index]);
		}

		// This overload and the function overload return 1, while the others return 0; the helper
		// passes the value through, but no caller here uses it.
		return 1;
	}

	/// <inheritdoc />
	public override int Visit(FunctionExpression expression)
	{
		// A nested function literal stops the walk here, so its body adds no depth to this walk;
		// only the context's own root function is descended into.
		if (ReferenceEquals(Context.RootExpression, expression))
		{
			AcceptAndEnsureStackSafety(expression.Body);
		}

		return 1;
	}

	/// <inheritdoc />
	public override int Visit(NewExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.FunctionExpression);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(DeleteExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Expression);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(TryCatchFinallyExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Try);
		AcceptAndEnsureStackSafety(expression.Catch);
		AcceptAndEnsureStackSafety(expression.Finally);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(ThrowExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Expression);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(StructLiteralExpression expression)
	{
		var definitions = expression.Definitions;
		var count = definitions.Count;

		for (int index = 0; index < count; index++)
		{
			// Only member values are visited; the member keys are not descended into.
			AcceptAndEnsureStackSafety(definitions[index].Value);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(BreakExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(ContinueExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(DoUntilExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Body);
		AcceptAndEnsureStackSafety(expression.Conditional);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(ExitExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(ForExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Initializer);
		AcceptAndEnsureStackSafety(expression.Conditional);
		AcceptAndEnsureStackSafety(expression.Body);
		AcceptAndEnsureStackSafety(expression.Statement);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(IfExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Conditional);
		AcceptAndEnsureStackSafety(expression.Then);
		AcceptAndEnsureStackSafety(expression.Else);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(RepeatExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Conditional);
		AcceptAndEnsureStackSafety(expression.Body);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(ReturnExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Body);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(SwitchExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Conditional);

		for (int index = 0; index < expression.Branches.Count; index++)
		{
			var branch = expression.Branches[index];

			for (int subbranchIndex = 0; subbranchIndex < branch.Conditionals.Count; subbranchIndex++)
			{
				var subbranch = branch.Conditionals[subbranchIndex];

				// Default labels have no case value to visit.
				if (subbranch.CaseToken.Type != TokenType.Default)
				{
					AcceptAndEnsureStackSafety(subbranch.Expression);
				}
			}

			// The branch body is visited once, after all of its case labels.
			AcceptAndEnsureStackSafety(branch.Body);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(VarExpression expression)
	{
		var declarations = expression.Declarations;
		var count = declarations.Count;

		for (int index = 0; index < count; index++)
		{
			// Declarations without an initializer hit the null check in the helper and add no
			// depth.
			AcceptAndEnsureStackSafety(declarations[index].Initializer);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(WhileExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Conditional);
		AcceptAndEnsureStackSafety(expression.Body);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(WithExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Capture);
		AcceptAndEnsureStackSafety(expression.Body);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(EnumExpression expression)
	{
		for (int index = 0; index < expression.Declarations.Count; index++)
		{
			AcceptAndEnsureStackSafety(expression.Declarations[index].Initializer);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(EmptyExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(AccessorExpression expression)
	{
		// A null IndexX or IndexY, as in a one-dimensional access, is skipped by the null check.
		AcceptAndEnsureStackSafety(expression.Left);
		AcceptAndEnsureStackSafety(expression.IndexX);
		AcceptAndEnsureStackSafety(expression.IndexY);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(ArrayExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Left);
		AcceptAndEnsureStackSafety(expression.IndexX);
		AcceptAndEnsureStackSafety(expression.IndexY);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(ArrayLiteralExpression expression)
	{
		var arguments = expression.Expressions;
		var count = arguments.Count;

		for (int index = 0; index < count; index++)
		{
			AcceptAndEnsureStackSafety(arguments[index]);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(BinaryOperatorExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Left);
		AcceptAndEnsureStackSafety(expression.Right);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(BlockExpression expression)
	{
		var expressions = expression.Expressions;
		var count = expressions.Count;

		for (int index = 0; index < count; index++)
		{
			AcceptAndEnsureStackSafety(expressions[index]);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(BooleanExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(CallExpression expression)
	{
		// The callee is visited before the arguments, and each of them is entered at the same
		// depth as a sibling.
		AcceptAndEnsureStackSafety(expression.FunctionExpression);

		var arguments = expression.Arguments;
		var count = arguments.Count;

		for (int index = 0; index < count; index++)
		{
			AcceptAndEnsureStackSafety(arguments[index]);
		}

		return default;
	}

	/// <inheritdoc />
	public override int Visit(IdentifierExpression expression)
	{
		// Leaf nodes have no children, so the depth counted on entering them is the deepest
		// reached along that path.
		return default;
	}

	/// <inheritdoc />
	public override int Visit(MacroExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(NumberExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(PostfixOperatorExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Left);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(PrefixOperatorExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Right);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(StringExpression expression)
	{
		return default;
	}

	/// <inheritdoc />
	public override int Visit(TernaryExpression expression)
	{
		AcceptAndEnsureStackSafety(expression.Conditional);
		AcceptAndEnsureStackSafety(expression.Then);
		AcceptAndEnsureStackSafety(expression.Else);

		return default;
	}

	/// <inheritdoc />
	public override int Visit(EndOfScriptExpression expression)
	{
		return default;
	}
}

/*
 * Provides a base rewriter that walks an expression tree and rebuilds it bottom-up. Each Visit
 * override visits a node's child expressions and then builds a new node of the same kind from the
 * original node plus the rewritten children, so the default result is a structural copy. Derived
 * classes override the Visit methods for the node kinds they change and rely on these defaults for
 * the rest. DidModifyAst is never changed by the traversal itself; only the constructor,
 * ResetDidModifyAst and derived classes set it.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Rewriting;

/// <summary>
/// The debugger steps over these traversal methods instead of into them.
/// </summary>
[DebuggerStepThrough]
public abstract class RewriteVisitor : IExpressionVisitor<Expression>
{
	public bool DidModifyAst { get; protected set; }

	public ResourceContext CurrentContext { get; set; }

	public RewriteVisitor()
	{
		// A new visitor starts out reporting a modification.
		DidModifyAst = true;
	}

	/// <summary>
	/// Callers use this to set the flag explicitly, for example clearing it before another pass.
	/// </summary>
	public void ResetDidModifyAst(bool value) => DidModifyAst = value;

	public virtual Expression Visit(FunctionExpression expression)
	{
		var body = expression.Body?.Accept<Expression>(this);
		// If the rewritten base is not a CallExpression, the cast yields null and the new node
		// gets no base. The parameters and all tokens are reused as they are.
		var @base = expression.Base?.Accept(this) as CallExpression;

		return new FunctionExpression(expression, expression.FunctionToken, expression.Identifier, expression.LeftParametersParenToken, expression.RightParametersParenToken, expression.Parameters, expression.ConstructorToken, body, expression.ColonToken, @base);
	}

	public virtual Expression Visit(NewExpression expression)
	{
		// The inner function expression is visited. If the rewritten result is not a call, the
		// original function expression is kept.
		var function = expression.FunctionExpression.Accept(this) as CallExpression ?? expression.FunctionExpression;
		return new NewExpression(expression, function);
	}

	public virtual Expression Visit(DeleteExpression expression)
	{
		// The deleted target is always present and is rewritten like any other expression.
		var target = expression.Expression.Accept(this);
		return new DeleteExpression(expression, target);
	}

	public virtual Expression Visit(TryCatchFinallyExpression expression)
	{
		// The try part is visited, and the catch and finally parts are visited when present.
		var @try = expression.Try.Accept(this);
		var @catch = expression.Catch?.Accept(this);
		var @finally = expression.Finally?.Accept(this);
		return new TryCatchFinallyExpression(expression, @try, expression.CatchToken, expression.CatchCaptureToken, @catch, expression.FinallyToken, @finally);
	}

	public virtual Expression Visit(ThrowExpression expression)
	{
		var thrown = expression.Expression.Accept(this);
		return new ThrowExpression(expression, thrown);
	}

	public virtual Expression Visit(StructLiteralExpression expression)
	{
		// Each member's value is visited; its key, colon and comma tokens are kept.
		var definitions = new StructLiteralExpression.Definition[expression.Definitions.Count];
		for (int i = 0; i < expression.Definitions.Count; i++)
		{
			var def = expression.Definitions[i];
			definitions[i] = new StructLiteralExpression.Definition(def.KeyToken, def.Colon, def.Value?.Accept(this), def.Comma) { NameOfTokens = def.NameOfTokens };
		}
		return new StructLiteralExpression(expression, definitions);
	}

	public virtual Expression Visit(BreakExpression expression)
	{
		// Leaf nodes have no children, so the copy constructor alone rebuilds them.
		return new BreakExpression(expression);
	}

	public virtual Expression Visit(ContinueExpression expression)
	{
		return new ContinueExpression(expression);
	}

	public virtual Expression Visit(DoUntilExpression expression)
	{
		// The body is visited before the condition, matching their order in a do-until loop, even
		// though the constructor takes the condition first.
		var body = expression.Body.Accept(this);
		var cond = expression.Conditional.Accept(this);
		return new DoUntilExpression(expression, cond, body);
	}

	public virtual Expression Visit(ExitExpression expression)
	{
		return new ExitExpression(expression);
	}

	public virtual Expression Visit(ForExpression expression)
	{
		// Each of the three header clauses is optional and is visited only when present; an absent
		// clause stays null. The body is always required.
		Expression? init = null;
		if (expression.Initializer is not null)
		{
			init = expression.Initializer.Accept(this);
		}

		Expression? cond = null;
		if (expression.Conditional is not null)
		{
			cond = expression.Conditional.Accept(this);
		}

		Expression? stat = null;
		if (expression.Statement is not null)
		{
			stat = expression.Statement.Accept(this);
		}

		var body = expression.Body.Accept(this);
		return new ForExpression(expression, init, cond, stat, body, expression.InitializerSemicolonToken, expression.ConditionalSemicolonToken, expression.StatementSemicolonToken);
	}

	public virtual Expression Visit(IfExpression expression)
	{
		// The condition is visited first, then the then-branch, then the else-branch when one
		// exists.
		var cond = expression.Conditional.Accept(this);
		var then = expression.Then.Accept(this);

		Expression? @else = null;
		if (expression.Else is not null)
		{
			@else = expression.Else.Accept(this);
		}

		return new IfExpression(expression, cond, then, @else);
	}

	public virtual Expression Visit(RepeatExpression expression)
	{
		// The repeat count is visited before the body.
		var cond = expression.Conditional.Accept(this);
		var body = expression.Body.Accept(this);

		return new RepeatExpression(expression, cond, body);
	}

	public virtual Expression Visit(ReturnExpression expression)
	{
		var body = expression.Body?.Accept(this);

		return new ReturnExpression(expression, body);
	}

	public virtual Expression Visit(SwitchExpression expression)
	{
		var cond = expression.Conditional.Accept(this);

		var newBranches = new SwitchExpression.Branch[expression.Branches.Count];
		for (int i = 0; i < expression.Branches.Count; i++)
		{
			var branch = expression.Branches[i];

			var conditionals = new SwitchExpression.BranchConditional[branch.Conditionals.Count];
			for (int y = 0; y < branch.Conditionals.Count; y++)
			{
				var conditional = branch.Conditionals[y];

				Expression? conditionalExpr = null;
				// Only case labels carry an expression, so any other label keeps a null
				// expression. The label is chosen by its token type, not by checking the
				// expression for null.
				if (conditional.CaseToken.Type == TokenType.Case)
				{
					conditionalExpr = conditional.Expression.Accept(this);
				}

				conditionals[y] = new(conditional.CaseToken, conditionalExpr, conditional.ColonToken);
			}

			// A branch's body is visited after all of that branch's labels.
			var body = branch.Body.Accept(this);

			newBranches[i] = new(conditionals, body);
		}

		return new SwitchExpression(expression, cond, newBranches);
	}

	public virtual Expression Visit(VarExpression expression)
	{
		var newDecl = new VarExpression.Declaration[expression.Declarations.Count];
		for (int i = 0; i < expression.Declarations.Count; i++)
		{
			var decl = expression.Declarations[i];

			Expression? init = null;
			if (decl.Initializer is not null)
			{
				init = decl.Initializer.Accept(this);
			}

			// The declared name, assignment and comma tokens are reused; only an initializer that
			// is present is rewritten.
			newDecl[i] = new(decl.Token, decl.AssignmentToken, init, decl.CommaToken);
		}

		return new VarExpression(expression, newDecl);
	}

	public virtual Expression Visit(WhileExpression expression)
	{
		var cond = expression.Conditional.Accept(this);
		var body = expression.Body.Accept(this);

		return new WhileExpression(expression, cond, body);
	}

	public virtual Expression Visit(WithExpression expression)
	{
		// The with target is visited before the body.
		var cap = expression.Capture.Accept(this);
		var body = expression.Body.Accept(this);

		return new WithExpression(expression, cap, body);
	}

	public virtual Expression Visit(EnumExpression expression)
	{
		int count = expression.Declarations.Count;
		var newDecls = new EnumExpression.Declaration[count];
		for (int i = 0; i < count; i++)
		{
			var decl = expression.Declarations[i];
			// Enum members without an initializer keep a null initializer.
			var init = decl.Initializer?.Accept(this);
			newDecls[i] = new(decl.IdentifierToken, decl.AssignToken, init, decl.CommaToken);
		}

		return new EnumExpression(expression, newDecls);
	}

	public virtual Expression Visit(EmptyExpression expression)
	{
		return new EmptyExpression(expression);
	}

	public virtual Expression Visit(AccessorExpression expression)
	{
		var left = expression.Left.Accept(this);
		// The first index is required, and the second is visited only when present.
		var indexX = expression.IndexX.Accept(this);

		Expression? indexY = null;
		if (expression.IndexY is not null)
		{
			indexY = expression.IndexY.Accept(this);
		}

		return new AccessorExpression(expression, left, indexX, indexY, expression.IndexXCommaToken);
	}

	public virtual Expression Visit(ArrayExpression expression)
	{
		var left = expression.Left.Accept(this);

		// Unlike the accessor form, both indices here are optional.
		Expression? indexX = null;
		if (expression.IndexX is not null)
		{
			indexX = expression.IndexX.Accept(this);
		}

		Expression? indexY = null;
		if (expression.IndexY is not null)
		{
			indexY = expression.IndexY.Accept(this);
		}

		return new ArrayExpression(expression, left, indexX, indexY, expression.IndexXCommaToken);
	}

	public virtual Expression Visit(ArrayLiteralExpression expression)
	{
		var newExpressions = new Expression[expression.Expressions.Count];
		for (int i = 0; i < expression.Expressions.Count; i++)
		{
			var item = expression.Expressions[i];
			newExpressions[i] = item.Accept(this);
		}

		// The original comma tokens are reused. The element count doesn't change, so they still
		// line up with the rewritten elements.
		return new ArrayLiteralExpression(expression, newExpressions, expression.CommaTokens);
	}

	public virtual Expression Visit(BinaryOperatorExpression expression)
	{
		// The left side is visited before the right side, and the operator token is kept
		// unchanged.
		var left = expression.Left.Accept(this);
		var right = expression.Right.Accept(this);

		return new BinaryOperatorExpression(expression, left, expression.Operator, right);
	}

	public virtual Expression Visit(BlockExpression expression)
	{
		// Statements are rewritten in order, one result per original statement.
		var newExpressions = new Expression[expression.Expressions.Count];
		for (int i = 0; i < expression.Expressions.Count; i++)
		{
			var item = expression.Expressions[i];
			newExpressions[i] = item.Accept(this);
		}

		return new BlockExpression(expression, newExpressions);
	}

	public virtual Expression Visit(BooleanExpression expression)
	{
		return new BooleanExpression(expression);
	}

	public virtual Expression Visit(CallExpression expression)
	{
		// Only the argument list is rewritten; everything else comes from the original call.
		var newArgs = new Expression[expression.Arguments.Count];
		for (int i = 0; i < expression.Arguments.Count; i++)
		{
			var arg = expression.Arguments[i];
			newArgs[i] = arg.Accept(this);
		}

		return new CallExpression(expression, newArgs);
	}

	public virtual Expression Visit(IdentifierExpression expression)
	{
		// Identifiers, scoped identifiers, macros and numbers are all leaves, copied without
		// visiting anything.
		return new IdentifierExpression(expression);
	}

	public virtual Expression Visit(ScopedIdentifierExpression expression)
	{
		return new ScopedIdentifierExpression(expression);
	}

	public virtual Expression Visit(MacroExpression expression)
	{
		return new MacroExpression(expression);
	}

	public virtual Expression Visit(NumberExpression expression)
	{
		return new NumberExpression(expression);
	}

	public virtual Expression Visit(PostfixOperatorExpression expression)
	{
		var left = expression.Left.Accept(this);
		return new PostfixOperatorExpression(expression, left);
	}

	public virtual Expression Visit(PrefixOperatorExpression expression)
	{
		var right = expression.Right.Accept(this);
		return new PrefixOperatorExpression(expression, right);
	}

	public virtual Expression Visit(ScriptExpression expression)
	{
		var newExpressions = new Expression[expression.Expressions.Count];
		for (int i = 0; i < expression.Expressions.Count; i++)
		{
			var item = expression.Expressions[i];
			newExpressions[i] = item.Accept(this);
		}

		return new ScriptExpression(expression, newExpressions);
	}

	public virtual Expression Visit(StringExpression expression)
	{
		// A string that has template parts gets each part rewritten. A plain string passes null,
		// which keeps it non-template.
		Expression[]? templateExpressions = null;
		if (expression.TemplateExpressions is not null)
		{
			templateExpressions = new Expression[expression.TemplateExpressions.Count];

			for (int i = 0; i < expression.TemplateExpressions.Count; i++)
			{
				var item = expression.TemplateExpressions[i];
				templateExpressions[i] = item.Accept(this);
			}
		}

		return new StringExpression(expression, templateExpressions);
	}

	public virtual Expression Visit(TernaryExpression expression)
	{
		// All three parts are required and are visited in order: condition, then-value,
		// else-value.
		var conditional = expression.Conditional.Accept(this);
		var then = expression.Then.Accept(this);
		var @else = expression.Else.Accept(this);

		return new TernaryExpression(expression, conditional, then, @else);
	}

	public virtual Expression Visit(EndOfScriptExpression expression)
	{
		// The end-of-script marker is copied as-is.
		return new EndOfScriptExpression(expression);
	}
}

/*
 * Reports GM2023 when a call passes more than one impure function call as direct arguments. Purity
 * comes from the language specification and is overridden by the documentation of a project
 * function with the same name. The first impure argument call is allowed, and each later one is
 * flagged at its function token, so f(a(), b(), c()) with all three impure marks b and c.
 */
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule
{
	[GmlVisitor]
	internal sealed class FunctionCallsInArgumentsRule : ContextualVisitor
	{
		public FunctionCallsInArgumentsRule(ResourceContext context)
			: base(context)
		{ }

		public override int Visit(ScriptExpression expression)
		{
			if (FeatherRuntime.Settings.LintRule.GM2023 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		public override int Visit(CallExpression expression)
		{
			if (expression.Arguments.Count > 1)
			{
				bool passedFirst = true;
				var children = expression.Arguments.OfType<CallExpression>().ToList();
				foreach (CallExpression arg in children)
				{
					bool pure = false;
					if (LanguageSpec.Spec.TryGetFunction(arg.Function, out var func))
					{
						pure = func.Pure;
					}
					if (Context.Project.Contexts.TryGetFunction(arg.Function, out var context))
					{
						pure = context.Meta.Documentation.Pure;
					}
					if (!pure)
					{
						if (!passedFirst)
							Context.RaiseLintMessage(arg.FunctionToken!, "GM2023");
						passedFirst = false;
					}
				}
			}
			return base.Visit(expression);
		}
	}
}

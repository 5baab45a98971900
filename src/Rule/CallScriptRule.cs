using System.Linq;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Lexer;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule
{
	/// <summary>
	/// Handles rule <b>GM2039</b>
	/// <para/>
	/// Calling a script with its name as a string (for example "my_script") instead of using the asset
	/// ID legacy notation <b>(#my_script)</b> or <b>script_execute()</b>. <i>Warning</i> scripts
	/// are not inlined at compile time.
	/// </summary>
	[GmlVisitor]
	public sealed class CallScriptRule : ContextualVisitor
	{
		public CallScriptRule(ResourceContext context)
			: base(context)
		{ }

		public override int Visit(ScriptExpression expression)
		{
			// Returning 0 without visiting the script body turns the whole rule off when GM2039 is
			// set to Ignore.
			if (FeatherRuntime.Settings.LintRule.GM2039 == LintType.Ignore)
				return 0;

			return base.Visit(expression);
		}

		public override int Visit(CallExpression expression)
		{
			string functionName = expression.Function;
			if (functionName == "script_execute" || functionName == "script_execute_ext")
			{
				// For script_execute and script_execute_ext only a bare identifier in the first
				// argument is checked, and the mark goes on that argument rather than on the call.
				if (expression.Arguments.FirstOrDefault() is IdentifierExpression scriptassetname && CheckNameIsScript(scriptassetname.Value))
					Mark(scriptassetname.Token!);
			}
			else
			{
				// Warn about using the script name directly
				if (CheckNameIsScript(functionName))
					Mark(expression.FunctionToken!);
			}

			return base.Visit(expression);
		}

		private void Mark(Token token)
		{
			Context.RaiseLintMessage(token, "GM2039");
		}

		/// <summary>
		/// A function declared anywhere in the project wins over a script asset of the same name,
		/// so such calls are never flagged.
		/// </summary>
		private bool CheckNameIsScript(string name)
		{
			// If the name matches a function defined somewhere in the project, don't check for a script asset.
			if (Context.Project.Contexts.TryGetFunction(name, out _))
				return false;

			// If the name matches a script asset, toss that out there
			return global::Feather.Logic.ProjectAssetCache.TryGetValue(name, out ResourceBase? asset) && asset is GMScript;
		}
	}
}

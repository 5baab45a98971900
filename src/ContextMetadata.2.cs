using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using static DalroMex.Feather.Rule.Compiler.eGmlType;

namespace DalroMex.Feather
{
	/// <summary>
	/// Holds the parameters, variables and documentation of one context, and tracks which
	/// project-wide enums, macros, functions and globals it registered so they can be removed
	/// again.
	/// </summary>
	public sealed class ContextMetadata
	{
		private HashSet<string>? enums;
		private HashSet<string>? macros;
		private readonly List<ResourceContext> functions;
		private readonly HashSet<string> functionsHash;
		private HashSet<string>? globals;

		/// <summary>
		/// The <see cref="ResourceContext"/> that owns this <see cref="ContextMetadata"/> instance.
		/// </summary>
		public ResourceContext Context { get; }
		/// <summary>
		/// See <see cref="JsDoc"/>
		/// </summary>
		public JsDoc Documentation { get; set; }
		public List<NamedParameter> Parameters { get; }
		public IReadOnlyList<ResourceContext> Functions => functions;
		/// <summary>
		/// InstanceVariable[]
		/// </summary>
		public Dictionary<string, GmlVariable> InstanceVariables { get; }
		/// <summary>
		/// local_var[]
		/// </summary>
		public Dictionary<string, GmlVariable> LocalVariables { get; }
		/// <summary>
		/// static local_var[]
		/// </summary>
		public Dictionary<string, GmlVariable> StaticVariables { get; }
		/// <summary>
		/// <code>
		/// var number = 0;
		/// var number = 0;
		/// </code>
		/// </summary>
		public Dictionary<string, GmlVariable> RedeclaredVariables { get; }
		public List<DnDActionInfo> DndActions { get; }

		public bool IsAnonymous { get; set; }

		/// <summary>
		/// Returns whether this instance is a constructor function or not.
		/// </summary>
		public bool IsConstructor { get; set; }
		public bool IsVisualDocument { get; set; }

		public GmlType ReturnType { get; set; }

		public IntellisenseContext Intellisense { get; }

		public ContextMetadata(ResourceContext context)
		{
			Context = context;
			InstanceVariables = new();
			LocalVariables = new();
			StaticVariables = new();
			RedeclaredVariables = new();
			DndActions = new();
			Parameters = new();
			Documentation = new();
			Intellisense = new();
			// Reset runs before functions and functionsHash are created, and Reset never touches
			// either set.
			Reset();
			functions = new();
			functionsHash = new();
		}

		/// <summary>
		/// Returns the <see cref="NamedParameter"/> that corresponds to <paramref name="ident"/>, if any.
		/// </summary>
		/// <param name="ident">Can be any valid GML identifier.</param>
		public NamedParameter? GetParameterViaIdentifier(string ident)
		{
			if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident))
			{
				// The literal prefix is eight characters long, so "argument3" gives index 3. An
				// index past the end, or text that does not parse, gives null.
				if (int.TryParse(ident.Substring(8, ident.Length - 8), out var index) &&
					index < Parameters.Count)
				{
					return Parameters[index];
				}

				return null;
			}

			// Named lookups skip parameters that carry an explicit argument[] index, so those are
			// found only by their index.
			return (from x in Parameters where x.Name == ident && !x.Index.HasValue select x).FirstOrDefault();
		}

		/// <summary>
		/// Add a new parameter declaration to the current context. The
		/// parameter got added to the back of <see cref="Parameters"/>,
		/// if it wasn't addressed before.
		/// If no documentation has been parsed,
		/// then <see cref="GmlType.ArgumentIdentity"/> is assigned to <see cref="NamedParameter.Type"/>.
		/// </summary>
		/// <param name="ident"><see cref="eTokenType.Identifier"/> </param>
		public NamedParameter? AddParameter(Token? ident, int? index)
		{
			// The argument[] form always makes its parameter optional, because the number of
			// values passed is unknown.
			var hackOptionalArgument = true;

			if (ident?.Value is null)
			{
				return null;
			}

			// Only scripts and functions have parameters; any other context raises GM1034 and
			// records nothing.
			if (Context.Type is not (ContextType.Script or ContextType.Function))
			{
				Context.RaiseLintMessage(ident, "GM1034");
				return null;
			}

			int correctTilIndex = -1;
			NamedParameter? result;

			if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
			{
				if (!int.TryParse(ident.Value.Substring(8, ident.Value.Length - 8), out var variableIndex))
				{
					result = null;
				}
				else if (variableIndex >= Parameters.Count)
				{
					// With 1 parameter known, "argument3" sets this to 3; the loop below then adds
					// argument1 and argument2, and the parameter added later takes index 3.
					correctTilIndex = variableIndex;
					result = null;
				}
				else
				{
					result = Parameters[variableIndex];
				}
			}
			else if (ident.Value == "argument")
			{
				if (index is null)
				{
					result = null;
					// A bare argument array with no index reuses the last optional argument-array
					// parameter, if there is one.
					for (int parameterIndex = Parameters.Count - 1; parameterIndex >= 0; parameterIndex--)
					{
						var parameter = Parameters[parameterIndex];
						if (parameter.IsOptional &&
						    (parameter.ReferenceType & (int)eGmlFunctionParameterReferenceType.ArgumentArray) != 0)
						{
							result = parameter;
							break;
						}
					}
				}
				else if (index < Parameters.Count)
				{
					result = Parameters[(int)index];
				}
				else
				{
					result = null;
					correctTilIndex = (int)index;
				}
			}
			else
			{
				result = (from x in Parameters where x.Name == ident.Value select x).FirstOrDefault();
			}

			if (correctTilIndex != -1)
			{
				//GML only checks for maximal identifier, not if someone uses argument0, argument1, argument2 in that order.
				//To be somewhat consistent, we just correct it as if it were.
				for (int parameterIndex = Parameters.Count; parameterIndex < correctTilIndex; parameterIndex++)
				{
					if (ident.Value == "argument" && index is not null)
					{
						// Each placeholder added here keeps the same argument[] index; only the
						// count of parameters grows.
						NamedParameter.Create(new Token(ident) { Value = "argument" }, null,
						                      GmlCompositeType.ArgumentIdentity, index, this);
					}
					else
					{
						NamedParameter.Create(new Token(ident) { Value = $"argument{parameterIndex}" }, null,
						                      GmlCompositeType.ArgumentIdentity, null, this);
					}
				}
			}

			if (result is null)
			{
				var name = ident.Value;
				GmlCompositeType paramType;

				// Doc parameters are matched by position: the next free slot takes the next @param
				// entry, and its name and type win over the identifier.
				var jsParam = Parameters.Count < Documentation.Parameters.Count ? Documentation.Parameters[Parameters.Count] : null;
				if (jsParam is not null && !string.IsNullOrEmpty(jsParam.Name))
				{
					if (!GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value) && ident.Value != "argument" && jsParam.Name != ident.Value)
					{
						Context.RaiseLintMessage(ident, "GM1042", ident.Value, jsParam.Name);
					}

					name = jsParam.Name;
					paramType = jsParam.Type;
				}
				else
				{
					paramType = GmlCompositeType.ArgumentIdentity;
				}

				result = NamedParameter.Create(ident, name, paramType, index, this);
			}

			if (ident.Value == "argument")
			{
				// These flags are OR-ed, so a parameter reached in several ways builds up every
				// way it was referenced.
				result.IsVarArg |= index is null;
				result.IsOptional |= hackOptionalArgument;
				result.ReferenceType |= (int)eGmlFunctionParameterReferenceType.ArgumentArray;
			}
			else if (GML.LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
			{
				result.ReferenceType |= (int)eGmlFunctionParameterReferenceType.ArgumentLiteral;
			}
			else if (ident.Value != "argument")
			{
				result.ReferenceType |= (int)eGmlFunctionParameterReferenceType.NameLiteral;
			}

			return result;
		}

		/// <summary>
		/// Should be called after all <see cref="CreateExpression"/>s have been created for this context.
		/// Then <see cref="AddParameter"/> is propagating which <see cref="NamedParameter.ReferenceType"/> setting.
		/// </summary>
		public void ValidateParameterList()
		{
			bool hitOptional = false;
			Token? namedFirstRef = null;
			Token? literalFirstRef = null;
			Token? argArrayFirstRef = null;

			for (int index = 0; index < Parameters.Count; index++)
			{
				var parameter = Parameters[index];
				// ElementAtOrDefault gives null when there are fewer doc entries than parameters.
				var iterDoc = Context.Meta.Documentation.Parameters.ElementAtOrDefault(index);

				if (iterDoc is not null && iterDoc.IsMalformed)
				{
					Context.RaiseLintMessage(parameter.NameToken, "GM1062", iterDoc.MalformedTypeName!);
				}
			}

			for (int index = 0; index < Parameters.Count; index++)
			{
				var item = Parameters[index];
				if (item.Type.IsOnly(ArgumentIdentity))
				{
					// A parameter still left with the ArgumentIdentity placeholder type takes the
					// type inferred for its local variable.
					item.Type = item.Local.Type;
				}
			}

			//We especially have to pratition the optional parameters into our linear-memory layout first, we're not GM 1.4.
			//e.g. function(a = 32, arg1, arg2) { } -> function(arg1, arg2, a = 32)
			//     {32, 33} -> {arg1, arg2, a} = {32, 33, undefined}
			//param<type|name|default_t>
			bool searchForOptionalArgument = true;

			// Walks from the back, so only an unbroken run of possibly-optional parameters at the
			// end becomes optional; the first required one stops the run.
			for (int index = Parameters.Count - 1; index >= 0; index--)
			{
				var item = Parameters[index];
				if (item.MaybeOptional && searchForOptionalArgument)
				{
					item.IsOptional = true;
				}
				else
				{
					searchForOptionalArgument = false;
				}

				// MaybeOptional is cleared on every parameter, so running this again does not
				// widen the optional run.
				item.MaybeOptional = false;
			}

			for (int index = 0; index < Parameters.Count; index++)
			{
				var item = Parameters[index];
				hitOptional |= item.IsOptional;
				// Any required parameter after an optional one raises GM1056.
				if (hitOptional && !item.IsOptional)
				{
					Context.RaiseLintMessage(item.NameToken, "GM1056");
				}

				if ((item.ReferenceType & (int)eGmlFunctionParameterReferenceType.NameLiteral) != 0 && namedFirstRef is null)
				{
					namedFirstRef = item.NameToken;
				}

				if ((item.ReferenceType & (int)eGmlFunctionParameterReferenceType.ArgumentLiteral) != 0 && literalFirstRef is null)
				{
					literalFirstRef = item.NameToken;
				}

				if ((item.ReferenceType & (int)eGmlFunctionParameterReferenceType.ArgumentArray) != 0 && argArrayFirstRef is null)
				{
					argArrayFirstRef = item.NameToken;
				}
			}

			if (literalFirstRef is not null)
			{
				if (argArrayFirstRef is not null)
				{
					//cannot use argument_count and argumentN in same context
					Context.RaiseLintMessage(literalFirstRef, "GM1040");
				}

				if (namedFirstRef is not null)
				{
					//Cannot use identifier and argumentN in same context
					Context.RaiseLintMessage(literalFirstRef, "GM1055");
				}

				List<int>? missing = null;
				for (int index = 0; index < Parameters.Count; index++)
				{
					// Lists the slots never reached as argumentN; for example, with argument0 and
					// argument2 used, slot 1 is reported.
					if ((Parameters[index].ReferenceType & (int)eGmlFunctionParameterReferenceType.ArgumentLiteral) == 0)
					{
						missing ??= new();
						missing.Add(index);
					}
				}

				if (missing is not null)
				{
					// The count shown is the highest slot index, one less than the number of
					// parameters.
					Context.RaiseLintMessage(Parameters[^1].NameToken, "GM1032", string.Join(", ", missing), Parameters.Count - 1);
				}
			}
		}

		/// <summary>
		/// When this <see cref="ResourceContext"/> is the global scope, then this function is invoked after
		/// each <see cref="Rule.Feather.StaticAnalysisVisitor.RemoveMacroExpression"/> for cleanup.
		/// </summary>
		public void ValidateMacros()
		{
			if (macros == null)
			{
				return;
			}

			foreach (var macroName in macros)
			{
				if (Context.Project.Macros.TryGetValue(macroName, out var macro))
				{
					// Reports each repeated macro name; the count grows in AddMacro on every
					// declaration under the same name.
					if (macro.DeclarationCount > 1)
					{
						Context.RaiseLintMessage(macro.NameToken, "GM1038");
					}

					var lastMacroToken = macro.BodyTokens.LastOrDefault();

					// A body ending in a semicolon raises GM1051 over the span from its first to
					// its last token.
					if (lastMacroToken?.Type == TokenType.Semicolon)
					{
						var firstMacroToken = macro.BodyTokens.FirstOrDefault();
						Context.RaiseLintMessage(firstMacroToken, lastMacroToken, "GM1051");
					}
				}
			}
		}

		public void Reset()
		{
			InstanceVariables.Clear();
			StaticVariables.Clear();
			LocalVariables.Clear();
			RedeclaredVariables.Clear();
			Parameters.Clear();
			ReturnType = Undefined;
			IsAnonymous = false;
			IsConstructor = false;

			if (enums is not null)
			{
				foreach (var enumName in enums)
				{
					Context.Project.Enums.Remove(enumName);
				}

				enums = null;
			}

			if (globals is not null)
			{
				foreach (var name in globals)
				{
					// Each name this context marked global is removed from both variable tables of
					// the global context.
					Context.Project.Global.Meta.LocalVariables.Remove(name);
					Context.Project.Global.Meta.InstanceVariables.Remove(name);
				}

				globals = null;
			}
		}

		/// <summary>
		/// Resetting the variables if there are any with same function declaration...
		/// </summary>
		public void Reset(ResourceContext? originContext)
		{
			// ToList takes a copy first, because removing entries while enumerating the dictionary
			// would throw.
			foreach (var item in InstanceVariables.Values.Where(x => x.Context == originContext).ToList())
			{
				InstanceVariables.Remove(item.Identifier);
			}

			foreach (var item in StaticVariables.Values.Where(x => x.Context == originContext).ToList())
			{
				StaticVariables.Remove(item.Identifier);
			}
		}

		/// <summary>
		/// Called from coordinator after transform pass.
		/// </summary>
		internal void ResetDiscoverables()
		{
			Intellisense.Reset();

			if (functions != null)
			{
				for (int index = 0; index < functions.Count; index++)
				{
					Context.Project.Contexts.Remove(functions[index]);
				}

				functions.Clear();
				functionsHash.Clear();
			}

			if (macros != null)
			{
				foreach (var macroName in macros)
				{
					Context.Project.Macros.Remove(macroName);
				}

				macros = null;
			}
		}

		/// <summary>
		/// First applies the doc-return-type to <see cref="Meta.ReturnType"/>.
		/// Then for each <see cref="JsDocType"/> a parameter is retrieved from <see cref="Meta.Parameters"/>
		/// and the doc <see cref="JsDocType.IsOptional"/> property is transfered onto <see cref="NamedParameter.IsOptional"/>.
		/// Parameters and doc parameters are aligned by index.
		/// </summary>
		public void ApplyJsDoc()
		{
			// An undocumented return type leaves ReturnType as it is.
			var docReturnType = Documentation.ReturnType.Type.AsSingleOrDefault(GmlType.ArgumentIdentity);

			if (docReturnType != eGmlType.Unset)
			{
				//Things like callback signatures return a struct, who in there right mind would
				//want to have it as return number? There's many cases to consider, but i believe
				//there's always a safe switch case.
				//USING such a return type in Transform was wrong.
				if (docReturnType.Type == Struct && docReturnType.Context?.Type == ContextType.Enum)
				{
					ReturnType = GmlType.Real;
				}
				else
				{
					ReturnType = docReturnType;
				}
			}

			for (var index = 0; index < Parameters.Count && index < Documentation.Parameters.Count; index++)
			{
				var param = Parameters[index];
				var docMeta = Documentation.Parameters[index];
				// Overwrites any optional flag worked out from the code, for every parameter that
				// has a doc entry.
				param.IsOptional = docMeta.IsOptional;
			}
		}

		/// <summary>
		/// Called from Transform to store which macros are registered to this Context for removal before each new GM-Parsing
		/// operation.
		/// </summary>
		internal void AddMacro(MacroExpression? macro)
		{
			if (macro == null)
			{
				throw new ArgumentNullException(nameof(macro));
			}

			if (string.IsNullOrEmpty(macro.Name))
			{
				return;
			}

			//Only respect macros with the same configuration name as proposed by YYP File.
			if (macro.Config is not null && macro.Config != Context.Project.GMProject.config)
			{
				return;
			}

			if (!Context.Project.Macros.TryGetValue(macro.Name, out var macroEntry))
			{
				macroEntry = new(macro.NameToken, macro.BodyTokens, Context, 1);
			}
			else
			{
				// Replaces the entry with the newest body and keeps counting declarations, so the
				// latest declaration wins and duplicates can be detected.
				macroEntry = new(macro.NameToken, macro.BodyTokens, Context, macroEntry.DeclarationCount + 1);
			}

			Context.Project.Macros[macro.Name] = macroEntry;
			macros ??= new(4);
			macros.Add(macro.Name);
			// Rises on every accepted macro so that anything cached from the macro table can tell
			// it has changed.
			Context.Project.MacrosVersion++;
		}

		internal ResourceContext? AddEnum(Token identToken)
		{
			string? identifier = identToken?.Value;

			if (string.IsNullOrEmpty(identifier))
			{
				return null;
			}

			//When we're inside an insight pass and Transform.GlobalScope is invoked,
			//we might receive cached information. At first our AST is bare, so
			//we have to fix cached information, else crashes will occur.
			enums ??= new(4);
			// A repeated enum name within this context returns null and registers no second
			// context.
			if (enums.Add(identifier) == false)
			{
				return null;
			}

			//Parser and ResourceContainer are taken from Global. See Insight.Setup for more info.
			var enumContext = new ResourceContext(ContextType.Enum, Context.Container, Context.Project, identifier);
			enumContext.DeclarationToken = identToken;
			Context.Project.Enums[identifier] = enumContext;
			return enumContext;
		}

		internal void AddFunction(string functionName, FunctionExpression expression)
		{
			if (functionName == null)
			{
				throw new ArgumentNullException(nameof(functionName));
			}

			if (expression == null)
			{
				throw new ArgumentNullException(nameof(expression));
			}

			// A function name seen before is skipped, so the first declaration keeps its context.
			if (!functionsHash.Add(functionName))
			{
				return;
			}

			var expressionContext = new ResourceContext(expression, Context, Context.Container, Context.Project, functionName);
			Context.Project.Contexts.Add(expressionContext);
			functions.Add(expressionContext);
		}

		internal void AddGlobal(string? ident)
		{
			if (string.IsNullOrEmpty(ident))
			{
				return;
			}

			globals ??= new(4);
			globals.Add(ident);
		}

		internal void RemoveGlobal(string? ident)
		{
			if (globals == null || string.IsNullOrEmpty(ident))
			{
				return;
			}

			globals.Remove(ident);
		}

		/// <summary>
		/// A callstack parameter
		/// </summary>
		public sealed class NamedParameter
		{
			/// <summary>
			/// The name.
			/// </summary>
			public Token NameToken { get; private init; }
			public int? Index { get; private init; }

			/// <summary>
			/// Local variable shell
			/// </summary>
			public GmlVariable Local { get; private init; }
			public Expression? Initializer { get; set; }
			public bool IsOptional { get; set; }
			public bool MaybeOptional { get; set; }

			/// <summary>
			/// see <see cref="eGmlFunctionParameterReferenceType"/> for possible values.
			/// </summary>
			public int ReferenceType { get; set; }

			public string DisplayName { get; private init; }

			public string Name => NameToken.Value!;
			public bool IsVarArg { get; set; }
			public GmlCompositeType Type { get; set; }

			private NamedParameter() { }

			public static NamedParameter Create(Token nameToken, string? displayName, GmlCompositeType type, int? index, ContextMetadata meta)
			{
				// Only a single type is stored on the local variable; a composite type falls back
				// to Any.
				var meType = type.AsSingleOrDefault(GmlType.Any);
				var local = new GmlVariable(nameToken, meType, meta.Context);
				// A later parameter with the same identifier replaces the local variable entry,
				// but both stay in Parameters.
				meta.LocalVariables[local.Identifier] = local;

				var param = new NamedParameter
				{
					NameToken = nameToken,
					DisplayName = displayName ?? nameToken.Value!,
					Index = index,
					Local = local,
					Type = type
				};

				meta.Parameters.Add(param);
				return param;
			}
		}
	}
}

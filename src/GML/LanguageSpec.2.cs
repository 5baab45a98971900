/*
 * Reads a GmlSpec.xml file for each permitted platform and then one from the runtime's root
 * folder. It merges them so that the first entry with a given name wins, and turns the result into
 * an immutable spec. The constructor indexes each list into a dictionary keyed by name, plus a set
 * of instance variables, and the lookup and visibility methods answer from these. ForTarget builds
 * a filtered copy of the spec. GMLSpecFunction works out its argument counts in FinalizeSpec and
 * renders completion documentation. Parameter and return types are parsed lazily from their XML
 * strings.
 */
#pragma warning disable CS0649 // for some reason field is never assigned to

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Serialization;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Core.Utils;

namespace DalroMex.Feather.GML;

// note: this class assumes that the GML_Spec files haven't been tampered with, a lot of null checks
// were intentionally omitted (especially for deserialized items)
public sealed partial class GameMakerLanguageSpec
{
	/// <summary>
	/// A shared fallback with IsValidSpec false and empty collections, so every lookup on it simply
	/// misses.
	/// </summary>
	public static readonly GameMakerLanguageSpec Empty = new();

	/// <summary>
	/// Name-keyed indexes over the public collections, so the TryGet and Is methods are hash
	/// lookups rather than list scans.
	/// </summary>
	private readonly Dictionary<string, GMLSpecFunction> functions;
	private readonly Dictionary<string, GMLSpecVariable> variables;
	private readonly Dictionary<string, GMLSpecConstant> constants;
	private readonly Dictionary<string, GMLSpecStructure> structures;
	private readonly Dictionary<string, GMLSpecEnumeration> enumerations;
	/// <summary>
	/// Names of variables flagged Instance; IsVariableVisibleIn uses this set to hide them in
	/// struct and constructor contexts.
	/// </summary>
	private readonly HashSet<string> instanceVariables;

	public Version RuntimeVersion { get; }
	public bool IsValidSpec { get; }
	public Exception GMLSpecError { get; set; }
	public string GMLSpecErrorPath { get; set; }

	public IReadOnlyCollection<GMLSpecFunction> Functions { get; }
	public IReadOnlyCollection<GMLSpecVariable> Variables { get; }
	public IReadOnlyCollection<GMLSpecConstant> Constants { get; }
	public IReadOnlyCollection<GMLSpecStructure> Structures { get; }
	public IReadOnlyCollection<GMLSpecEnumeration> Enumerations { get; }

	private GameMakerLanguageSpec()
	{
		RuntimeVersion = new Version();
		IsValidSpec = false;
		GMLSpecError = null;
		GMLSpecErrorPath = null;

		Functions = Array.Empty<GMLSpecFunction>();
		Variables = Array.Empty<GMLSpecVariable>();
		Constants = Array.Empty<GMLSpecConstant>();
		Structures = Array.Empty<GMLSpecStructure>();
		Enumerations = Array.Empty<GMLSpecEnumeration>();

		functions = new Dictionary<string, GMLSpecFunction>();
		variables = new Dictionary<string, GMLSpecVariable>();
		constants = new Dictionary<string, GMLSpecConstant>();
		structures = new Dictionary<string, GMLSpecStructure>();
		enumerations = new Dictionary<string, GMLSpecEnumeration>();
		instanceVariables = new HashSet<string>();
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetFunction(string ident, out GMLSpecFunction value)
	{
		// A null name returns false here instead of reaching the dictionary, which would throw
		// ArgumentNullException; the other TryGet methods have no such guard.
		if (ident == null)
		{
			value = null;
			return false;
		}

		return functions.TryGetValue(ident, out value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetVariable(string ident, out GMLSpecVariable value)
	{
		return variables.TryGetValue(ident, out value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetConstant(string ident, out GMLSpecConstant value)
	{
		return constants.TryGetValue(ident, out value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetStructure(string ident, out GMLSpecStructure value)
	{
		return structures.TryGetValue(ident, out value);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool TryGetEnumeration(string ident, out GMLSpecEnumeration value)
	{
		return enumerations.TryGetValue(ident, out value);
	}

	public bool IsBuiltInIdentifier(string ident)
	{
		if (ident == null)
		{
			throw new ArgumentNullException(nameof(ident));
		}

		// Only constants, variables and lexer keywords count; built-in function and structure
		// names are not checked here.
		return constants.ContainsKey(ident)
		       || variables.ContainsKey(ident)
		       || Lexer.Tokenizer.IsKeyword(ident);
	}

	public bool IsLegalVariableName(string ident)
	{
		// Null is rejected first because IsBuiltInIdentifier throws on null. After that, names
		// taken by built-ins or by existing project assets are refused.
		return ident != null
		       && !IsBuiltInIdentifier(ident)
		       && !global::Feather.Logic.ProjectAssetCache.Exists(ident);
	}

	public bool IsConstant(string ident)
	{
		return constants.ContainsKey(ident);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool IsArgumentLiteral(string ident)
	{
		// Only argument0 through argument15 match; argument16, or argument with no number, returns
		// false.
		return ident == "argument0"
		       || ident == "argument1"
		       || ident == "argument2"
		       || ident == "argument3"
		       || ident == "argument4"
		       || ident == "argument5"
		       || ident == "argument6"
		       || ident == "argument7"
		       || ident == "argument8"
		       || ident == "argument9"
		       || ident == "argument10"
		       || ident == "argument11"
		       || ident == "argument12"
		       || ident == "argument13"
		       || ident == "argument14"
		       || ident == "argument15";
	}

	public bool IsVariableVisibleIn(string ident, ResourceContext selfContext, ResourceContext localContext = null)
	{
		if (selfContext == null)
		{
			// Without a self context nothing can be hidden, so every variable counts as visible.
			return true;
		}

		// special case: if this is a function, and the name was a local variable, then it didn't get here
		if (localContext?.Type == ContextType.Function
		    && localContext.Meta.LocalVariables.ContainsKey(ident))
		{
			return false;
		}

		if (selfContext.Type == ContextType.Struct)
		{
			// A struct that is neither the project's global one nor a constructor sees no built-in
			// variables at all. When Project is null, the comparison is against null, so only
			// constructor structs get past this check.
			if (selfContext != FeatherRuntime.Project?.Global && !selfContext.Meta.IsConstructor)
			{
				return false;
			}

			// struct variables can't be read if it's an instance variable
			return !instanceVariables.Contains(ident);
		}

		// if the self context is a constructor, we have pretty much the same condition as struct
		if (selfContext.Type == ContextType.Function)
		{
			var isConstructor = false;
			// Walks outward through nested function contexts: the iterator records whether the
			// current context is a constructor, then steps to its parent. For example, in a
			// function declared inside a constructor, the first pass records false and moves to
			// the constructor; the second pass records true and the loop stops.
			for (var context = selfContext;
			     context != null && context.Type == ContextType.Function && !isConstructor;
			     isConstructor = context.Meta.IsConstructor, context = context.ParentContext) { }

			if (isConstructor)
			{
				return !instanceVariables.Contains(ident);
			}
		}

		// Other contexts, and functions with no constructor above them, see every built-in
		// variable.
		return true;
	}

	public IReadOnlyList<string> GetConstantClassIdentifiers(string className)
	{
		// Keeps the order of the spec; an unknown class name gives an empty list.
		return Constants.Where(x => x.Class == className).Select(x => x.Name).ToList();
	}

	public string GetConstantClassMembersDisplayString(string className)
	{
		var members = GetConstantClassIdentifiers(className);
		if (members.Count <= 0)
		{
			return "";
		}

		var index = 0;
		var builder = new StringBuilder(80);

		// Joins names with ", " until the next name would bring the length to 80 or more; only the
		// name's length is added to the check, not the separator's. For example, after 76
		// characters a 5-character name stops the loop (81 ≥ 80), and ", ..." then marks the
		// members left out.
		while (true)
		{
			builder.Append(members[index++]);

			if (index >= members.Count
			    || builder.Length + members[index].Length >= 80)
			{
				break;
			}

			builder.Append(", ");
		}

		if (index < members.Count)
		{
			builder.Append(", ...");
		}

		return builder.ToString();
	}

	public bool IsReadOnlyVariable(string ident)
	{
		// True only for known variables that can be read but not assigned; unknown names give
		// false.
		return TryGetVariable(ident, out var variable)          // not a variable
		       && variable.Get && !variable.Set; // assignment illegal
	}

	internal static GameMakerLanguageSpec FromRuntime(string runtimeDirectory, Version runtimeVersion,
		IReadOnlyList<string> permittedPlatforms)
	{
		if (runtimeDirectory == null)
		{
			throw new ArgumentNullException(nameof(runtimeDirectory));
		}

		// The accumulator that each platform file is merged into, in the order of the loop.
		var language_spec = new GameMakerLanguageSpecXml();

		// the last pass reads the default platform directory
		for (var i = 0; i <= permittedPlatforms.Count; i++)
		{
			// The extra final pass uses an empty platform, so the path becomes GmlSpec.xml
			// directly under runtimeDirectory. Because Merge keeps the first entry per name,
			// platform files override the default file, and earlier permitted platforms override
			// later ones.
			var platform = i < permittedPlatforms.Count ? permittedPlatforms[i] : "";
			var sourcePath = Path.Combine(runtimeDirectory, platform, "GmlSpec.xml");
			if (!File.Exists(sourcePath))
			{
				// Missing files are skipped silently; if none exist, the spec is built from empty
				// lists.
				continue;
			}

			try
			{
				var source = ReadXmlObject<GameMakerLanguageSpecXml>(sourcePath);
				language_spec.Merge(source);
			}
			catch (Exception exception)
			{
				YYDebug.PrintException("LanguageSpec: SyncLanguageSpecWithRuntime", exception);
				// A failed read stops the loop at that file. The result keeps whatever earlier
				// files contributed and records the exception and the path of the file that
				// failed.
				return new GameMakerLanguageSpec(language_spec, runtimeVersion, exception, sourcePath);
			}
		}

		return new GameMakerLanguageSpec(language_spec, runtimeVersion, null, null);
	}

	private static T ReadXmlObject<T>(string path)
	{
		var serializer = new XmlSerializer(typeof(T));
		using (var reader = new StreamReader(path))
		{
			// Any deserialization exception propagates to the catch in FromRuntime.
			return (T)serializer.Deserialize(reader);
		}
	}

#pragma warning disable IDE1006 // Naming Styles
	/// <summary>
	/// Calls to this method are compiled away in builds without DEBUG defined.
	/// </summary>
	[Conditional("DEBUG")]
	private static void ValidateSpec(GameMakerLanguageSpecXml xml)
	{
		var sb = new StringBuilder();
		// One set covers functions, constants and variables together, so a constant or variable
		// that reuses a function's name is also reported as a duplicate.
		var set = new HashSet<string>();
		foreach (var func in xml.Functions)
		{
			// A maximum of -1 means there is no upper bound (see FinalizeSpec), so the min/max
			// comparison skips it.
			if (func.MaxArguments != -1 && func.MinArguments > func.MaxArguments)
			{
				sb.AppendLine($"The function '{func.Name}' has invalid min/max arguments");
			}

			if (!set.Add(func.Name))
			{
				sb.AppendLine($"The function '{func.Name}' has duplicate entries");
			}
		}

		foreach (var constant in xml.Constants)
		{
			if (!set.Add(constant.Name))
			{
				sb.AppendLine($"The constant '{constant.Name}' has duplicate entries");
			}
		}

		foreach (var variable in xml.Variables)
		{
			if (!set.Add(variable.Name))
			{
				sb.AppendLine($"The variable '{variable.Name}' has duplicate entries");
			}
		}

		var message = sb.ToString();
		if (message.Length > 0)
		{
			// All problems are collected into one message, so a single exception lists every bad
			// entry.
			throw new InvalidDataException(message);
		}
	}


	[XmlRoot(ElementName = "GameMakerLanguageSpec")]
	public sealed class GameMakerLanguageSpecXml
	{
		/// <summary>
		/// Each list is read from a wrapper element named after the property, whose children use
		/// the given item name, e.g. Functions holding Function elements.
		/// </summary>
		[XmlArrayItem("Function")]
		public List<GMLSpecFunction> Functions { get; set; }

		[XmlArrayItem("Variable")]
		public List<GMLSpecVariable> Variables { get; set; }

		[XmlArrayItem("Constant")]
		public List<GMLSpecConstant> Constants { get; set; }

		[XmlArrayItem("Structure")]
		public List<GMLSpecStructure> Structures { get; set; }

		[XmlArrayItem("Enumeration")]
		public List<GMLSpecEnumeration> Enumerations { get; set; }

		/// <summary>
		/// The lists start empty, so Merge can append to them before anything has been read.
		/// </summary>
		public GameMakerLanguageSpecXml()
		{
			Functions = new List<GMLSpecFunction>();
			Variables = new List<GMLSpecVariable>();
			Constants = new List<GMLSpecConstant>();
			Structures = new List<GMLSpecStructure>();
			Enumerations = new List<GMLSpecEnumeration>();
		}

		public void Merge(GameMakerLanguageSpecXml source)
		{
			// An incoming entry is added only if no entry already held has the same name, so the
			// earlier source wins.
			Functions.AddRange(source.Functions.Where(x => Functions.All(y => y.Name != x.Name)));
			Variables.AddRange(source.Variables.Where(x => Variables.All(y => y.Name != x.Name)));
			Constants.AddRange(source.Constants.Where(x => Constants.All(y => y.Name != x.Name)));
			Structures.AddRange(source.Structures.Where(x => Structures.All(y => y.Name != x.Name)));
			Enumerations.AddRange(source.Enumerations.Where(x => Enumerations.All(y => y.Name != x.Name)));
		}
	}
}

public sealed class GMLSpecFunction : IGMLHideableItem
{
	[XmlAttribute] public string Name { get; set; }
	public string Description { get; set; }

	/// <summary>
	/// These are not read from XML; FinalizeSpec derives them from Parameters, so they stay 0 until
	/// it runs.
	/// </summary>
	[XmlIgnore] public int MinArguments { get; private set; }
	[XmlIgnore] public int MaxArguments { get; private set; }

	[XmlElement("Parameter")]
	public List<GMLSpecFunctionParameter> Parameters { get; set; }

	[XmlAttribute]
	public bool Deprecated { get; set; }

	[XmlIgnore]
	public GmlCompositeType ReturnType => returnType ??= GmlCompositeType.FromString(ReturnTypeAsString);

	[XmlAttribute("ReturnType")]
	public string ReturnTypeAsString { get; set; }

	private GmlCompositeType returnType;

	[XmlAttribute] public GmlLocale Locale { get; set; }
	[XmlAttribute] public bool Pure { get; set; }
	[XmlAttribute] public string FeatureFlag { get; set; }

	/// <summary>
	/// Follows the XmlSerializer ShouldSerialize pattern: when writing, the Locale attribute is
	/// left out if it is None.
	/// </summary>
	public bool ShouldSerializeLocale() => Locale != GmlLocale.None;

	/// <summary>
	/// MinArguments counts parameters that are not optional. MaxArguments counts every parameter
	/// until one named "..." sets it to -1, meaning no upper bound. For example, (x, [y], ...)
	/// gives Min 1 and Max -1, while (x, [y]) gives Min 1 and Max 2. Required parameters after
	/// "..." still raise Min.
	/// </summary>
	internal void FinalizeSpec()
	{
		MinArguments = 0;
		MaxArguments = 0;

		for (var i = 0; i < Parameters.Count; i++)
		{
			var param = Parameters[i];
			if (!param.Optional)
			{
				MinArguments++;
			}

			if (MaxArguments == -1)
			{
				continue;
			}

			if (param.Name == "...")
			{
				MaxArguments = -1;
			}
			else
			{
				MaxArguments++;
			}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public GmlType GetReturnRuntimeType()
	{
		return ReturnType.AsSingleOrDefault(eGmlType.ArgumentIdentity);
	}

	public static FeatherCompletionItem ToCodeCompItem(GMLSpecFunction value, bool useLegacyBehavior)
	{
		if (value == null)
		{
			throw new ArgumentNullException(nameof(value));
		}

		// Builds the signature text. In non-legacy mode, optional parameters are bracketed and
		// every parameter is typed, e.g. "(x: Real, [y: String OR Real]): Real". Legacy mode gives
		// untyped names, "(x, y)", which are appended to the item name to read "foo(x, y)".
		var argsBuilder = new StringBuilder(128);
		argsBuilder.Append('(');
		for (var index = 0; index < value.Parameters.Count; index++)
		{
			var param = value.Parameters[index];
			if (!useLegacyBehavior && param.Optional)
			{
				argsBuilder.Append('[');
			}

			argsBuilder.Append(param.Name);

			if (!useLegacyBehavior)
			{
				argsBuilder.Append(": ");
				// Any ", " in the type text is shown as " OR ".
				argsBuilder.Append(param.Type.ToString().Replace(", ", " OR "));
				if (param.Optional)
				{
					argsBuilder.Append(']');
				}
			}

			if (index < value.Parameters.Count - 1)
			{
				argsBuilder.Append(", ");
			}
		}

		argsBuilder.Append(')');

		var name = value.Name;
		if (!useLegacyBehavior)
		{
			argsBuilder.Append(": ");
			argsBuilder.Append(value.ReturnTypeAsString);
		}
		else
		{
			name += argsBuilder.ToString();
		}

		var doc = value.Description;
		if (doc != null && doc.Contains('\n'))
		{
			// in this case we want to trim every single line
			doc = string.Join('\n', doc.Split('\n').Select(x => x.Trim()));
		}

		// The signature sits in a fenced feather code block above the description; a null
		// description interpolates as empty text.
		var documentation = $"```feather\n{argsBuilder}\n```\n{doc}";

		if (value.Deprecated)
		{
			documentation += "\n---\n*This is deprecated, its usage is discouraged!*";
		}

		// The lambda captures the finished string, so the text is built here rather than when the
		// item is shown.
		return new FeatherCompletionItem(FeatherCompletionItemKind.Function,
			value.GetReturnRuntimeType(), name, () => documentation);
	}
}

public sealed class GMLSpecFunctionParameter
{
	[XmlAttribute] public string Name { get; set; }

	[XmlIgnore]
	public GmlCompositeType Type => type ??= GmlCompositeType.FromString(TypeAsString);

	[XmlAttribute("Type")]
	public string TypeAsString { get; set; }

	private GmlCompositeType type;

	[XmlAttribute] public bool Optional { get; set; }
	[XmlAttribute] public bool Coerce { get; set; }
	/// <summary>
	/// The element's inner text is the description, while Name, Type, Optional and Coerce come from
	/// attributes.
	/// </summary>
	[XmlText] public string Description { get; set; }

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public GmlCompositeType ToRuntimeType()
	{
		return Type;
	}
}

#pragma warning restore CS0649

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using Feather.Logic;
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Lexer;
using SolbeTec.Core.Utils;

namespace DalroMex.Feather.GML
{
    /// <summary>
    /// A specification of GML functions and identifiers.
    /// This is *not* the legacy specification format but rather a Feather-only format
    /// in which certain logic is included that determines legacy behavior for optimization purposes.
    /// </summary>
    public sealed class GameMakerLanguageSpec
    {
        /// <summary>
        /// An empty <see cref="GameMakerLanguageSpec"/> containing no specified items.
        /// </summary>
        public static readonly GameMakerLanguageSpec Empty = new GameMakerLanguageSpec();

        private readonly Dictionary<string, GMLSpecFunction> functions;
        private readonly Dictionary<string, GMLSpecVariable> variables;
        private readonly Dictionary<string, GMLSpecConstant> constants;
        private readonly Dictionary<string, GMLSpecStructure> structures;
        private readonly Dictionary<string, GMLSpecEnumeration> enumerations;
        private readonly HashSet<string> instanceVariables;

        /// <summary>
        /// The version this specification represents.
        /// </summary>
        public Version    RuntimeVersion { get; }
        /// <summary>
        /// A value indicating whether this specification represents a valid specification.
        /// </summary>
        public Boolean    IsValidSpec    { get; }
        /// <summary>
        /// Set upon invalid configuration indicating the error that occured.
        /// </summary>
        public Exception? GMLSpecError { get; set; }
        /// <summary>
        /// Set upon invalid configuration indicating the path of the error that occured.
        /// </summary>
        public String? GMLSpecErrorPath { get; set; }
        /// <summary>
        /// All functions specified.
        /// </summary>
        public IReadOnlyCollection<GMLSpecFunction>    Functions    { get; }
        /// <summary>
        /// All variables specified.
        /// </summary>
        public IReadOnlyCollection<GMLSpecVariable>    Variables    { get; }
        /// <summary>
        /// All constants specified.
        /// </summary>
        public IReadOnlyCollection<GMLSpecConstant>    Constants    { get; }
        /// <summary>
        /// All structures specified.
        /// </summary>
        public IReadOnlyCollection<GMLSpecStructure>   Structures   { get; }
        /// <summary>
        /// All enumerations specified.
        /// </summary>
        public IReadOnlyCollection<GMLSpecEnumeration> Enumerations { get; }

        /// <summary>
        /// Builds the shared Empty instance: it is marked invalid and all its collections are
        /// empty.
        /// </summary>
        private GameMakerLanguageSpec()
        {
            RuntimeVersion   = new Version();
            IsValidSpec      = false;
            GMLSpecError     = null;
            GMLSpecErrorPath = null;
            Functions        = Array.Empty<GMLSpecFunction>();
            Variables        = Array.Empty<GMLSpecVariable>();
            Constants        = Array.Empty<GMLSpecConstant>();
            Structures       = Array.Empty<GMLSpecStructure>();
            Enumerations     = Array.Empty<GMLSpecEnumeration>();

            functions     = new Dictionary<String, GMLSpecFunction>();
            variables     = new Dictionary<String, GMLSpecVariable>();
            constants     = new Dictionary<String, GMLSpecConstant>();
            structures    = new Dictionary<String, GMLSpecStructure>();
            enumerations  = new Dictionary<String, GMLSpecEnumeration>();
            instanceVariables = new HashSet<string>();
        }
        /// <summary>
        /// This constructor always marks the spec as valid, even when a loading error is passed in.
        /// </summary>
        private GameMakerLanguageSpec(GameMakerLanguageSpecXml xml, Version version, Exception? gml_spec_error = null, String? gml_spec_error_path = null)
        {
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));
            if (version == null)
                throw new ArgumentNullException(nameof(version));

            RuntimeVersion   = version;
            IsValidSpec      = true;
            GMLSpecError     = gml_spec_error;
            GMLSpecErrorPath = gml_spec_error_path;
            Functions        = xml.Functions;
            Variables        = xml.Variables;
            Constants        = xml.Constants;
            Structures       = xml.Structures;
            Enumerations     = xml.Enumerations;

            // ToDictionary throws on a duplicate name. Merge only removes duplicates across files,
            // so two entries with the same name inside one file make this constructor throw.
            functions    = Functions   .ToDictionary(x => x.Name, x => x);
            variables    = Variables   .ToDictionary(x => x.Name, x => x);
            constants    = Constants   .ToDictionary(x => x.Name, x => x);
            structures   = Structures  .ToDictionary(x => x.Name, x => x);
            enumerations = Enumerations.ToDictionary(x => x.Name, x => x);

            // FinalizeSpec must run before MinArguments and MaxArguments are read. Until then both
            // are zero, because they are not serialized.
            for (Int32 i = 0; i < xml.Functions.Count; i++)
                xml.Functions[i].FinalizeSpec();

            // Only variables flagged Instance go in this set. IsVariableVisibleIn uses it to hide
            // instance variables inside struct and constructor contexts.
            instanceVariables = new HashSet<String>(xml.Variables.Where(x => x.Instance).Select(x => x.Name));
            HasGmrtOnlyEntries = Functions.Any(LanguageSpec.IsGmrtOnly)
                                 || Variables.Any(LanguageSpec.IsGmrtOnly)
                                 || Constants.Any(LanguageSpec.IsGmrtOnly)
                                 || Enumerations.Any(LanguageSpec.IsGmrtOnly);
        }

        private GameMakerLanguageSpec(Version version, Exception gml_spec_error, string gml_spec_error_path,
            IReadOnlyCollection<GMLSpecFunction> functionList, IReadOnlyCollection<GMLSpecVariable> variableList,
            IReadOnlyCollection<GMLSpecConstant> constantList, IReadOnlyCollection<GMLSpecStructure> structureList,
            IReadOnlyCollection<GMLSpecEnumeration> enumerationList)
        {
            RuntimeVersion = version;
            IsValidSpec = true;
            GMLSpecError = gml_spec_error;
            GMLSpecErrorPath = gml_spec_error_path;

            Functions = functionList;
            Variables = variableList;
            Constants = constantList;
            Structures = structureList;
            Enumerations = enumerationList;

            // ToDictionary throws ArgumentException when two entries share a Name, so each list must
            // already hold unique names; Merge keeps the first entry per name, and ValidateSpec
            // reports repeats in debug builds.
            functions = Functions.ToDictionary(x => x.Name, x => x);
            variables = Variables.ToDictionary(x => x.Name, x => x);
            constants = Constants.ToDictionary(x => x.Name, x => x);
            structures = Structures.ToDictionary(x => x.Name, x => x);
            enumerations = Enumerations.ToDictionary(x => x.Name, x => x);

            instanceVariables = new HashSet<string>(Variables.Where(x => x.Instance).Select(x => x.Name));

            // Computed once here. A copy that ForTarget builds from filtered lists contains no
            // GMRT-only items, so it reports false. Structures are not checked, which matches
            // ForTarget passing them through unchanged.
            HasGmrtOnlyEntries = Functions.Any(LanguageSpec.IsGmrtOnly)
                                 || Variables.Any(LanguageSpec.IsGmrtOnly)
                                 || Constants.Any(LanguageSpec.IsGmrtOnly)
                                 || Enumerations.Any(LanguageSpec.IsGmrtOnly);
        }

        /// <summary>true when the spec includes at least one item that only GMRT runtimes provide</summary>
        public bool HasGmrtOnlyEntries { get; }

        /// <summary>
        /// Returns this spec as-is when the target runtime is GMRT or nothing is GMRT-only,
        /// otherwise builds a filtered copy with every GMRT-only function, variable, constant and enumeration removed.
        /// </summary>
        public GameMakerLanguageSpec ForTarget(bool targetIsGmrt)
        {
            static bool Keep(IGMLHideableItem item) => !LanguageSpec.IsGmrtOnly(item);

            if (targetIsGmrt || !HasGmrtOnlyEntries)
            {
                return this;
            }

            // The version and error state carry over, and Structures is shared as is. The other four
            // lists are copied without their GMRT-only items.
            return new GameMakerLanguageSpec(RuntimeVersion, GMLSpecError, GMLSpecErrorPath,
                Functions.Where(Keep).ToList(),
                Variables.Where(Keep).ToList(),
                Constants.Where(Keep).ToList(),
                Structures,
                Enumerations.Where(Keep).ToList());
        }

        /// <summary>
        /// Gets a function with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the function to get.</param>
        /// <param name="value">The function, or <c>null</c> if one was not found.</param>
        /// <returns>A value indicating whether there was a function with the <paramref name="ident"/>
        /// that was found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetFunction(String ident, out GMLSpecFunction? value)
        {
            // Only this lookup treats null as not found. The other TryGet methods pass the
            // identifier straight to Dictionary.TryGetValue, which throws ArgumentNullException on
            // null.
            if (ident == null)
            {
                value = null;
                return false;
            }
            return functions.TryGetValue(ident, out value);
        }
        /// <summary>
        /// Gets a variable with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the variable to get.</param>
        /// <param name="value">The variable, or <c>null</c> if one was not found.</param>
        /// <returns>A value indicating whether there was a variable with the <paramref name="ident"/>
        /// that was found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetVariable(String ident, out GMLSpecVariable? value)
        {
            return variables.TryGetValue(ident, out value);
        }
        /// <summary>
        /// Gets a constant with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the constant to get.</param>
        /// <param name="value">The constant, or <c>null</c> if one was not found.</param>
        /// <returns>A value indicating whether there was a constant with the <paramref name="ident"/>
        /// that was found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetConstant(String ident, out GMLSpecConstant? value)
        {
            return constants.TryGetValue(ident, out value);
        }
        /// <summary>
        /// Gets a structure with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the structure to get.</param>
        /// <param name="value">The structure, or <c>null</c> if one was not found.</param>
        /// <returns>A value indicating whether there was a structure with the <paramref name="ident"/>
        /// that was found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetStructure(String ident, out GMLSpecStructure? value)
        {
            return structures.TryGetValue(ident, out value);
        }
        /// <summary>
        /// Gets a enumeration with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the enumeration to get.</param>
        /// <param name="value">The enumeration, or <c>null</c> if one was not found.</param>
        /// <returns>A value indicating whether there was a enumeration with the <paramref name="ident"/>
        /// that was found.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean TryGetEnumeration(String ident, out GMLSpecEnumeration? value)
        {
            return enumerations.TryGetValue(ident, out value);
        }

        /// <summary>
        /// Determines whether there is any item with the specified name.
        /// </summary>
        /// <param name="ident">The identifier for the item.</param>
        /// <returns>A value indicating whether there is a built-in item by the name
        /// of <paramref name="ident"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="ident"/> is <c>null</c>.
        /// </exception>
        public Boolean IsBuiltInIdentifier(String ident)
        {
            if (ident == null)
                throw new ArgumentNullException(nameof(ident));
            // Functions, structures and enumerations are not checked here. Only constants,
            // variables and lexer keywords count as built-in.
            return
                constants .ContainsKey(ident) ||
                variables .ContainsKey(ident) ||
                Tokenizer.IsKeyword(ident);
        }
        /// <summary>
        /// Determines whether the specified identifier can be used for a user-defined
        /// variable.
        /// </summary>
        /// <param name="ident">The identifier to check.</param>
        /// <returns>A value indicating whether <paramref name="ident"/> is a valid variable name.</returns>
        public Boolean IsLegalVariableName(String ident)
        {
            if (ident == null)
                return false;
            if (IsBuiltInIdentifier(ident))
                return false;
            // A name is illegal if it is a built-in identifier or an existing project asset.
            if (ProjectAssetCache.Exists(ident))
                return false;
            return true;
        }
        /// <summary>
        /// Determines whether the GML identifier specifies a constant value
        /// or enumerator.
        /// </summary>
        /// <param name="ident">The identifier to check.</param>
        /// <returns>A value indicating whether the specified is a constant.</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="ident"/> is <c>null</c>.
        /// </exception>
        public Boolean IsConstant(String ident)
        {
            return constants.ContainsKey(ident);
        }
        /// <summary>
        /// Determines whether the GML identifier specifies an <c>argumentX</c> literal.
        /// </summary>
        /// <param name="ident">The identifier to check.</param>
        /// <returns>A value indicating whether the specified identifier is an argument literal.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Boolean IsArgumentLiteral(String ident)
        {
            // Only argument0 through argument15 are matched, and the match is exact and
            // case-sensitive.
            return
                ident == "argument0"  || ident == "argument1"  || ident == "argument2"  || ident == "argument3"  ||
                ident == "argument4"  || ident == "argument5"  || ident == "argument6"  || ident == "argument7"  ||
                ident == "argument8"  || ident == "argument9"  || ident == "argument10" || ident == "argument11" ||
                ident == "argument12" || ident == "argument13" || ident == "argument14" || ident == "argument15";
        }

        /// <summary>
        /// Determines whether the specified variable identifier is visible inside
        /// the given context.
        /// </summary>
        /// <param name="ident">The identifier to check.</param>
        /// <param name="selfContext">The context of the script as specified in a <c>with()</c> statement.
        /// </param>
        /// <param name="localContext">The context of "this".</param>
        /// <returns>A value indicating whether the variable specified is visible.</returns>
        public Boolean IsVariableVisibleIn(String ident, ResourceContext? selfContext, ResourceContext? localContext = null)
        {
            // With no self context there is nothing to hide the variable, so it counts as visible.
            if (selfContext == null)
                return true;
            // A name declared as a local of the enclosing function hides the built-in variable of
            // the same name.
            if (localContext?.Type == ContextType.Function && localContext.Meta.LocalVariables.ContainsKey(ident))
                return false;
            if (selfContext.Type == ContextType.Struct)
            {
                // Struct contexts hide built-in variables, except for the project's global context
                // or a constructor, which only hide instance variables.
                if (selfContext != (FeatherRuntime.Project?.Global) && !selfContext.Meta.IsConstructor)
                    return false;
                return !instanceVariables.Contains(ident);
            }
            else if (selfContext.Type == ContextType.Function)
            {
                Boolean isInConstructor = false;
                // Walks outward through nested function contexts: the loop runs while the current
                // context is a function and no constructor has been seen. The increment records
                // whether the context just checked is a constructor before moving to its parent,
                // so the test on the next pass sees that result.
                for (ResourceContext? sit = selfContext; sit != null && sit.Type == ContextType.Function && !isInConstructor; isInConstructor = sit.Meta.IsConstructor, sit = sit.ParentContext) { }
                if (isInConstructor)
                    return !instanceVariables.Contains(ident);
            }
            return true;
        }

        /// <summary>
        /// Gets a read-only list representing all class members that use the specified
        /// reference name.
        /// </summary>
        /// <param name="className">The name of the class to get.</param>
        /// <returns>A read-only list of constant value identifiers that belong to the
        /// specified class.</returns>
        public IReadOnlyList<String> GetConstantClassIdentifiers(String className)
        {
            // The Class comparison is an exact, case-sensitive match. Passing null selects
            // constants that have no class.
            return Constants.Where(x => x.Class == className).Select(x => x.Name).ToList();
        }
        /// <summary>
        /// Gets a display string showing contents of a constant class.
        /// </summary>
        /// <param name="className">The name of the class.</param>
        /// <returns>A string that can be used for display purposes only. If the class does not exist, or contains
        /// no members, an empty string is returned.
        /// </returns>
        public String GetConstantClassMembersDisplayString(String className)
        {
            var idents = GetConstantClassIdentifiers(className);
            // A class with no constants, including a class name that does not exist, returns an
            // empty string.
            if (idents.Count <= 0)
                return "";

            var line  = new StringBuilder(80);
            Int32 j = 0;
            // Names are added until the next one would bring the line to 80 characters or more.
            // The first name is always added, however long it is.
            while (true)
            {
                line.Append(idents[j++]);
                if (j >= idents.Count || line.Length + idents[j].Length >= 80)
                    break;
                line.Append(", ");
            }
            // If some names did not fit, the line ends with ", ...". For example, 30 names of 8
            // characters stop after 8 names, and the string ends "..., name_007, ...".
            if (j < idents.Count)
                line.Append(", ...");
            return line.ToString();
        }

        /// <summary>
        /// Determines whether the specified variable identifier is read-only.
        /// </summary>
        /// <param name="ident">The variable identifier.</param>
        /// <returns>A value indicating whether the specified variable identifier is read-only.</returns>
        public Boolean IsReadOnlyVariable(String ident)
        {
            // A name that is not a built-in variable is not read-only. A null name throws, because
            // the dictionary lookup throws on null.
            if (!TryGetVariable(ident, out var info))
                return false;
            // A variable is read-only only when it can be read and cannot be set. If it is neither
            // readable nor writable, this returns false.
            return info.Get && !info.Set;
        }

        #region Loading from XML
        internal static GameMakerLanguageSpec FromRuntime(String runtimeDirectory, Version runtimeVersion, IReadOnlyList<String> permittedPlatforms)
        {
            if (runtimeDirectory == null)
                throw new ArgumentNullException(nameof(runtimeDirectory));

            var xml = new GameMakerLanguageSpecXml();
            // The loop runs one step past the last platform. On that final step the name is empty,
            // so the shared GmlSpec.xml in the runtime directory itself is read last.
            for (Int32 i = 0; i <= permittedPlatforms.Count; i++)
            {
                // Because Merge keeps the first entry for each name, every platform file overrides
                // the shared file. Earlier platforms in the list also win over later ones.
                var name = i >= permittedPlatforms.Count ? String.Empty : permittedPlatforms[i];
                var path = Path.Combine(runtimeDirectory, name, "GmlSpec.xml");
                if (File.Exists(path))
                {
                    try
                    {
                        var item = ReadXmlObject<GameMakerLanguageSpecXml>(path);
                        // Merge skips any item whose name is already present. The order of the
                        // files therefore decides which definition is kept, and each list never
                        // holds a duplicate name across files.
                        xml.Merge(item);
                    }
                    catch (Exception exc)
                    {
                        YYDebug.PrintException("LanguageSpec: SyncLanguageSpecWithRuntime", exc);
                        // On a read or parse failure, loading stops at this file. The spec is
                        // still built from everything merged so far and is still marked valid, and
                        // the exception and failing path are recorded on it. Files after this one
                        // are never read.
                        return new GameMakerLanguageSpec(xml, runtimeVersion, exc, path);
                    }
                }
            }
            return new GameMakerLanguageSpec(xml, runtimeVersion, null, null);
        }

        private static T ReadXmlObject<T>(String path)
        {
            var ser = new XmlSerializer(typeof(T));
            using (var sr = new StreamReader(path))
                return (T)ser.Deserialize(sr);
        }

        /// <summary>
        /// With the Conditional attribute, calls to this method are removed entirely from builds
        /// without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void ValidateSpec(GameMakerLanguageSpecXml xml)
        {
            var errors = new StringBuilder();
            // A single set is shared across functions, constants and variables. A constant or
            // variable that has the same name as a function is therefore also reported as a
            // duplicate.
            var set = new HashSet<String>();
            foreach (var item in xml.Functions)
            {
                // A MaxArguments of -1 means variadic, so the min/max check is skipped for it.
                // This only gives a meaningful result after FinalizeSpec has run.
                if (item.MaxArguments != -1 && item.MinArguments > item.MaxArguments)
                    errors.AppendLine($"The function '{item.Name}' has invalid min/max arguments");
                if (!set.Add(item.Name))
                    errors.AppendLine($"The function '{item.Name}' has duplicate entries");
            }
            foreach (var item in xml.Constants)
            {

                if (!set.Add(item.Name))
                    errors.AppendLine($"The constant '{item.Name}' has duplicate entries");
            }
            foreach (var item in xml.Variables)
            {
                if (!set.Add(item.Name))
                    errors.AppendLine($"The variable '{item.Name}' has duplicate entries");
            }
            var str = errors.ToString();
            if (str.Length > 0)
                throw new InvalidDataException(str);
        }

        [XmlRoot(ElementName = "GameMakerLanguageSpec")]
        public sealed class GameMakerLanguageSpecXml
        {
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
            /// Starts with empty lists, so Merge and the spec constructor always have non-null
            /// lists to work with, even if the XML has no section for them.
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
                Functions   .AddRange(source.Functions   .Where(x => Functions   .All(y => y.Name != x.Name)));
                Variables   .AddRange(source.Variables   .Where(x => Variables   .All(y => y.Name != x.Name)));
                Constants   .AddRange(source.Constants   .Where(x => Constants   .All(y => y.Name != x.Name)));
                Structures  .AddRange(source.Structures  .Where(x => Structures  .All(y => y.Name != x.Name)));
                Enumerations.AddRange(source.Enumerations.Where(x => Enumerations.All(y => y.Name != x.Name)));
            }
        }
        #endregion
    }

    /// <summary>
    /// Specifies a GML built-in function.
    /// </summary>
    public sealed class GMLSpecFunction : IGMLHideableItem
    {
        GmlCompositeType? returnType;

        /// <summary>
        /// Gets the name of the function.
        /// </summary>
        [XmlAttribute]
        public String                           Name                 { get; set; }
        /// <summary>
        /// Gets the description of the function in Markdown.
        /// </summary>
        public String                           Description          { get; set; }
        /// <summary>
        /// Gets the minimum number of arguments permitted for the function.
        /// </summary>
        [XmlIgnore]
        public Int32                            MinArguments         { get; private set; }
        /// <summary>
        /// Gets the maximum number of arguments permitted for the function.
        /// If variadic, this value is -1.
        /// </summary>
        [XmlIgnore]
        public Int32                            MaxArguments         { get; private set; }
        /// <summary>
        /// Gets a list of the function parameters.
        /// </summary>
        [XmlElement("Parameter")]
        public List<GMLSpecFunctionParameter> Parameters           { get; set; }
        /// <summary>
        /// Gets a value indicating whether this function is depcrecated and generates a warning
        /// too.
        /// </summary>
        [XmlAttribute]
        public Boolean                          Deprecated           { get; set; }
        /// <summary>
        /// Gets the return type composite.
        /// </summary>
        [XmlIgnore]
        public GmlCompositeType                 ReturnType
        {
            // The parsed type is cached on first access. Changing ReturnTypeAsString afterwards
            // has no effect on ReturnType.
            get => returnType ?? (returnType = GmlCompositeType.FromString(ReturnTypeAsString));
        }
        /// <summary>
        /// Gets the raw type value for this item.
        /// </summary>
        [XmlAttribute("ReturnType")]
        public String                           ReturnTypeAsString { get; set; }
        /// <summary>
        /// Gets the IETF locale for this function.
        /// </summary>
        [XmlAttribute]
        public GmlLocale                        Locale               { get; set; }
        /// <summary>
        /// Gets a value indicating whether this function should be pure or not.
        /// </summary>
        [XmlAttribute]
        public Boolean                          Pure                 { get; set; }
        /// <summary>
        /// Gets a feature flag that enables or disables this function.
        /// </summary>
        [XmlAttribute] 
        public String?                          FeatureFlag          { get; set; }

        /// <summary>
        /// XmlSerializer calls this by naming convention, so a default Locale is left out of the
        /// output.
        /// </summary>
        public Boolean ShouldSerializeLocale()
        {
            return Locale != default;
        }

        internal void FinalizeSpec()
        {
            MinArguments = 0;
            MaxArguments = 0;
            // For example, with parameters (a, [b], ...) the result is MinArguments 2 and
            // MaxArguments -1. The "..." entry is itself counted as required unless it is marked
            // Optional.
            for (Int32 i = 0; i < Parameters.Count; i++)
            {
                var parameter = Parameters[i];
                if (!parameter.Optional)
                    MinArguments++;
                if (MaxArguments != -1)
                {
                    if (parameter.Name == "...")
                        MaxArguments = -1;
                    else
                        MaxArguments++;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public GmlType GetReturnRuntimeType()
        {
            return ReturnType.AsSingleOrDefault(eGmlType.ArgumentIdentity);
        }
        public static FeatherCompletionItem ToCodeCompItem(GMLSpecFunction value, Boolean useLegacyBehavior)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            var sb = new StringBuilder(128);
            sb.Append('(');
            for (Int32 i = 0; i < value.Parameters.Count; i++)
            {
                var arg = value.Parameters[i];
                // Legacy mode shows only the bare parameter names, with no types and no brackets
                // marking optional parameters.
                if (!useLegacyBehavior && arg.Optional)
                    sb.Append('[');
                sb.Append(arg.Name);
                if (!useLegacyBehavior)
                {
                    sb.Append(": ");
                    // Composite type lists are shown joined with " OR " instead of commas.
                    sb.Append(arg.Type.ToString().Replace(", ", " OR "));
                    if (arg.Optional)
                        sb.Append(']');
                }
                if (i < value.Parameters.Count - 1)
                    sb.Append(", ");
            }
            sb.Append(')');
            var a = value.Name;
            // In legacy mode the signature becomes part of the completion label. Otherwise the
            // label is just the name, and the signature with its return type appears only in the
            // documentation.
            if (!useLegacyBehavior)
            {
                sb.Append(": ");
                sb.Append(value.ReturnTypeAsString);
            }
            else
            {
                a += sb.ToString();
            }
            var d = value.Description;
            if (d != null && d.Contains('\n'))
                d = String.Join('\n', d.Split('\n').Select(x => x.Trim()));
            // The documentation text is built once, here. The callback passed to the completion
            // item just returns that captured string.
            var documentation = $"```feather\n{sb}\n```\n{d}";
            if (value.Deprecated)
                documentation += "\n---\n*This is deprecated, its usage is discouraged!*";
        
            return new FeatherCompletionItem(FeatherCompletionItemKind.Function, value.GetReturnRuntimeType(), a, () => documentation);
        }
    }

    /// <summary>
    /// Specifies a single parameter in a <see cref="GMLSpecFunction"/>.
    /// </summary>
    public sealed class GMLSpecFunctionParameter
    {
        GmlCompositeType? type;

        [XmlAttribute]
        public String              Name        { get; set; }
        [XmlIgnore]
        public GmlCompositeType    Type        
        { 
            // The parsed type is cached on first read, so later changes to TypeAsString are not
            // reflected.
            get => type ?? (type = GmlCompositeType.FromString(TypeAsString));
        }
        [XmlAttribute("Type")]
        public String?             TypeAsString { get; set; }
        [XmlAttribute]
        public Boolean             Optional    { get; set; }
        [XmlAttribute]
        public Boolean             Coerce      { get; set; }
        [XmlText]
        public String?             Description { get; set; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public GmlCompositeType ToRuntimeType()
        {
            return Type;
        }
    }

    /// <summary>
    /// Specifies a single GML variable.
    /// </summary>
    public sealed class GMLSpecVariable : IGMLHideableItem
    {
        GmlType? type;

        /// <summary>
        /// Gets the name of the variable.
        /// </summary>
        [XmlAttribute]
        public String    Name        { get; set; }
        /// <summary>
        /// Gets the variable type.
        /// </summary>
        [XmlIgnore]
        public GmlType   Type
        {
            // The parsed type is cached on first read, so later changes to TypeAsString are not
            // reflected.
            get => type ?? (type = GmlType.FromString(TypeAsString));
        }
        /// <summary>
        /// Gets the raw type value for this item.
        /// </summary>
        [XmlAttribute("Type")]
        public String?   TypeAsString { get; set; }
        /// <summary>
        /// Gets a the value indicating whether this item is deprecated and
        /// generates a warning.
        /// </summary>
        [XmlAttribute]
        public Boolean   Deprecated  { get; set; }
        /// <summary>
        /// Gets a value set for the item whether this identifier can be read from.
        /// </summary>
        [XmlAttribute]
        public Boolean   Get         { get; set; }
        /// <summary>
        /// Gets a value set for the item whether this identifier can be set.
        /// </summary>
        [XmlAttribute]
        public Boolean   Set         { get; set; }
        /// <summary>
        /// Gets a value indicating whether this identifier is an instance variable. (This is either
        /// <c>Self.X</c> or <c>other.X</c>)
        /// </summary>
        [XmlAttribute]
        public Boolean   Instance    { get; set; }
        /// <summary>
        /// Gets a value indicating the maximum index for indexing-style variables.
        /// </summary>
        [XmlAttribute]
        public Int32     MaxIndex     { get; set; }
        /// <summary>
        /// Gets the IETF locale for this variable.
        /// </summary>
        [XmlAttribute]
        public GmlLocale Locale       { get; set; }
        /// <summary>
        /// Gets text containing plain text documentation for this item.
        /// </summary>
        [XmlText]
        public String?   Description  { get; set; }
        /// <summary>
        /// Gets a feature flag that enables or disables this variable.
        /// </summary>
        [XmlAttribute]
        public String?   FeatureFlag   { get; set; }

        /// <summary>
        /// XmlSerializer calls this by naming convention, so a MaxIndex of zero or less is not
        /// written.
        /// </summary>
        public Boolean ShouldSerializeMaxIndex()
        {
            return MaxIndex > 0;
        }
        public Boolean ShouldSerializeLocale()
        {
            return Locale != default;
        }
        public GmlType ToRuntimeType()
        {
            return Type;
        }

        public static FeatherCompletionItem ToCodeCompItem(GMLSpecVariable value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            String documentation;
            if (String.IsNullOrWhiteSpace(value.Description))
                documentation = $"```feather\n{value.Type}\n```";
            else
                documentation = $"```feather\n{value.Type}\n```\n{value.Description}";

            if (value.Deprecated)
                documentation += "\n---\n*This is deprecated, its usage is discouraged!*";

            return new FeatherCompletionItem(FeatherCompletionItemKind.BuiltinVariable, value.Type, value.Name, () => documentation);
        }
    }

    /// <summary>
    /// Specifies a single GML constant.
    /// </summary>
    public sealed class GMLSpecConstant : IGMLHideableItem
    {
        GmlType? type;

        /// <summary>
        /// Gets the name of the constant.
        /// </summary>
        [XmlAttribute]
        public String    Name        { get; set; }
        /// <summary>
        /// Gets the name of the class this constant is a member of.
        /// </summary>
        [XmlAttribute]
        public String?   Class       { get; set; }
        /// <summary>
        /// Gets the type of the constant.
        /// </summary>
        [XmlIgnore]
        public GmlType   Type        
        {
            // The parsed type is cached on first read, so later changes to TypeAsString are not
            // reflected.
            get => type ?? (type = GmlType.FromString(TypeAsString));
        }
        /// <summary>
        /// Gets the raw type value for this item.
        /// </summary>
        [XmlAttribute("Type")]
        public String?   TypeAsString { get; set; }
        /// <summary>
        /// Gets a the value indicating whether this item is deprecated and
        /// generates a warning.
        /// </summary>
        [XmlAttribute]
        public Boolean   Deprecated  { get; set; }
        /// <summary>
        /// Gets the IETF locale for this constant.
        /// </summary>
        [XmlAttribute]
        public GmlLocale Locale      { get; set; }
        /// <summary>
        /// Gets text containing plain text documentation for this item.
        /// </summary>
        [XmlText]
        public String?   Description { get; set; }
        /// <summary>
        /// Gets a feature flag that enables or disables this variable.
        /// </summary>
        [XmlAttribute] 
        public String?   FeatureFlag { get; set; }

        public GmlType BackingType
        {
            get
            {
                // Maps the names of buffer data-type constants to the GML type of the value they
                // read or write. Any other name gives Undefined.
                switch (Name)
                {
                    case "buffer_u8":
                    case "buffer_s8":
                    case "buffer_u16":
                    case "buffer_u32":
                    case "buffer_u64":
                    case "buffer_s16":
                    case "buffer_s32":
                    case "buffer_f16":
                    case "buffer_f32":
                    case "buffer_f64":
                        return eGmlType.Real;
                    case "buffer_bool":
                        return eGmlType.Bool;
                    case "buffer_text":
                    case "buffer_string":
                        return eGmlType.String;
                    default:
                        return eGmlType.Undefined;
                }
            }
        }

        public Boolean ShouldSerializeLocale()
        {
            return Locale != default;
        }
        public GmlType ToRuntimeType()
        {
            // A constant that belongs to a class is typed as a constant of that class, and its
            // declared Type is ignored.
            if (Class != null)
                return new GmlType(eGmlType.Constant, Class);
            return Type;
        }

        public static FeatherCompletionItem ToCodeCompItem(GMLSpecConstant value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            var type = value.ToRuntimeType();

            String documentation;
            if (String.IsNullOrWhiteSpace(value.Description))
                documentation = $"```feather\n{type}\n```";
            else
                documentation = $"```feather\n{type}\n```\n{value.Description}";

            if (value.Deprecated)
                documentation += "\n---\n*This is deprecated, its usage is discouraged!*";

            return new FeatherCompletionItem(FeatherCompletionItemKind.BuiltinConstant, value.ToRuntimeType(), value.Name, () => documentation);
        }
    }

    public sealed class GMLSpecStructure
    {
        /// <summary>
        /// Gets the name of the structure.
        /// </summary>
        [XmlAttribute]
        public String                         Name   { get; set; }
        /// <summary>
        /// Gets a list of the structure fields.
        /// </summary>
        [XmlElement("Field")]
        public List<GMLSpecStructureField> Fields { get; set; }

        public GmlType ToRuntimeType()
        {
            return new GmlType(eGmlType.Struct, Name);
        }
    }
}

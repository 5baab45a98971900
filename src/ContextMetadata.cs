/*
 * Holds the analysis state of one script or function context. That state covers its parameters,
 * its instance, local and static variables, its return type and doc comment, and the enums,
 * macros, nested functions, globals and foreign statics it registered in project-wide tables.
 * AddParameter builds the parameter list as references are met, appending each entry through
 * NamedParameter.Create. ValidateParameterList later settles types and optionality and raises lint
 * messages. Reset and ResetDiscoverables undo what an earlier pass contributed, so the context can
 * be analysed again without stale project entries, and ApplyJsDoc copies doc-comment data onto
 * what was collected.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather;

public sealed class ContextMetadata
{
    // These can be discovered out of order so we need to sometimes remove them
    private HashSet<string>? enums;
    /// <summary>
    /// Names of macros this context put into the project macro table. ValidateMacros checks only
    /// these, and ResetDiscoverables removes them. Stays null until the first AddMacro.
    /// </summary>
    private HashSet<string>? macros;
    /// <summary>
    /// Nested function contexts created by AddFunction, kept so ResetDiscoverables can take them
    /// back out of the project context list.
    /// </summary>
    private readonly List<ResourceContext>? functions;
    /// <summary>
    /// Mirrors the names in functions, so a second AddFunction with the same name is ignored.
    /// </summary>
    private readonly HashSet<string>? functionsHash;
    /// <summary>
    /// Global names this context declared; Reset removes each one from both the local and the
    /// instance variables of the project global context.
    /// </summary>
    private HashSet<string>? globals;
    /// <summary>
    /// Statics this context placed into other contexts' StaticVariables. Reset undoes them only
    /// while the entry there still belongs to this context.
    /// </summary>
    private List<(ResourceContext Target, string Ident)>? externalStatics;

    public ResourceContext Context { get; }
    public JsDoc Documentation { get; set; }
    public List<NamedParameter> Parameters { get; }
    public GmlType ReturnType { get; set; }
    public bool IsAnonymous { get; set; }
    public bool IsConstructor { get; set; }
    public bool IsVisualDocument { get; set; }

    public Dictionary<string, GmlVariable> InstanceVariables { get; }
    public Dictionary<string, GmlVariable> LocalVariables { get; }
    public Dictionary<string, GmlVariable> StaticVariables { get; }
    public Dictionary<string, GmlVariable> RedeclaredVariables { get; }
    public List<DnDActionInfo> DndActions { get; }
    public IntellisenseContext Intellisense { get; }
    /// <summary>
    /// Non-null after construction, because the constructor always assigns functions.
    /// </summary>
    public IReadOnlyList<ResourceContext> Functions => functions!;

    public ContextMetadata(ResourceContext context)
    {
        Context = context;
        InstanceVariables = [];
        LocalVariables = [];
        StaticVariables = [];
        RedeclaredVariables = [];
        DndActions = [];
        Parameters = [];
        Documentation = new JsDoc();
        Intellisense = new IntellisenseContext();

        // Reset only clears collections and project entries; the enum, global and static sets are
        // still null here, so this call just sets the scalar defaults.
        Reset();

        functions = [];
        functionsHash = [];
    }

    /// <summary>
    /// For an argumentN literal, the digits after the eight-letter prefix give the position. With
    /// three parameters, argument2 returns Parameters[2] and argument5 returns null. Any other name
    /// matches only a parameter created without an explicit index.
    /// </summary>
    public NamedParameter? GetParameterViaIdentifier(string ident)
    {
        if (LanguageSpec.Spec.IsArgumentLiteral(ident))
        {
            int index;
            if (int.TryParse(ident[8..^0], out index)
                && index < Parameters.Count)
            {
                return Parameters[index];
            }
            return null;
        }
        return Parameters.FirstOrDefault(x => x.Name == ident && !x.Index.HasValue);
    }

    /// <summary>
    /// Finds or creates the parameter that a reference to ident denotes, in the order references
    /// are met, and records the style of reference in ReferenceType. The index is a position given
    /// together with the bare argument identifier. Outside a script or function it raises GM1034
    /// and returns null.
    /// </summary>
    public NamedParameter? AddParameter(Token? ident, int? index = null)
    {
        const bool AssumeInitialized = true;

        if (ident?.Value == null)
        {
            return null;
        }

        if (Context.Type != ContextType.Script
            && Context.Type != ContextType.Function)
        {
            Context.RaiseLintMessage(ident, "GM1034");
            return null;
        }

        // Stays -1 unless the reference points past the current list; then it holds the position
        // the referenced parameter must take.
        int missingParametersUpTo = -1;
        NamedParameter? namedParam;
        if (LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
        {
            int getIndex;
            // The slice skips the eight characters of the argument prefix.
            if (int.TryParse(ident.Value[8..^0], out getIndex)
                && getIndex < Parameters.Count)
            {
                namedParam = Parameters[getIndex];
            }
            else
            {
                namedParam = null;
                missingParametersUpTo = getIndex;
            }
        }
        else if (ident.Value == "argument")
        {
            if (!index.HasValue)
            {
                // Bare argument refer to the most recent vararg
                namedParam = null;
                // Searches from the end so the latest optional parameter flagged AsArgumentLiteral
                // wins; if none exists, namedParam stays null and a new one is made below.
                for (int i = Parameters.Count - 1; i >= 0; i--)
                {
                    var param = Parameters[i];
                    if (param.IsOptional
                        && (param.ReferenceType & NamedParameter.AsArgumentLiteral) != 0)
                    {
                        namedParam = param;
                        break;
                    }
                }
            }
            else if (index < Parameters.Count)
            {
                namedParam = Parameters[index.Value];
            }
            else
            {
                namedParam = null;
                missingParametersUpTo = index.Value;
            }
        }
        else
        {
            namedParam = Parameters.FirstOrDefault(x => x.Name == ident.Value);
        }

        // Example: with one parameter, a reference to argument3 fills in argument1 and argument2
        // here, and the code below appends argument3 itself, so it lands at position 3.
        if (missingParametersUpTo != -1)
        {
            // GameMaker silently prepends any referenced arguments above the
            // current parameter count to the parameter list.
            for (int i = Parameters.Count; i < missingParametersUpTo; ++i)
            {
                if (ident.Value == "argument" && index.HasValue)
                {
                    // Insert `argument` entries as `argument` and not `argumentX`.
                    NamedParameter.Create(
                        new Token(ident) { Value = "argument" },
                        null,
                        GmlCompositeType.ArgumentIdentity, index, this);
                }
                else
                {
                    NamedParameter.Create(
                        new Token(ident) { Value = $"argument{i}" },
                        null,
                        GmlCompositeType.ArgumentIdentity, null, this);
                }

            }
        }

        if (namedParam == null)
        {
            var name = ident.Value;
            GmlCompositeType type;
            // Parameters.Count is the position the new parameter will take, so the doc entry at
            // that same position supplies its name and type.
            var doc = Parameters.Count < this.Documentation.Parameters.Count
                ? this.Documentation.Parameters[Parameters.Count]
                : null;
            if (doc != null
                && !string.IsNullOrEmpty(doc.Name))
            {
                // A named reference that disagrees with the doc name raises GM1042; argumentN and
                // argument references take the doc name silently.
                if (!LanguageSpec.Spec.IsArgumentLiteral(ident.Value)
                    && ident.Value != "argument"
                    && doc.Name != ident.Value)
                {
                    Context.RaiseLintMessage(ident, "GM1042", ident.Value, doc.Name);
                }
                name = doc.Name;
                type = doc.Type;
            }
            else
            {
                type = GmlCompositeType.ArgumentIdentity;
            }

            namedParam = NamedParameter.Create(ident, name, type, index, this);
        }

        // Flags accumulate across references, so one parameter can carry several;
        // ValidateParameterList uses the mix to detect conflicting reference styles.
        if (ident.Value == "argument")
        {
            // Only argument without a position makes a vararg, while every argument reference is
            // treated as optional.
            namedParam.IsVarArg |= !index.HasValue;
            namedParam.IsOptional |= AssumeInitialized;
            namedParam.ReferenceType |= NamedParameter.AsArgumentLiteral;
        }
        else if (LanguageSpec.Spec.IsArgumentLiteral(ident.Value))
        {
            namedParam.ReferenceType |= NamedParameter.AsHighArgFunction;
        }
        else if (ident.Value != "argument")
        {
            namedParam.ReferenceType |= NamedParameter.AsNamed;
        }

        return namedParam;
    }

    /// <summary>
    /// Must run after all references have been added, since it reads the full list. It reports
    /// malformed doc types, replaces placeholder types with the inferred local type, settles
    /// optionality, then checks that the reference styles do not conflict.
    /// </summary>
    public void ValidateParameterList()
    {
        bool hasOptional = false;
        Token? argUsed = null;
        Token? paramUsed = null;
        Token? varArgUsed = null;

        for (int i = 0; i < Parameters.Count; ++i)
        {
            var param = Parameters[i];
            var doc = Context.Meta.Documentation.Parameters.ElementAtOrDefault(i);
            if (doc != null && doc.IsMalformed)
            {
                Context.RaiseLintMessage(param.NameToken, "GM1062", doc.MalformedTypeName!);
            }
        }

        for (int i = 0; i < Parameters.Count; ++i)
        {
            var param = Parameters[i];
            if (param.Type.IsOnly(eGmlType.ArgumentIdentity))
            {
                // ArgumentIdentity is the placeholder AddParameter uses when no doc type was
                // given, so the type inferred for the backing local takes over.
                param.Type = param.Local.Type;
            }
        }

        // Flag parameters for optional before they show up in assignments
        bool notOptionalMeansNeverOptional = true;
        // Walking from the end means only a trailing run of MaybeOptional parameters becomes
        // optional. Example: for a, b, c where a and c are MaybeOptional and b is not, c becomes
        // optional, b clears the flag, and a stays mandatory.
        for (int i = Parameters.Count - 1; i >= 0; --i)
        {
            var param = Parameters[i];
            if (param.MaybeOptional && notOptionalMeansNeverOptional)
            {
                // Given `if (not_assigned í   í   ) { param ??= new Default(); }`
                // We need to indicate that `param` is optional in this case.
                param.IsOptional = true;
            }
            else
            {
                // Given `if (not_assigned í   í ) { let other = param ?? new Default() }`
                // We do not have enough information to mark `param` as optional
                // and we must flag that further params cannot possibly be optional
                // or the script will failure on too-few arguments.
                notOptionalMeansNeverOptional = false;
            }
            // Cleared so the hint does not carry into a later validation.
            param.MaybeOptional = false;
        }

        // Check for the declaration of optional parameters, anything after this is
        // considered optional, and anything before the first optional has a mandatory call
        for (int i = 0; i < Parameters.Count; ++i)
        {
            var param = Parameters[i];
            hasOptional |= param.IsOptional;
            // Once one parameter is optional, every later mandatory one raises GM1056.
            if (hasOptional
                && !param.IsOptional)
            {
                Context.RaiseLintMessage(param.NameToken, "GM1056");
            }
            if ((param.ReferenceType & NamedParameter.AsArgumentLiteral) != 0
                && varArgUsed == null)
            {
                varArgUsed = param.NameToken;
            }
            if ((param.ReferenceType & NamedParameter.AsNamed) != 0
                && paramUsed == null)
            {
                paramUsed = param.NameToken;
            }
            if ((param.ReferenceType & NamedParameter.AsHighArgFunction) != 0
                && argUsed == null)
            {
                argUsed = param.NameToken;
            }
        }

        // argumentN references raise GM1040 when mixed with bare argument use and GM1055 when
        // mixed with named parameters.
        if (argUsed != null)
        {
            if (varArgUsed != null)
            {
                Context.RaiseLintMessage(argUsed, "GM1040");
            }
            if (paramUsed != null)
            {
                Context.RaiseLintMessage(argUsed, "GM1055");
            }

            List<int>? badIndexes = null;
            // Collects positions never referenced as argumentN. Example: references argument0, x
            // and argument2 give bad index 1, reported on the last parameter with the value 2.
            for (int i = 0; i < Parameters.Count; ++i)
            {
                if ((Parameters[i].ReferenceType & NamedParameter.AsHighArgFunction) == 0)
                {
                    if (badIndexes == null)
                        badIndexes = [];
                    badIndexes.Add(i);
                }
            }
            if (badIndexes != null)
            {
                Context.RaiseLintMessage(
                    Parameters[Parameters.Count - 1].NameToken,
                    "GM1032", string.Join(", ", badIndexes),
                    Parameters.Count - 1);
            }
        }
    }

    /// <summary>
    /// Checks only the macros this context declared, skipping names no longer in the project table.
    /// Repeated declarations raise GM1038, and a body ending in a semicolon raises GM1051 over the
    /// whole body span.
    /// </summary>
    public void ValidateMacros()
    {
        if (macros == null)
        {
            return;
        }

        foreach (string mname in macros)
        {
            GmlMacro macro;
            if (!Context.Project.Macros.TryGetValue(mname, out macro!))
            {
                continue;
            }

            if (macro.DeclarationCount > 1)
            {
                Context.RaiseLintMessage(macro.NameToken, "GM1038");
            }

            var semi = macro.BodyTokens.LastOrDefault();
            if (semi?.Type == TokenType.Semicolon)
            {
                var start = macro.BodyTokens.FirstOrDefault();
                Context.RaiseLintMessage(start, semi, "GM1051");
            }
        }
    }

    /// <summary>
    /// Clears per-pass data and removes the enums, globals and foreign statics this context
    /// registered, so a re-analysis starts empty. Nested functions and macros are left to
    /// ResetDiscoverables.
    /// </summary>
    public void Reset()
    {
        InstanceVariables.Clear();
        // Save anyone referencing explicitly static named variables
        var rescueVariables = StaticVariables
            .Where(x => x.Value.Context != Context)
            .ToList();
        // After this clear only statics owned by this context are gone; the rescued entries are
        // written back below.
        StaticVariables.Clear();
        foreach (var rescue in rescueVariables)
        {
            StaticVariables[rescue.Key] = rescue.Value;
        }

        LocalVariables.Clear();
        RedeclaredVariables.Clear();
        Parameters.Clear();
        ReturnType = (GmlType)eGmlType.Undefined;
        IsAnonymous = false;
        IsConstructor = false;

        if (enums != null)
        {
            foreach (var name in enums)
            {
                Context.Project.Enums.Remove(name);
            }
            enums = null;
        }

        if (globals != null)
        {
            foreach (var name in globals)
            {
                Context.Project.Global.Meta.LocalVariables.Remove(name);
                Context.Project.Global.Meta.InstanceVariables.Remove(name);
            }
            globals = null;
        }

        if (externalStatics != null)
        {
            foreach (var (ctx, name) in externalStatics)
            {
                GmlVariable var;
                // Removes the entry only if this context still owns it, so a static since
                // redefined by another context stays.
                if (ctx.Meta.StaticVariables.TryGetValue(name, out var!)
                    && var.Context == Context)
                {
                    ctx.Meta.StaticVariables.Remove(name);
                }
            }
            externalStatics = null;
        }
    }

    /// <summary>
    /// Drops only the instance and static variables that originContext contributed here and leaves
    /// everything else. The ToList copies allow removal while iterating.
    /// </summary>
    public void Reset(ResourceContext originContext)
    {
        foreach (var variable in InstanceVariables.Values.Where(x => x.Context == originContext).ToList())
        {
            InstanceVariables.Remove(variable.Identifier);
        }
        foreach (var variable in StaticVariables.Values.Where(x => x.Context == originContext).ToList())
        {
            StaticVariables.Remove(variable.Identifier);
        }
    }

    /// <summary>
    /// Removes the nested function contexts and macros this context added to the project and resets
    /// its intellisense data; a later pass adds them again through AddFunction and AddMacro.
    /// </summary>
    internal void ResetDiscoverables()
    {
        Intellisense.Reset();

        if (functions != null)
        {
            for (int i = 0; i < functions.Count; i++)
            {
                ResourceContext context = functions[i];
                Context.Project.Contexts.Remove(context);
            }
            functions.Clear();
            functionsHash!.Clear();
        }

        if (macros != null)
        {
            foreach (string name in macros)
                Context.Project.Macros.Remove(name);
            macros = null;
        }
    }

    /// <summary>
    /// Copies the doc comment onto the collected data: a single return type becomes ReturnType, and
    /// doc optional flags overwrite those of parameters at matching positions.
    /// </summary>
    public void ApplyJsDoc()
    {
        var mainType = Documentation.ReturnType.Type.AsSingleOrDefault(GmlType.ArgumentIdentity);
        // ReturnType changes only when the doc yields something other than Unset.
        if (mainType != (GmlType)eGmlType.Unset)
        {
            // A Struct type whose context is an enum is stored as Real instead.
            if (mainType.Type == eGmlType.Struct
                && mainType.Context?.Type == ContextType.Enum)
            {
                ReturnType = GmlType.Real;
            }
            else
            {
                ReturnType = mainType;
            }
        }

        // Bounded by both lists, so extra parameters or extra doc entries are ignored.
        for (int i = 0; i < Parameters.Count && i < Documentation.Parameters.Count; i++)
        {
            var param = Parameters[i];
            var doc = Documentation.Parameters[i];
            param.IsOptional = doc.IsOptional;
        }
    }

    /// <summary>
    /// Registers a macro declaration project-wide and remembers its name for validation and
    /// removal. Each redeclaration builds a new GmlMacro with a count one higher, which later lets
    /// ValidateMacros raise GM1038.
    /// </summary>
    internal void AddMacro(MacroExpression macro)
    {
        if (macro == null)
        {
            throw new ArgumentNullException(nameof(macro));
        }

        if (string.IsNullOrEmpty(macro.Name))
        {
            return;
        }

        // A macro tied to a config other than the project's current one is skipped.
        if (macro.Config != null
            && macro.Config != ((SolbeTec.Resources.ResourceBase)Context.Project.GMProject).config)
        {
            // Ignore the input, invariant with current configs
            return;
        }

        if (!Context.Project.Macros.TryGetValue(macro.Name, out var mac))
        {
            mac = new GmlMacro(macro.NameToken, macro.BodyTokens, Context, 1);
        }
        else
        {
            mac = new GmlMacro(macro.NameToken, macro.BodyTokens, Context, mac.DeclarationCount + 1);
        }
        macros ??= new HashSet<string>(4);
        macros.Add(macro.Name);
        Context.Project.Macros.Add(macro.Name, mac);
    }

    /// <summary>
    /// Creates an enum context and registers it project-wide under its name, replacing any earlier
    /// entry. Returns null for an empty name or when this context already declared that name, so
    /// the caller does not initialise it twice.
    /// </summary>
    internal ResourceContext? AddEnum(Token? identToken)
    {
        var ident = identToken?.Value;
        if (string.IsNullOrEmpty(ident))
        {
            return null;
        }

        enums ??= new HashSet<string>(4);
        if (!enums.Add(ident))
        {
            // Redeclaration, stop trying to init
            return null;
        }

        var ctx = new ResourceContext(ContextType.Enum, Context.Container, Context.Project, ident)
        {
            DeclarationToken = identToken,
        };
        Context.Project.Enums[ident] = ctx;
        return ctx;
    }

    /// <summary>
    /// Creates a context for a nested function and adds it to the project. A name this context
    /// already added is ignored, so only its first expression is kept.
    /// </summary>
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

        if (!functionsHash!.Add(functionName))
        {
            return;
        }

        var fn = new ResourceContext(expression, Context, Context.Container, Context.Project, functionName);
        Context.Project.Contexts.Add(fn);
        functions!.Add(fn);
    }

    /// <summary>
    /// Records the name only, so that Reset can later remove it from the global context's local and
    /// instance variable tables.
    /// </summary>
    internal void AddGlobal(string ident)
    {
        if (string.IsNullOrEmpty(ident))
        {
            return;
        }

        globals ??= new HashSet<string>(4);
        globals.Add(ident);
    }

    /// <summary>
    /// Records a static placed in another context so Reset can take it back. Duplicates are kept,
    /// and the second removal attempt finds nothing.
    /// </summary>
    internal void AddExternalStatic(ResourceContext target, string ident)
    {
        externalStatics ??= new List<(ResourceContext, string)>(2);
        externalStatics.Add((target, ident));
    }

    /// <summary>
    /// Stops the name from being removed from the global context on the next Reset.
    /// </summary>
    internal void RemoveGlobal(string ident)
    {
        if (globals == null || string.IsNullOrEmpty(ident))
        {
            return;
        }

        globals.Remove(ident);
    }

    /// <summary>
    /// One parameter of the owning context, backed by a local variable registered under the same
    /// identifier.
    /// </summary>
    public sealed class NamedParameter
    {
        public Token NameToken { get; private init; } = null!;
        public int? Index { get; private init; }
        public GmlVariable Local { get; private init; } = null!;
        public Expression? Initializer { get; set; }
        public bool IsOptional { get; set; }
        public bool MaybeOptional { get; set; }

        /// <summary>
        /// Bit flags for ReferenceType that record how the parameter was referenced: by name, as
        /// argumentN, or through the bare argument identifier.
        /// </summary>
        public const int AsNamed = 1 << 0;
        public const int AsHighArgFunction = 1 << 1;
        public const int AsArgumentLiteral = 1 << 2;
        public int ReferenceType { get; set; }

        public string? DisplayName { get; private init; }
        public string Name => NameToken.Value!;
        public bool IsVarArg { get; set; }
        public GmlCompositeType Type { get; set; }

        private NamedParameter()
        { }

        /// <summary>
        /// Appending here is what gives a parameter its position, so callers must create parameters
        /// in order. The local gets the single type of type with Any as fallback, and it replaces
        /// any local with the same identifier.
        /// </summary>
        public static NamedParameter Create(Token nameToken, string? displayName, GmlCompositeType type, int? index, ContextMetadata meta)
        {
            var single = type.AsSingleOrDefault(GmlType.Any);
            var local = new GmlVariable(nameToken, single, meta.Context);
            meta.LocalVariables[local.Identifier] = local;

            var ret = new NamedParameter()
            {
                NameToken = nameToken,
                DisplayName = displayName ?? nameToken.Value,
                Index = index,
                Local = local,
                Type = type,
            };
            meta.Parameters.Add(ret);
            return ret;
        }
    }
}

/// <summary>
/// A macro as registered in the project, with the context that declared it and how many
/// declarations of its name have been seen.
/// </summary>
public sealed class GmlMacro
{
    public ResourceContext Context { get; }
    public Token NameToken { get; }
    public IReadOnlyList<Token> BodyTokens { get; }
    public int DeclarationCount { get; set; }

    /// <summary>
    /// True only when the body is exactly one identifier token that names a built-in function.
    /// </summary>
    public bool NamesBuiltInFunction
    {
        get
        {
            return BodyTokens.Count == 1
                && BodyTokens[0].Type == TokenType.Identifier
                && LanguageSpec.Spec.TryGetFunction(BodyTokens[0].Value, out _);
        }
    }

    public GmlMacro(Token nameToken, IReadOnlyList<Token> bodyTokens, ResourceContext context, int declarationCount)
    {
        Context = context;
        NameToken = nameToken ?? throw new ArgumentNullException(nameof(nameToken));
        BodyTokens = bodyTokens ?? throw new ArgumentNullException(nameof(bodyTokens));
        DeclarationCount = declarationCount;
    }
}

/// <summary>
/// Line range, hash and type of one drag-and-drop action.
/// </summary>
[System.Diagnostics.DebuggerDisplay("{LineFrom}-{LineTo} {Hash}: {Type}")]
public sealed class DnDActionInfo
{
    public int LineFrom { get; set; }
    public int LineTo { get; set; }
    public string? Hash { get; set; }
    public string? Type { get; set; }

    /// <summary>
    /// Exact, case-sensitive match against a single action type string; only that type counts as
    /// lintable.
    /// </summary>
    public bool IsLintableType => Type == "YoYo Games.Common.Execute_Code";
}

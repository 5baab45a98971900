/*
 * Builds ranked autocompletion lists for GML source being edited. RefreshLanguageSpecCache turns
 * built-in snippets, user .tmSnippet files and the language spec into cached item lists, which the
 * constructor builds right away. RequestCodeCompletions splits the editor text into a path and the
 * word being typed, and resolves the local, self and other contexts at the cursor. Outside legacy
 * mode, ResolveDynamic then sets an extra heuristic on the collection, and ResolveStatic fills it
 * from variables, functions, assets, enums, macros and configs. InformSelectedItem keeps a
 * most-recent-first list of names for each resource, and that list is handed to every later
 * collection for the same resource. Any exception or cancellation makes the public requests return
 * null.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Plugins.Feather.Utility;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace DalroMex.Feather.GUI.Intellisense;

public sealed class CodeCompletionDriver {
    /// <summary>
    /// Label is what the list shows; when Content is null, RefreshLanguageSpecCache inserts the
    /// label itself as the text.
    /// </summary>
    private sealed record Snippet(string Label, string? Content = null);

    /// <summary>
    /// Contents use snippet placeholder syntax: ${1:text} is a tab stop with default text, a
    /// repeated $2 mirrors that stop, and $0 is the final cursor position.
    /// </summary>
    private static readonly Snippet[] Snippets = [
        new Snippet("begin"),
        new Snippet("end"),
        
        new Snippet("if", "if (${1:condition}) {\n\t$0\n}"),
        new Snippet("then"),
        new Snippet("else", "else {\n\t$0\n}"),
        new Snippet("while", "while (${1:condition}) {\n\t$0\n}"),
        new Snippet("do", "do {\n\t$0\n} until (${1:condition})"),
        new Snippet("for", "for (var ${2:i} = 0; $2 < ${1:count}; $2++) {\n\t$0\n}"),
        new Snippet("break"),
        new Snippet("continue"),
        new Snippet("with", "with (${1:expression}) {\n\t$0\n}"),
        new Snippet("until", "until "),
        new Snippet("repeat", "repeat (${1:count}) {\n\t$0\n}"),
        new Snippet("exit"),
        new Snippet("and", "and "),
        new Snippet("or", "or "),
        new Snippet("xor", "xor "),
        new Snippet("not", "not "),
        new Snippet("return"),
        new Snippet("mod", "mod "),
        new Snippet("div", "div "),

        new Snippet("switch", "switch (${1:expression}) {\n\t$0\n}"),
        new Snippet("case", "case "),
        new Snippet("default", "default:"),

        new Snippet("var", "var "),
        new Snippet("globalvar", "globalvar "),
        new Snippet("enum", "enum ${1:Name} {\n\t$0\n}"),
        new Snippet("function", "function "),

        new Snippet("try", "try {\n\t$0\n}\ncatch (${1:error}) {\n\t\n}"),
        new Snippet("catch", "catch "),
        new Snippet("throw", "throw "),
        
        new Snippet("static", "static "),
        new Snippet("new", "new "),
        new Snippet("delete", "delete "),
        new Snippet("constructor", "constructor "),
        
        new Snippet("#macro", "#macro ${1:NAME} $0"),
        new Snippet("#region", "#region ${1:description}\n$0\n#endregion"),
        new Snippet("#endregion"),
        
        new Snippet("@description", "@description ${1:description}$0"),
        new Snippet("@desc", "@desc ${1:description}$0"),
        new Snippet("@pure"),
        new Snippet("@ignore"),
        new Snippet("@deprecated"),
        new Snippet("@context", "@context ${1:object}"),
        new Snippet("@self", "@self ${1:object}"),
        new Snippet("@url", "@url ${1:address}$0"),
        new Snippet("@param", "@param {${1:type}} ${2:name} ${3:description}$0"),
        new Snippet("@parameter", "@parameter {${1:type}} ${2:name} ${3:description}$0"),
        new Snippet("@arg", "@arg {${1:type}} ${2:name} ${3:description}$0"),
        new Snippet("@argument", "@argument {${1:type}} ${2:name} ${3:description}$0"),
        new Snippet("@return", "@return {${1:type}} ${2:description}$0"),
        new Snippet("@returns", "@returns {${1:type}} ${2:description}$0"),
    ];

    /// <summary>
    /// Matched with GetType() against this set, so an asset appears only when its exact runtime
    /// type is listed; a subclass of a listed type does not match.
    /// </summary>
    private static readonly HashSet<Type> ResourceWhitelist = [
        typeof(GMSprite),
        typeof(GMSound),
        typeof(GMTileSet),
        typeof(GMAnimCurve),
        typeof(GMFont),
        typeof(GMObject),
        typeof(GMPath),
        typeof(GMRoom),
        typeof(GMSequence),
        typeof(GMShader),
        typeof(GMTimeline),
        typeof(GMParticleSystem),
        typeof(GMAudioGroup),
        typeof(GMProject),
    ];

    /// <summary>
    /// Holds snippets plus the non-deprecated spec functions, variables, constants and enumerations
    /// for the current locale; it is replaced as a whole list by each RefreshLanguageSpecCache
    /// call.
    /// </summary>
    private IReadOnlyList<FeatherCompletionItem>? languageDefinition;
    /// <summary>
    /// Spec variables flagged as instance variables, added after a member access on object-like
    /// contexts; this list is not filtered by locale or deprecation.
    /// </summary>
    private IReadOnlyList<FeatherCompletionItem>? instanceVariablesDefinition;
    /// <summary>
    /// Scratch buffer shared by both RenderFunctionContext overloads and their mu helper; each use
    /// clears it first and copies it out with ToString before returning.
    /// </summary>
    private readonly StringBuilder argBuilder = new();

    /// <summary>
    /// Per-resource history of chosen names, most recent first, capped at MaxIdentifierHistory
    /// entries by InformSelectedItem.
    /// </summary>
    private readonly Dictionary<ResourceBase, List<string>> identifierHistory;

    /// <summary>
    /// Lazily built asset items; null means ResolveStatic rebuilds them from the project asset
    /// cache on its next run.
    /// </summary>
    private List<FeatherCompletionItem>? projectAssets;
    private const int MaxIdentifierHistory = 10;

    public bool UseLegacyBehavior { get; private set; }
    public GmlLocale CurrentLocale { get; set; }
    public string? UserSnippetsDirectory { get; set; }

    /// <summary>
    /// The legacy flag has a private setter and can't change afterwards. At this point
    /// UserSnippetsDirectory is still null and CurrentLocale has its default value, so user
    /// snippets and locale-specific entries appear only after a later RefreshLanguageSpecCache
    /// call.
    /// </summary>
    public CodeCompletionDriver(bool useLegacyBehavior) {
        UseLegacyBehavior = useLegacyBehavior;

        identifierHistory = new Dictionary<ResourceBase, List<string>>();

        RefreshLanguageSpecCache();
    }

    /// <summary>
    /// Only the ResolveStatic asset cache is dropped; RequestOfflineCodeCompletions builds its
    /// asset list fresh on every call anyway.
    /// </summary>
    public void CodeCompletionDriver_RefreshCachedAssets() {
        projectAssets = null;
    }

    /// <summary>
    /// A null resource gets no history. Otherwise an empty list is created and stored on first
    /// lookup, so every resource ever queried keeps an entry in the dictionary.
    /// </summary>
    private List<string>? GetIdentifierHistoryForResource(ResourceBase? resource) {
        if (resource == null)
            return null;
        
        if (!identifierHistory.TryGetValue(resource, out var list)) {
            list = new List<string>(MaxIdentifierHistory);
            identifierHistory.Add(resource, list);
        }

        return list;
    }

    /// <summary>
    /// Returns null when the resource has no context in the current project, when the token is
    /// cancelled after either resolve step, or when any exception is thrown.
    /// </summary>
    public IReadOnlyList<FeatherCompletionItem>? RequestCodeCompletions(ResourceBase resource, string candidate,
        string context,
        int cursorLine, int cursorColumn, CancellationToken cancelToken) {
        try {
            var localContext = FeatherRuntime.Project?.Contexts[resource];

            if (localContext == null)
                return null;

            var identifierHistory = GetIdentifierHistoryForResource(resource);
            
            bool newKeyword;
            string path;

            // Splits the request three ways. If context "" and candidate "new " arrive, path and
            // candidate become empty, so every constructor is listed unfiltered. If context "new "
            // and candidate "Vec" arrive, path is "Vec" with the candidate kept. If context "a."
            // and candidate "b" arrive, path becomes "a.b" and the new-keyword mode is off.
            if (context == "" && candidate == "new ") {
                path = "";
                candidate = "";
                newKeyword = true;
            }
            else if (context == "new ") {
                path = candidate;
                newKeyword = true;
            }
            else {
                path = context + candidate;
                newKeyword = false;
            }

            // The collection is created with the possibly cleared candidate and this resource's
            // history, before any items are added.
            var collection = new RankedCodeCompItemCollection(candidate, identifierHistory);

            // The resolver receives the line reduced by one and the column unchanged. Its first
            // output overwrites localContext with the context found at the cursor.
            ContextUtility.ResolveContextAtPosition(localContext, cursorLine - 1, cursorColumn, out localContext, out var selfContext,
                out var otherContext);

            // Dynamic resolution only sets AdditionalHeuristic on the collection; the static pass
            // below runs in both modes and supplies the items.
            if (!UseLegacyBehavior) {
                ResolveDynamic(path, cursorLine, cursorColumn, localContext, selfContext, otherContext, collection,
                    newKeyword, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return null;
            }

            ResolveStatic(path, localContext, selfContext, otherContext, collection, newKeyword, cancelToken);

            if (cancelToken.IsCancellationRequested)
                return null;

            return collection.ToCodeCompList();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uses no context resolution, so the result holds only the cached language items and the
    /// whitelisted project assets. It depends on languageDefinition having been built, which the
    /// constructor does.
    /// </summary>
    public IReadOnlyList<FeatherCompletionItem>? RequestOfflineCodeCompletions(ResourceBase resource, string candidate) {
        try {
            var identifierHistory = GetIdentifierHistoryForResource(resource);
            var collection = new RankedCodeCompItemCollection(candidate, identifierHistory);
            collection.AddRange(languageDefinition!, 1);
            // The asset items are rebuilt from ProjectAssetCache on every call rather than taken
            // from projectAssets. Each one's fourth argument yields "@" followed by the asset
            // name.
            collection.AddRange(
                global::Feather.Logic.ProjectAssetCache.Values.Where(def => ResourceWhitelist.Contains(def.GetType()))
                    .Select(def => new FeatherCompletionItem(FeatherCompletionItemKind.Asset, new GmlType(eGmlType.Asset, def.resourceType), def.name,
                        () => "@" + def.name)), 1);

            return collection.ToCodeCompList();
        }
        catch { }
        return null;
    }
    
    /// <summary>
    /// Moves the chosen name to the front without duplicates. For example, [a, b, c] with b chosen
    /// becomes [b, a, c]. A new name added to a full list of 10 makes 11 entries, and the oldest
    /// one is cut off.
    /// </summary>
    public void InformSelectedItem(ResourceBase resource, string name) {
        var identifierHistory = GetIdentifierHistoryForResource(resource);

        if (identifierHistory == null)
            return;
        
        // The lookup uses exact, case-sensitive string equality, so "Foo" and "foo" are kept as
        // separate entries.
        var oldIndex = identifierHistory.FindIndex(x => x == name);
        if (oldIndex != -1)
            identifierHistory.RemoveAt(oldIndex);
        identifierHistory.Insert(0, name);
        if (identifierHistory.Count > MaxIdentifierHistory)
            identifierHistory.RemoveRange(MaxIdentifierHistory, identifierHistory.Count - MaxIdentifierHistory);
    }

    /// <summary>
    /// Works in one of three modes. In new-keyword mode only constructors are offered. When the
    /// path resolves to a variable with a type context, that instance's members are offered.
    /// Otherwise everything in scope is offered. A cancellation check between groups returns early,
    /// and the caller then discards the partly filled collection.
    /// </summary>
    private void ResolveStatic(string fullPath, ResourceContext? localContext, ResourceContext? selfContext,
        ResourceContext? otherContext,
        RankedCodeCompItemCollection items, bool isNewKeyword, CancellationToken cancelToken) {
        var globalContext = localContext!.CallingContext;
        
        // The isInWith flag is used further down: when no instance is resolved inside a with
        // block, no static items are offered at all.
        var (localVar, _, isInWith) =
            ContextUtility.ResolveVariableFromPath(fullPath, localContext, selfContext, otherContext, ignoreTrailingIdent: true);

        if (cancelToken.IsCancellationRequested)
            return;

        // The resolved variable's type context is the instance whose members are listed.
        // GetModernReference replaces it only when it returns a non-null context.
        var inst = localVar?.Type.Context;
        if (inst != null && FeatherRuntime.Project != null)
            inst = FeatherRuntime.Project.Contexts.GetModernReference(inst) ?? inst;
        
        if (isNewKeyword) {
            // Project-wide constructors are shown unless they are anonymous; the variables below
            // are kept when their type context is a constructor function.
            items.AddRange(FeatherRuntime.Project!.Contexts.Where(x => IsConstructorFunctionContext(x) && !x.Meta.IsAnonymous)
                .Select(x => RenderFunctionContext(x, true)), 1);
            // IsConstructorFunctionContext checks for null itself, so the ! only quiets the
            // nullable warning for variables without a type context.
            items.AddRange(localContext.Meta.LocalVariables.Values.Where(x => IsConstructorFunctionContext(x.Type.Context!))
                .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.LocalVariable)), 2);
            if (cancelToken.IsCancellationRequested)
                return;
            items.AddRange(localContext.Meta.StaticVariables.Values.Where(x => IsConstructorFunctionContext(x.Type.Context!))
                .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            if (cancelToken.IsCancellationRequested)
                return;
            if (selfContext != null) {
                items.AddRange(selfContext.Meta.InstanceVariables.Values.Where(x => IsConstructorFunctionContext(x.Type.Context!))
                    .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            }
            return;
        }

        if (inst != null) {
            items.AddRange(inst.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            if (cancelToken.IsCancellationRequested)
                return;
            // Static members are added only when the variable's own type is Struct or Function,
            // and not for other types even if they have a context.
            if (localVar!.Type.Type == eGmlType.Struct || localVar.Type.Type == eGmlType.Function) {
                items.AddRange(inst.Meta.StaticVariables.Values.Where(IsVariableDisplayed)
                    .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            }
            if (cancelToken.IsCancellationRequested)
                return;
            // The global context's instance variables are offered only when the path resolved to
            // the identifier "self".
            if (globalContext != null && localVar!.Identifier == "self") {
                items.AddRange(globalContext.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                    .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            }
            if (cancelToken.IsCancellationRequested)
                return;

            // For an event context, the variables of the object that owns the event are also
            // offered.
            if (inst.Type == ContextType.Event &&
                localContext.Project.Contexts.TryGetObjectFromEvent(inst, out var eventOwner)) {
                items.AddRange(
                    eventOwner.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                        .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            }
            
            // Built-in instance variables are offered for any context type other than Struct,
            // Function, Enum and Script.
            if (inst.Type != ContextType.Struct && inst.Type != ContextType.Function && inst.Type != ContextType.Enum &&
                inst.Type != ContextType.Script)
                items.AddRange(instanceVariablesDefinition!, 1);

            return;
        }
        
        if (isInWith)
            return;

        // Plain-identifier mode adds items in scope order: locals, statics, then self, global,
        // project globals, the language spec and project-wide items.
        items.AddRange(localContext.Meta.LocalVariables.Values.Where(IsVariableDisplayed)
            .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.LocalVariable)), 2);
        if (cancelToken.IsCancellationRequested)
            return;
        items.AddRange(localContext.Meta.StaticVariables.Values.Where(IsVariableDisplayed)
            .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
        if (cancelToken.IsCancellationRequested)
            return;
        if (selfContext != null) {
            items.AddRange(selfContext.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            // When self is a function context, its static variables are offered as well.
            if (selfContext.Type == ContextType.Function) {
                items.AddRange(selfContext.Meta.StaticVariables.Values.Where(IsVariableDisplayed)
                    .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
            }

            // Methods declared on self are listed unless self is a script, skipping anonymous ones
            // and those whose documentation sets Ignore.
            if (selfContext.Type != ContextType.Script) {
                items.AddRange(
                    selfContext.Meta.Functions.Where(x => !x.Meta.Documentation.Ignore && !x.Meta.IsAnonymous)
                        .Select(x => RenderFunctionContext(x, false)), 1);
            }

            // Inside a struct, the enclosing owner's instance variables are also offered. The
            // owner is the parent context, or for an event with no parent, the object that the
            // event belongs to.
            if (selfContext.Type == ContextType.Struct) {
                var owner = localContext.ParentContext;
                if (owner == null && localContext.Type == ContextType.Event)
                    localContext.Project.Contexts.TryGetObjectFromEvent(localContext, out owner);

                if (owner != null) {
                    items.AddRange(owner.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                        .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
                }
            }
        }
        if (cancelToken.IsCancellationRequested)
            return;
        if (globalContext != null) {
            items.AddRange(globalContext.Meta.InstanceVariables.Values.Where(IsVariableDisplayed)
                .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.InstanceVariable)), 2);
        }
        if (cancelToken.IsCancellationRequested)
            return;
        // Variables stored as locals of the project's Global context are tagged as GlobalVariable
        // items.
        items.AddRange(localContext.Project.Global.Meta.LocalVariables.Values.Where(IsVariableDisplayed)
            .Select(x => ToCompletionItem(x, FeatherCompletionItemKind.GlobalVariable)), 2);
        if (cancelToken.IsCancellationRequested)
            return;
        items.AddRange(languageDefinition!, 1);

        if (cancelToken.IsCancellationRequested)
            return;
        // Project functions nested inside another function are left out. A constructor appears
        // here only when its name equals the whole path exactly, so path "Vector2" lists the
        // Vector2 constructor but "Vec" does not.
        items.AddRange(
            FeatherRuntime.Project!.Contexts.Where(x =>
                x.Type == ContextType.Function && !x.Meta.Documentation.Ignore && !x.Meta.IsAnonymous &&
                (!x.Meta.IsConstructor || x.Name == fullPath) && x.ParentContext?.Type != ContextType.Function)
                .Select(x => RenderFunctionContext(x, false)), 1);
        if (cancelToken.IsCancellationRequested)
            return;
        // Extension functions that are not hidden are added with their argument list built into
        // the label.
        items.AddRange(FeatherRuntime.Project!.ExtensionFunctions.Values.Where(x => !x.Function.hidden)
            .Select(x => RenderFunctionContext(x, fullPath)), 1);
        // Extension constants that are not hidden are all typed as Real, whatever their actual
        // value.
        items.AddRange(FeatherRuntime.Project!.ExtensionConstants.Values.Where(x => !x.hidden)
            .Select(x => new FeatherCompletionItem(FeatherCompletionItemKind.BuiltinConstant, GmlType.Real, x.name)), 1);
        if (cancelToken.IsCancellationRequested)
            return;

        // Built once and reused until CodeCompletionDriver_RefreshCachedAssets clears it.
        projectAssets ??=
            [..global::Feather.Logic.ProjectAssetCache.Values.Where(def => ResourceWhitelist.Contains(def.GetType())).Select(def => new FeatherCompletionItem(FeatherCompletionItemKind.Asset, new GmlType(eGmlType.Asset, def.resourceType), def.name, () => "@" + def.name))
            ];
        items.AddRange(projectAssets, 1);
        if (cancelToken.IsCancellationRequested)
            return;
        // Each enum name becomes an item typed as a Struct carrying that enum's name.
        items.AddRange(localContext.Project.Enums.Keys.Select(x =>
            new FeatherCompletionItem(FeatherCompletionItemKind.Enum, new GmlType(eGmlType.Struct, x), x)), 1);

        if (cancelToken.IsCancellationRequested)
            return;
        items.AddRange(localContext.Project.Macros.Values.Select(ToCompletionItem), 1);

        if (cancelToken.IsCancellationRequested)
            return;
        // Every build config except the one named "Default" is offered as a snippet-kind item with
        // no type.
        items.AddRange(FeatherRuntime.Project.GMProject.configs.children.Where(x => x.name != "Default").Select(
            x =>
                new FeatherCompletionItem(FeatherCompletionItemKind.Snippet, GmlType.Unset, x.name)), 1);
    }

    /// <summary>
    /// A null or enum context gets a heuristic that always returns 0. Otherwise a visitor walks the
    /// local context and its Heuristic becomes the collection's extra heuristic.
    /// </summary>
    private void ResolveDynamic(string fullPath, int cursorLine, int cursorColumn, ResourceContext? localContext,
        ResourceContext? selfContext, ResourceContext? otherContext,
        RankedCodeCompItemCollection items, bool isNewKeyword, CancellationToken cancelToken) {
        if (localContext == null || localContext.Type == ContextType.Enum) {
            items.AdditionalHeuristic = static (session, candidate, list) => 0;
            return;
        }

        var visitor = new DynamicCodeCompletionVisitor(localContext, selfContext, otherContext, null, cursorLine,
            cursorColumn, cancelToken);
        localContext.Visit(visitor);

        items.AdditionalHeuristic = visitor.Heuristic;
    }

    /// <summary>
    /// A function-typed variable is hidden only when its function context's documentation sets
    /// Ignore. Any other variable is hidden when its owning context's documentation lists its
    /// identifier in IgnoredVariables.
    /// </summary>
    private static bool IsVariableDisplayed(GmlVariable variable) {
        if (variable.Type.Type == eGmlType.Function)
            return variable.Type.Context == null || !variable.Type.Context.Meta.Documentation.Ignore;

        var ignoredVariables = variable.Context!.Meta.Documentation.IgnoredVariables;
        if (ignoredVariables == null)
            return true;

        return !ignoredVariables.Contains(variable.Identifier);
    }

    /// <summary>
    /// True only for a non-null function context that is marked as a constructor, whose
    /// documentation does not set Ignore, and that is not nested directly inside another function.
    /// </summary>
    private static bool IsConstructorFunctionContext(ResourceContext x) {
        return x != null && x.Type == ContextType.Function && !x.Meta.Documentation.Ignore &&
               x.Meta.IsConstructor &&
               x.ParentContext?.Type != ContextType.Function;
    }
    
    /// <summary>
    /// The body is reprinted from its tokens with leading whitespace trimmed, and shown in a gml
    /// code block as the full #macro line.
    /// </summary>
    private FeatherCompletionItem ToCompletionItem(GmlMacro x) {
        var macroBody = ReprintBuilder.Build(x.BodyTokens).TrimStart();
        return new FeatherCompletionItem(FeatherCompletionItemKind.BuiltinConstant, GmlType.Unset, x.NameToken.Value,
            detail: () => $"```gml\n#macro {x.NameToken.Value} {macroBody}\n```");
    }

    /// <summary>
    /// Picks the first match in this order: a function-typed variable with a context becomes a
    /// function item under the variable's name; a spec struct field becomes that field's item; an
    /// enum context holding a spec enumeration named by the identifier becomes that enumeration's
    /// item; a spec enumeration member becomes the member's item. Anything else gets a generic item
    /// whose detail shows the type.
    /// </summary>
    private FeatherCompletionItem ToCompletionItem(GmlVariable x, FeatherCompletionItemKind kind) {
        if (x.Type == eGmlType.Function && x.Type.Context != null)
            return RenderFunctionContext(x.Type.Context, false, nameOverride: x.Identifier);

        GMLSpecStructureField? field;
        if (x.Context != null && x.Context.Type == ContextType.Struct &&
            LanguageSpec.Spec.TryGetStructure(x.Context.Name, out var spec) &&
            (field = spec.Fields.FirstOrDefault(y => y.Name == x.Identifier)) != null) {
            return GMLSpecStructureField.ToCodeCompItem(field);
        }
        
        if (x.Context != null && x.Context.Type == ContextType.Enum &&
            LanguageSpec.Spec.TryGetEnumeration(x.Identifier, out var enumdef)) {
            return GMLSpecEnumeration.ToCodeCompItem(enumdef);
        }
        
        GMLSpecEnumerationMember? enumMember;
        if (x.Context != null && x.Context.Type == ContextType.Enum &&
            LanguageSpec.Spec.TryGetEnumeration(x.Context.Name, out var enumContainer) &&
            (enumMember = enumContainer.Members.FirstOrDefault(y => y.Name == x.Identifier)) != null) {
            return GMLSpecEnumerationMember.ToCodeCompItem(enumMember);
        }

        return new FeatherCompletionItem(kind, x.Type, x.Identifier, detail: () => $"```feather\n{x.Type}\n```");
    }

    /// <summary>
    /// Keeps only the text after the last '$', so a name like "A$B" shows as "B". In legacy mode a
    /// constructor offered after new gets a "new " prefix, and the signature is appended to the
    /// label. In the other mode the signature appears only in the lazily built detail text.
    /// </summary>
    private FeatherCompletionItem RenderFunctionContext(ResourceContext def, bool isNewKeyword, string? nameOverride = null) {
        var name = def.Name;
        var name2 = nameOverride ?? name;
        var last = name2.LastIndexOf('$');
        if (last != -1) {
            name2 = name2[(last + 1)..];
        }
        
        if (isNewKeyword && def.Meta.IsConstructor && UseLegacyBehavior)
            name2 = "new " + name2;

        if (UseLegacyBehavior) {
            name2 += mu();
        }

        return new FeatherCompletionItem(def.Meta.IsConstructor ? FeatherCompletionItemKind.Constructor : FeatherCompletionItemKind.Function,
            def.Meta.ReturnType,
            name2,
            detail: () => {
                // The detail is built only when requested: signature and return type in a code
                // block, a deprecation note when flagged, then the description.
                string? deprecationString =
                    def.Meta.Documentation.Deprecated ? "---\n*This is deprecated, its usage is discouraged!*\n" : null;
                
                return $"```feather\n{mu()}: {def.Meta.ReturnType}\n```\n{deprecationString}{def.Meta.Documentation.Description}";
            });

        // A parameter is bracketed when it is optional or has an initializer. One with an Index is
        // shown as arg plus its 1-based position. Its types are joined with " OR ". So x of type
        // Real plus an optional y of type Real or String prints as "(x: Real, [y: Real OR
        // String])".
        string mu() {
            argBuilder.Clear();
            argBuilder.Append('(');
            for (int i = 0; i < def.Meta.Parameters.Count; i++) {
                var param = def.Meta.Parameters[i];
                var optional = param.IsOptional || param.Initializer != null;
                if (optional)
                    argBuilder.Append('[');
                if (param.Index == null)
                    argBuilder.Append(param.Name);
                else
                    argBuilder.Append("arg" + (i + 1));
                argBuilder.Append(": ");
                argBuilder.Append(string.Join(" OR ", param.Type.Types.Select(x => x.ToString())));
                if (optional)
                    argBuilder.Append(']');
                if (i < def.Meta.Parameters.Count - 1)
                    argBuilder.Append(", ");
            }

            argBuilder.Append(')');
            return argBuilder.ToString();
        }
    }

    /// <summary>
    /// Names come from the documentation when it covers that position, and fall back to arg1, arg2
    /// and so on. For example, two parameters with one documented name "a" give "(a, arg2)".
    /// </summary>
    private FeatherCompletionItem RenderFunctionContext(GMExtensionFunctionContext def, string candidate) {
        argBuilder.Clear();
        argBuilder.Append('(');
        for (int i = 0; i < def.Parameters.Count; i++) {
            if (def.Documentation != null && i < def.Documentation.Parameters.Count)
                argBuilder.Append(def.Documentation.Parameters[i].Name);
            else
                argBuilder.Append("arg" + (i + 1));
            if (i < def.Parameters.Count - 1)
                argBuilder.Append(", ");
        }

        // Variadic functions get ", ..." added after the listed parameters.
        if (def.IsVarArg) {
            argBuilder.Append(", ...");
        }

        argBuilder.Append(')');

        // The label is the function name followed by the argument list, for example "ext_fn(a,
        // arg2)".
        return new FeatherCompletionItem(FeatherCompletionItemKind.Function, def.ReturnType, def.Function.name + argBuilder.ToString());
    }

    /// <summary>
    /// Builds the new list fully before assigning it, so languageDefinition is swapped in one step.
    /// Order is built-in snippets, tryf outside legacy mode, user snippets, then spec functions,
    /// variables, constants and enumerations. Spec entries are kept when not deprecated and their
    /// locale is None or CurrentLocale.
    /// </summary>
    public void RefreshLanguageSpecCache() {
        var newDefn = new List<FeatherCompletionItem>();

        newDefn.AddRange(Snippets.Select(x =>
            new FeatherCompletionItem(FeatherCompletionItemKind.Snippet, GmlType.Unset, x.Label, x.Content ?? x.Label)));

        if (!UseLegacyBehavior)
            newDefn.Add(new FeatherCompletionItem(FeatherCompletionItemKind.Snippet, GmlType.Unset, "tryf", "try {\n\t$0\n}\nfinally {\n\t\n}"));

        // Only files with a .tmSnippet extension, matched case-insensitively, are read. A snippet
        // with a blank name or blank content is skipped.
        if (!string.IsNullOrWhiteSpace(UserSnippetsDirectory) && FileIO.CheckFolderExists(UserSnippetsDirectory)) {
            foreach (var file in FileIO.GetFileNamesFromFolder(UserSnippetsDirectory)) {
                if (string.Equals(FileIO.GetExtension(file), ".tmSnippet", StringComparison.OrdinalIgnoreCase)) {
                    var tmSnippet = TextMateSnippet.FromFile(file);
                    if (!string.IsNullOrWhiteSpace(tmSnippet.Name) && !string.IsNullOrWhiteSpace(tmSnippet.Content)) {
                        newDefn.Add(new FeatherCompletionItem(FeatherCompletionItemKind.Snippet, GmlType.Unset, tmSnippet.Name, tmSnippet.Content));
                    }
                }
            }
        }

        newDefn.AddRange(LanguageSpec.Spec.Functions.Where(IsAllowedForCodeCompletion).Where(x =>
            x.Locale == GmlLocale.None || x.Locale == CurrentLocale).Select(x =>
            GMLSpecFunction.ToCodeCompItem(x, UseLegacyBehavior)));
        newDefn.AddRange(LanguageSpec.Spec.Variables.Where(IsAllowedForCodeCompletion).Where(x =>
            x.Locale == GmlLocale.None || x.Locale == CurrentLocale).Select(GMLSpecVariable.ToCodeCompItem));
        // Constants whose names start with '$' are dropped from completion.
        newDefn.AddRange(LanguageSpec.Spec.Constants.Where(IsAllowedForCodeCompletion).Where(x =>
            x.Locale == GmlLocale.None || x.Locale == CurrentLocale).Where(x => !x.Name.StartsWith('$')).Select(GMLSpecConstant.ToCodeCompItem));
        newDefn.AddRange(LanguageSpec.Spec.Enumerations.Where(IsAllowedForCodeCompletion).Where(x =>
            x.Locale == GmlLocale.None || x.Locale == CurrentLocale).Select(GMLSpecEnumeration.ToCodeCompItem));

        languageDefinition = newDefn;
        // Unlike the list above, this one includes deprecated and other-locale variables, since
        // only the Instance flag is checked.
        instanceVariablesDefinition = LanguageSpec.Spec.Variables.Where(x => x.Instance)
            .Select(GMLSpecVariable.ToCodeCompItem).ToList();
    }

    /// <summary>
    /// The only rule applied to spec entries here is that deprecated ones are hidden.
    /// </summary>
    private static bool IsAllowedForCodeCompletion(IGMLHideableItem member) {
        return !member.Deprecated;
    }
}

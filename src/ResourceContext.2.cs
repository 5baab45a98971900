/*
 * Holds the lint state for one unit of GML code, such as a script, event or function, within a
 * project. The root expression is parsed lazily from the document text and parsed again when that
 * text or the project's macros change. Parse clears the messages, quick fixes and metadata, runs a
 * fixed chain of visitors over the tree, then notifies the project. Lint messages and quick fixes
 * raised during that run are collected here. Contexts compare equal by type, container and name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Feather.Logic.Rule.Feather;
using Feather.Logic.Utility;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Resources;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Feather;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

using static DalroMex.Feather.FeatherRuntime;
using static DalroMex.Feather.GML.Parser.Visitors.VisitorsCache;

namespace DalroMex.Feather;

[DebuggerDisplay("{ToString()}")]
public sealed class ResourceContext
{
    public FeatherProject Project { get; }
    public ContextType Type { get; }
    public string Name { get; }
    public int ProjectVersion { get; }
    public Token DeclarationToken { get; set; }
    public ResourceBase Container { get; }
    public ResourceContext ParentContext { get; private set; }

    internal void HACK_SetParentContext(ResourceContext context) => ParentContext = context;
    
    /// <summary>
    /// Finds the context a function body runs in by walking up through nested function contexts.
    /// For each one it takes the context named in its documentation. If none is named and the
    /// project records exactly one parent context for that function name, it takes that one
    /// instead. A named function or object context is returned directly and a named script yields
    /// the global context. A non-function context or the top of the chain ends the walk with null.
    /// </summary>
    public ResourceContext CallingContext
    {
        get
        {
            if (ParentContext == null)
                return null;
            for (var current = this; current != null; current = current.ParentContext)
            {
                if (current.Type != ContextType.Function)
                    break;
                var parentContext = current.Meta.Documentation.Context;
                if (parentContext == null && 
                    Project.FunctionParentContexts.TryGetValue(current.Name, out var parentContexts) && 
                    parentContexts.Count == 1)
                    parentContext = System.Linq.Enumerable.First(parentContexts);
                if (
                    parentContext != null &&
                    (
                        Project.Contexts.TryGetFunction(parentContext, out var result) ||
                        Project.Contexts.TryGetObject(parentContext, out result)
                    )
                )
                    return result;
                if (parentContext != null && Project.Contexts.TryGetScript(parentContext, out _))
                    return Project.Global;
            }

            return null;
        }
    }

    public LintMessageCollection Messages { get; }
    public List<QuickFixAction> QuickFixes { get; }

    public ContextMetadata Meta { get; }

    /// <summary>
    /// Contexts that are not functions, objects, structs or enums read their own text from a
    /// document handler; the others get null from ScriptContents and keep whatever root expression
    /// they were given.
    /// </summary>
    public bool OwnsScript => Type is not
        (ContextType.Function or ContextType.Object or ContextType.Struct or ContextType.Enum);

    private string ScriptContents
    {
        get
        {
            if (!OwnsScript)
                return null;
            var handler = DocumentHandler.ResolveFor(Container);
            // With no handler the text is treated as an empty script rather than as a context
            // without its own text.
            if (handler == null)
                return "";
            return handler.GetContents();
        }
    }

    /// <summary>
    /// Cache keys for rootExpression: the text instance that was last parsed and the macro
    /// fingerprint taken at that time.
    /// </summary>
    private string scriptHash;
    private int macrosHash;
    private Expression rootExpression;

    public Expression RootExpression
    {
        get
        {
            var currentContents = ScriptContents;
            if (currentContents == null)
                return rootExpression;
            
            var thisScriptHash = currentContents;
            var thisMacrosHash = GetMacrosHashCode();
            // The text is compared by reference, so a new string instance with the same characters
            // still triggers a reparse, as does any change in macro count or macro version. Parser
            // errors go to astMessages, which Parse later copies into Messages.
            if (rootExpression == null || !ReferenceEquals(scriptHash, thisScriptHash) || macrosHash != thisMacrosHash)
            {
                astMessages.Clear();

                var parser = new Parser(
                    new(currentContents, Container, astMessages, Project.Macros),
                    astMessages
                );
                rootExpression = parser.ParseScript();

                scriptHash = thisScriptHash;
                macrosHash = thisMacrosHash;
            }
            return rootExpression;
        }
        set 
        { 
            rootExpression = value;
            // The value 1 marks a tree that was supplied directly rather than parsed from text;
            // IsDirty counts it as dirty.
            parsedHash = 1;
        }
    }

    /// <summary>
    /// Fingerprint of the macro set: with 3 macros and MacrosVersion 5 it is 3*397*397 = 472827 XOR
    /// 5 = 472830.
    /// </summary>
    private int GetMacrosHashCode() => (Project.Macros.Count * 397 * 397) ^ Project.MacrosVersion;

    /// <summary>
    /// Name defaults to a display name built from the container, so a null container with no name
    /// given throws ArgumentNullException.
    /// </summary>
    public ResourceContext(ContextType type, ResourceBase container, FeatherProject project, string name = null)
    {
        Type = type;
        Container = container;
        Project = project;
        Name = name ?? GetResourceBaseName(Container);
        ProjectVersion = Project?.Version ?? 0;
        Messages = new(this);
        QuickFixes = new();
        Meta = new(this);

        astMessages = new(this);
    }

    public ResourceContext(ContextType type, ResourceContext parent, ResourceBase container, FeatherProject project,
        string name = null)
    {
        Type = type;
        ParentContext = parent;
        Container = container;
        Project = project;
        Name = name ?? GetResourceBaseName(Container);
        ProjectVersion = Project?.Version ?? 0;
        Messages = new(this);
        QuickFixes = new();
        Meta = new(this);

        astMessages = new(this);
    }

    /// <summary>
    /// A function-declaration context starts with the function expression as its tree, keeps that
    /// expression's identifier as its declaration token, and is marked with 1 like a tree that was
    /// set directly.
    /// </summary>
    public ResourceContext(
        FunctionExpression expression, ResourceContext parent, ResourceBase container, FeatherProject project,
        string name
    )
    {
        Type = ContextType.Function;
        ParentContext = parent;
        Container = container;
        Project = project;
        Name = name;
        DeclarationToken = expression.Identifier;
        ProjectVersion = Project?.Version ?? 0;
        Messages = new(this);
        QuickFixes = new();
        Meta = new(this);

        astMessages = new(this);

        rootExpression = expression;
        parsedHash = 1;
    }

    private readonly LintMessageCollection astMessages;
    /// <summary>
    /// 0 means not yet parsed or no text of its own, and 1 means a tree that was set directly;
    /// otherwise it holds the hash code of the text last parsed.
    /// </summary>
    private int parsedHash;

    public bool IsDirty => parsedHash is 0 or 1;

    /// <summary>
    /// Parses and lints the context again. Without mandatory it returns early when nothing changed:
    /// the text hash matches the last one or, for contexts without their own text, parsedHash is
    /// already 0.
    /// </summary>
    internal void Parse(bool mandatory)
    {
        var dispatchParsed = false;
        try
        {
            var currentContents = ScriptContents;
            if (currentContents == null)
            {
                if (!mandatory && parsedHash == 0)
                    return;
                parsedHash = 0;
            }
            else
            {
                var currentHash = currentContents.GetHashCode();
                if (!mandatory && parsedHash == currentHash)
                    return;
                parsedHash = currentHash;
            }

            var root = RootExpression;
            if (root == null)
                return;

            // This flag is set only once a tree exists. The project is therefore notified even
            // when a visitor throws FatalParserException, but not after the early returns above.
            dispatchParsed = true;

            // All per-run output is cleared before the visitors run, and the parser messages from
            // astMessages are copied back first, because Messages is rebuilt on every parse.
            HACK_MessageHighlighter_ResetCursorTracking(this);
            QuickFixes.Clear();
            Messages.Clear();
            Messages.AddRange(astMessages);
            Meta.Reset();
            Meta.Intellisense.Reset();

            root.Accept(new StackGuardVisitor(this));

            root.Accept(new DnDActionDirectiveVisitor(this));

            root.Accept(new LintMessageDirectiveVisitor(this));

            root.Accept(new GmlCompilerTopLevel(this));

            root.Accept(new GmlCompiler(this));

            var visitors = YieldVisitorsFor(this);
            for (var i = 0; i < visitors.Count; i++)
            {
                root.Accept(visitors[i]);
            }
        }
        catch (FatalParserException ex)
        {
            // A fatal parse error stops the remaining visitors and is recorded as error GM1100 at
            // the offending token.
            Messages.Add(LintType.Error, ex.Token, "GM1100", ex.Message);
        }
        finally
        {
            if (dispatchParsed)
                Project.DispatchOnContextParsed(this);
        }
    }

    /// <summary>
    /// Runs one visitor over the tree after the stack guard visitor. A fatal parse error is logged
    /// as GM1100 and any other exception is swallowed. In both cases, as with a missing tree, the
    /// method returns default(T).
    /// </summary>
    [DebuggerStepThrough]
    public T Visit<T>(IExpressionVisitor<T> visitor)
    {
        try
        {
            var expr = RootExpression;
            if (expr == null)
                return default;

            expr.Accept(new StackGuardVisitor(this));

            return expr.Accept(visitor);
        }
        catch (FatalParserException ex)
        {
            Messages.Add(LintType.Error, ex.Token, "GM1100", ex.Message);
        }
        catch (Exception)
        {
        }

        return default;
    }

    /// <summary>
    /// Clears both caches, so the next Parse runs the visitors again and the next read of
    /// RootExpression parses the text again.
    /// </summary>
    public void SetDirty()
    {
        parsedHash = 0;
        scriptHash = null;
        macrosHash = 0;
    }

    /// <summary>
    /// Looks up the rule's severity and message template by code and fills the template with the
    /// arguments. Disable-rule quick fixes are offered only when Messages.Add returns true.
    /// </summary>
    public void RaiseLintMessage(Token startToken, Token endToken, string code, params object[] args)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, endToken, code, string.Format(messageMeta.Message, args)))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, messageMeta);
        }
    }

    public void RaiseLintMessage(Token startToken, Token endToken, string code)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, endToken, code, messageMeta.Message))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, messageMeta);
        }
    }

    public void RaiseLintMessage(Token startToken, Token endToken, string code, object arg0)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, endToken, code, string.Format(messageMeta.Message, arg0)))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, messageMeta);
        }
    }

    public void RaiseLintMessage(Token startToken, Token endToken, string code, object arg0, object arg1)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, endToken, code, string.Format(messageMeta.Message, arg0, arg1)))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, endToken, messageMeta);
        }
    }

    public void RaiseLintMessage(Token startToken, string code, params object[] args) =>
        RaiseLintMessage(startToken, null, code, args);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RaiseLintMessage(Token startToken, string code) => RaiseLintMessage(startToken, null, code);

    public void RaiseLintMessage(Token startToken, string code, object arg0)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, null, code, string.Format(messageMeta.Message, arg0)))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, null, messageMeta);
        }
    }

    public void RaiseLintMessage(Token startToken, string code, object arg0, object arg1)
    {
        if (code == null)
            throw new ArgumentNullException(nameof(code));
        var messageMeta = Settings.LintRule.Get(code);
        if (Messages.Add(messageMeta.Type, startToken, null, code, string.Format(messageMeta.Message, arg0, arg1)))
        {
            DisableRuleWithCommentRewriter.RaiseQuickFixes(this, startToken, null, messageMeta);
        }
    }

    /// <summary>
    /// Columns are stored as given, while the token's line is shifted down by one before it is
    /// stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RaiseQuickFix(Token token, int columnStart, int columnEnd, string message, Action action,
        string group = "10_Ungrouped", object tag = null)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));

        QuickFixes.Add(new(token.Resource, token.Line - 1, columnStart, columnEnd, message, action, group, tag));
    }

    public void RaiseQuickFix(Token token, string message, Action action,
        string group = "10_Ungrouped", object tag = null)
    {
        if (token == null)
            throw new ArgumentNullException(nameof(token));
        // Converts the token's column to zero-based and spans its text: a token at column 5 with
        // value "abc" gives columns 4 to 7, and a null or empty value spans one column.
        var len = token.Value?.Length ?? 1;
        if (len < 1) len = 1;
        RaiseQuickFix(token, token.Column - 1, token.Column + len - 1, message, action, group, tag);
    }

    public void RaiseQuickFix(
        Token startToken, Token endToken, string message, Action action, string group = "10_Ungrouped",
        object tag = null
    )
    {
        if (startToken == null)
            throw new ArgumentNullException(nameof(startToken));
        // Without an end token the fix covers just the start token; otherwise it runs from the
        // start token's column to the end of the end token's text.
        if (endToken == null)
            endToken = startToken;
        var len = endToken.Value?.Length ?? 1;
        if (len < 1) len = 1;
        RaiseQuickFix(startToken, startToken.Column - 1, endToken.Column + len - 1, message, action, group, tag);
    }

    public void GetExpressionAtPosition(int lineIndex, int column, out string word, out char triggerCharacter,
        out int offset) => DocumentUtility.GetExpressionAtPosition(ScriptContents, lineIndex, column, out word, out triggerCharacter, out offset);

    private static string GetResourceBaseName(ResourceBase resource)
    {
        if (resource == null)
            throw new ArgumentNullException(nameof(resource));
        string name;
        // Builds display names: "Parent : moment" for moment children, "Parent : group event" for
        // events, "Owner : instance" for instances, and the resource's own name otherwise.
        if (resource.parent is GMMoment moment)
        {
            name = moment.parent.name;
            name += " : ";
            name += moment.moment.ToString();
        }
        else if (resource is GMEvent evt)
        {
            name = resource.parent.name;
            name += " : ";
            var eventName = EventNames.GetShortName(evt, out var groupName, out var subgroupName);
            var evtName =
                $"{(string.IsNullOrEmpty(groupName) ? "" : HACK_Language_GetString(groupName) + " ")}{HACK_Language_GetString(eventName)}";
            // The localised event text may contain a {0} slot, which takes the subgroup name, or
            // an empty string when there is none.
            evtName = string.Format(evtName, subgroupName ?? string.Empty);
            name += evtName;
        }
        else if (resource is GMRInstance rInstance)
        {
            name = rInstance.OwnerResource.name;
            name += " : ";
            name += rInstance.name;
        }
        else
            name = resource.name;

        return name;
    }

    public override string ToString()
    {
        var evt = Container as GMEvent;
        return $"[{Type}] {Name}{(evt == null ? "" : " : " + EventNames.GetShortName(evt, out _, out _))} - {Container?.name ?? "(null)"}";
    }

    /// <summary>
    /// Equality and the hash code both use Type, Container and Name, so separately built contexts
    /// for the same resource compare equal. The operators go through the static object.Equals,
    /// which handles nulls before reaching this method.
    /// </summary>
    private bool Equals(ResourceContext other) => Type == other.Type && Equals(Container, other.Container) && Name == other.Name;

    public override bool Equals(object obj)
    {
        return ReferenceEquals(this, obj) || (obj is ResourceContext other && Equals(other));
    }

    public static bool operator ==(ResourceContext left, ResourceContext right) => Equals(left, right);
    public static bool operator !=(ResourceContext left, ResourceContext right) => !Equals(left, right);

    public override int GetHashCode() => HashCode.Combine((int)Type, Name, Container);
}

/*
 * Collects lint messages for one resource context and decides, when each message is added, whether
 * it is suppressed. The Add overloads format the text and pass it to AddInner, which checks
 * IsMessageProhibited against several sources: this collection's own directives, directives shared
 * through the project's Directives list, DnD action line ranges and the global lint settings.
 * AddDirective stores directives and, when a path and a context exist, also publishes them to the
 * project. PathMatches and GetViewPath decide which project directives apply to a token's
 * resource. Directives must be in place before the messages they should suppress, since filtering
 * happens only on insertion or in ClearOffendingMessages.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using Lexer = DalroMex.Feather.GML.Lexer;

namespace DalroMex.Feather;

/// <summary>
/// Provides a collection of <see cref="LintMessage"/> objects.
/// </summary>
[DebuggerDisplay("Count = {Count}")]
public sealed class LintMessageCollection : IList<LintMessage>,
                                            IEnumerable<LintMessage>
{
    private const int UpperLimit = 1000;
    /// <summary>
    /// Backing store for the IList implementation; directives below are kept in the order they were
    /// added.
    /// </summary>
    private readonly List<LintMessage> messages;
    private readonly List<LintMessageDirective> directives;
    /// <summary>
    /// Null when the parameterless constructor is used; then DnD actions and project directives are
    /// ignored, and directives are never published to the project.
    /// </summary>
    private readonly ResourceContext context;
    public int Count => messages.Count;

    public bool IsReadOnly => false;

    public LintMessage this[int index]
    {
        get => messages[index];
        set => messages[index] = value;
    }

    public LintMessageCollection() : this(null) { }

    public LintMessageCollection(ResourceContext context)
    {
        this.context = context;
        directives = new List<LintMessageDirective>();
        messages = new List<LintMessage>();
    }

    /// <summary>
    /// The count only presizes the message list's capacity; the collection still starts empty.
    /// </summary>
    public LintMessageCollection(ResourceContext context, int count)
    {
        this.context = context;
        directives = new List<LintMessageDirective>();
        messages = new List<LintMessage>(count);
    }

    /// <summary>
    /// The text is formatted before the suppression check, so formatting runs even for a message
    /// that is then dropped.
    /// </summary>
    public bool Add(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string format, params object?[] args) => AddInner(type, startToken, endToken, code, string.Format(format, args));

    public bool Add(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string format) => AddInner(type, startToken, endToken, code, format);

    public bool Add(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string format, object? arg0) => AddInner(type, startToken, endToken, code, string.Format(format, arg0));

    public bool Add(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string format, object? arg0, object? arg1) => AddInner(type, startToken, endToken, code, string.Format(format, arg0, arg1));

    public bool Add(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string format, object? arg0, object? arg1, object? arg2) => AddInner(type, startToken, endToken, code, string.Format(format, arg0, arg1, arg2));

    /// <summary>
    /// Single-token overloads pass startToken as both start and end, so the message spans that one
    /// token.
    /// </summary>
    public bool Add(LintType type, Lexer.Token startToken, string code, string content, params object?[] args) => AddInner(type, startToken, startToken, code, string.Format(content, args));

    /// <summary>
    /// Content is stored unformatted here, so braces in it stay literal.
    /// </summary>
    public bool Add(LintType type, Lexer.Token startToken, string code, string content) => AddInner(type, startToken, startToken, code, content);

    public bool Add(LintType type, Lexer.Token startToken, string code, string content, object? arg0) => AddInner(type, startToken, startToken, code, string.Format(content, arg0));

    public bool Add(LintType type, Lexer.Token startToken, string code, string content, object? arg0, object? arg1) => AddInner(type, startToken, startToken, code, string.Format(content, arg0, arg1));

    public bool Add(LintType type, Lexer.Token startToken, string code, string content, object? arg0, object? arg1, object? arg2) => AddInner(type, startToken, startToken, code, string.Format(content, arg0, arg1, arg2));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool AddInner(LintType type, Lexer.Token startToken, Lexer.Token endToken, string code, string content)
    {
        // Returns false without storing anything, which lets callers tell that a message was
        // suppressed.
        if (IsMessageProhibited(type, code, startToken))
            return false;

        // Goes through the unfiltered Add(LintMessage), so the check above is the only filter on
        // this path.
        Add(new LintMessage(type, startToken, endToken, code, content));
        return true;
    }

    /// <summary>
    /// Every directive is stored locally; only directives with a non-blank path are also pushed
    /// into the project list when a context exists, where they can affect other resources'
    /// messages.
    /// </summary>
    public LintMessageDirective AddDirective(string code, int line, LintMessageDirectiveType type, string? path)
    {
        if (code is null) throw new ArgumentNullException(nameof(code));

        var dir = new LintMessageDirective(code, line, type, path);
        directives.Add(dir);

        if (context is not null && !string.IsNullOrWhiteSpace(path))
        {
            context.Project.Directives.Add(new ProjectLintMessageDirective(context, dir));
            ParseContextsDependentOnDirective(dir);
        }

        return dir;
    }

    /// <summary>
    /// Stores the message directly, without calling IsMessageProhibited.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(LintMessage item) => messages.Add(item);

    public void Clear()
    {
        if (context is not null)
        {
            // For each local directive with a path, this removes every project entry whose context
            // shares this context's Container and then calls ParseContextsDependentOnDirective.
            // Afterwards, both local lists are emptied.
            for (var i = 0; i < directives.Count; i++)
            {
                var directive = directives[i];
                if (!String.IsNullOrEmpty(directive.Path)) {
                    context.Project.Directives.RemoveAll(x => x.Context?.Container == context.Container);
                    ParseContextsDependentOnDirective(directive);
                }
            }
        }

        messages.Clear();
        directives.Clear();
    }

    /// <summary>
    /// Re-checks only messages with code "GM1100" and removes those that the current directives and
    /// settings now prohibit.
    /// </summary>
    public void ClearOffendingMessages()
    {
        for (var i = 0; i < Count; i++)
        {
            var message = messages[i];
            if (String.Equals(message.Code, "GM1100") && IsMessageProhibited(message.Type, message.Code, message.StartToken)) {
                RemoveAt(i);
                // Steps back after a removal because later items shift down; removing index 2
                // moves the old index 3 into 2, which must be visited next.
                i--;
            }
        }
    }

    public bool Contains(LintMessage item) => messages.Contains(item);

    public void CopyTo(LintMessage[] array, int arrayIndex) => messages.CopyTo(array, arrayIndex);

    public bool Remove(LintMessage item)
    {
        if (messages.Remove(item))
            return true;

        return false;
    }

    public int IndexOf(LintMessage item) => messages.IndexOf(item);

    public void Insert(int index, LintMessage item) => messages.Insert(index, item);

    public void RemoveAt(int index)
    {
        // An out-of-range index is ignored rather than passed to List.RemoveAt.
        if (index < 0 || index >= messages.Count)
            return;

        messages.RemoveAt(index);
    }

    public IEnumerator<LintMessage> GetEnumerator() => messages.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// The checks run in this order: the Ignore type, then a non-lintable DnD action covering the
    /// token's line, then one pass over local and project directives that accumulates the disabled
    /// flag and profile or strictness overrides, then the non-strict code list, then the settings'
    /// profile rule.
    /// </summary>
    private bool IsMessageProhibited(LintType type, string code, Lexer.Token token)
    {
        if (type is LintType.Ignore)
            return true;

        var isDisabled = false;
        var profile = FeatherRuntime.Settings.LintRule.Profile;
        var isStrict = FeatherRuntime.Settings.UseStrictTypes;
        // Null without a context, so the loop below then sees only local directives.
        var projectDirectives = context?.Project.Directives;

        var dndActions = context?.Meta.DndActions;
        if (dndActions != null && dndActions.Count > 0) {
            for (var i = 0; i < dndActions.Count; i++) {
                var action = dndActions[i];
                if (!action.IsLintableType && action.LineFrom <= token.Line && action.LineTo >= token.Line) {
                    return true;
                }
            }
        }

        string? viewPath = null;
        var lineNumber = token.Line;
        // The index runs over both lists in sequence; with 3 local and 2 project directives, i
        // goes from 0 to 4, and i = 3 and i = 4 read project entries 0 and 1.
        for (var i = 0; i < directives.Count + (projectDirectives?.Count ?? 0); i++) {
            // Skip directives that doesn't apply to us.
            LintMessageDirective directive;
            if (i < directives.Count) {
                directive = directives[i];
                // Local directives are assumed to be stored in ascending line order; those below the
                // token's line are skipped, and the project directives after them are still scanned.
                if (lineNumber < directive.Line)
                    continue;
            } else if (projectDirectives is null) {
                break;
            } else {
                directive = projectDirectives![i - directives.Count].Directive!;
                // The view path is computed at most once, and only when a project directive is
                // reached.
                viewPath ??= LintMessageDirective.GetViewPath(token.Resource);
                if (directive is null || !directive.PathMatches(viewPath)) {
                    // No match, or the wildcard entry that carries no directive, skip.
                    continue;
                }
            }

            // UseProfile directives apply regardless of code; every other type must name this code
            // or "all".
            if (!(directive.Type is LintMessageDirectiveType.UseProfile || directive.Code == code || directive.Code == "all"))
                continue;

            // State is overwritten in scan order, so a later Restore undoes an earlier Disable.
            // Project directives come after all local ones, so their effect is applied last.
            switch (directive.Type) {
                case LintMessageDirectiveType.Disable:
                    isDisabled = true;
                    break;
                case LintMessageDirectiveType.DisableOnce:
                    // DisableOnce only suppresses tokens on exactly the directive's own line.
                    if (lineNumber == directive.Line)
                        // This is one time only; this point will never be reached again after this return, so no reset of isDisabled.
                        return true;
                    break;
                case LintMessageDirectiveType.Restore:
                    isDisabled = false;
                    break;
                case LintMessageDirectiveType.UseProfile:
                    // A name not listed here leaves both profile and strictness unchanged.
                    switch (directive.Code) {
                        case "strict":
                            isStrict = true;
                            break;
                        case "relaxed":
                            isStrict = false;
                            break;
                        case "syntax-errors":
                            profile = LintProfile.SyntaxErrors;
                            break;
                        case "type-errors":
                            profile = LintProfile.TypeErrors;
                            break;
                        case "all":
                            profile = LintProfile.All;
                            break;
                        case "none":
                            profile = LintProfile.None;
                            break;
                    }
                    break;
            }
        }

        // Strictness can come from settings or from a strict/relaxed directive above; when it is
        // off, these codes are always treated as disabled.
        if (isStrict is false && code is "GM1009" or "GM1029" or "GM1010" or "GM1011" or "GM1013" or "GM1043" or "GM1028" or "GM1035")
            isDisabled = true;

        if (isDisabled)
            return true;

        // Reached only when nothing above suppressed the message; the profile passed here may have
        // been overridden by a UseProfile directive.
        return FeatherRuntime.Settings.LintRule.IsMessageProhibitedInProfile(code, profile);
    }

    /// <summary>
    /// If the directive applies to every path ("*" or "/*"), it adds a project-wide entry to the project's directives.
    /// Otherwise, it registers the directive for this context in the project's directives.
    /// </summary>
    private void ParseContextsDependentOnDirective(LintMessageDirective directive)
    {
        if (context is null || directive is null) return;

        if (directive.Path == "*" || directive.Path == "/*") {
            // The wildcard entry carries neither context nor directive; IsMessageProhibited skips
            // it because its directive is null.
            context.Project.Directives.Add(new ProjectLintMessageDirective(null, null));
            return;
        }

        context.Project.Directives.Add(new ProjectLintMessageDirective(context, directive));
    }

    /// <summary>
    /// Calculates a hash value based on each message in collection, and nothing else.
    /// </summary>
    public override int GetHashCode() {
        // The hash is order-sensitive; an empty collection hashes to 19, and one message with hash
        // h gives 19 * 31 + h = 589 + h.
        int hash = 19;
        for (var i = 0; i < Count; i++) {
            hash = hash * 31 + this[i].GetHashCode();
        }
        return hash;
    }

    /// <summary>
    /// Copies directive references into the local list only; nothing is published to the project.
    /// </summary>
    public void AddRangeDirective(LintMessageCollection source) => directives.AddRange(source.directives);

    /// <summary>
    /// Messages are appended without the suppression check.
    /// </summary>
    public void AddRange(LintMessageCollection source) => messages.AddRange(source);
}

[DebuggerDisplay("{Code} - {Content}")]
public sealed class LintMessage
{
    /// <summary>
    /// Caches the name after the first successful lookup; "(Unknown)" is returned without being
    /// cached, so a later call retries the lookup.
    /// </summary>
    private string? resourceName;

    public LintType Type { get; }
    public Lexer.Token StartToken { get; }
    public Lexer.Token? EndToken { get; }
    public string Code { get; }
    public string Content { get; }

    public string ResourceName
    {
        get
        {
            if (resourceName is null)
            {
                var resource = FeatherRuntime.Project?.Contexts[StartToken.Resource];
                if (resource is null)
                    return "(Unknown)";

                resourceName = resource.Name;
            }

            return resourceName;
        }
    }

    public LintMessage(LintType type, Lexer.Token startToken, Lexer.Token? endToken, string code, string content)
    {
        Type = type;
        StartToken = startToken ?? throw new ArgumentNullException(nameof(startToken));
        EndToken = endToken;
        // A null code becomes "N/A", while a null start token or content throws.
        Code = code ?? "N/A";
        Content = content ?? throw new ArgumentNullException(nameof(content));
    }

    /// <summary>
    /// Code is not compared, so messages that differ only by code are equal; GetHashCode likewise
    /// leaves Code out, which keeps the two consistent.
    /// </summary>
    private bool Equals(LintMessage other) => Type == other.Type && Equals(StartToken, other.StartToken) && Equals(EndToken, other.EndToken)
                                              && string.Equals(Content, other.Content);

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;

        return obj is LintMessage message && Equals(message);
    }

    public override int GetHashCode() => (((int) Type * 397 ^ (StartToken != null ? StartToken.GetHashCode() : 0)) * 397 ^ (EndToken != null ? EndToken.GetHashCode() : 0)) * 397 ^ (Content != null ? Content.GetHashCode() : 0);
}

[DebuggerDisplay("{" + nameof(Type) + "} {" + nameof(Code) + "} in {" + nameof(Path) + " ?? \"Here\"}  ln {" + nameof(Line) + "}")]
public sealed class LintMessageDirective
{
    public string Code { get; }
    public int Line { get; }
    public LintMessageDirectiveType Type { get; }
    public string? Path { get; }

    public LintMessageDirective(string code, int line, LintMessageDirectiveType type, string? path)
    {
        Code = code ?? throw new ArgumentNullException(nameof(code));
        Line = line;
        Type = type;
        Path = path;
    }

    /// <summary>
    /// Checks path against the directive "Path" field. In the directive's path, "*" is a wildcard, meaning it can match any string.
    /// This is the same as doing a match locally, but on a project-wide level, by checking resource view paths.
    /// </summary>
    /// <param name="path">The path to test against. MUST start with slash "/" as path separator, this is the first character in the GameMaker Project path.</param>
    public bool PathMatches(string path) {
        // An exact, case-sensitive match or a bare "*" target succeeds before any splitting.
        if (String.IsNullOrWhiteSpace(path)) return false;
        var target = this.Path;

        if (target is "*" || target == path)
            return true;

        var targetParts = target.Split('/');
        var pathParts = path.Split('/');

        for (var i = 0; i < targetParts.Length; i++) {
            // Comparison stops at the shorter path, so a target such as "/Scripts/Player" also
            // matches the path "/Scripts".
            if (i >= pathParts.Length)
                break;
            if (targetParts[i] != "*" && !targetParts[i].Equals(pathParts[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Walks up parents until null or the project root, prepending each name; "Move" inside
    /// "Player" inside "Scripts" yields "/Scripts/Player/Move", and a null resource yields "/".
    /// </summary>
    public static string GetViewPath(SolbeTec.Resources.ResourceBase id) {
        var parts = new List<string>(4);
        while (id is not null && id is not SolbeTec.Resources.GMProject) {
            parts.Insert(0, id.name);
            id = id.parent;
        }
        return "/" + string.Join("/", parts);
    }
}

[DebuggerDisplay("{Directive.Type} {Directive.Code} in {Directive.Path ?? \"Here\"}  ln {Directive.Line}")]
public sealed class ProjectLintMessageDirective
{
    /// <summary>
    /// The context where this was found or null if the directive applies to the whole project.
    /// </summary>
    public ResourceContext? Context { get; }
    /// <summary>
    /// Null for the project-wide wildcard entry.
    /// </summary>
    public LintMessageDirective? Directive { get; }

    public ProjectLintMessageDirective(ResourceContext? context, LintMessageDirective? directive)
    {
        Context = context;
        Directive = directive;
    }
}

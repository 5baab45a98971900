/*
 * Tracks the source ranges of parsed scopes so the editor can tell which resource context the
 * cursor is in. The parser is expected to call MarkScope once per scope-forming expression after
 * Reset. GetScopeAtCursorPos then scans the captured list and picks the innermost containing scope
 * whose context priority is not lower than the current pick. Each ScopeCapture turns a start and
 * end token into zero-based line and column bounds. Root scripts are widened to cover the whole
 * document.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GUI.Intellisense;

public sealed class IntellisenseContext
{
    /// <summary>
    /// Decides which of two nested scopes wins: Enum is 3, Function 2, Struct 1, and None and
    /// Timeline -1. The indexer throws KeyNotFoundException for any ContextType missing from this
    /// table.
    /// </summary>
    private static readonly Dictionary<ContextType, int> ContextPriority = new Dictionary<ContextType, int>
    {
        [ContextType.None] = -1,
        [ContextType.Script] = 0,
        [ContextType.Function] = 2,
        [ContextType.Struct] = 1,
        [ContextType.Object] = 0,
        [ContextType.Event] = 0,
        [ContextType.Timeline] = -1,
        [ContextType.Moment] = 0,
        [ContextType.RoomCreationCode] = 0,
        [ContextType.InstanceCreationCode] = 0,
        [ContextType.Enum] = 3
    };

    public List<ScopeCapture> Scopes { get; }

    public IntellisenseContext()
    {
        Scopes = new List<ScopeCapture>(4);
    }

    public void Reset()
    {
        Scopes.Clear();
    }

    //Can return null
    /// <summary>
    /// Gets the context of the current scope.
    /// If there are multiple scopes that intersect, returns the one with the deepest context level.
    /// </summary>

    public ScopeCapture GetScopeAtCursorPos(int posLine, int posColumn)
    {
        // Returns null when no captured scope contains the cursor, including when Reset has
        // emptied the list.
        ScopeCapture deepestScope = null;
        for (int i = 0; i < Scopes.Count; i++)
        {
            ScopeCapture scope = Scopes[i];
            // Both bounds are inclusive, so a cursor exactly on the start position or on the end
            // position counts as inside.
            if (CompareCursorPos(scope.StartLine, scope.StartColumn, posLine, posColumn) <= 0
                && CompareCursorPos(scope.EndLine, scope.EndColumn, posLine, posColumn) >= 0)
            {
                // A later scope replaces the current pick only when it lies within the pick's
                // bounds and its priority is equal or higher. A Struct (1) nested in a Function
                // (2) therefore leaves the Function chosen. List order matters: an outer scope
                // seen after an inner one never replaces it, and a later scope with the same range
                // and priority wins.
                if (deepestScope == null)
                    deepestScope = scope;
                else if (CompareCursorPos(deepestScope.StartLine, deepestScope.StartColumn, scope.StartLine, scope.StartColumn) <= 0
                     && CompareCursorPos(deepestScope.EndLine, deepestScope.EndColumn, scope.EndLine, scope.EndColumn) >= 0
                     && ContextPriority[deepestScope.Local.Type] <= ContextPriority[scope.Local.Type])
                    deepestScope = scope;
            }
        }
        return deepestScope;
    }

    [System.Diagnostics.DebuggerStepThrough]
    public void MarkScope(Expression expression, ResourceContext local, ResourceContext self, ResourceContext other)
    {
        if (expression == null)
            throw new System.ArgumentNullException(nameof(expression));
        // A null StartToken or EndToken makes the call return without adding a scope.
        Token start = expression.StartToken, end = expression.EndToken;
        if (start == null || end == null)
            return; //Could happen if an erroneous expression is found

        // Function scopes begin at the opening parenthesis of the parameter list, so the
        // parameters fall inside the function's scope.
        if (expression is FunctionExpression funcExpr) //Should result from func definitions and script definitions
            start = funcExpr.LeftParametersParenToken ?? start;
        // Script expressions become root captures, which ScopeCapture stretches from 0:0 to
        // int.MaxValue in both line and column.
        bool isRoot = expression is ScriptExpression;
        Scopes.Add(new ScopeCapture(local, self, other, start, end, isRoot));
    }

    /// <summary>
    /// Orders positions by line first, then column, and returns -1, 0 or 1. For example, (2,9)
    /// against (3,0) gives -1.
    /// </summary>
    private static int CompareCursorPos(int al, int ac, int bl, int bc)
    {
        //Equal
        if (al == bl && ac == bc)
            return 0;
        //Less Than
        if (al < bl || (al == bl && ac < bc))
            return -1;
        //Greater Than
        return 1;
    }

    public static int GetContextPriority(ContextType type) => ContextPriority[type];

    public sealed class ScopeCapture
    {
        public ResourceContext Local { get; }
        public ResourceContext Self { get; }
        public ResourceContext Other { get; }
        public int StartLine { get; }
        public int StartColumn { get; }
        public int EndLine { get; }
        public int EndColumn { get; }

        public ScopeCapture(ResourceContext local, ResourceContext self, ResourceContext other, Token start, Token end, bool isRoot)
        {
            if (start == null)
                throw new System.ArgumentNullException(nameof(start));
            if (end == null)
                throw new System.ArgumentNullException(nameof(end));

            int startLine = start.Line - 1, startColumn = start.Column;
            int endLine = end.Line - 1, endColumn = end.Column + (end.Value?.Length ?? 0);
            if (isRoot) //Root scopes cover an entire function
            {
                startLine = 0;
                startColumn = 0;
                endLine = int.MaxValue;
                endColumn = int.MaxValue;
            }

            Local = local;
            Self = self;
            Other = other;
            StartLine = startLine;
            StartColumn = startColumn;
            // A zero-width range such as 4:7 to 4:7 becomes 4:7 to 5:7.
            if (startLine == endLine && startColumn == endColumn) //If they are the same, the scope highlighting will break
            {
                EndLine = endLine + 1;
                EndColumn = endColumn;
            }
            else
            {
                EndLine = endLine;
                EndColumn = endColumn;
            }
        }

        public override string ToString() => $"{StartLine}:{StartColumn} - {EndLine}:{EndColumn}; Local = {(Local == null ? "(null)" : Local.Name)}; Self = {(Self == null ? "(null)" : Self.Name)}; Other = {(Other == null ? "(null)" : Other.Name)}";
    }
}

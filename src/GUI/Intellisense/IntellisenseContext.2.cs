/*
 * Records the text ranges of parsed scopes together with their local, self and other resource
 * contexts, then answers which scope a cursor lies in. A parse pass calls MarkScope for each
 * scope-bearing expression, and GetScopeAtCursorPos later searches the captured list. Reset
 * empties the list before the next pass. Positions use zero-based lines because ScopeCapture
 * subtracts one from token lines, while columns are taken as the tokens give them.
 */
namespace DalroMex.Feather.GUI.Intellisense;

public sealed class IntellisenseContext
{
    /// <summary>
    /// Tie-break weight used when a scope nests inside the current pick: a nested scope replaces it
    /// only if its weight is equal or higher, so an Enum (3) inside a Function (2) wins, but a
    /// Timeline (-1) inside a Script (0) does not.
    /// </summary>
    private static readonly Dictionary<ContextType, int> ContextPriority = new()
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

    /// <summary>
    /// A scope contains the cursor when start &lt;= cursor &lt;= end, with both ends inclusive.
    /// Among containing scopes, a later one replaces the pick only if it lies within the pick's
    /// range and does not have lower priority. An outer scope listed after an inner one never
    /// displaces it. Returns null when no scope contains the cursor.
    /// </summary>
    public ScopeCapture GetScopeAtCursorPos(int posLine, int posColumn)
    {
        ScopeCapture selection = null;
        for (int i = 0; i < Scopes.Count; i++)
        {
            ScopeCapture scope = Scopes[i];
            int cmpStart = CompareCursorPos(scope.StartLine, scope.StartColumn, posLine, posColumn);
            int cmpEnd = CompareCursorPos(scope.EndLine, scope.EndColumn, posLine, posColumn);
            if (cmpStart <= 0 && cmpEnd >= 0)
            {
                if (selection == null) selection = scope;
                else // Check if this scope lies inside the last selection (smaller range of text)
                {
                    int cmpSelStart = CompareCursorPos(selection.StartLine, selection.StartColumn, scope.StartLine, scope.StartColumn);
                    int cmpSelEnd = CompareCursorPos(selection.EndLine, selection.EndColumn, scope.EndLine, scope.EndColumn);
                    if (cmpSelStart <= 0 && cmpSelEnd >= 0 && ContextPriority[selection.Local.Type] <= ContextPriority[scope.Local.Type]) selection = scope;
                }
            }
        }
        return selection;
    }

    [System.Diagnostics.DebuggerStepThrough]
    public void MarkScope(DalroMex.Feather.GML.Parser.Expressions.Expression expression, ResourceContext local, ResourceContext self, ResourceContext other)
    {
        if (expression == null) throw new ArgumentNullException(nameof(expression));

        var a = expression.StartToken;
        var b = expression.EndToken;

        if (a == null || b == null) return; // Not a real token

        // Starting at the parameter parenthesis makes the cursor inside a function's parameter
        // list count as inside that function's scope.
        if (expression is DalroMex.Feather.GML.Parser.Expressions.FunctionExpression func)
            a = func.LeftParametersParenToken ?? a;

        Scopes.Add(new ScopeCapture(local, self, other, a, b, expression is DalroMex.Feather.GML.Parser.Expressions.ScriptExpression));
    }

    /// <summary>
    /// Orders two (line, column) positions by line first, then column, returning -1, 0 or 1.
    /// </summary>
    private static int CompareCursorPos(int al, int ac, int bl, int bc)
    {
        if (al == bl && ac == bc) return 0;
        if (al < bl || (al == bl && ac < bc)) return -1;
        return 1;
    }

    public static int GetContextPriority(ContextType type)
    {
        return ContextPriority[type];
    }

    public sealed class ScopeCapture
    {
        public ResourceContext Local { get; }
        public ResourceContext Self { get; }
        public ResourceContext Other { get; }

        public int StartLine { get; }
        public int StartColumn { get; }
        public int EndLine { get; }
        public int EndColumn { get; }

        public ScopeCapture(ResourceContext local, ResourceContext self, ResourceContext other, DalroMex.Feather.GML.Lexer.Token start, DalroMex.Feather.GML.Lexer.Token end, bool isRoot)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));
            if (end == null) throw new ArgumentNullException(nameof(end));

            int sl = start.Line - 1, sc = start.Column;
            // The end column is moved past the end token's text, so a "}" at column 3 gives
            // EndColumn 4; a token with no value adds nothing.
            int el = end.Line - 1, ec = end.Column + (end.Value?.Length ?? 0);

            // Root scripts span the whole document, whatever their tokens say.
            if (isRoot)
            {
                sl = 0;
                sc = 0;
                el = int.MaxValue;
                ec = int.MaxValue;
            }

            Local = local;
            Self = self;
            Other = other;

            StartLine = sl;
            StartColumn = sc;

            // A range whose start equals its end is stretched one line down, so a cursor on the
            // following line still falls inside it.
            if (sl == el && sc == ec)
            {
                EndLine = el + 1;
                EndColumn = ec;
            }
            else
            {
                EndLine = el;
                EndColumn = ec;
            }
        }

        public override string ToString()
        {
            return $"{StartLine}:{StartColumn} - {EndLine}:{EndColumn}; Local = {(Local == null ? "(null)" : Local.Name)}; Self = {(Self == null ? "(null)" : Self.Name)}; Other = {(Other == null ? "(null)" : Other.Name)}";
        }
    }
}

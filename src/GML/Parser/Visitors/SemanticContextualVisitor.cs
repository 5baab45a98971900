/*
 * Tracks a per-path lint state while walking a script or the root function: a source expression, a
 * numeric range and two flags. It merges that state across branches, loops and jumps, so a rule
 * can check what holds on every path at the end. The state lives on a stack of LintRuleState
 * slots. ScopeBegin pushes a placeholder accumulator and a working state; ScopeBranch folds the
 * working state into the accumulator and restarts from the parent; ScopeEnd folds it in once more
 * and hands the result back to the parent. JumpBegin and JumpEnd keep break, continue and return
 * targets on three handle stacks, and JumpGoto merges the current path into its target and
 * discards the path. A derived rule changes the state through Source, SetRange and Discarded in
 * its own overrides and reads the merged result in LintResult.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Visitors;

/// <summary>
/// Per-path state. SetRange with one value makes rangeMin and rangeMax equal, and merging paths
/// widens the pair to cover each path. A slot whose max is below its min is a placeholder that no
/// path has written yet.
/// </summary>
public struct LintRuleState
{
    /// <summary> The source of this state machine's inconsistency. </summary>
    public Expression source;
    public short rangeMin;
    public short rangeMax;
    /// <summary>
    /// Set when merged paths disagree on whether a source exists or on the range, or when either
    /// side was already inconsistent.
    /// </summary>
    public bool inconsistentCodePaths;
    /// <summary>
    /// Set once a path has jumped away through JumpGoto. StateMerge ignores a discarded source, so
    /// code after a break, continue, return or exit adds nothing at the join.
    /// </summary>
    public bool discarded;
    public bool IsPlaceholder => rangeMax < rangeMin;
}

/// <summary>
/// Thrown by the state and jump helpers when a stack is empty, overflows or underflows.
/// </summary>
public class LintRuleException : Exception
{
    public LintRuleException()
    {
    }

    public LintRuleException(string message) : base(message)
    {
    }

    public LintRuleException(string message, Exception inner) : base(message, inner)
    {
    }
}

public class SemanticContextualVisitor : ContextualVisitor
{
    protected SemanticContextualVisitor(ResourceContext context) : base(context)
    {

    }

    /// <summary>
    /// Each stack holds 256 entries. ScopeBegin uses two slots per level, so 128 nested scopes fit
    /// and the next ScopeBegin throws.
    /// </summary>
    private const int BUFFER_SIZE = 0x100;
    /// <summary>
    /// The four buffers are static, so every instance of this class shares them, while each
    /// instance keeps its own indexes.
    /// </summary>
    private static readonly LintRuleState[] states = new LintRuleState[BUFFER_SIZE];
    private static readonly int[] breakHandles = new int[BUFFER_SIZE];
    private static readonly int[] returnHandles = new int[BUFFER_SIZE];
    private static readonly int[] continueHandles = new int[BUFFER_SIZE];
    /// <summary>
    /// -1 means the stack is empty; otherwise each index points at the top entry.
    /// </summary>
    private int stateIndex = -1;
    private int breakIndex = -1;
    private int returnIndex = -1;
    private int continueIndex = -1;

    private void StateCopy(int source, int destination)
    {
        // Struct assignment copies every field, including the source reference.
        states[destination] = states[source];
    }

    private void StateClear(int handle)
    {
        states[handle].source = null;
        states[handle].rangeMin = 0;
        states[handle].rangeMax = 0;
        states[handle].inconsistentCodePaths = false;
        states[handle].discarded = false;
    }

    private void StatePlaceholder(int handle)
    {
        // A min of 1 above a max of 0 makes IsPlaceholder true. The other fields keep whatever the
        // slot held before.
        states[handle].rangeMin = 1;
        states[handle].rangeMax = 0;
    }

    private void StateMerge(int source, int destination)
    {
        // A path that already jumped away contributes nothing.
        if (states[source].discarded)
            return;
        // The first path to reach an empty accumulator is taken as it is.
        if (states[destination].IsPlaceholder)
        {
            StateCopy(source, destination);
            return;
        }

        bool inconsistentCodePaths = states[source].inconsistentCodePaths || states[destination].inconsistentCodePaths;
        // Exactly one side having a source means the source was set on some paths only, which
        // counts as inconsistent. Example: if the destination source is null and the incoming
        // source is set, the flag becomes true and the destination takes the incoming source.
        if ((states[destination].source == null) != (states[source].source == null))
        {
            inconsistentCodePaths = true;
        }
        if (states[destination].source == null)
        {
            states[destination].source = states[source].source;
        }
        // The range widens to cover both sides, and any widening marks the paths inconsistent.
        // Example: merging [0,2] into [1,1] gives [0,2] with the flag set, while merging [1,1]
        // into [1,1] leaves the flag clear.
        if (states[source].rangeMin < states[destination].rangeMin)
        {
            states[destination].rangeMin = states[source].rangeMin;
            inconsistentCodePaths = true;
        }
        if (states[source].rangeMax > states[destination].rangeMax)
        {
            states[destination].rangeMax = states[source].rangeMax;
            inconsistentCodePaths = true;
        }
        states[destination].inconsistentCodePaths = inconsistentCodePaths;
    }

    /// <summary>
    /// Source, InconsistentCodePaths, Discarded and the range helpers all act on the top working
    /// state. Each throws LintRuleException when no scope is open.
    /// </summary>
    public Expression Source
    {
        get
        {
            if (stateIndex < 0)
                throw new LintRuleException("unable to get source - LintRuleState[] is empty");

            return states[stateIndex].source;
        }
        set
        {
            if (stateIndex < 0)
                throw new LintRuleException("unable to set source - LintRuleState[] is empty");

            states[stateIndex].source = value;
        }
    }

    public bool InconsistentCodePaths
    {
        get
        {
            if (stateIndex < 0)
                throw new LintRuleException("unable to get inconsistent code paths - LintRuleState[] is empty");

            return states[stateIndex].inconsistentCodePaths;
        }
    }

    public bool Discarded
    {
        get
        {
            if (stateIndex < 0)
                throw new LintRuleException("unable to get discarded - LintRuleState[] is empty");

            return states[stateIndex].discarded;
        }
        set
        {
            if (stateIndex < 0)
                throw new LintRuleException("unable to discard - LintRuleState[] is empty");

            states[stateIndex].discarded = value;
        }
    }

    public void SetRange(short range, bool relative = false)
    {
        if (stateIndex < 0)
            throw new LintRuleException("unable to set range - LintRuleState[] is empty");

        // With relative set, range is added to both current bounds. Example: a state of [1,2] with
        // SetRange(1, true) becomes [2,3].
        short rangeMin = range, rangeMax = range;
        if (relative)
        {
            rangeMin += states[stateIndex].rangeMin;
            rangeMax += states[stateIndex].rangeMax;
        }

        SetRange(rangeMin, rangeMax);
    }

    public void SetRange(short rangeMin, short rangeMax)
    {
        if (stateIndex < 0)
            throw new LintRuleException("unable to set range - LintRuleState[] is empty");

        states[stateIndex].rangeMin = rangeMin;
        states[stateIndex].rangeMax = rangeMax;
    }

    public bool RangeEquals(short expected)
    {
        if (stateIndex < 0)
            throw new LintRuleException("unable to get range - LintRuleState[] is empty");

        short rangeMin = states[stateIndex].rangeMin, rangeMax = states[stateIndex].rangeMax;
        // True only when every path agrees on exactly that value. Example: [2,2] matches 2, but
        // [1,2] matches no value.
        return rangeMin == rangeMax && rangeMin == expected;
    }

    public bool RangeGreaterThan(short expected)
    {
        if (stateIndex < 0)
            throw new LintRuleException("unable to get range - LintRuleState[] is empty");

        short rangeMin = states[stateIndex].rangeMin;
        // Tests the lower bound, so the result is true only when every path is above expected.
        return rangeMin > expected;
    }

    public bool RangeLessThan(short expected)
    {
        if (stateIndex < 0)
            throw new LintRuleException("unable to get range - LintRuleState[] is empty");

        short rangeMax = states[stateIndex].rangeMax;
        // Tests the upper bound, so the result is true only when every path is below expected.
        return rangeMax < expected;
    }

    /// <summary>
    /// Registers handle, normally the accumulator returned by ScopeBegin, as the target of the
    /// requested jumps. A return target also pushes break and continue entries set to -1 unless
    /// those are requested, so a break or continue in a function or script body never merges into
    /// an enclosing loop's target. Pair each call with a JumpEnd that uses the same flags.
    /// </summary>
    public void JumpBegin(int handle, bool @return = false, bool @break = false, bool @continue = false)
    {
        if (stateIndex < 0)
            throw new LintRuleException("handle does not point to a valid state");

        int breakHandle = handle, continueHandle = handle;

        if (@return)
        {
            if (returnIndex + 1 >= BUFFER_SIZE)
                throw new LintRuleException("return stack overflow");

            returnIndex++;
            returnHandles[returnIndex] = handle;
            if (!@break)
            {
                @break = true;
                breakHandle = -1;
            }
            if (!@continue)
            {
                @continue = true;
                continueHandle = -1;
            }
        }
        if (@break)
        {
            if (breakIndex + 1 >= BUFFER_SIZE)
                throw new LintRuleException("break stack overflow");

            breakIndex++;
            breakHandles[breakIndex] = breakHandle;
        }
        if (@continue)
        {
            if (continueIndex + 1 >= BUFFER_SIZE)
                throw new LintRuleException("continue stack overflow");

            continueIndex++;
            continueHandles[continueIndex] = continueHandle;
        }
    }

    public void JumpGoto(bool @return = false, bool @break = false, bool @continue = false)
    {
        if (stateIndex < 0)
            throw new LintRuleException("LintRuleState[] is empty");

        if (@return)
        {
            if (returnIndex >= 0)
            {
                // A -1 entry marks a boundary with no target, so the jump merges nowhere.
                int handle = returnHandles[returnIndex];
                if (handle != -1)
                    StateMerge(stateIndex, handle);
            }
        }
        if (@break)
        {
            if (breakIndex >= 0)
            {
                int handle = breakHandles[breakIndex];
                if (handle != -1)
                    StateMerge(stateIndex, handle);
            }
        }
        if (@continue)
        {
            if (continueIndex >= 0)
            {
                int handle = continueHandles[continueIndex];
                if (handle != -1)
                    StateMerge(stateIndex, handle);
            }
        }

        // The current path ends here whether or not a target existed, so later merges skip it.
        states[stateIndex].discarded = true;
    }

    public void JumpEnd(bool @return = false, bool @break = false, bool @continue = false)
    {
        // A return entry is always pushed together with break and continue entries, so all three
        // are popped.
        if (@return)
        {
            if (returnIndex < 0)
                throw new LintRuleException("return stack underflow");

            returnIndex--;
            @break = true;
            @continue = true;
        }
        if (@break)
        {
            if (breakIndex < 0)
                throw new LintRuleException("break stack underflow");

            breakIndex--;
        }
        if (@continue)
        {
            if (continueIndex < 0)
                throw new LintRuleException("continue stack underflow");

            continueIndex--;
        }
    }

    /// <summary>
    /// Pushes two slots: a placeholder accumulator, whose index is returned as the merge target,
    /// and above it the working state. With inherit set, the working state starts as a copy of the
    /// state current before the call, two slots below; otherwise, or at the outermost level, it
    /// starts cleared. Example: from -1, ScopeBegin(false) gives accumulator 0 and working slot 1,
    /// and a nested ScopeBegin() gives accumulator 2 and working slot 3 copied from 1.
    /// </summary>
    public int ScopeBegin(bool inherit = true)
    {
        if (stateIndex + 2 >= BUFFER_SIZE)
            throw new LintRuleException("LintRuleState[] overflow");

        stateIndex++;
        StatePlaceholder(stateIndex);
        int handle1 = stateIndex;
        stateIndex++;
        if (inherit && stateIndex >= 2)
        {
            StateCopy(stateIndex - 2, stateIndex);
            return handle1;
        }

        StateClear(stateIndex);
        return handle1;
    }

    public void ScopeBranch()
    {
        if (stateIndex < 0)
            throw new LintRuleException("LintRuleState[] underflow");

        // Folds the finished path into the accumulator, then restarts the working state from the
        // pre-scope state, so the next branch sees none of the previous branch's changes.
        StateMerge(stateIndex, stateIndex - 1);
        if (stateIndex >= 2)
        {
            StateCopy(stateIndex - 2, stateIndex);
        }
        else
        {
            StateClear(stateIndex);
        }
    }

    public void ScopeEnd(bool discard = false)
    {
        // Folds the last path into the accumulator, then drops the working slot.
        StateMerge(stateIndex, stateIndex - 1);
        stateIndex--;
        if (stateIndex < 0)
            throw new LintRuleException("LintRuleState[] underflow");

        if (!discard && stateIndex > 0)
        {
            // If the accumulator is still a placeholder, every path jumped away, so the enclosing
            // path is discarded too. Otherwise the merged result replaces the enclosing state.
            // With discard set, or at the outermost level, the result is dropped.
            if (states[stateIndex].IsPlaceholder)
            {
                states[stateIndex - 1].discarded = true;
            }
            else if (!states[stateIndex].discarded)
            {
                StateCopy(stateIndex, stateIndex - 1);
            }
        }
        stateIndex--;
    }

    /// <summary>
    /// Hook for derived rules. It runs once per script or root function, after all paths are merged
    /// into the outer working state and while that state is still on the stack.
    /// </summary>
    protected virtual void LintResult()
    {
    }

    // ------------------------
    // Visitor overrides.
    // ------------------------

    #region Expressions - Expression

    public override int Visit(FunctionExpression expression)
    {
        if (ReferenceEquals(Context.RootExpression, expression))
        {
            // The outer, non-inheriting scope gives LintResult a fresh state to read. The inner
            // scope's accumulator is the return target, so every return and exit merges there
            // together with the path that falls off the end.
            ScopeBegin(false);

            int returnHandle = ScopeBegin();
            JumpBegin(returnHandle, true);

            expression.Body.Accept(this);

            JumpEnd(true);

            ScopeEnd();

            LintResult();

            // Discarding drops the result so it reaches no outer state. The two ScopeEnd calls pop
            // the four slots that the two ScopeBegin calls pushed.
            ScopeEnd(true);

        }

        return 0;
    }

    #endregion Expressions
    // ------------------------
    #region Expressions - Expression - On Map Key

    public override int Visit(NewExpression expression)
    {
        expression.FunctionExpression.Accept(this);
        return 0;
    }

    public override int Visit(DeleteExpression expression)
    {
        expression.Expression.Accept(this);
        return 0;
    }

    public override int Visit(TryCatchFinallyExpression expression)
    {
        // Try and catch are two alternative paths, and finally then runs once on their merged
        // state. A missing catch leaves the second path as the pre-try state.
        ScopeBegin();
        expression.Try.Accept(this);

        ScopeBranch();
        expression.Catch?.Accept(this);

        ScopeEnd();

        expression.Finally?.Accept(this);
        
        return 0;
    }

    public override int Visit(ThrowExpression expression)
    {
        expression.Expression.Accept(this);
        return 0;
    }

    public override int Visit(StructLiteralExpression expression)
    {
        var definitions = expression.Definitions;
        for (int i = definitions.Count, j = 0; j < i; j++)
            definitions[j].Value?.Accept(this);

        return 0;
    }

    public override int Visit(BreakExpression expression)
    {
        JumpGoto(@break: true);
        return 0;
    }

    public override int Visit(ContinueExpression expression)
    {
        JumpGoto(@continue: true);
        return 0;
    }

    public override int Visit(DoUntilExpression expression)
    {
        // The body always runs at least once, so there is no ScopeBranch and no path that skips
        // it. Break and continue both merge into the loop's accumulator.
        int handle1 = ScopeBegin();
        JumpBegin(handle1, false, true, true);

        expression.Body.Accept(this);
        expression.Conditional.Accept(this);

        JumpEnd(false, true, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(ExitExpression expression)
    {
        JumpGoto(@return: true);
        return 0;
    }

    public override int Visit(ForExpression expression)
    {
        // The initializer and first condition are walked outside the loop scope because they run
        // once whatever the body does.
        expression.Initializer?.Accept(this);
        expression.Conditional?.Accept(this);

        int handle = ScopeBegin();
        JumpBegin(handle, false, true, true);

        expression.Body.Accept(this);
        expression.Statement?.Accept(this);

        // Adds the zero-iteration path, whose state is the one from before the loop.
        ScopeBranch();
        JumpEnd(false, true, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(IfExpression expression)
    {
        expression.Conditional.Accept(this);

        //No JumpBegin() here, as "break" inside if is continued into parent
        ScopeBegin();
        expression.Then.Accept(this);

        // An if without else still merges with the path where Then did not run, because
        // ScopeBranch leaves the pre-if state as the second branch.
        ScopeBranch();
        expression.Else?.Accept(this);

        ScopeEnd();
        return 0;
    }

    public override int Visit(RepeatExpression expression)
    {
        expression.Conditional.Accept(this);

        int handle = ScopeBegin();
        JumpBegin(handle, false, true, true);

        expression.Body.Accept(this);

        ScopeBranch();
        JumpEnd(false, true, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(ReturnExpression expression)
    {
        expression.Body?.Accept(this);
        JumpGoto(@return: true);
        return 0;
    }

    public override int Visit(SwitchExpression expression)
    {
        expression.Conditional.Accept(this);

        int handle = ScopeBegin();
        // Only break targets the switch, so a continue still reaches the enclosing loop's entry.
        JumpBegin(handle, false, true);

        bool encounteredDefault = false;
        bool encounteredAtLeastOneCase = false;
        var branches = expression.Branches;
        for (int j = 0; j < branches.Count; j++)
        {
            var branch = branches[j];

            if (!encounteredAtLeastOneCase)
            {
                encounteredAtLeastOneCase = true;
            }
            else
            {
                // Each case body starts from the pre-switch state. Consecutive branches are
                // treated as separate paths, not as fall-through.
                ScopeBranch();
            }

            var conditionals = branch.Conditionals;
            for (int k = 0; k < conditionals.Count; k++)
            {
                var conditional = conditionals[k];

                if (conditional.CaseToken.Type == TokenType.Default)
                {
                    encounteredDefault = true;
                    continue;
                }

                conditional.Expression.Accept(this);
            }
            branch.Body.Accept(this);
        }
        // Without a default no case may match, so an extra path carrying the pre-switch state is
        // added. A switch with no branches adds no path, and its single working state is merged as
        // it is.
        if (encounteredAtLeastOneCase && !encounteredDefault)
        {
            ScopeBranch();
        }

        JumpEnd(false, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(VarExpression expression)
    {
        var declarations = expression.Declarations;
        for (int j = declarations.Count, i = 0; i < j; i++)
            declarations[i].Initializer?.Accept(this);

        return 0;
    }

    public override int Visit(WhileExpression expression)
    {
        expression.Conditional.Accept(this);

        int handle = ScopeBegin();
        JumpBegin(handle, false, true, true);

        expression.Body.Accept(this);

        ScopeBranch();
        JumpEnd(false, true, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(WithExpression expression)
    {
        expression.Capture.Accept(this);

        int handle1 = ScopeBegin();
        JumpBegin(handle1, false, true, true);

        expression.Body.Accept(this);

        ScopeBranch();
        JumpEnd(false, true, true);
        ScopeEnd();
        return 0;
    }

    public override int Visit(EnumExpression expression)
    {
        return 0;
    }

    public override int Visit(EmptyExpression expression)
    {
        return 0;
    }

    #endregion Expressions - Statements

    // ------------------------
    #region Expressions - Expression - Other

    public override int Visit(AccessorExpression expression)
    {
        expression.Left.Accept(this);
        expression.IndexX.Accept(this);
        expression.IndexY?.Accept(this);
        return 0;
    }

    public override int Visit(ArrayExpression expression)
    {
        expression.Left.Accept(this);
        expression.IndexX?.Accept(this);
        expression.IndexY?.Accept(this);
        return 0;
    }

    public override int Visit(ArrayLiteralExpression expression)
    {
        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        return 0;
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        // For the four short-circuit operators, the result is a merge of the path through Right
        // with the path that skips it. Other operators walk both sides on the same path.
        switch (expression.Token.Type)
        {
            case TokenType.NullishCoalesce:
            case TokenType.NullishCoalesceAssign:
            case TokenType.ConditionalAnd:
            case TokenType.ConditionalOr:
                expression.Left.Accept(this);
                //The right side may or may not be evaluated, same as a ternary
                ScopeBegin();
                expression.Right.Accept(this);
                //Finally backtrack since it can also be false
                ScopeBranch();
                // Because ScopeEnd joins the evaluated and skipped paths, a range change or a
                // newly set source inside Right shows up as inconsistent.
                ScopeEnd();
                break;
            default:
                expression.Left.Accept(this);
                expression.Right.Accept(this);
                break;
        }

        return 0;
    }

    public override int Visit(BlockExpression expression)
    {
        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        return 0;
    }

    public override int Visit(BooleanExpression expression)
    {
        return 0;
    }

    public override int Visit(CallExpression expression)
    {
        expression.FunctionExpression.Accept(this);

        var arguments = expression.Arguments;
        for (int i = arguments.Count, j = 0; j < i; j++)
            arguments[j].Accept(this);

        return 0;
    }

    public override int Visit(IdentifierExpression expression)
    {
        return 0;
    }

    public override int Visit(MacroExpression expression)
    {
        return 0;
    }

    public override int Visit(NumberExpression expression)
    {
        return 0;
    }

    public override int Visit(PostfixOperatorExpression expression)
    {
        expression.Left.Accept(this);
        return 0;
    }

    public override int Visit(PrefixOperatorExpression expression)
    {
        expression.Right.Accept(this);
        return 0;
    }

    public override int Visit(ScriptExpression expression)
    {
        // Uses the same scope layout as the root FunctionExpression: an outer scope for LintResult
        // and an inner scope whose accumulator is the return target. Here the outer scope inherits
        // and the last ScopeEnd does not discard. With no scope open beforehand, neither
        // difference has any effect, since the outermost working state starts cleared and its
        // result is never copied.
        ScopeBegin();

        int returnHandle = ScopeBegin();
        JumpBegin(returnHandle, true);

        var expressions = expression.Expressions;
        for (int i = expressions.Count, j = 0; j < i; j++)
            expressions[j].Accept(this);

        JumpEnd(true);

        ScopeEnd();

        LintResult();

        ScopeEnd();
        return 0;
    }

    public override int Visit(StringExpression expression)
    {
        return 0;
    }

    public override int Visit(TernaryExpression expression)
    {
        expression.Conditional?.Accept(this);

        // Then and Else form two paths that ScopeEnd merges, as in IfExpression.
        ScopeBegin();

        expression.Then?.Accept(this);

        ScopeBranch();

        expression.Else?.Accept(this);

        ScopeEnd();
        return 0;
    }

    public override int Visit(EndOfScriptExpression expression)
    {
        return 0;
    }

    #endregion Expressions
}

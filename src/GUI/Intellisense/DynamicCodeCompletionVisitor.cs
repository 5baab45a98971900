/*
 * Walks a parsed GML syntax tree and builds a ranking function for code-completion candidates at
 * the editor cursor. Most Visit overrides descend only into children whose token span contains the
 * cursor. Where a construct implies an expected type, such as an assignment target, a call
 * parameter, a switch case, a return or a with capture, Heuristic is set to a closure from
 * BindRankingHeuristic. Where completion should be suppressed, it is set to a zero-scoring closure
 * instead. Identifier visits return 1 and leave the inferred type in the shared identType field,
 * which callers read straight after Accept. Member access swaps SelfContext and counts nesting in
 * derefStack, so the right-hand identifier resolves against the left-hand type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Feather.Logic;
using static DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;

namespace DalroMex.Feather.GUI.Intellisense;

/// <summary>
/// Return-value convention for every Visit: 1 means identType now holds the visited expression's
/// type, 0 means no type was produced. Heuristic can be assigned by several visits in one walk;
/// later unguarded assignments replace earlier ones.
/// </summary>
internal sealed class DynamicCodeCompletionVisitor : ContextualVisitor
{
    /// <summary>
    /// The context handed to the base constructor; locals and the return type used by return
    /// statements come from its Meta.
    /// </summary>
    private ResourceContext? LocalContext => Context;
    /// <summary>
    /// Settable because the Dot case points it at the left operand's context while the right side
    /// is visited, then restores it.
    /// </summary>
    private ResourceContext SelfContext { get; set; }
    private ResourceContext? OtherContext { get; }
    private ResourceContext? CallingContext { get; }

    /// <summary>
    /// These dictionaries are fetched on each access, so swapping SelfContext changes which
    /// instance and static variables later lookups see.
    /// </summary>
    private Dictionary<string, GmlVariable?> LocalVariables => LocalContext.Meta.LocalVariables;
    [System.Diagnostics.DebuggerDisplay("{Values}")]
    private Dictionary<string, GmlVariable?> InstanceVariables => SelfContext.Meta.InstanceVariables;
    private Dictionary<string, GmlVariable?> StaticVariables => SelfContext.Meta.StaticVariables;

    private bool IsDereferencing => this.derefStack > 0;
    
    /// <summary>
    /// Depth of nested Dot right-hand visits; while above zero, lookups that only make sense
    /// unqualified (constants, functions, enums, locals, assets) are skipped.
    /// </summary>
    private int derefStack = 0;
    /// <summary>
    /// Stays null until some visit binds a ranking.
    /// </summary>
    public RankedCodeCompItem.RankingHeuristic? Heuristic { get; private set; }
    
    private readonly int cursorLine;
    private readonly int cursorColumn;
    private readonly CancellationToken cancelToken;

    /// <summary>
    /// Type of the last expression whose visit returned 1; only meaningful immediately after that
    /// Accept call.
    /// </summary>
    private GmlType? identType = null;
    
    public DynamicCodeCompletionVisitor(ResourceContext context,
                                        ResourceContext? selfContext,
                                        ResourceContext? otherContext,
                                        ResourceContext? callingContext,
                                        int cursorLine, int cursorColumn, CancellationToken cancelToken)
        : base(context)
    {
        // Without a self context the project's global context stands in, so instance and static
        // variable lookups still have a dictionary to read.
        this.SelfContext = selfContext ?? this.Context.Project.Global;
        this.OtherContext = otherContext;
        this.CallingContext = callingContext;
        this.cursorLine = cursorLine;
        this.cursorColumn = cursorColumn;
        this.cancelToken = cancelToken;
    }

    #region Overridden Visitor Functions
    /// <summary>
    /// Visits only top-level expressions containing the cursor. If none does, for example when the
    /// cursor sits on a line after the last statement, the last expression is visited so trailing
    /// input still gets context.
    /// </summary>
    public override int Visit(ScriptExpression expression)
    {
        bool foundExpr = false;
        var expressions = expression.Expressions;
        var count = expressions.Count;
        for (int i = 0; i < count; i++)
        {
            var expr = expressions[i];
            if (IsExpressionInRange(expr))
            {
                foundExpr = true;
                expr.Accept(this);
            }
            // Checked after each statement; returning early keeps whatever Heuristic was bound so
            // far.
            if (cancelToken.IsCancellationRequested)
                return 0;
        }
        if (!foundExpr && count > 0)
            expressions[^1].Accept(this);

        return 0;
    }
    /// <summary>
    /// Cursor on the function name suppresses completion. Inside the parameter parentheses it is
    /// suppressed too, unless the cursor lies in a default-value span from a parameter's '=' to its
    /// comma.
    /// </summary>
    public override int Visit(FunctionExpression expression)
    {
        if (IsTokenPairInRange(expression.Identifier, expression.Identifier))
        {
            // Discard heuristic EVERYTHING here
            Heuristic = BindDiscardHeuristic();
        }
        else if (IsTokenPairInRange(expression.LeftParametersParenToken, expression.RightParametersParenToken))
        {
            bool discardHeuristic = true;
            for (int i = 0; discardHeuristic && i < expression.Parameters.Count; i++)
            {
                var param = expression.Parameters[i];
                var assignmentToken = param.AssignmentToken;
                // The last parameter has no comma, so the closing parenthesis bounds its default
                // value.
                var commaToken = param.CommaToken ?? expression.RightParametersParenToken;
                if (assignmentToken != null && IsTokenPairInRange(assignmentToken, commaToken))
                    discardHeuristic = false;
            }
            if (discardHeuristic)
                Heuristic = BindDiscardHeuristic();
        }

        // The body is walked only when this function is the context's root expression.
        if (this.Context.RootExpression == (Expression)expression)
            expression.Body.Accept(this);

        return 0;
    }
    /// <summary>
    /// Same selection as for scripts, but the fallback to the last statement applies only when the
    /// block itself contains the cursor, so blocks entirely before the cursor are not entered.
    /// </summary>
    public override int Visit(BlockExpression expression)
    {
        bool foundExpr = false;
        var expressions = expression.Expressions;
        var count = expressions.Count;
        for (int i = 0; i < count; i++)
        {
            var expr = expressions[i];
            if (IsExpressionInRange(expr))
            {
                foundExpr = true;
                expr.Accept(this);
            }
            if (cancelToken.IsCancellationRequested)
                return 0;
        }

        if (!foundExpr && count > 0 && IsExpressionInRange(expression))
            expressions[^1].Accept(this);

        return 0;
    }
    
    public override int Visit(SwitchExpression expression)
    {
        // A conditional that yields no type leaves condType null, and BindRankingHeuristic(null)
        // then returns the current Heuristic unchanged. Example: switching on a Real variable and
        // typing after 'case ' ranks Real items higher.
        GmlType? condType = expression.Conditional.Accept(this) == 1 ? identType : null;
        for (int i = 0; i < expression.Branches.Count; i++)
        {
            var branch = expression.Branches[i];
            for (int j = 0; j < branch.Conditionals.Count; j++)
            {
                var condition = branch.Conditionals[j];
                if (condition.CaseToken.Type != TokenType.Default)
                {
                    condition.Expression.Accept(this);
                    if (IsTokenPairInRange(condition.CaseToken, condition.Expression?.EndToken))
                        Heuristic = BindRankingHeuristic(condType);
                }
            }
            // Bodies are visited after the case checks, so a ranking bound inside a body replaces
            // one from its case labels.
            branch.Body.Accept(this);
        }
        return 0;
    }

    public override int Visit(RepeatExpression expression)
    {
        expression.Conditional.Accept(this);
        expression.Body.Accept(this);
        // A repeat count is numeric, so Real is the expected type; this check runs after the body
        // and only applies when the cursor is in the count.
        if (IsExpressionInRange(expression.Conditional))
            Heuristic = BindRankingHeuristic(GmlType.Real);
        return 0;
    }

    public override int Visit(ReturnExpression expression)
    {
        expression.Body?.Accept(this);
        // Set whenever this statement is visited, wherever the cursor is in it; a null return type
        // keeps the existing Heuristic.
        Heuristic = BindRankingHeuristic(this.LocalContext!.Meta.ReturnType);
        return 0;
    }

    public override int Visit(WithExpression expression)
    {
        expression.Capture.Accept(this);
        // Applies with the cursor in the capture or anywhere outside the body, such as between the
        // keyword and the body; visiting the body afterwards lets its own bindings win.
        if (IsExpressionInRange(expression.Capture) || !IsExpressionInRange(expression.Body))
            Heuristic = BindRankingHeuristic(GmlType.ObjectAsset);
        expression.Body.Accept(this);
        return 0;
    }

    public override int Visit(VarExpression expression)
    {
        // A 'var' with no declarations yet means a new name is being typed, so suggestions are
        // suppressed.
        if (IsExpressionInRange(expression) && expression.Declarations.Count == 0)
            Heuristic = BindDiscardHeuristic();
        var declarations = expression.Declarations;
        var len = declarations.Count;
        // Only initializers are visited, so the cursor inside '= ...' still gets context.
        for (int i = 0; i != len; ++i)
            declarations[i].Initializer?.Accept(this);
        return 0;
    }

    public override int Visit(PostfixOperatorExpression expression)
    {
        _ = expression.Left.Accept(this);
        // Increment and decrement need a number; the null check keeps any more specific ranking
        // bound while visiting the operand.
        if (Heuristic == null && IsExpressionInRange(expression.Left))
            Heuristic = BindRankingHeuristic(GmlType.Real);
        return 0;
    }
    
    public override int Visit(PrefixOperatorExpression expression)
    {
        _ = expression.Right.Accept(this);
        // Same rule as the postfix case, applied to the operand on the right.
        if (Heuristic == null && IsExpressionInRange(expression.Right))
            Heuristic = BindRankingHeuristic(GmlType.Real);
        return 0;
    }

    public override int Visit(EnumExpression expression)
    {
        // Inside an enum declaration no completion applies.
        if (Heuristic == null && IsExpressionInRange(expression))
            Heuristic = BindDiscardHeuristic();
        return 0;
    }
    
    public override int Visit(CallExpression expression)
    {
        IList<GmlCompositeType?>? paramTypes;
        bool hasVarargs = false;

        // The callee is visited first to learn its type. If it yields none, the call is typed
        // Undefined and its arguments are never visited.
        var baseType = expression.FunctionExpression.Accept(this) == 1 ? identType : null;
        if (baseType == null)
        {
            identType = GmlType.Undefined;
            return 1;
        }
        // Parameter types come from one of four sources: a user function or script context's
        // metadata, the built-in spec, an extension function, or nothing (null with varargs).
        if ((baseType.Type == eGmlType.Function || baseType == GmlType.ScriptAsset) && baseType.Context != null)
        {
            var meta = baseType.Context.Meta;
            paramTypes = new GmlCompositeType[meta.Parameters.Count];
            for (int i = 0; i < meta.Parameters.Count; i++)
            {
                var p = meta.Parameters[i];
                paramTypes[i] = p.Type;
                hasVarargs |= p.IsVarArg;
            }
            _ = meta.ReturnType;
        }
        else if (baseType.Type == eGmlType.Function && baseType.Specifier != null)
        {
            if (Spec.TryGetFunction(baseType.Specifier, out var fn))
            {
                paramTypes = new GmlCompositeType[fn.Parameters.Count];
                for (int i = 0; i < fn.Parameters.Count; i++)
                {
                    var p = fn.Parameters[i];
                    paramTypes[i] = p.ToRuntimeType();
                }
                // A MaxArguments of -1 marks a built-in accepting any number of arguments.
                hasVarargs = fn.MaxArguments == -1;
                _ = fn.GetReturnRuntimeType();
            }
            else if (this.Context.Project.ExtensionFunctions.TryGetValue(baseType.Specifier, out var xm))
            {
                if (xm.Documentation == null)
                    hasVarargs = xm.IsVarArg;
                else
                    hasVarargs = true; // Not like it matters since we're not typechecking right now
                paramTypes = new GmlCompositeType[xm.Parameters.Count];
                for (int i = 0; i < xm.Parameters.Count; i++)
                {
                    var p = xm.Parameters[i];
                    paramTypes[i] = p;
                }
                _ = xm.ReturnType;
            }
            else
            {
                paramTypes = null;
                hasVarargs = true;
            }
        }
        else if (baseType.Type == eGmlType.Any || baseType.Type == eGmlType.Function)
        {
            paramTypes = null;
            hasVarargs = true;
        }
        else if (baseType.Type == eGmlType.Real || baseType.Type == eGmlType.ArgumentIdentity || baseType.Type == default)
        {
            paramTypes = null;
            hasVarargs = true;
        }
        else
        {
            // Any other callee type is not callable here; the call is typed Undefined and its
            // arguments are skipped.
            this.identType = GmlType.Undefined;
            return 1;
        }
        
        var arguments = expression.Arguments;
        var len = arguments.Count;
        // An empty argument list with the cursor anywhere from the call token to its end token
        // ranks by the first parameter's type.
        if (len == 0 && Heuristic == null && paramTypes != null && paramTypes.Count > 0 && IsTokenPairInRange(expression.Token, expression.EndToken))
            Heuristic = BindRankingHeuristic(paramTypes[0]);
        else
        {
            // Not sure if this logic is exactly right, it should *work*, but... nothing else in the visitors really tries to bind speculative hints like this
            var paramHeuristic = this.Heuristic;
            // paramHeuristic starts from the current Heuristic, so only the first argument
            // containing the cursor binds one. Arguments past the known parameters use Any.
            // Example: f(1, x) with parameters (Real, String) and the cursor on x binds String.
            for (int i = 0; i < len; i++)
            {
                if (paramHeuristic == null && paramTypes != null && IsExpressionInRange(arguments[i]))
                {
                    paramHeuristic = BindRankingHeuristic(i < paramTypes.Count ? paramTypes[i] : GmlCompositeType.Any);
                }
                arguments[i].Accept(this);
            }
            // Arguments are visited after the binding, so a ranking set by a nested call inside
            // the argument keeps priority.
            Heuristic ??= paramHeuristic;
        }
        // A successful call returns 0, so enclosing expressions receive no type from it.
        return 0;
    }
    
    public override int Visit(BinaryOperatorExpression expression)
    {
        switch (expression.Operator)
        {
            case TokenType.Assign:
            case TokenType.AddAssign:
            case TokenType.SubAssign:
            case TokenType.MulAssign:
            case TokenType.DivAssign:
            case TokenType.ModAssign:
            case TokenType.BitLeftShiftAssign:
            case TokenType.BitRightShiftAssign:
            case TokenType.NullishCoalesceAssign:
            case TokenType.BitOrAssign:
            case TokenType.BitAndAssign:
            case TokenType.BitXorAssign:
            case TokenType.Add:
            case TokenType.Subtract:
            case TokenType.Multiply:
            case TokenType.Divide:
            case TokenType.Modulo:
            case TokenType.BitLeftShift:
            case TokenType.BitRightShift:
            case TokenType.NullishCoalesce:
            case TokenType.BitAnd:
            case TokenType.BitOr:
            case TokenType.BitXor:
            case TokenType.EqualTo:
            case TokenType.NotEqualTo:
            case TokenType.GreaterThan:
            case TokenType.GreaterThanOrEqual:
            case TokenType.LesserThan:
            case TokenType.LesserThanOrEqual:
                {
                    var ltType = expression.Left.Accept(this) == 1 ? identType : null;
                    var rtType = expression.Right.Accept(this) == 1 ? identType : null;
                    // Example: typing after 'x = ' where x is Real ranks Real candidates first. A
                    // struct literal on the right is skipped because it binds its own ranking.
                    if (ltType != null && expression.Right is not StructLiteralExpression && IsExpressionInRange(expression))
                        Heuristic = BindRankingHeuristic(ltType);
                    break;
                }
            case TokenType.Dot:
                {
                    var leftType = expression.Left.Accept(this) == 1 ? identType : null;
        
                    // The right side is visited under the left side's context when that context is
                    // known or the right side is not a bare identifier. Otherwise, such as 'a.b'
                    // with an untyped 'a', the result is Any.
                    if (leftType?.Context != null || expression.Right is not IdentifierExpression)
                    {
                        derefStack++;
                        var oldSelf = this.SelfContext;
                        this.SelfContext = leftType?.Context ?? this.SelfContext;
                        identType = expression.Right.Accept(this) == 1 ? identType : null;
                        this.SelfContext = oldSelf;
                        derefStack--;
                    }
                    else
                        identType = GmlType.Any;
                    // Returning 1 lets chains such as 'a.b.c' feed each link's type into the next
                    // Dot.
                    return 1;
                }
            // Every operator not listed above throws.
            default: throw new InvalidOperationException($"INTERNAL FEATHER ERROR -- BINOP {expression.Token} NOT IMPLEMENTED");
        }
        return 0;
    }

    public override int Visit(IdentifierExpression expression)
    {
        // Lookup order is built-in variables, built-in constants, built-in functions, user
        // functions, built-in enums, user enums, locals, self instance then static variables, the
        // calling context's variables, global locals, assets, extensions, then a fallback. The
        // first match wins.
        if (Spec.IsVariableVisibleIn(expression.Value, SelfContext, LocalContext) && Spec.TryGetVariable(expression.Value, out var varDef))
        {
            if (Spec.IsArgumentLiteral(expression.Value))
            {
                // Argument literals are registered as parameters of the current context; when a
                // parameter entry comes back, its type is used.
                var paramIndex = Context.Meta.AddParameter(expression.Token);
                if (paramIndex != null)
                {
                    identType = paramIndex.Type.AsSingleOrDefault(GmlType.Any);
                    return 1;
                }
            }
            // 'id' is typed as an instance of the self object if there is one, else of the calling
            // object.
            if (expression.Value == "id" && SelfContext.Type == ContextType.Object)
                identType = new GmlType(eGmlType.Id, "Instance", SelfContext);
            else if (expression.Value == "id" && CallingContext?.Type == ContextType.Object)
                identType = new GmlType(eGmlType.Id, "Instance", CallingContext);
            else
                identType = varDef.ToRuntimeType();
        }
        else if (!IsDereferencing && Spec.TryGetConstant(expression.Value, out var constDef))
        {
            if (expression.Value == "self")
            {
                if (this.SelfContext.Type == ContextType.Function)
                {
                    // Inside a non-constructor function, 'self' is judged by the parent context: a
                    // constructor parent gives that struct type, an event parent an instance,
                    // anything else a plain struct.
                    var retTy = this.SelfContext.Meta.IsConstructor ? this.SelfContext : this.SelfContext.ParentContext!;
                    if (retTy.Meta.IsConstructor)
                        identType = new GmlType(eGmlType.Struct, retTy.Name, retTy);
                    else if (retTy.Type == ContextType.Event)
                        identType = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
                    else
                        identType = (GmlType)eGmlType.Struct;
                }
                else if (this.SelfContext.Type == ContextType.Struct)
                    identType = new GmlType(eGmlType.Struct, this.SelfContext.Name, this.SelfContext);
                else
                    identType = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
            }
            else if (expression.Value == "other")
                identType = new GmlType(eGmlType.Id, "Instance", this.OtherContext!);
            else if (expression.Value == "global")
                identType = new GmlType(eGmlType.Struct, Context.Project.Global);
            else
                identType = constDef.ToRuntimeType();
        }
        else if (!IsDereferencing && Spec.TryGetFunction(expression.Value, out var _))
        {
            identType = new GmlType(eGmlType.Function, expression.Value);
        }
        else if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var userFunction))
        {
            identType = new GmlType(eGmlType.Function, userFunction);
        }
        else if (!IsDereferencing && Spec.TryGetEnumeration(expression.Value, out var enumDef))
        {
            identType = enumDef.ToGmlType(Context);
        }
        else if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var userEnum))
        {
            identType = new GmlType(eGmlType.Struct, userEnum);
        }
        else if (!IsDereferencing && this.LocalVariables.TryGetValue(expression.Value, out var inearVar))
        {
            identType = inearVar.Type;
        }
        else if (this.InstanceVariables.TryGetValue(expression.Value, out inearVar))
        {
            identType = inearVar.Type;
        }
        else if ((!IsDereferencing || IsDereferencing && this.SelfContext?.Type is ContextType.Object or ContextType.Event or ContextType.Struct) && this.StaticVariables.TryGetValue(expression.Value, out inearVar))
        {
            identType = inearVar.Type;
        }
        else if ((!IsDereferencing || IsDereferencing && this.CallingContext?.Type is ContextType.Object or ContextType.Event or ContextType.Struct) && this.CallingContext != null && this.CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out inearVar))
        {
            identType = inearVar.Type;
        }
        else if (this.CallingContext != null && this.CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out inearVar))
        {
            identType = inearVar.Type;
        }
        else if (!IsDereferencing && this.Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out var globalLocalVar))
        {
            identType = globalLocalVar.Type;
        }
        else
        {
            if (!IsDereferencing && ProjectAssetCache.TryGetValue(expression.Value, out var rb))
            {
                GmlType? assetType;
                // A room instance resolves to an instance of its object. Extensions yield null and
                // fall through to the extension checks below. Objects and other resources resolve
                // through the project's contexts.
                if (rb is GMRInstance instance)
                {
                    Context.Project.Contexts.TryGetObject(instance.objectId, out var ctx);
                    assetType = new GmlType(eGmlType.Id, "Instance", ctx!);
                }
                else if (rb.GetType() != typeof(GMExtension))
                {
                    ResourceContext ctx;
                    if (rb.GetType() == typeof(GMObject))
                    {
                        Context.Project.Contexts.TryGetObject(rb, out ctx);
                    }
                    else
                    {
                        ctx = Context.Project.Contexts[rb];
                    }

                    assetType = new GmlType(eGmlType.Asset, rb.resourceType, ctx);
                }
                else
                    assetType = null;
                if (assetType != null)
                {
                    identType = assetType;
                    return 1;
                }
            }
            if (!IsDereferencing && Context.Project.ExtensionConstants.TryGetValue(expression.Value, out var _))
            {
                identType = GmlType.Any;
            }
            else if (!IsDereferencing && Context.Project.ExtensionFunctions.ContainsKey(expression.Value))
            {
                identType = new GmlType(eGmlType.Function, expression.Value);
            }
            else
            { // Lol, variables created at runtime are fine, unless we're in an anon function context.
                // Unmatched names become ArgumentIdentity when a function context has no caller or
                // self is global, otherwise Undefined.
                bool isOrphan = (Context.Type == ContextType.Function && CallingContext == null) || SelfContext == Context.Project.Global;
                // if !isOrphan, we're in an anon function, so it's probably typical for these to be runtime-set variables that shouldn't technically be accessing `self`'s members.
                identType = isOrphan ? GmlType.ArgumentIdentity : GmlType.Undefined;
            }
        }
        return 1;
    }

    public override int Visit(ScopedIdentifierExpression expression)
    {
        // Before or on the scope token, only project assets are ranked and everything else scores
        // 0. After it, only items from the package whose serialised id matches the expression's
        // package id are ranked.
        if (IsTokenPairInRange(expression.Token, expression.IdentifierScopeToken ?? expression.EndToken))
        {
            Heuristic = new RankedCodeCompItem.RankingHeuristic((item, candidate, history)
                => item.Type != GmlType.ProjectAsset
                        ? 0
                        : RankedCodeCompItem.StandardHeuristic(item, candidate, history));
        }
        else if (IsTokenPairInRange(expression.IdentifierScopeToken, expression.EndToken))
        {
            Heuristic = new RankedCodeCompItem.RankingHeuristic((item, candidate, history)
                => item.GMProject != null && item.GMProject.PackageIdAndVersion.Serialisation == expression.PackageIdAndVersion.Serialisation
                        ? RankedCodeCompItem.StandardHeuristic(item, candidate, history)
                        : 0);
        }
        else
            return 1;
        return 1;
    }
    
    public override int Visit(StructLiteralExpression expression)
    {
        // Outside the literal, the base visit handles it.
        if (!IsExpressionInRange(expression))
            return base.Visit(expression); // the cursor is not inside of the struct at all, do nothing

        bool discardHeuristic = false;
        var defs = expression.Definitions;
        var len = defs.Count;
        for (int i = 0; i < len; i++)
        {
            var def = defs[i];
            if (!discardHeuristic)
            {
                if (IsExpressionInRange(def.Value))
                {
                    // The cursor in a value whose definition has no colon suppresses suggestions;
                    // with a colon, the value's own visit decides the ranking.
                    if (def.Colon == null)
                        Heuristic = BindDiscardHeuristic();
                    discardHeuristic = true;
                }
                else
                {
                    var keyToken = def.KeyToken;
                    // A definition without a comma is bounded by the end of its value.
                    var commaToken = def.Comma ?? def.Value?.EndToken ?? def.Comma;
                    if (IsTokenPairInRange(keyToken, commaToken))
                    {
                        Heuristic = BindDiscardHeuristic();
                        discardHeuristic = true;
                    }
                }
            }
            def.Value?.Accept(this);
        }
        // The cursor inside the braces but in no definition, such as after the last comma, also
        // suppresses suggestions.
        if (!discardHeuristic)
            Heuristic = BindDiscardHeuristic();
        return 0;
    }
    #endregion

    #region Misc
    /// <summary>
    /// A composite type scores an item at the best of its member types. A null target returns the
    /// current Heuristic, so callers can assign the result without losing an earlier binding.
    /// </summary>
    private RankedCodeCompItem.RankingHeuristic? BindRankingHeuristic(GmlCompositeType? targetType)
    {
        if (targetType == null)
            return Heuristic;
        return (item, candidate, history) =>
        {
            var max = 0;
            for (int i = 0; i < targetType!.Types.Count; i++)
            {
                var ty = targetType!.Types[i];
                var result = BindRankingHeuristic(ty).Invoke(item, candidate, history);
                max = Math.Max(max, result);
            }
            return max;
        };
    }
    /// <summary>
    /// Items longer than typed text and exact name matches short-circuit. Otherwise the result is
    /// (kind boost + type boost × 100) × 1000 + standard score. Example: a local Real variable for
    /// a Real target with a standard score of 500 gives (10 + 200) × 1000 + 500 = 210500. A
    /// function with an unrelated type gives 4 × 1000 + 500 = 4500, so type match outweighs kind.
    /// </summary>
    private RankedCodeCompItem.RankingHeuristic? BindRankingHeuristic(GmlType? targetType)
    {
        if (targetType == null)
            return Heuristic;
        return (item, candidate, history) =>
        {
            if (candidate.Length > item.Name.Length)
                return 0;
            if (item.Name == candidate)
                return 214748363;

            int kindOrderBoost = item.Kind switch
            {
                FeatherCompletionItemKind.LocalVariable => 10,
                FeatherCompletionItemKind.InstanceVariable => 8,
                FeatherCompletionItemKind.GlobalVariable => 7,
                FeatherCompletionItemKind.BuiltinVariable => 6,
                FeatherCompletionItemKind.BuiltinConstant => 5,
                FeatherCompletionItemKind.Function => 4,
                FeatherCompletionItemKind.Keyword => 3,
                FeatherCompletionItemKind.Asset => 2,
                FeatherCompletionItemKind.Enum => 1,
                _ => 0
            };

            if (targetType.Type == eGmlType.Constant && targetType == item.Type)
                kindOrderBoost = 11; // Uhhh... I don't understand this code. This is just a hack.

            int typeOrderBoost = 0;
            // Untyped items get a small boost, the same as promotable types; exact asset matches
            // rank highest.
            if (item.Type == null)
                typeOrderBoost = 1;
            else if (item.Kind == FeatherCompletionItemKind.Asset && targetType == item.Type)
                typeOrderBoost = 4;
            else if (targetType == item.Type)
                typeOrderBoost = 2;
            else if (GmlType.IsPromotable(targetType, item.Type))
                typeOrderBoost = 1;

            var result = RankedCodeCompItem.StandardHeuristic(item, candidate, history);
            // A zero standard score means no textual match, and it stays zero regardless of
            // boosts.
            if (result == 0)
                return 0;

            // Standard scores above this threshold are halved before the boosts are added.
            if (result > 107374181)
                result /= 2;

            // Create a large number to rank courser matches
            return (kindOrderBoost + typeOrderBoost * 100) * 1000 + result;
        };
    }
    
    private static RankedCodeCompItem.RankingHeuristic BindDiscardHeuristic()
    {
        // Scores every item 0, which suppresses suggestions.
        return (_, _, _) => 0;
    }
    
    
    /// <summary>
    /// Null expressions are never in range.
    /// </summary>
    private bool IsExpressionInRange(Expression? expr)
    {
        if (expr == null)
            return false;
        return IsTokenPairInRange(expr.StartToken, expr.EndToken);
    }
    private bool IsTokenPairInRange(Token? startToken, Token? endToken)
    {
        if (startToken == null || endToken == null)
            return false;
        // Example: an end token "foo" at column 5 gives 5 + 3 = 8, so a cursor at column 8, just
        // after the token, still counts. A token with no text counts as length 1. Spans over
        // several lines are compared by line first.
        return (startToken.Line == this.cursorLine && startToken.Column <= this.cursorColumn || startToken.Line < this.cursorLine)
            && (endToken.Line == this.cursorLine && endToken.Column + (endToken.Value?.Length ?? 1) >= this.cursorColumn || endToken.Line > this.cursorLine);
    }
    #endregion
}

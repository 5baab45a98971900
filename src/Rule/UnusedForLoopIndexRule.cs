/*
 * Reports `for` loops whose index variable is never read (rule GM2004) and offers to turn them
 * into `repeat`. While a for-initializer is visited, every name assigned with `=` or declared with
 * `var` is recorded in trackedIndices against that for's token. The name is also added to
 * ignoredIdentifiers, so reads in the condition and step don't count. That set is cleared before
 * the body, so a read in the body or anywhere later in the script marks the index used. Reads
 * inside `&&` or `||` conditions also count. After the whole script is visited, each unused index
 * raises a message and a quick fix.
 */
using System;
using System.Collections.Generic;
using Feather.Logic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
// GM2004
internal sealed class UnusedForLoopIndexRule : ContextualVisitor
{
    /// <summary>
    /// True only while a for-initializer is visited; names assigned or declared then become tracked
    /// indices.
    /// </summary>
    private bool trackIdentifiers;
    private bool inForConditional;
    /// <summary>
    /// Set while the operands of an `&amp;&amp;` or `||` in a for condition are visited; reads
    /// there count as uses even for ignored names.
    /// </summary>
    private bool inCompoundCondition;
    private Token lastForStatementToken;
    private readonly HashSet<string> ignoredIdentifiers;
    /// <summary>
    /// Keyed by name with TryAdd, so a name reused by a later for loop keeps the first loop's
    /// token, and a read anywhere marks that one entry used.
    /// </summary>
    private readonly Dictionary<string, TrackedIndex> trackedIndices;

	public UnusedForLoopIndexRule(ResourceContext context)
		: base(context)
    {
        trackIdentifiers = false;
        inForConditional = false;
        lastForStatementToken = null;
        ignoredIdentifiers = new HashSet<string>();
        trackedIndices = new Dictionary<string, TrackedIndex>();
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2004 == LintType.Ignore)
        {
            return 0;
        }

        // Reporting waits until the whole script has been visited so later reads can still mark an
        // index used.
        base.Visit(expression);
        foreach (var trackedIndex in trackedIndices.Values)
        {
            if (trackedIndex.Used)
            {
                continue;
            }

            Context.RaiseLintMessage(trackedIndex.AssociatedStatement, "GM2004");
            Context.RaiseQuickFix(trackedIndex.AssociatedStatement, "Change 'for' statement to 'repeat' statement",
                () =>
                {
                    RewriteEngine.Stage(new Rewriter(trackedIndex.AssociatedStatement), Context).Commit();
                });
        }

        return 0;
    }

	public override int Visit(ForExpression expression)
    {
        // Read only while the initializer is visited; a for nested in the body overwrites it only
        // after this loop's initializer has been handled.
        lastForStatementToken = expression.Token;
        trackIdentifiers = true;
        if (expression.Initializer is not null)
        {
            expression.Initializer.Accept(this);
        }
        trackIdentifiers = false;

        inForConditional = true;
        if (expression.Conditional is not null)
        {
            expression.Conditional.Accept(this);
        }
        inForConditional = false;
        
        if (expression.Statement is not null)
        {
            expression.Statement.Accept(this);
        }

        // Clearing before the body makes reads there count: in `for (var i = 0; i < 10; i++) {
        // show(i); }` the `i` in the body marks it used, while `i < 10` and `i++` did not.
        ignoredIdentifiers.Clear();
        expression.Body.Accept(this);
        
        return 0;
    }

	public override int Visit(BinaryOperatorExpression expression)
    {
        // Checked before trackIdentifiers, so compound conditions are handled the same whatever
        // the tracking state.
        if (inForConditional && (
            expression.Operator == TokenType.ConditionalAnd ||
            expression.Operator == TokenType.ConditionalOr))
        {
            inCompoundCondition = true;
            base.Visit(expression);
            inCompoundCondition = false;
            return 0;
        }
        
        if (!trackIdentifiers)
        {
            return base.Visit(expression);
        }
        
        if (expression.Operator == TokenType.Assign &&
            expression.Left is IdentifierExpression leftIdentifier)
        {
            // Any `=` to an identifier in the initializer is tracked, with or without `var`.
            trackedIndices.TryAdd(leftIdentifier.Value, new TrackedIndex(lastForStatementToken));
            ignoredIdentifiers.Add(leftIdentifier.Value);
        }

        return base.Visit(expression);
    }

    public override int Visit(VarExpression expression)
    {
        for (var i = 0; i < expression.Declarations.Count; i++)
        {
            var declaration = expression.Declarations[i];
            if (trackIdentifiers)
            {
                trackedIndices.TryAdd(declaration.Name, new TrackedIndex(lastForStatementToken));
                ignoredIdentifiers.Add(declaration.Name);
            }

            if (declaration.Initializer is not null)
            {
                declaration.Initializer.Accept(this);
            }
        }
        
        return 0;
    }

	public override int Visit(IdentifierExpression expression)
    {
        // A read counts unless the name is currently ignored, and inside a compound condition it
        // counts regardless.
        if (inCompoundCondition || !ignoredIdentifiers.Contains(expression.Value))
        {
            if (trackedIndices.TryGetValue(expression.Value, out var variable))
            {
                variable.Used = true;
            }
        }

        return base.Visit(expression);
    }
    
    /// <summary>
    /// Per tracked name: the for token to report at and whether any counted read was seen.
    /// </summary>
    private sealed class TrackedIndex
    {
        public Token AssociatedStatement { get; private set; }
        public bool Used { get; set; }
        
        public TrackedIndex(Token associatedStatement)
        {
            AssociatedStatement = associatedStatement;
            Used = false;
        }
    }
    
    private sealed class Rewriter : RewriteVisitor
    {
        private readonly Token targetToken;

        public Rewriter(Token targetToken)
        {
            #region Contract

            if (targetToken is null)
            {
                throw new ArgumentNullException(nameof(targetToken));
            }

            #endregion

            this.targetToken = targetToken;
        }

        public override Expression Visit(ForExpression expression)
        {
            // Only the for loop whose token equals the reported one is rewritten; others pass
            // through the base visitor.
            if (!Equals(expression.Token, targetToken))
            {
                return base.Visit(expression);
            }
            
            // We only support simple conditionals with just one variable inside them, which is the variable we need to
            // remove. 
            // If the conditional is a more "complex" expression such as a || b, we do not remove the variable
            // from the AST. 
            var conditionalExpression = expression.Conditional;
            // For a binary condition only its right operand is kept: `for (var i = 0; i < 10;
            // i++)` becomes `repeat (10)`. Any other condition is used as is.
            if (conditionalExpression is BinaryOperatorExpression binaryOperatorExpression)
            {
                conditionalExpression = binaryOperatorExpression.Right;
            }
            
            // The doubled braces in the interpolated string produce literal `{NewConditional}` and
            // `{Body}` placeholders; the dictionary fills only NewConditional, and the initializer
            // and step are not carried over.
            var repeatExpression = AstBuilder.BuildFrom($"repeat ({{NewConditional}}){{Body}}", expression, new Dictionary<string, Expression>()
            {
                {"NewConditional", conditionalExpression},
            });
            
            return repeatExpression;
        }
    }
}

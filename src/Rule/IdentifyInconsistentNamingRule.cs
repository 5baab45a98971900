/*
 * Walks a script's syntax tree and checks each declared or referenced name against a naming rule
 * chosen from what the name resolves to. The names checked are variable declarations, identifiers,
 * enum names and members, root function parameters, nested function names and macro names. A name
 * that fails its rule gets lint message GM2017 and a quick fix that renames it to the rule's
 * suggested form. Two fields carry state between visits: the enum and dot-access visitors set them
 * before visiting members and reset them afterwards. ResolveRuleFor reads both to pick the rule,
 * and MarkIfViolating reads identifierContext to pick the rename scope.
 */
using System;
using Feather.Logic;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML;
using static DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class IdentifyInconsistentNamingRule : ContextualVisitor
{
    /// <summary>
    /// Name of the enum whose members are being visited; while it is non-null, ResolveRuleFor
    /// returns the enum-member rule, or no rule if the enum is a built-in enumeration.
    /// </summary>
    private string? currentEnumClass;
    /// <summary>
    /// Scope that a flagged name belongs to when it differs from Context, such as a project enum or
    /// the global scope; null means Context. While it is set, a name can never resolve to the
    /// local-variable rule.
    /// </summary>
    private ResourceContext? identifierContext;

    public IdentifyInconsistentNamingRule(ResourceContext context)
        : base(context)
    {
        currentEnumClass = null;
        identifierContext = null;
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2017 == LintType.Ignore)
            return 0;

        return base.Visit(expression);
    }

    /// <summary>
    /// Each declared name is checked before its initializer is visited, so names used in
    /// initializers are checked too; the base visitor is not called.
    /// </summary>
    public override int Visit(VarExpression expression)
    {
        for (int i = 0; i < expression.Declarations.Count; i++)
        {
            var decl = expression.Declarations[i];
            MarkIfViolating(decl.Token);
            decl.Initializer?.Accept(this);
        }

        return 0;
    }

    public override int Visit(IdentifierExpression expression)
    {
        MarkIfViolating(expression.Token);
        return base.Visit(expression);
    }

    /// <summary>
    /// The enum name is checked before currentEnumClass is set, so it resolves to the enum rule
    /// rather than the enum-member rule.
    /// </summary>
    public override int Visit(EnumExpression expression)
    {
        // Enums
        MarkIfViolating(expression.NameToken);

        currentEnumClass = expression.Name;
        var oldContext = identifierContext;
        // identifierContext switches only when the project defines this enum, so renamed members
        // are scoped to the enum's own context.
        if (currentEnumClass != null && Context.Project.Enums.TryGetValue(currentEnumClass, out var context))
        {
            identifierContext = context;
        }
        for (int i = 0; i < expression.Declarations.Count; i++)
        {
            var decl = expression.Declarations[i];
            MarkIfViolating(decl.IdentifierToken);
        }
        // The previous scope is restored, but currentEnumClass is reset to null rather than to an
        // earlier value.
        identifierContext = oldContext;
        currentEnumClass = null;

        return 0;
    }

    public override int Visit(FunctionExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM2017 == LintType.Ignore)
            return 0;

        // Only the context's root function has its parameters and body checked; a nested function
        // expression only has its name token checked, and its body is not visited here.
        if (Context.RootExpression == expression)
        {
            // Params
            for (int i = 0; i < expression.Parameters.Count; i++)
            {
                var param = expression.Parameters[i];
                MarkIfViolating(param.Token);
            }

            // Body
            expression.Body.Accept(this);
        }
        else
        {
            MarkIfViolating(expression.Identifier);
        }

        return 0;
    }

    /// <summary>
    /// Only the arguments are visited, so the called function's own name token is never checked by
    /// this visitor.
    /// </summary>
    public override int Visit(CallExpression expression)
    {
        for (int i = 0; i < expression.Arguments.Count; i++)
        {
            expression.Arguments[i].Accept(this);
        }

        return 0;
    }

    public override int Visit(BinaryOperatorExpression expression)
    {
        if (expression.Operator == TokenType.Dot)
        {
            if (expression.Left is IdentifierExpression { Value: var v })
            {
                // enumContext stays null when only a built-in enumeration matched. For example,
                // with a project enum Color, Color.red checks Color under the enum rule and then
                // red under the enum-member rule, scoped to the enum's context.
                if (Context.Project.Enums.TryGetValue(v, out var enumContext) || Spec.TryGetEnumeration(v, out var _))
                {
                    // This is enum-related or very likely to be.
                    expression.Left.Accept(this);

                    var old = identifierContext;
                    if (enumContext is not null)
                    {
                        identifierContext = enumContext;
                    }
                    currentEnumClass = v;
                    expression.Right.Accept(this);
                    currentEnumClass = null;
                    identifierContext = old;

                    return 0;
                }

                // For global.score, score is checked with the project's global context as its
                // rename scope; identifierContext is then reset to null rather than to its
                // previous value.
                if (v == "global")
                {
                    expression.Left.Accept(this);

                    identifierContext = Context.Project.Global;
                    expression.Right.Accept(this);
                    identifierContext = null;

                    return 0;
                }
            }
        }

        return base.Visit(expression);
    }

    public override int Visit(MacroExpression expression)
    {
        // Macro Definitions
        MarkIfViolating(expression.NameToken);
        return 0;
    }

    /// <summary>
    /// A name is skipped when it is empty or built in, blocked in settings, has no rule, or already
    /// passes its rule. A message is raised only when the suggested fix differs from the current
    /// name, because otherwise no rename is possible.
    /// </summary>
    private void MarkIfViolating(Token? token)
    {
        string? oldIdent = token?.Value;
        if (string.IsNullOrEmpty(oldIdent) || Spec.IsBuiltInIdentifier(oldIdent))
            return;

        if (FeatherRuntime.Settings.NamingRule.IsNameBlocked(oldIdent))
            return;

        var rule = ResolveRuleFor(token!);
        if (rule is null)
            return;

        if (rule.Validate(oldIdent))
            return;

        string newIdent = rule.FixIdentConformity(oldIdent);

        // The scope is captured before the quick-fix lambda is built, so the rename uses the scope
        // active during this check even after the visitors have restored identifierContext.
        var oldContext = identifierContext ?? Context;

        if (newIdent == oldIdent)
            return;

        Context.RaiseQuickFix(token!, "Rename identifier to recommendation", () =>
        {
            RewriteEngine.Stage(new RenameIdentifierRewriter(new GmlVariable(oldIdent, oldContext), newIdent)).Commit();
        }, "10_Ungrouped");
		Context.RaiseLintMessage(token!, "GM2017", newIdent);
    }

    /// <summary>
    /// The first match wins, in this order: built-in enumeration names, members inside an enum,
    /// project enums, macros, constructor instance functions, project functions and constructors,
    /// assets by type, parameters and locals. Anything left over falls back to the
    /// instance-variable rule.
    /// </summary>
    private NamingRule? ResolveRuleFor(Token? token)
    {
        if (token == null) throw new ArgumentNullException(nameof(token));
        if (token.Value == null)
            return null;

        // Built-in enumeration names get no rule, so they are never reported.
        if (Spec.TryGetEnumeration(token.Value, out _))
        {
            return null;
        }

        if (currentEnumClass is not null)
        {
            if (Spec.TryGetEnumeration(currentEnumClass, out _))
            {
                return null;
            }

            return FeatherRuntime.Settings.NamingRule.EnumMember;
        }

        if (Context.Project.Enums.ContainsKey(token.Value))
        {
            return FeatherRuntime.Settings.NamingRule.Enum;
        }

        if (Context.Project.Macros.ContainsKey(token.Value))
        {
            return FeatherRuntime.Settings.NamingRule.Macro;
        }

        // Local (instance) functions
        if (Context.Type == ContextType.Function && Context.Meta.IsConstructor && Context.Meta.InstanceVariables.TryGetValue(token.Value, out var ivar) && ivar.Type == eGmlType.Function)
        {
            return FeatherRuntime.Settings.NamingRule.Function;
        }

        // Asset & named functions
        if (Context.Project.Contexts.TryGetFunction(token.Value, out var funcContext))
        {
            // Check if this is a constuctor?
            if (!funcContext.Meta.IsConstructor)
                return FeatherRuntime.Settings.NamingRule.Function;
            else
                return FeatherRuntime.Settings.NamingRule.ConstructorFunction;
        }
        else if (ProjectAssetCache.TryGetValue(token.Value, out var asset))
        {
            // The asset's runtime type selects a per-kind rule; asset kinds not listed fall to
            // OtherResource.
            return asset switch
            {
                GMSprite => FeatherRuntime.Settings.NamingRule.Sprite,
                GMTileSet => FeatherRuntime.Settings.NamingRule.TileSet,
                GMSound => FeatherRuntime.Settings.NamingRule.Sound,
                GMPath => FeatherRuntime.Settings.NamingRule.Path,
                GMScript => FeatherRuntime.Settings.NamingRule.Script,
                GMShader => FeatherRuntime.Settings.NamingRule.Shader,
                GMFont => FeatherRuntime.Settings.NamingRule.Font,
                GMTimeline => FeatherRuntime.Settings.NamingRule.Timeline,
                GMObject => FeatherRuntime.Settings.NamingRule.Object,
                GMRoom => FeatherRuntime.Settings.NamingRule.Room,
                GMAnimCurve => FeatherRuntime.Settings.NamingRule.AnimationCurve,
                GMSequence => FeatherRuntime.Settings.NamingRule.Sequence,
                GMParticleSystem => FeatherRuntime.Settings.NamingRule.ParticleSystem,
                GMExtension => FeatherRuntime.Settings.NamingRule.Extension,
                GMNotes => FeatherRuntime.Settings.NamingRule.Notes,
                _ => FeatherRuntime.Settings.NamingRule.OtherResource
            };
        }

        // Function Parameters
        if (Context.Type == ContextType.Function)
        {
            for (int i = 0; i < Context.Meta.Parameters.Count; i++)
            {
                if (Context.Meta.Parameters[i].Name == token.Value)
                {
                    return FeatherRuntime.Settings.NamingRule.ParamVariable;
                }
            }
        }

        // Check Type: Local Variables
        if (identifierContext is null && Context.Meta.LocalVariables.TryGetValue(token.Value, out var lvar) && lvar.Context == Context)
        {
            return FeatherRuntime.Settings.NamingRule.LocalVariable;
        }

        // Not detected as anything in particular, so use "variable".
        return FeatherRuntime.Settings.NamingRule.InstanceVariable;
    }
}

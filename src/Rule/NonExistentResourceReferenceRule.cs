/*
 * Checks identifier arguments passed to built-in functions whose parameters accept an asset. Each
 * identifier goes through a chain of lookups to find its type. If nothing is found, or the found
 * type does not fit the parameter, GM1046 is raised with a quick fix that creates an asset of that
 * name. A stack of resource contexts tracks what "self" is: the script and function visitors push
 * the object, constructor or own context, and the `with` visitor pushes and pops around its body.
 * CallingContext holds the object or function recorded as a standalone function's caller, and its
 * instance variables are also searched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Feather.Logic;
using DalroMex.Feather.GML;
using static DalroMex.Feather.GML.LanguageSpec;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;

namespace DalroMex.Feather.Rule;

[GmlVisitor]
internal sealed class NonExistentResourceReferenceRule : ContextualVisitor
{
    /// <summary>
    /// The top of the stack is the current self scope; only the `with` visitor pops what it pushes.
    /// </summary>
    private readonly Stack<ResourceContext> contextStack;

    private ResourceContext SelfContext => contextStack.Peek();
    /// <summary>
    /// The entry just below the top, or null when the stack holds a single context.
    /// </summary>
    private ResourceContext? OtherContext => contextStack.Skip(1).FirstOrDefault();
    private ResourceContext? CallingContext { get; set; }

    /// <summary>Initializes an instance of the GM1046 lint rule.</summary>
    /// <param name="context">The associated ast context for resolving the script expression.</param>
    public NonExistentResourceReferenceRule(ResourceContext context) : base(context)
    {
        contextStack = new Stack<ResourceContext>();
    }

    public override int Visit(ScriptExpression expression)
    {
        if (FeatherRuntime.Settings.LintRule.GM1046 == LintType.Ignore)
            return 0;

        // In a collision event the collided object is pushed first, so the event's own object,
        // pushed below, ends on top and the collided object becomes OtherContext.
        if (Context.Container is GMEvent evt &&
            evt.eventType == EventType.Collision &&
            evt.collisionObjectId is not null &&
            Context.Project.Contexts.TryGetObject(evt.collisionObjectId, out var parentObjectContext))
        {
            contextStack.Push(parentObjectContext);
        }

        // Room instance creation code takes the instance's object as self and falls back to its
        // own context when that object is not found.
        if (Context.Container is GMRInstance { ObjectResource: not null } gmri)
        {
            if (Context.Project.Contexts.TryGetObject(gmri.ObjectResource, out var c))
            {
                contextStack.Push(c);
            }
            else
            {
                contextStack.Push(Context);
            }
        }
        else if (Context.Container is GMEvent &&
                 Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objectContext))
        {
            contextStack.Push(objectContext);
        }
        else
        {
            contextStack.Push(Context);
        }

        return base.Visit(expression);
    }

    public override int Visit(CallExpression expression)
    {
        // Calls to functions not in the built-in spec are visited normally, without checks.
        if (!Spec.TryGetFunction(expression.Function, out var desc))
        {
            return base.Visit(expression);
        }

        // The loop is bounded by both counts, so extra arguments and omitted parameters are
        // ignored; only arguments that are plain identifiers are checked.
        for (int i = 0; i < desc.Parameters.Count && i < expression.Arguments.Count; i++)
        {
            var gmlSpecType = desc.Parameters[i].ToRuntimeType();
            if (expression.Arguments[i] is not IdentifierExpression arg)
            {
                continue;
            }

            if (gmlSpecType.TryGetType(eGmlType.Asset, out var resourceType))
            {
                var notExists = false;
                var isResource = true;
                GmlType? vType;
                // Lookups run in this order: self instance variables, self locals, caller instance
                // variables, built-in variables, constants, project functions, built-in functions,
                // then the asset cache. The first hit supplies the type.
                if (SelfContext.Meta.InstanceVariables.TryGetValue(arg.Value, out var instanceVar) ||
                    SelfContext.Meta.LocalVariables.TryGetValue(arg.Value, out instanceVar) ||
                    CallingContext is not null && CallingContext.Meta.InstanceVariables.TryGetValue(arg.Value, out instanceVar))
                {
                    vType = instanceVar.Type;
                }
                else if (Spec.TryGetVariable(arg.Value, out var varDesc))
                {
                    vType = varDesc.ToRuntimeType();
                }
                else if (Spec.TryGetConstant(arg.Value, out var val))
                {
                    vType = val.ToRuntimeType();
                }
                else if (SelfContext.Project.Contexts.TryGetNamedFunction(arg.Value, out var namedFunction))
                {
                    vType = new GmlType(eGmlType.Function, namedFunction);
                }
                else if (Spec.TryGetFunction(arg.Value, out var func))
                {
                    vType = new GmlType(eGmlType.Function, func.Name);
                }
                else if (ProjectAssetCache.TryGetValue(arg.Value, out var res))
                {
                    vType = new GmlType(eGmlType.Asset, res.resourceType);
                }
                else
                {
                    notExists = true;
                    vType = null;
                }

                // Identifiers whose type is argument identity or Any are never reported.
                if (vType != eGmlType.ArgumentIdentity && vType != eGmlType.Any)
                {
                    // A known type that the parameter does not accept is reported the same way as
                    // an unknown name.
                    if (vType is not null && !gmlSpecType.IsAny(vType))
                        notExists = true;

                    if (notExists && resourceType.Type == eGmlType.Asset)
                    {
                        Context.RaiseLintMessage(arg.Token, "GM1046", resourceType.Specifier, arg.Value);
                        Context.RaiseQuickFix(arg.Token, $"Create {resourceType.Specifier} '{arg.Value}'", () =>
                        {
                            FeatherRuntime.HACK_CreateAsset(resourceType.Specifier, arg.Value);
                        }, "10_Ungrouped");
                    }
                }
            }
        }

        return base.Visit(expression);
    }

    public override int Visit(FunctionExpression expression)
    {
        // Only the context's root function is handled; nested function expressions return without
        // their bodies being visited.
        if (Context.RootExpression != expression)
            return 0;

        if (FeatherRuntime.Settings.LintRule.GM1046 == LintType.Ignore)
            return 0;

        // For a function not nested in another function, the caller comes from its documentation,
        // or else from the project's parent map when exactly one parent is recorded for its name.
        if (Context.ParentContext.Type != ContextType.Function)
        {
            var calledFrom = Context.Meta.Documentation.Context;
            if (calledFrom is null && Context.Project.FunctionParentContexts.TryGetValue(Context.Name, out var parents) && parents.Count == 1)
            {
                calledFrom = parents.First();
            }
            if (calledFrom is not null && (Context.Project.Contexts.TryGetFunction(calledFrom, out var callingContext) || Context.Project.Contexts.TryGetObject(calledFrom, out callingContext)))
            {
                CallingContext = callingContext;
            }
        }

        // Self is the enclosing constructor, or the object that owns an enclosing event, or else
        // the function's own context.
        if (Context.ParentContext.Type == ContextType.Function && Context.ParentContext.Meta.IsConstructor)
        {
            contextStack.Push(Context.ParentContext);
        }
        else if (Context.ParentContext.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context.ParentContext, out var objectContext))
        {
            contextStack.Push(objectContext);
        }
        else
        {
            contextStack.Push(Context);
        }

        expression.Body.Accept(this);
        return 0;
    }

    public override int Visit(WithExpression expression)
    {
        // `with (obj_enemy)` pushes that object's context so its body resolves self against it.
        // When the capture is not an identifier naming a known object, the body is not visited.
        if (expression.Capture is IdentifierExpression { Value: var v } && Context.Project.Contexts.TryGetObject(v, out var ctx))
        {
            contextStack.Push(ctx);
            var result = base.Visit(expression);
            contextStack.Pop();
            return result;
        }

        return 0;
    }
}

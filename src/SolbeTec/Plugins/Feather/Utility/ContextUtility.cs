using Feather.Logic;
using DalroMex.Feather;
using static DalroMex.Feather.ContextMetadata;
using DalroMex.Feather.GML;
using Lexer = DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.Feather.Utility
{
    public static class ContextUtility
    {
        public static List<IntellisenseContext.ScopeCapture> LastCaptureDive = new List<IntellisenseContext.ScopeCapture>();

        /// <summary>Resolve the context at the cursor position using the existing Intellisense Capture interface. This allows dives
        /// into sub-chains, as the Capturing runs an intellisense query at far cursors.</summary>
        /// <remarks>If the cursor is overtop a line 0 context that can be resolved to a destination. The system recurses until the end
        /// to find out where the destination actually is.</remarks>
        /// <param name="targetContext">The context to enter line 0 for, this context will be the local context in the result
        /// if any line 0 FRIs where able to be resolved.</param>
        /// <param name="cursorLine">The line position to be resolving the context from.</param>
        /// <param name="cursorColumn">The column position to be resolving the context from.</param>
        /// <param name="localContext">Out. The local context resulting from the given target context, and possible FRIs along the
        /// path if it is a line 0 context.</param>
        /// <param name="selfContext">Out. The self context to possibly pass.</param>
        /// <param name="otherContext">Out. The other context to possibly pass.</param>
        public static void ResolveContextAtPosition(ResourceContext targetContext, int cursorLine, int cursorColumn,
            out ResourceContext localContext, out ResourceContext selfContext, out ResourceContext otherContext)
        {
            localContext = targetContext;
            selfContext = null;
            otherContext = null;

            // repeatedly query at line 0 until the context stops changing
            for (int i = 0; i++ < 16;)
            {
                var capture = localContext.Meta.Intellisense.GetScopeAtCursorPos(cursorLine, cursorColumn);
                if (capture == null)
                    break;

                // Compare before overwriting; the loop stops on the first capture that hands back
                // the same local context, after still taking its self and other contexts.
                bool stop = localContext == capture.Local;
                localContext = capture.Local;
                selfContext = capture.Self;
                otherContext = capture.Other;

                if (stop)
                    break;
            }
        }

        /// <summary>Resolves a variable object from a textual expression. The system only goes so far until the expression contains
        /// a currently unfinished execution chain subset:
        /// <code>
        /// &lt;uncompletable_variable_chain&gt;.&lt;completable_chain&gt;
        /// </code>
        /// The information returned is the last item of this chain for intellisense, and the prefix generated (<c>global.</c> or
        /// <c>var</c> etc.). The user should exploit this function until the final link in the chain is completed, and call down the
        /// unfinished chain to complete it.
        /// <br/>
        /// <para>As an example:</para>
        /// <code>
        /// var username = "Player";
        /// </code>
        /// Returns a variable named <c>username</c> with a <c>var</c> prefix, as well as flag to indicate whether the supplied
        /// full path was a trailing path that is completable.
        /// <br/><br/>
        /// <code>
        /// var myStruct = new MyStruct();
        /// myStruct.helloWorld
        /// </code>
        /// Returns a variable named <c>helloWorld</c>, as well as a
        /// flag to indicate whether the supplied full path was a trailing path that is completable.
        /// </summary>
        /// <param name="fullPath">The fulls path to resolve the variable from.</param>
        /// <param name="localContext">The local context of the expression.</param>
        /// <param name="selfContext">The self context of the expression.</param>
        /// <param name="otherContext">The other context of the expression.</param>
        /// <returns>A valid type and variable reference to the path if it exists. Additionally, returns a string containing an expression/statement prefix from the
        /// chain that was successfully resolved, such as <c>var</c>, <c>static</c>, <c>global.</c>, <c>globalvar</c>. As well as if the path was a partial
        /// trailing path to be used as part of an input.</returns>
        public static (GmlVariable variable, string prefix, bool isTrailingPath) ResolveVariableFromPath(string fullPath, ResourceContext localContext, ResourceContext selfContext, ResourceContext otherContext, bool ignoreTrailingIdent)
        {
            ResourceContext callingContext = localContext.CallingContext;

            var macroExpandedPath = MacroExpandExpression(fullPath, localContext.Project);
            if (macroExpandedPath == null)
                return (null, null, false);

            // When ignoreTrailingIdent is set the last token is skipped, so an identifier that is
            // still being typed does not fail the resolve; Max keeps argc at zero for an empty
            // list.
            int argc = ignoreTrailingIdent ? Math.Max(0, macroExpandedPath.Count - 1) : macroExpandedPath.Count;
            bool isTrailingPath = false;
            GmlVariable chainedVariable = null;
            string prefixExpression = "";

            for (int i = 0; i < argc; i++)
            {
                ResourceBase assetRef;
                string token = macroExpandedPath[i];
                // Every token after the first is a member access on the previous result, which is
                // why many of the branches below apply only to the head of the chain.
                isTrailingPath = i > 0;

                if (isTrailingPath)
                {
                    // Step one level deeper: the old self becomes other, and self becomes the
                    // context of the previous link's type, or stays as it was when that type has
                    // none.
                    otherContext = selfContext;
                    selfContext = chainedVariable?.Type?.Context ?? selfContext;
                }

                // An empty token comes from input such as "a..b" or a trailing dot; resolving
                // stops there and keeps the last link.
                if (string.IsNullOrEmpty(token))
                    break;

                var localVariables = localContext.Meta.LocalVariables;
                var instanceVariables = selfContext?.Meta.InstanceVariables;

                // An indexer token such as "[i]" turns the chained variable into its element type.
                // Without a known element type the chain cannot go on.
                if (token[^1] == ']' && chainedVariable != null)
                {
                    var arrayVarType = chainedVariable.Type;
                    if (arrayVarType?.ElementType != null)
                    {
                        chainedVariable = new GmlVariable(chainedVariable)
                        {
                            Type = arrayVarType.ElementType
                        };
                    }
                    else
                    {
                        chainedVariable = null;
                        break;
                    }
                }
                else if (token[^1] == ')' && chainedVariable != null)
                {
                    var fnType = chainedVariable.Type;
                    // A call token yields a constructed struct for constructor functions and the
                    // declared return type for all others; a call on anything that is not a
                    // function ends the chain.
                    if (fnType.Type == eGmlType.Function || fnType == GmlType.ScriptAsset)
                    {
                        if (fnType.Context != null)
                        {
                            var newFnType = fnType.Context.Meta.IsConstructor
                                ? new GmlType(eGmlType.Struct, fnType.Context.Name, fnType.Context)
                                : fnType.Context.Meta.ReturnType;
                            chainedVariable = new GmlVariable(chainedVariable)
                            {
                                Type = newFnType
                            };
                        }
                        else
                        {
                            chainedVariable = null;
                            break;
                        }
                    }
                    else
                    {
                        chainedVariable = null;
                        break;
                    }
                }
                else if (!isTrailingPath && token.StartsWith("new ") && localContext.Project.Contexts.TryGetNamedFunction(token[4..], out var constructContext))
                {
                    var constructType = new GmlType(eGmlType.Function, constructContext);
                    chainedVariable = new GmlVariable(constructContext.DeclarationToken, constructType, selfContext);
                }
                else if (LanguageSpec.Spec.IsVariableVisibleIn(token, selfContext, localContext) && LanguageSpec.Spec.TryGetVariable(token, out var variableInfo))
                {
                    // The type is picked in priority order: a declared named parameter's type,
                    // then "id" as an instance of the self object or, failing that, of the calling
                    // object, and otherwise the built-in variable's runtime type.
                    var type = LanguageSpec.Spec.IsArgumentLiteral(token) && localContext.Meta.GetParameterViaIdentifier(token) is NamedParameter namedParameter
                        ? namedParameter.Type.AsSingleOrDefault(eGmlType.Any)
                        : token == "id" && selfContext?.Type == ContextType.Object
                            ? new GmlType(eGmlType.Id, "Instance", selfContext)
                            : token == "id" && callingContext?.Type == ContextType.Object
                                ? new GmlType(eGmlType.Id, "Instance", callingContext)
                                : variableInfo.ToRuntimeType();

                    chainedVariable = new GmlVariable(variableInfo.Name, type, selfContext);
                }
                else if (!isTrailingPath && LanguageSpec.Spec.TryGetConstant(token, out var constantInfo))
                {
                    // "self" takes its type from where the code sits: a constructor or a method
                    // inside one gives the struct, a function inside an event gives an instance,
                    // and a struct literal gives that struct.
                    var type = token switch
                    {
                        "self" => selfContext?.Type == ContextType.Function
                            ? selfContext.Meta.IsConstructor
                                ? new GmlType(eGmlType.Struct, selfContext.Name, selfContext)
                                : selfContext.ParentContext.Meta.IsConstructor
                                    ? new GmlType(eGmlType.Struct, selfContext.ParentContext.Name, selfContext.ParentContext)
                                    : selfContext.ParentContext.Type == ContextType.Event
                                        ? new GmlType(eGmlType.Id, "Instance", selfContext)
                                        : eGmlType.Struct
                            : selfContext?.Type == ContextType.Struct
                                ? new GmlType(eGmlType.Struct, selfContext.Name, selfContext)
                                : new GmlType(eGmlType.Id, "Instance", selfContext),
                        "other" => new GmlType(eGmlType.Id, "Instance", otherContext),
                        "global" => new GmlType(eGmlType.Struct, localContext.Project.Global),
                        _ => constantInfo.ToRuntimeType()
                    };
                    chainedVariable = new GmlVariable(constantInfo.Name, type, selfContext);
                }
                else if (!isTrailingPath && LanguageSpec.Spec.TryGetFunction(token, out _))
                {
                    var returnType = new GmlType(eGmlType.Function, token);
                    chainedVariable = new GmlVariable(token, returnType, selfContext);
                }
                else if (!isTrailingPath && localContext.Project.Contexts.TryGetNamedFunction(token, out var context))
                {
                    var fnType = new GmlType(eGmlType.Function, context);
                    chainedVariable = new GmlVariable(context.DeclarationToken, fnType, selfContext);
                }
                else if (!isTrailingPath && LanguageSpec.Spec.TryGetEnumeration(token, out var enumInfo))
                {
                    var returnType = enumInfo.ToGmlType(localContext);
                    chainedVariable = new GmlVariable(token, returnType, returnType.Context);
                }
                else if (!isTrailingPath && localContext.Project.Enums.TryGetValue(token, out var enumContext))
                {
                    chainedVariable = new GmlVariable(enumContext.DeclarationToken, new GmlType(eGmlType.Struct, enumContext), enumContext);
                }
                else if (!isTrailingPath && localVariables.TryGetValue(token, out var variable))
                {
                    chainedVariable = variable;
                    prefixExpression = "var ";
                }
                else if (instanceVariables != null && instanceVariables.TryGetValue(token, out variable))
                {
                    chainedVariable = variable;
                }
                else if ((!isTrailingPath || selfContext?.Type is ContextType.Struct or ContextType.Function or ContextType.Lambda) && selfContext != null && selfContext.Meta.StaticVariables.TryGetValue(token, out variable))
                {
                    chainedVariable = variable;
                    prefixExpression = "static ";
                }
                else if ((!isTrailingPath || callingContext?.Type is ContextType.Struct or ContextType.Function or ContextType.Lambda) && callingContext != null && callingContext.Meta.StaticVariables.TryGetValue(token, out variable))
                {
                    chainedVariable = variable;
                    prefixExpression = "static ";
                }
                else if (callingContext != null && callingContext.Meta.InstanceVariables.TryGetValue(token, out variable))
                {
                    chainedVariable = variable;
                }
                else if (!isTrailingPath && localContext.Project.Global.Meta.LocalVariables.TryGetValue(token, out variable))
                {
                    chainedVariable = variable;
                    prefixExpression = "globalvar ";
                }
                else
                {
                    // Asset names are tried before extension symbols. An asset whose type cannot
                    // be built, such as an extension, falls through to the extension lookups
                    // below.
                    if (!isTrailingPath && ProjectAssetCache.TryGetValue(token, out assetRef))
                    {
                        // An asset from a prefab project resolves against that prefab's contexts;
                        // anything else uses the current project.
                        var ownerProject = localContext.Project.Prefabs.FirstOrDefault(x => x.GMProject == assetRef.project) ?? localContext.Project;
                        GmlType varType;
                        ResourceContext assetContext;

                        // Exact type comparisons mean subclasses of these resource types take the
                        // generic asset branch.
                        if (assetRef.GetType() == typeof(GMRInstance))
                        {
                            ownerProject.Contexts.TryGetObject(((GMRInstance)assetRef).objectId, out assetContext);
                            varType = new GmlType(eGmlType.Id, "Instance", assetContext);
                        }
                        else if (assetRef.GetType() == typeof(GMExtension))
                        {
                            varType = null;
                        }
                        else
                        {
                            if (assetRef.GetType() == typeof(GMObject))
                                ownerProject.Contexts.TryGetObject(assetRef, out assetContext);
                            else
                                assetContext = ownerProject.Contexts[assetRef];
                            varType = new GmlType(eGmlType.Asset, assetRef.resourceType, assetContext);
                        }

                        if (varType != null)
                        {
                            chainedVariable = new GmlVariable(assetRef.name, varType, localContext);
                            continue;
                        }
                    }

                    if (!isTrailingPath && localContext.Project.ExtensionConstants.TryGetValue(token, out var extConstant))
                    {
                        var type = eGmlType.Any;
                        chainedVariable = new GmlVariable(extConstant.name, type, selfContext);
                    }
                    else if (!isTrailingPath && localContext.Project.ExtensionFunctions.ContainsKey(token))
                    {
                        var type = new GmlType(eGmlType.Function, token);
                        chainedVariable = new GmlVariable(token, type, selfContext);
                    }
                    else if (localContext.Type == ContextType.Function && callingContext == null ||
                            selfContext == localContext.Project.Global ||
                            isTrailingPath && chainedVariable != null && (chainedVariable.Type == eGmlType.Any || chainedVariable.Type == eGmlType.ArgumentIdentity))
                    {
                        chainedVariable = new GmlVariable(token, eGmlType.Any, selfContext);
                    }
                    else
                    {
                        chainedVariable = null;
                        break;
                    }
                }
            }

            // A trailing dot marks the path as awaiting a member even when there is only one
            // token, and the prefix is then reset so only "global." is suggested.
            isTrailingPath |= fullPath.EndsWith('.');
            if (isTrailingPath)
            {
                prefixExpression = selfContext == localContext.Project.Global ? "global." : "";
            }

            return (chainedVariable, prefixExpression, isTrailingPath);
        }

        /// <summary>
        /// Finds a static of the function being compiled: while self is the global context, statics
        /// are declared into the local context (GmlCompiler's var declaration).
        /// </summary>
        public static bool TryGetOwnStatic(ResourceContext localContext, ResourceContext selfContext, string ident, out GmlVariable variable)
        {
            variable = null;
            return localContext != null && selfContext == localContext.Project.Global
                && localContext.Meta.StaticVariables.TryGetValue(ident, out variable);
        }

        public static IReadOnlyList<string> MacroExpandExpression(string path, FeatherProject project)
        {
            // split the chain an expression
            var tokens = SplitExpression(path);
            // SplitExpression always returns at least one token (possibly empty), so this early
            // return is not reached for any input.
            if (tokens.Count == 0)
                return tokens;


            // expand any macros
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (project.Macros.TryGetValue(token, out var macro))
                {
                    // do contextual expansion
                    var expandedTokens = YieldMacro(macro, project);
                    if (expandedTokens == null)
                        return null;

                    var expandedSource = ReprintBuilder.Build(expandedTokens).Trim();

                    // re-macro-expand the source
                    var tempTokens = new List<string>(tokens.Count + macro.BodyTokens.Count);
                    tempTokens.AddRange(tokens);
                    tempTokens.RemoveAt(i);
                    tempTokens.InsertRange(i, SplitExpression(expandedSource));
                    tokens = tempTokens;
                    // Setting i to 0 here is followed by the loop's i++, so index 0 is not checked
                    // again; scanning restarts from index 1.
                    i = 0; // reset because the source might shift things around
                }
            }

            return tokens;
        }

        private static readonly char[] CharTokenOpenBrackets = [ '.', '[', '(' ];
        private static readonly char[] CharTokenCloseSquare = [ ']' ];
        private static readonly char[] CharTokenCloseParen = [ ')' ];
        /// <summary>
        /// Splits on '.', and keeps "[...]" and "(...)" together with their brackets as single
        /// tokens, e.g. "a.b[i].c(x)" gives [a, b, [i], c, (x)]. Brackets are not nested: the first
        /// closing bracket ends the token.
        /// </summary>
        private static IReadOnlyList<string> SplitExpression(string value)
        {
            var tokens = new List<string>(4);

            char[] charMatchSet = CharTokenOpenBrackets;
            bool tokenIdentAtLastStop = true;
            int currentOffset = 0;

            var nextMatchIndex = value.IndexOfAny(charMatchSet);
            while (nextMatchIndex != -1)
            {
                // write the from 'currentOffset' to 'nextMatchIndex' entirely, this also handles the remaining tokens on the last invocation
                if (tokenIdentAtLastStop)
                {
                    // While inside brackets nothing is emitted until the closing bracket; the
                    // bracketed text is then written out by the next identifier slice or by the
                    // remainder.
                    var ident = value[currentOffset..nextMatchIndex];
                    tokens.Add(ident);
                }

                // finish up previous types, change the searching directive for the next loop condition based on this tokens opening char
                // and the next tokens offset based on whether a new line string should set it as an offset
                var character = value[nextMatchIndex];
                if (character is '.' or ']' or ')')
                {
                    charMatchSet = CharTokenOpenBrackets;
                    tokenIdentAtLastStop = true;
                }
                else if (character == '[')
                {
                    charMatchSet = CharTokenCloseSquare;
                    tokenIdentAtLastStop = false;
                }
                else if (character == '(')
                {
                    charMatchSet = CharTokenCloseParen;
                    tokenIdentAtLastStop = false;
                }

                // write the token with the closing characters 
                currentOffset = nextMatchIndex;
                if (currentOffset < value.Length && value[currentOffset] == '.')
                    currentOffset++;

                nextMatchIndex = value.IndexOfAny(charMatchSet, nextMatchIndex + 1);
            }

            // remaining identifier
            if (currentOffset < value.Length && value[currentOffset] == '.')
                currentOffset++;

            var remainingIdent = value[currentOffset..];
            tokens.Add(remainingIdent);
            return tokens;
        }

        /// <summary>
        /// Expands nested macros depth-first. seenMacros holds only the current expansion path, so
        /// the same macro may appear twice side by side, but a cycle returns null.
        /// </summary>
        private static IReadOnlyList<Lexer.Token> YieldMacro(GmlMacro macro, FeatherProject project, HashSet<string> seenMacros = null)
        {
            var outTokens = new List<Lexer.Token>(macro.BodyTokens.Count);
            foreach (var token in macro.BodyTokens)
            {
                if (token.Type == Lexer.TokenType.Identifier && project.Macros.TryGetValue(token.Value, out var subMacro))
                {
                    // recursion guasrd
                    seenMacros ??= [];
                    if (!seenMacros.Add(token.Value))
                        return null;

                    // recurse and pop it off the stack
                    var subTokens = YieldMacro(subMacro, project, seenMacros);
                    if (subTokens == null)
                        return null;
                    outTokens.AddRange(subTokens);
                    seenMacros.Remove(token.Value);
                }
                else
                    outTokens.Add(token);
            }
            return outTokens;
        }
    }
}

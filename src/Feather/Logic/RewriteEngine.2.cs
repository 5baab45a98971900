/*
 * Parses every script-owning resource context of the loaded project, or only the given target,
 * runs a rewrite visitor over each syntax tree and reprints the result, collecting only scripts
 * whose text actually changes. Stage returns those edits as a RewriteStage without touching any
 * document. Commit then writes them back and reparses, or shows the collected errors if staging
 * failed.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Feather.Logic
{
    public static class RewriteEngine
    {
        /// <summary>
        /// Set while Stage runs and cleared in its finally block, so a nested call made during
        /// staging returns an empty stage instead of starting a second pass.
        /// </summary>
        private static bool blockApply;

        public static RewriteStage Stage(
            RewriteVisitor visitor,
            ResourceContext targetContext)
        {
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));
            // With no project loaded or a pass already in progress, the result is a successful
            // stage with no changes, so Commit does nothing.
            if (FeatherRuntime.Project == null || blockApply)
                return RewriteStage.Empty;

            var changeset = new List<(ResourceContext context, string redactedData)>();
            blockApply = true;

            try
            {
                FeatherRuntime.SetAnalysisProgress(0, null);
                var contexts = FeatherRuntime.Project.Contexts.ToList();
                for (var i = 0; i < contexts.Count; i++)
                {
                    var context = contexts[i];
                    if (!context.OwnsScript)
                        continue;

                    // A non-null target limits the pass to that one context; every other context
                    // is skipped.
                    if (targetContext != null && targetContext != context)
                        continue;

                    var errors = new LintMessageCollection(context);
                    while (context != null && !context.OwnsScript)
                        context = context.ParentContext;

                    if (context == null || !context.OwnsScript)
                        continue;

                    var document = DocumentHandler.ResolveFor(context);
                    if (document == null)
                        continue;

                    // Reports the fraction of contexts reached, for example context 3 of 12 gives
                    // 0.25.
                    FeatherRuntime.SetAnalysisProgress((float)i / contexts.Count, null);
                    try
                    {
                        var scriptContents = document.GetContents();
                        var parser = new DalroMex.Feather.GML.Parser.Parser(new Tokenizer(scriptContents, document.Resource, errors), errors);
                        var ast = parser.ParseScript();
                        visitor.CurrentContext = context;

                        var refactoredAst = ast.Accept(visitor);
                        // Both checks keep the changeset to real edits, so a visitor that touched
                        // the tree but reprinted identical text adds nothing.
                        if (!visitor.DidModifyAst)
                            continue;

                        var refactoredContents = ReprintBuilder.Build(refactoredAst);
                        if (scriptContents == refactoredContents)
                            continue;

                        changeset.Add((context, refactoredContents));
                    }
                    catch (FatalParserException pex)
                    {
                        // A fatal parse error stops the whole pass and discards edits already
                        // collected for earlier contexts, so a failed stage never commits a
                        // partial change.
                        errors.Add(LintType.Error, pex.Token, "GM1100", pex.Message);
                        return new RewriteStage(false, null, errors);
                    }
                    catch (Exception ex)
                    {
                        SolbeTec.Core.Utils.Log.Write(SolbeTec.Core.Utils.eLog.CRIT, ExceptionUtility.GenerateExceptionBlock(ex));
                        System.Diagnostics.Debugger.Break();
                        return new RewriteStage(false, null, errors);
                    }
                }
            }
            finally
            {
                // Runs on success, early return and exception alike, so progress completes and the
                // reentry flag is released.
                FeatherRuntime.SetAnalysisProgress(1, null);
                blockApply = false;
            }

            return new RewriteStage(true, changeset, null);
        }
    }

    /// <summary>
    /// A successful stage carries Changes and null Errors; a failed one carries Errors and null
    /// Changes.
    /// </summary>
    public sealed record RewriteStage(bool Status, List<(ResourceContext ctx, string data)> Changes, LintMessageCollection Errors)
    {
        public static readonly RewriteStage Empty = new(true, new List<(ResourceContext ctx, string data)>(), null);

        public void Commit()
        {
            if (!Status)
            {
                FeatherRuntime.ShowMessage(
                    @"Feather_RewriteEngineFailure",
                    "One or more errors were encounted while applying refactor." +
                        "\r\n" +
                        "\r\n" +
                        string.Join("\r\n", Errors.Select(x => $"{x.ResourceName}: {x.Code} - {x.Content} (Line {x.StartToken.Line})")));
                return;
            }

            foreach (var (ctx, data) in Changes)
                DocumentHandler.ResolveFor(ctx).SetContents(data);

            FeatherRuntime.HACK_FileCache_ProcessContentToSave();

            // One change reparses only its context, several reparse the whole project, and none
            // reparses nothing.
            if (Changes.Count == 1)
                FeatherRuntime.ParseContext(Changes[0].ctx);
            else if (Changes.Count > 0)
                FeatherRuntime.ParseProject(true);
        }
    }
}

/*
 * Runs a rewrite visitor over the parse tree of every script-owning context in the project, or of
 * one chosen context, and collects the reprinted text of each script the visitor changed. Stage
 * only gathers results, and nothing is written until Commit is called on the returned
 * RewriteStage, which sets each new text through its document handler and then reparses. A script
 * is skipped and listed by name when reprinting its own unmodified tree would not reproduce its
 * text exactly. Any parse or unexpected error ends the whole run with a failed stage.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;
using System.Diagnostics;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace Feather.Logic;

public static class RewriteEngine
{
    /// <summary>
    /// Blocks attempts to nest project parsing in stage/apply cycle.
    /// </summary>
    private static bool blockApply;

    /// <summary>
    /// Accepts prepared <see cref="RewriteVisitor"/> instance and executes rewrite visitor on all available project contexts, returning
    /// <see cref="RewriteStage"/> instance that can be used to apply staged changes.
    /// </summary>
    /// <param name="visitor">Rewrite visitor to use</param>
    /// <returns>Associated rewrite stage</returns>
    public static RewriteStage Stage(RewriteVisitor visitor, ResourceContext targetContext = null)
    {
        if (visitor == null)
        {
            throw new ArgumentNullException(nameof(visitor));
        }

        // With no project open, or when called from inside a running Stage, the caller receives
        // the shared Empty stage, which has no changes to write.
        if (FeatherRuntime.Project == null || blockApply)
        {
            return RewriteStage.Empty;
        }

        // A function's tree lies in the script that declares it, so that script is the one rewritten.
        while (targetContext != null && !targetContext.OwnsScript)
        {
            targetContext = targetContext.ParentContext;
        }

        var changes = new List<(ResourceContext, string)>();
        var skipped = new List<string>();
        // Read once before the loop and passed to ResetDidModifyAst before every script, so each
        // script gets the same argument however earlier scripts left the flag.
        var shouldTrack = visitor.DidModifyAst;

        blockApply = true;
        try
        {
            FeatherRuntime.SetAnalysisProgress(0f);
            var contexts = FeatherRuntime.Project.Contexts.ToList();
            for (var i = 0; i < contexts.Count; i++)
            {
                var context = contexts[i];
                if (!context.OwnsScript)
                {
                    continue;
                }
                if (targetContext != null && targetContext != context)
                {
                    continue;
                }
                var msgCollector = new LintMessageCollection(context);
                while (context != null && !context.OwnsScript)
                {
                    context = context.ParentContext;
                }
                if (context == null || !context.OwnsScript)
                {
                    continue;
                }
                var handler = DocumentHandler.ResolveFor(context);
                if (handler == null)
                {
                    continue;
                }

                // Progress is the index over the count of all contexts, filtered ones included, so
                // with 10 contexts the one at index 3 reports 0.3.
                FeatherRuntime.SetAnalysisProgress(i / (float)contexts.Count);
                try
                {
                    var originalContents = handler.GetContents();
                    var tokenizer = new Tokenizer(originalContents, handler.Resource, msgCollector);
                    var parser = new Parser(tokenizer, msgCollector);
                    var root = parser.ParseScript();

                    visitor.CurrentContext = context;
                    visitor.ResetDidModifyAst(shouldTrack);

                    var modifiedRoot = root.Accept(visitor);
                    if (!visitor.DidModifyAst)
                    {
                        continue;
                    }

                    // The check reparses the original text, not the modified tree: if the printer
                    // cannot reproduce an untouched script exactly, printing the changed tree
                    // could also alter text the visitor never touched, so the script is left alone
                    // and reported.
                    if (!ReprintsUnchanged(originalContents, handler.Resource))
                    {
                        Log.WriteLine(eLog.Info, $"Feather: skipped refactoring {context.Name} because it could not be reprinted unchanged");
                        skipped.Add(context.Name);
                        continue;
                    }

                    var newContents = ReprintBuilder.Build(modifiedRoot);
                    // A visitor may flag a change that prints back to identical text; such scripts
                    // are not staged, so Commit neither rewrites nor reparses them.
                    if (originalContents == newContents)
                    {
                        continue;
                    }

                    changes.Add((context, newContents));
                }
                catch (FatalParserException ex)
                {
                    // One fatal parse error aborts the whole run: changes gathered from earlier
                    // scripts are dropped and the failed stage carries only this script's
                    // messages.
                    msgCollector.Add(LintType.Error, ex.Token, "GM1100", ex.Message);
                    return new RewriteStage(false, null, msgCollector);
                }
                catch (Exception ex)
                {
                    Log.Write(eLog.Always, ExceptionUtility.GenerateExceptionBlock(ex));
                    Debugger.Break();
                    return new RewriteStage(false, null, msgCollector);
                }
            }
        }
        finally
        {
            // Runs on every exit, including the early failure returns, so progress always ends at
            // 1 and later Stage calls are not blocked.
            FeatherRuntime.SetAnalysisProgress(1f);
            blockApply = false;
        }

        return new RewriteStage(true, changes, null, skipped);
    }

    /// <summary>
    /// Parses the given script contents and checks whether reprinting the resulting unmodified AST yields the same contents. Used
    /// to determine if a script can be safely rewritten - if the reprinter would change anything else in the script then the
    /// refactor is skipped for that script.
    /// </summary>
    public static bool ReprintsUnchanged(string contents, SolbeTec.Resources.ResourceBase resource)
    {
        var msgCollector = new LintMessageCollection(null);
        var tokenizer = new Tokenizer(contents, resource, msgCollector);
        var parser = new Parser(tokenizer, msgCollector);
        var root = parser.ParseScript();
        var reprinted = ReprintBuilder.Build(root);
        return reprinted == contents;
    }
}

/// <summary>
/// When Status is false, Changes is null and Errors holds the messages; when true, Changes lists
/// (context, new text) pairs and Skipped may name scripts that were left unchanged.
/// </summary>
public sealed record RewriteStage
(
    bool Status,
    List<(ResourceContext, string)> Changes,
    LintMessageCollection Errors,
    IReadOnlyList<string> Skipped = null
)
{
    public void ReportSkipped()
    {
        var message = SkippedMessage;
        if (message != null)
        {
            FeatherRuntime.ShowMessage("Feather: some scripts were not refactored", message);
        }
    }

    public string SkippedMessage
    {
        get
        {
            // Null and empty lists both yield null, which ReportSkipped treats as nothing to show;
            // two names become the header followed by each name on its own line.
            if (Skipped is not { Count: > 0 })
            {
                return null;
            }
            return "Feather could not safely rewrite these scripts, so they were not changed. "
                + "Any references in them still need updating by hand:\r\n\r\n"
                + string.Join("\r\n", Skipped);
        }
    }

    public void Commit(bool _reportSkipped = true)
    {
        if (!Status)
        {
            FeatherRuntime.ShowMessage("Feather_RewriteEngineFailure",
                "One or more errors were encounted while applying refactor.\r\n\r\n" +
                string.Join("\r\n", Errors.Select(x => $"{x.ResourceName}: {x.Code} - {x.Content} (Line {x.StartToken.Line})")));
        }
        else
        {
            foreach (var handler in Changes)
            {
                DocumentHandler.ResolveFor(handler.Item1).SetContents(handler.Item2);
            }

            FeatherRuntime.HACK_FileCache_ProcessContentToSave();

            // One changed script is reparsed on its own, several trigger a full project parse, and
            // with no changes neither runs.
            if (Changes.Count == 1)
            {
                FeatherRuntime.ParseContext(Changes[0].Item1);
            }
            else if (Changes.Count > 0)
            {
                FeatherRuntime.ParseProject(true);
            }

            if (_reportSkipped)
            {
                ReportSkipped();
            }
        }
    }

    public static readonly RewriteStage Empty = new(true, new List<(ResourceContext, string)>(), null, null);
}

/*
 * Parses a sample that holds every statement kind with the tokenizer and parser directly, outside
 * the host, and checks that ReprintBuilder gives back the text unchanged.
 */
using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.Resources;
using Xunit;

namespace Feather.Tests;

public class ParserTests
{
    /// <summary>
    /// The tokenizer and the parser share one LintMessageCollection, so the messages returned hold
    /// what both reported.
    /// </summary>
    static ScriptExpressionAndMessages Parse(string text)
    {
        var messages = new LintMessageCollection();
        var tokenizer = new Tokenizer(text, new GMScript { name = "scr_test" }, messages);
        return new(new Parser(tokenizer, messages).ParseScript(), messages);
    }

    record ScriptExpressionAndMessages(DalroMex.Feather.GML.Parser.Expressions.ScriptExpression Script, LintMessageCollection Messages);

    [Fact]
    public void EveryKindOfStatementReprintsAsWritten()
    {
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "AllSyntax.gml"));

        var parsed = Parse(text);

        Assert.Empty(parsed.Messages);
        Assert.Equal(text, ReprintBuilder.Build(parsed.Script));
        // Reparsing the same text with CRLF endings checks that the reprint keeps the line endings
        // it read.
        Assert.Equal(text.Replace("\n", "\r\n"), ReprintBuilder.Build(Parse(text.Replace("\n", "\r\n")).Script));
    }
}

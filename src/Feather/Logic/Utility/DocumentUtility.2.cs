using System.Linq;
using System;
using System.Text;

namespace Feather.Logic.Utility;

public static class DocumentUtility
{
    /// <summary>
    /// Collects the expression ending at the cursor, following lines that join by a leading or
    /// trailing '.', for completion.
    /// </summary>
    public static void GetExpressionAtPosition(string scriptContents, int lineIndex, int column,
        out string? word, out char triggerCharacter, out int offset)
    {
        word = default;
        offset = -1;
        triggerCharacter = default;
        if (string.IsNullOrEmpty(scriptContents))
            return;

        // Splits on '\n' only; a trailing '\r' is trimmed per line below.
        var lines = scriptContents.Split('\n', StringSplitOptions.None);
        if (lineIndex < 0 || lineIndex >= lines.Length)
            return;

        var result = new StringBuilder(80);
        var line = lines[lineIndex];
        for (; lineIndex >= 0; lineIndex--)
        {
            var lineLength = line.Length;
            if (lineLength > 0 && line[line.Length - 1] == '\r')
                lineLength--;

            // Column is 1-based; start is the index of the character just before the cursor,
            // clamped to the line's end.
            var start = Math.Min(column - 1, lineLength - 1);
            var end = Math.Max(0, start);

            // Find previous non-whitespace character
            var i = start;
            var preWhiteSpace = i;
            for (; i > 0 && char.IsWhiteSpace(line[i]); i--) { }

            // The trigger is the last non-whitespace character before the cursor, or '\0' when it
            // sits at the end of the line.
            if (offset == -1)
                triggerCharacter = (i >= 0 && i < lineLength - 1) ? line[i] : '\0';

            // Get 'word' as we go backwards from the hosue
            var insideString = false;
            var braceCount = 0;
            // Scans backwards while characters can belong to the expression; a closing bracket
            // opens a nested region where spaces and operators are allowed.
            for (i = start; i >= 1; i--)
            {
                var c = line[i - 1];

                var valid = char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$' || c == '.';
                if (braceCount > 0)
                {
                    // Observed GML always prefers to resolve operators on their own, so we
                    // do the same.
                    valid |= char.IsWhiteSpace(c) || c switch {
                        '!' or '$' or '%' or '&' or '*' or '+' or ',' or '-' or '/' or
                        '<' or '>' or '?' or '@' or '^' or '|' or '~' => true,
                        _ => false,
                    };
                }

                if (insideString)
                    valid = true;

                if (c == ')' || c == ']')
                {
                    braceCount++;
                    valid = braceCount > 0;
                }
                else if (c == '(' || c == '[')
                {
                    valid = braceCount > 0;
                    braceCount--;
                }

                if (c == '"')
                {
                    insideString = !insideString;
                    valid = true;
                }

                if (!valid)
                    break;
            }

            // If the backwards scan stopped after the whitespace run before the cursor, no
            // expression is reported for this line.
            var invalidExpression = i > preWhiteSpace;

            // Move i back to the start of the word
            i = Math.Clamp(i, 0, Math.Max(0, column - 1));

            // Extends forward through the rest of the identifier, stopping just after a '.', so a
            // cursor mid-word still yields the whole word.
            var j = end;
            for (; j < lineLength; j++)
            {
                var c = line[j];

                // Oddly GML will show controls for this event
                // if it is mid-text "fo[#]o.bla"
                if (c == '.')
                {
                    j++;
                    break;
                }

                if (!char.IsLetterOrDigit(c) && c != '_' && c != '#' && c != '@')
                    break;
            }

            var text = invalidExpression || j <= i
                ? ""
                : line.Substring(i, j - i);
            result.Insert(0, text);
            // The offset reported is the start column on the earliest line reached.
            offset = i;

            // String like:
            // `foo()
            //   .wot()`
            //
            // Will now resolve to:
            // `foo().wot()`
            // -------------
            //   ^^^^ offset = 3
            var lastLine = lines.ElementAtOrDefault(lineIndex - 1) ?? string.Empty;
            // Text after a '//' on the previous line is ignored when deciding if the expression
            // continues.
            var commentStart = lastLine.IndexOf(@"//", StringComparison.Ordinal);
            if (commentStart != -1)
                lastLine = lastLine.Substring(0, commentStart);

            if (string.IsNullOrEmpty(lastLine) || string.IsNullOrEmpty(line))
                break;

            // Trim whitespace off end of 'lastLine'
            var lastLineIndex = lastLine.Length - 1;
            for (; lastLineIndex > 0 && char.IsWhiteSpace(lastLine[lastLineIndex]); lastLineIndex--) { }

            // If last character isn't a '.' or current isn't a '.', we've found the end,
            // otherwise keep tracking backwards.
            if (lastLine[lastLineIndex] != '.' && line[i] != '.')
                break;

            line = lastLine;
            // Next pass scans from the end of the previous line, with column 1-based after its
            // last non-whitespace character.
            column = lastLineIndex + 1; // Set position to end of wordAboveLine
        }

        word = result.ToString();
    }
}

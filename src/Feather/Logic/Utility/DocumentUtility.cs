/*
 * Finds the expression text under a cursor by scanning left from the cursor across identifier
 * characters, dots, quoted strings and balanced brackets, then right to the end of the current
 * identifier. When the expression continues from the line above, through open brackets or a
 * leading or trailing dot, the scan repeats on earlier lines and prepends each piece. Results come
 * back through out parameters: the text, a trigger character, and the column and line where the
 * text begins; the shorter overload drops the line.
 */
using System.Linq;
using System.Text;

namespace Feather.Logic.Utility
{
    public static class DocumentUtility
    {
        public static void GetExpressionAtPosition(string scriptContents, int lineIndex, int column, out string word, out char triggerCharacter, out int offset)
        {
            GetExpressionAtPosition(scriptContents, lineIndex, column, out word, out triggerCharacter, out offset, out _);
        }

        public static void GetExpressionAtPosition(string scriptContents, int lineIndex, int column, out string word, out char triggerCharacter, out int offset, out int offsetLine)
        {
            word = null;
            offset = -1;
            offsetLine = lineIndex;
            triggerCharacter = '\0';

            if (string.IsNullOrEmpty(scriptContents))
            {
                return;
            }

            var lines = scriptContents.Split('\n');
            if (lineIndex < 0 || lineIndex >= lines.Length)
            {
                return;
            }

            var expression = new StringBuilder(80);
            var line = lines[lineIndex];
            var parenthesisOffset = 0;
            var isInString = false;
            while(lineIndex >= 0)
            {
                var maxColumn = line.Length;
                if (maxColumn > 0 && line[line.Length - 1] == '\r')
                {
                    maxColumn--;
                }
                // Column is one-based: column 9 examines index 8, clamped to the last character
                // before a trailing '\r', which Split on '\n' leaves in place.
                var parseColumn = Math.Min(column - 1, maxColumn - 1);

                var wordEnd = Math.Max(0, parseColumn);
                var c = parseColumn;
                var start = parseColumn;
                while (c > 0 && char.IsWhiteSpace(line[c]))
                {
                    c--;
                }
                // The trigger is the last non-whitespace character at or before the examined
                // index, or '\0' when that index is the line's last character; continued lines
                // keep the first line's value.
                if (!isInString)
                {
                    triggerCharacter = (c >= 0 && c < maxColumn - 1) ? line[c] : '\0';
                }

                var isString = false;
                if (isInString && parseColumn >= 0)
                {
                    var current = line[parseColumn];
                    if (current == ')' || current == ']')
                    {
                        parenthesisOffset++;
                    }
                    else if (current == '(' || current == '[')
                    {
                        parenthesisOffset--;
                    }
                }

                // For "x = foo.bar" with column 9, the scan starts at 'b' at index 8, takes '.',
                // 'o', 'o' and 'f', and stops at the space, leaving parseColumn at 4.
                while (parseColumn >= 1)
                {
                    var previousChar = line[parseColumn - 1];
                    var isPartOfExpression = char.IsLetterOrDigit(previousChar) || previousChar == '_' || previousChar == '#' || previousChar == '@' || previousChar == '$' || previousChar == '.';
                    if (parenthesisOffset > 0)
                    {
                        isPartOfExpression = true;
                    }
                    if (isString)
                    {
                        isPartOfExpression = true;
                    }
                    // Brackets are counted as closers minus openers while moving left, and while
                    // the count is positive everything is kept, quoted text included; in "f(a,
                    // b).c" the whole call is taken, along with the '(' that balances it.
                    if (previousChar == ')' || previousChar == ']')
                    {
                        parenthesisOffset++;
                        isPartOfExpression = parenthesisOffset > 0;
                    }
                    else if (previousChar == '(' || previousChar == '[')
                    {
                        isPartOfExpression = parenthesisOffset > 0;
                        parenthesisOffset--;
                    }

                    if (previousChar == '"')
                    {
                        isString = !isString;
                        isPartOfExpression = true;
                    }
                    if (!isPartOfExpression)
                    {
                        break;
                    }
                    parseColumn--;
                }

                var isValidRange = parseColumn <= start;
                parseColumn = Math.Clamp(parseColumn, 0, Math.Max(0, column - 1));
                // Continuing the example, indexes 8 to 10 ('bar') are identifier characters, so
                // wordEnd reaches 11 and the word is "foo.bar" at offset 4. A '.' ends this scan
                // but is included, so a cursor on "foo" yields "foo.".
                for (; wordEnd < maxColumn; wordEnd++)
                {
                    var nextChar = line[wordEnd];
                    if (nextChar == '.')
                    {
                        wordEnd++;
                        break;
                    }
                    if (!char.IsLetterOrDigit(nextChar) && nextChar != '_' && nextChar != '#' && nextChar != '@')
                    {
                        break;
                    }
                }
                if (isInString)
                {
                    // On a continued line the text up to its last non-whitespace character is
                    // always included, even past characters that stop the forward scan.
                    wordEnd = Math.Max(wordEnd, start + 1);
                }
                var value = (isValidRange && wordEnd > parseColumn) ? line.Substring(parseColumn, wordEnd - parseColumn) : "";
                // Pieces from earlier lines are prepended with no separator, and offset and
                // offsetLine follow the earliest piece.
                expression.Insert(0, value);
                offset = parseColumn;
                offsetLine = lineIndex;
                if (string.IsNullOrEmpty(line))
                {
                    break;
                }

                var previousLineIndex = lineIndex - 1;
                string previousLine;
                do
                {
                    previousLine = lines.ElementAtOrDefault(previousLineIndex) ?? string.Empty;

                    var commentIndex = previousLine.IndexOf("//", StringComparison.Ordinal);
                    if (commentIndex != -1)
                    {
                        previousLine = previousLine.Substring(0, commentIndex);
                    }

                    c = previousLine.Length - 1;
                    while (c > 0 && char.IsWhiteSpace(previousLine[c]))
                    {
                        c--;
                    }

                    if (parenthesisOffset <= 0 || previousLineIndex <= 0 || (c >= 0 && (!char.IsWhiteSpace(previousLine[c]))))
                    {
                        break;
                    }

                    previousLineIndex--;
                }
                while (true);

                if (string.IsNullOrEmpty(previousLine))
                {
                    break;
                }

                // The scan moves up only if brackets are still open, the line above ends with '.',
                // or the text gathered so far starts with '.'.
                if (!(parenthesisOffset > 0 || previousLine[c] == '.' || line[Math.Min(parseColumn, line.Length - 1)] == '.'))
                {
                    break;
                }
                
                line = previousLine;
                column = c + 1;
                lineIndex = previousLineIndex;
                // Scanning restarts at the earlier line's last non-whitespace character, and
                // isInString makes that pass count the starting character's bracket and keep the
                // first trigger.
                isInString = true;
            }

            word = expression.ToString();
        }
    }
}

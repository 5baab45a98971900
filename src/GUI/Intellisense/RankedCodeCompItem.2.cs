using System.Diagnostics;

namespace DalroMex.Feather.GUI.Intellisense;

[DebuggerDisplay("{Item}, {Rank}")]
internal sealed class RankedCodeCompItem
{
    /// <summary>
    /// Add rejects scale factors above this value.
    /// </summary>
    public const int MaxRankScale = 10;
    /// <summary>
    /// Kept well below int.MaxValue so that multiplying by a scale of up to MaxRankScale still fits
    /// in an int.
    /// </summary>
    public const int MaxRank = 214748363;

    public FeatherCompletionItem Item { get; }
    public int Rank { get; set; }

    public delegate int RankingHeuristic(FeatherCompletionItem item, string candidate, List<string> identifierHistory);

    private RankedCodeCompItem(FeatherCompletionItem item, int rank)
    {
        Item = item;
        Rank = rank;
    }

    /// <summary>
    /// Equality uses only the name, so a set keeps a single item per name whatever its kind.
    /// </summary>
    public override bool Equals(object obj)
    {
        var other = obj as RankedCodeCompItem;
        if (other == null) return false;
        return Item.Name == other.Item.Name;
    }

    public override int GetHashCode()
    {
        return Item.Name.GetHashCode();
    }

    public static RankedCodeCompItem FromCandidateWithHeuristic(FeatherCompletionItem item, string canidate, List<string> identifierHistory, RankingHeuristic heuristic)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (canidate == null) throw new ArgumentNullException(nameof(canidate));
        if (heuristic == null) throw new ArgumentNullException(nameof(heuristic));

        int rank = heuristic(item, canidate, identifierHistory);
        // A rank of zero or less means the item is not suggested at all.
        if (rank <= 0) return null;
        return new RankedCodeCompItem(item, rank);
    }

    public static int StandardHeuristic(FeatherCompletionItem item, string candidate, List<string> identifierHistory)
    {
        string name = item.Name;
        int nameLen = name.Length;
        int candidateLen = candidate.Length;

        // Constructor items are matched without their "new " prefix.
        if (name.StartsWith("new ", StringComparison.Ordinal))
        {
            name = name[4..];
            nameLen = name.Length;
        }

        // The most basic check ever for 0
        if (candidateLen == 0 || candidate.Equals("new ")) return 1;

        // Impossible
        if (candidateLen > nameLen) return 0;

        // Hard to match with 1 character
        if (candidateLen == 1 && candidate[0] == '(') return 1;

        // Attempt equality 1x
        if (name == candidate) return MaxRank;

        if (name.StartsWith(candidate, StringComparison.Ordinal))
        {
            if (identifierHistory != null)
            {
                int historyIndex = identifierHistory.IndexOf(name);
                // With history, every prefix match ranks just below an exact match; recently used
                // names rank higher, earlier in the list meaning higher, and names not in the
                // history rank below all of them.
                return historyIndex != -1 ? MaxRank - historyIndex - 1 : MaxRank - identifierHistory.Count - 1;
            }
            // Without history, shorter completions rank higher: "abc" against "abcd" gives MaxRank
            // - 2.
            return MaxRank - (nameLen - candidateLen) - 1;
        }
        else if (candidateLen == 1 && candidate[0] == '_') return 0; // Hacky skip to avoid bad rank

        // Attempt to match word starts and then chain case insensitives until end of match
        int rank = 0;
        int i = 0;
        int j = 0;
        int tmp;
        do
        {
            // Progressively count how many continuous matches we have
            for (tmp = 0; tmp < candidateLen && j < nameLen; tmp++, j++)
            {
                // Regular comparison gets us up to the argument's length, or up to the remaining word length
                if (candidate[tmp] != name[j]) break;
            }
            // The whole candidate matched at a word start; e.g. "get" at "x_get" followed by "_"
            // or the end scores 18, otherwise 9.
            if (tmp >= candidateLen)
            {
                // In case the string completely matched, then rank it well, issuing a bonus if the name isn't done
                if (j == nameLen || (j < nameLen && name[j] == '_')) return tmp * 6;
                return tmp * 3;
            }
            // Underscore-separated words are tried before camel-case ones.
            if ((tmp = name.IndexOf('_', j)) != -1)
            {
                j = tmp + 1;
                continue;
            }
            // Then progress through the word to the next word start.
            for (j++; j < nameLen; j++)
            {
                // An uppercase letter starts the next word.
                if (char.IsAsciiLetterUpper(name[j])) break;
            }
        } while (j < nameLen);

        j = 0;

        // If word start comparison didn't make it, revert to simple case-insensitive comparison on basis of continuous characters
        while (j < candidateLen && (j < nameLen && char.ToLowerInvariant(name[j]) == char.ToLowerInvariant(candidate[j])))
        {
            // Fairly large bonus
            j++;
            // Each leading case-insensitive character is worth two points; characters matched
            // later as word initials are worth one.
            rank += 2;
        }

        // Simple check to avoid crossword-style suggestions stuffing the list
        bool isBeginningCCmp = j > 0;

        // Default value.
        bool cCmpSuccess = true;

        // Proceed by character and try to match sequentially
        int pos = j;
        // Each step after the first matches one candidate character against the start of the next
        // word, as in "gsv" for "get_some_value".
        while (j < candidateLen && (pos != -1 && pos < nameLen))
        {
            if (!isBeginningCCmp)
            {
                // Attempt case-insensitive match for parts of the candidate
                if (char.ToLowerInvariant(candidate[j]) != char.ToLowerInvariant(name[pos]))
                {
                    cCmpSuccess = false;
                    break;
                }
                j++;
                rank += 1;
            }

            // Aaaand if there is an underscore, jump right in front of it
            var a = (isBeginningCCmp && (name[pos] == '_' || char.IsAsciiLetterUpper(name[pos]))) ? 0 : 1;
            int tmpIdx = name.IndexOf('_', (pos + a));
            if (tmpIdx != -1)
            {
                pos = tmpIdx + 1;
            }
            else
            {
                pos += a;
                for (; pos < nameLen; pos++)
                {
                    if (char.IsAsciiLetterUpper(name[pos])) break;
                }
            }
            isBeginningCCmp = false;
        }
        // The total is scaled by how much of the name the candidate covers; rank 6 for a 3-letter
        // candidate on a 6-letter name gives 9.
        if (cCmpSuccess && j >= candidateLen) return rank + (int)(((float)candidateLen / nameLen) * rank);
        return 0; // It failed
    }
}

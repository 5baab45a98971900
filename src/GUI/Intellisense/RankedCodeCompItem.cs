/*
 * Scores completion items against the text typed so far and keeps the best matches. A heuristic
 * gives each item an integer rank, and a rank of zero or less drops the item. Surviving items go
 * into a set that holds one entry per name, with the rank multiplied by a scale of at most 10.
 * ToCodeCompList then sorts by rank, kind and name and returns the first 80 items. The standard
 * heuristic tries these checks in order: exact match, prefix, a whole word part, and finally a
 * case-insensitive acronym-style match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GUI.Intellisense;

[System.Diagnostics.DebuggerDisplay("{Item}, {Rank}")]
internal sealed class RankedCodeCompItem
{
    public const int MaxRankScale = 10;
    /// <summary>
    /// 214748363 times MaxRankScale (10) is 2147483630, which still fits below int.MaxValue, so
    /// scaling a maximal rank cannot overflow.
    /// </summary>
    public const int MaxRank = 214748363;

    public FeatherCompletionItem Item { get; }
    public int Rank { get; set; }

    private RankedCodeCompItem(FeatherCompletionItem item, int rank)
    {
        Item = item;
        Rank = rank;
    }

    /// <summary>
    /// Equality and hashing use only Item.Name. Because HashSet.Add keeps the element already
    /// present, a later item with the same name is dropped even if its rank is higher.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (!(obj is RankedCodeCompItem other))
            return false;

        return Item.Name == other.Item.Name;
    }

    public override int GetHashCode()
    {
        return Item.Name.GetHashCode();
    }

    public static RankedCodeCompItem FromCandidateWithHeuristic(FeatherCompletionItem item, string canidate, List<string> identifierHistory, RankingHeuristic heuristic)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));
        if (canidate == null)
            throw new ArgumentNullException(nameof(canidate));
        if (heuristic == null)
            throw new ArgumentNullException(nameof(heuristic));

        // Ranks of zero or less mean the item is rejected, and null is returned so the caller
        // skips it.
        var rank = heuristic(item, canidate, identifierHistory);
        if (rank <= 0)
            return null;
        return new RankedCodeCompItem(item, rank);
    }
    /// <summary>
    /// Ranks one item against the typed candidate. Exact matches get MaxRank and prefix matches sit
    /// just below it. Word-part and fuzzy matches return small scores, so prefix matches always
    /// sort ahead of them.
    /// </summary>
    public static int StandardHeuristic(FeatherCompletionItem item, string candidate, List<string> identifierHistory)
    {
        //Reference frame of the heuristic is the item, except where explicitly noted
        string itemName = item.Name;
        int itemLength = itemName.Length;
        int candidateLength = candidate.Length;

        //Remove the leading "new " prefix on constructors
        if (itemName.StartsWith("new ", StringComparison.Ordinal))
        {
            // Strips "new " so constructor items are compared by their type name. "new Foo" is
            // matched as "Foo".
            itemName = itemName[4..];
            itemLength = itemName.Length;
        }

        //Accept everything
        if (candidateLength == 0 || candidate.Equals("new ", StringComparison.Ordinal)) //A candidate length of 4 must be "new ", thus we should allow it
            return 1;
        //Reject everything
        else if (candidateLength > itemLength) //The candidate cannot be longer than an item we are testing
            return 0;
        else if (candidateLength == 1 && candidate[0] == '(') //This candidate should only result from 'new' and should be in a standalone state
            return 1;
        //Best case! Exactly what we want on top!
        else if (itemName == candidate)
            return MaxRank;
        else if (itemName.StartsWith(candidate, StringComparison.Ordinal))
        {
            // With a history list, a prefix match is ordered by how recently the name was used. An
            // item at history index 0 gets MaxRank - 1. A name missing from the history ranks
            // below every name in it, at MaxRank - Count - 1.
            if (identifierHistory != null)
            {
                int historyIndex = identifierHistory.IndexOf(itemName);
                if (historyIndex != -1)
                    return MaxRank - historyIndex - 1;
                return MaxRank - identifierHistory.Count - 1;
            }
            // Without a history list, shorter remaining suffixes rank higher. Item "draw_text"
            // with candidate "draw" gives 214748363 - 5 - 1 = 214748357.
            return MaxRank - (itemLength - candidateLength) - 1;
        }
        //Avoid containing '_' in candidate
        else if (candidateLength == 1 && candidate[0] == '_')
            return 0;

        /*
         * Check if candidate is contained within a character class of the
         * item and draw out completions if so. 
         * 
         * The candidate needs only to be like one character in a character class.
         * We start at the begining of the first scan position and read
         * until there is no character match or the end of an identifier is reached.
         * 
         * If there is a match, we favor the item's score by scaling the scan
         * length by 3 if we didn't complete the identifier, otherwise
         * we scale by 6 (full identifier rank boost)
         */
        int itemIndex = 0;
        // Tries to match the whole candidate, case-sensitively, starting at the beginning of one
        // word part. Parts start at index 0, after an underscore, or at an uppercase letter. Item
        // "draw_text" with candidate "text" fails at 0, jumps to index 5, and matches to the end
        // for 4 * 6 = 24. Candidate "tex" stops before 't' for 3 * 3 = 9.
        int scanPosition = 0;
        do
        {
            int matchLength = 0;

            while (matchLength < candidateLength && scanPosition < itemLength) 
            { 
                if (candidate[matchLength] != itemName[scanPosition]) 
                    break;
                scanPosition++;
                matchLength++;
            }

            //This is a match!
            if (matchLength >= candidateLength)
            {
                // A match counts as a complete identifier when it ends at the end of the name or
                // right before an underscore.
                if (scanPosition == itemLength || (scanPosition < itemLength && itemName[scanPosition] == '_')) //Complete identifier matches!
                    return matchLength * 6;
                return matchLength * 3;
            }

            //Slide the scanner ahead in another search
            int k = itemName.IndexOf('_', scanPosition);
            int nextUpper = scanPosition + 1;
            while (nextUpper < itemLength && !char.IsAsciiLetterUpper(itemName[nextUpper]))
                nextUpper++;

            // The parts are not checked against one another: the scan only jumps to the next
            // underscore or uppercase letter and matches the candidate again from there.
            if (k != -1 && k < nextUpper) //Edge case for looking ahead after all of an identifier characters are matched, but we have candidate characters left
                scanPosition = k + 1; //The character after the underscore
            else
            {
                scanPosition++;
                while (scanPosition < itemLength)
                {
                    char c = itemName[scanPosition];
                    if (char.IsAsciiLetterUpper(c)) //Start of part of the identifier
                        break;
                    scanPosition++;
                }
            }
        }
        while (scanPosition < itemLength);

        //Heurisitc: length and casing matching with little leniency for 
        //swapped/missing/replaced characters and casing inconsistencies.
        itemIndex = 0;
        // The fuzzy pass first takes the common prefix, ignoring case, and adds 2 per character.
        // Each remaining candidate character must then equal the first letter of the following
        // word parts, in order. If even the first character differs, the candidate is rejected
        // with 0.
        scanPosition = 0;
        while (scanPosition < candidateLength &&
                (scanPosition < itemLength &&
                char.ToLowerInvariant(itemName[scanPosition]) == char.ToLowerInvariant(candidate[scanPosition])))
        {
            scanPosition++;
            itemIndex += 2;
        }
        bool foundMatch = scanPosition > 0; //Did we match anything?
        bool acceptedCandidate = true;
        // On the first loop pass after a prefix match, no candidate character is consumed. The
        // pass only moves previousMatchPos to the start of the next word part.
        int previousMatchPos = scanPosition;
        while ((scanPosition < candidateLength) &&
                previousMatchPos != -1 && previousMatchPos < itemLength)
        {
            if (!foundMatch)
            {
                //Not letter-by-letter ordered and no matches so far... (non-adjacent character match)
                if (char.ToLowerInvariant(candidate[scanPosition]) != char.ToLowerInvariant(itemName[previousMatchPos]))
                {
                    acceptedCandidate = false;
                    break;
                }
                scanPosition++;
                itemIndex++;
            }

            //Now search from the previous match
            //The end of the word we were matched in will be determined by the presence of underscores or proper letter casing

            int previousMatchOffset = foundMatch && (itemName[previousMatchPos] == '_' || (char.IsAsciiLetterUpper(itemName[previousMatchPos]))) ? 0 : 1;
            // The move to the next part is bounded by the next underscore, or else by the next
            // uppercase letter. If neither exists, previousMatchPos reaches itemLength and the
            // loop ends.
            int underscoreOffset = itemName.IndexOf('_', previousMatchPos + previousMatchOffset);

            if (underscoreOffset != -1) //Bound by underscore identifier if it exists
                previousMatchPos = underscoreOffset + 1;
            else //Bound by next letter capital (this will also move forward no matter if we ar on the end of a letter word / cluster of case-matched letter or not)
            {
                previousMatchPos += previousMatchOffset;
                while (previousMatchPos < itemLength)
                {
                    char c = itemName[previousMatchPos];
                    if (char.IsAsciiLetterUpper(c)) //No longer in a word, next character found is capital!
                        break;
                    previousMatchPos++;
                }
            }

            foundMatch = false;
        }

        // Any candidate characters left unmatched cause a rejection.
        if ((!acceptedCandidate) || scanPosition < candidateLength)
            return 0;
        // Trace for item "instance_create_depth" (21 characters) with candidate "inscd". The
        // prefix "ins" gives 6. 'c' and 'd' then match the starts of the later parts, giving 8.
        // The score is 8 + (int)(5 / 21 * 8) = 9.
        return itemIndex + (int)(((float)candidateLength / (float)itemLength) * itemIndex);
    }

    public delegate int RankingHeuristic(FeatherCompletionItem item, string candidate, List<string> identifierHistory);
}

internal sealed class RankedCodeCompItemCollection
{
    public RankedCodeCompItem.RankingHeuristic AdditionalHeuristic { get; set; }
    public bool IsEmpty { get { return collection.Count == 0; } }

    private static readonly RankedCodeCompItemComparer Comparer = new RankedCodeCompItemComparer();
    private readonly HashSet<RankedCodeCompItem> collection;
    private readonly List<string> identifierHistory;

    private readonly string candidate;

    public RankedCodeCompItemCollection(string candidate, List<string> identifierHistory)
    {
        if (candidate == null)
            throw new ArgumentNullException(nameof(candidate));

        // Holds one entry per item name, following RankedCodeCompItem.Equals.
        collection = new HashSet<RankedCodeCompItem>();
        this.identifierHistory = identifierHistory;
        this.candidate = candidate;
    }

    public void Add(FeatherCompletionItem item, int scale = 1)
    {
        if (item == null)
            throw new ArgumentNullException(nameof(item));
        if (scale > RankedCodeCompItem.MaxRankScale)
            throw new ArgumentOutOfRangeException(nameof(scale));

        RankedCodeCompItem rank;
        if (AdditionalHeuristic != null)
            rank = RankedCodeCompItem.FromCandidateWithHeuristic(item, candidate, identifierHistory, AdditionalHeuristic);
        else
            rank = RankedCodeCompItem.FromCandidateWithHeuristic(item, candidate, identifierHistory, RankedCodeCompItem.StandardHeuristic);
        if (rank == null)
            return;
        // Scale multiplies the rank so some item sources can be weighted above others. The upper
        // limit of MaxRankScale keeps the product within int.
        rank.Rank *= scale;

        collection.Add(rank);
    }

    /// <summary>
    /// Attempts to add as many items as possible. If an item fails to be added, it is ignored.
    /// </summary>
    public void AddRange(IEnumerable<FeatherCompletionItem> items, int scale = 1)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        foreach (FeatherCompletionItem item in items)
        {
            try
            {
                Add(item, scale);
            }
            catch
            {
            }
        }
    }

    public void Clear()
    {
        collection.Clear();
    }

    public List<FeatherCompletionItem> ToCodeCompList()
    {
        var list = collection.ToList();
        list.Sort(Comparer);

        // The rank set is unordered, so sorting happens here on every call, and only the top 80
        // items are returned.
        return list.Select(x => x.Item).Take(80).ToList();
    }

    public sealed class RankedCodeCompItemComparer : IComparer<RankedCodeCompItem>
    {
        public int Compare(RankedCodeCompItem x, RankedCodeCompItem y)
        {
            if (x == null)
                throw new ArgumentNullException(nameof(x));
            if (y == null)
                throw new ArgumentNullException(nameof(y));

            //Sorts by rank descending, type ascending, and name ascending (progressively, left-side has highest priority)
            int ydiff = y.Rank - x.Rank;
            // Ties in rank are broken by the numeric value of Kind, lower first, and then by
            // ordinal name. When either item is a Snippet, the name step is skipped and the tie
            // stays 0. List.Sort is not stable, so the order of such tied snippets is not fixed.
            if (ydiff == 0)
                ydiff = (int)x.Item.Kind - (int)y.Item.Kind;
            if (ydiff == 0 && x.Item.Kind != FeatherCompletionItemKind.Snippet && y.Item.Kind != FeatherCompletionItemKind.Snippet)
                ydiff = string.CompareOrdinal(x.Item.Name, y.Item.Name);
            return ydiff;
        }
    }
}

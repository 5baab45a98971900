/*
 * Scores completion items against the typed candidate and keeps those that match, with any scale
 * factor applied, then returns them best first. Add runs the ranking heuristic, drops items that
 * score zero or less, and stores the rest in a set that treats items with equal names as equal.
 * ToCodeCompList sorts the stored items and returns the top 80.
 */
namespace DalroMex.Feather.GUI.Intellisense;

internal sealed class RankedCodeCompItemCollection
{
    private readonly HashSet<RankedCodeCompItem> collection;
    private readonly List<string> identifierHistory;
    private readonly string candidate;

    private static readonly RankedCodeCompItemComparer Comparer = new();

    /// <summary>
    /// When set, this replaces StandardHeuristic rather than adding to it.
    /// </summary>
    public RankedCodeCompItem.RankingHeuristic AdditionalHeuristic { get; set; }

    public bool IsEmpty => collection.Count == 0;

    public RankedCodeCompItemCollection(string candidate, List<string> identifierHistory)
    {
        if (candidate == null) throw new ArgumentNullException(nameof(candidate));
        collection = [];
        this.identifierHistory = identifierHistory;
        this.candidate = candidate;
    }

    public void Add(FeatherCompletionItem item, int scale = 1)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        // With the cap at 10, MaxRank times 10 is 2147483630, which still fits in an int.
        if (scale > RankedCodeCompItem.MaxRankScale) throw new ArgumentOutOfRangeException(nameof(scale));

        RankedCodeCompItem rankedItem = null;
        if (AdditionalHeuristic != null)
        {
            rankedItem = RankedCodeCompItem.FromCandidateWithHeuristic(item, candidate, identifierHistory, AdditionalHeuristic);
        }
        else
        {
            rankedItem = RankedCodeCompItem.FromCandidateWithHeuristic(item, candidate, identifierHistory, RankedCodeCompItem.StandardHeuristic);
        }
        if (rankedItem == null) return;
        rankedItem.Rank *= scale;
        // An item whose name is already stored is not added again, so the first rank recorded for
        // that name is kept.
        collection.Add(rankedItem);
    }

    public void AddRange(IEnumerable<FeatherCompletionItem> items, int scale = 1)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        foreach (FeatherCompletionItem item in items)
        {
            // Errors are swallowed per item, so a single failing item does not stop the rest from
            // being ranked.
            try
            {
                Add(item, scale);
            }
            catch { }
        }
    }

    public void Clear()
    {
        collection.Clear();
    }

    public List<FeatherCompletionItem> ToCodeCompList()
    {
        var ranked = collection.ToList();
        ranked.Sort(Comparer);
        return ranked.Select(x => x.Item).Take(80).ToList(); // item limit to avoid lag
    }

    public sealed class RankedCodeCompItemComparer : IComparer<RankedCodeCompItem>
    {
        public int Compare(RankedCodeCompItem x, RankedCodeCompItem y)
        {
            if (x == null) throw new ArgumentNullException(nameof(x));
            if (y == null) throw new ArgumentNullException(nameof(y));

            // Sorts by higher rank first, then lower Kind value. Names are compared only when
            // neither item is a Snippet, so tied snippets stay unordered.
            int rank = (y.Rank - x.Rank);

            if (rank == 0) rank = (int)x.Item.Kind - (int)y.Item.Kind;
            if (rank == 0 && (x.Item.Kind != FeatherCompletionItemKind.Snippet && y.Item.Kind != FeatherCompletionItemKind.Snippet)) rank = string.CompareOrdinal(x.Item.Name, y.Item.Name);

            return rank;
        }
    }
}

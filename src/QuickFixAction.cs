/*
 * Holds one quick fix offered for a column span on one line of a resource: its location, a label,
 * the Action delegate to run, and an optional group, icon and tag. The constructor rejects a null
 * resource, a blank description or a null action, and gives each instance a fresh Guid.
 */
using System.Diagnostics;
using SolbeTec.Resources;

namespace DalroMex.Feather;

[DebuggerDisplay("{Line} - {Description}")]
public sealed class QuickFixAction
{
    public ResourceBase ResourceId { get; }
    public Guid Id { get; }
    public int Line { get; }
    public int ColumnStart { get; }
    public int ColumnEnd { get; }
    public string Description { get; }
    public string? IconPath { get; set; }
    public Action Action { get; }
    public string? Group { get; }
    public object? Tag { get; set; }

    public QuickFixAction(ResourceBase resourceId, int line, int columnStart, int columnEnd, string description, Action action, string group, object tag)
    {
        if (resourceId is null)
            throw new ArgumentException("Resource Id cannot be empty", nameof(resourceId));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Description cannot be null or blank", nameof(description));

        ResourceId = resourceId;
        // A new Guid is drawn per instance, so two fixes with identical data still have different
        // Ids.
        Id = Guid.NewGuid();
        Line = line;
        ColumnStart = columnStart;
        ColumnEnd = columnEnd;
        Description = description;
        Action = action ?? throw new ArgumentNullException(nameof(action));
        // Group and tag are stored as given, with no null check.
        Group = group;
        Tag = tag;
    }
}

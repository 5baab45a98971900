/*
 * Describes one completion entry: its kind, type, name and optional snippet insert text, plus
 * documentation that is produced on demand. A delegate builds the documentation the first time it
 * is read, and the Documentation getter keeps the result for later reads.
 */
using System;
using SolbeTec.Resources;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GUI.Intellisense;

[System.Diagnostics.DebuggerDisplay("{ToString()}")]
public sealed class FeatherCompletionItem
{
    private string documentation;
    private readonly Func<string> getDocumentation;

    /// <summary>
    /// Will not be populated automatically via the constructor,
    /// instead populated by the GML editor completion item provider.
    /// </summary>
    public GMProject GMProject { get; set; }
    public FeatherCompletionItemKind Kind { get; }
    public GmlType Type { get; }
    public string Name { get; }
    /// <summary>
    /// For Kind == Snippet, text that is inserted when an item is chosen.
    /// </summary>
    public string InsertText { get; }
    /// <summary>
    /// For Kind == Macro, whether this is actually a macro instead of just a user type.
    /// </summary>
    public bool IsMacro { get; init; }

    public string Documentation
    {
        get
        {
            if (getDocumentation == null)
                return null;
            // The delegate runs on the first read and its result is cached. If it returns null,
            // nothing is cached and the delegate runs again on the next read.
            return documentation ?? (documentation = getDocumentation());
        }
    }

    public FeatherCompletionItem(FeatherCompletionItemKind kind, GmlType type, string name, string insertText, Func<string> getDocumentation = null)
    {
        Kind = kind;
        Type = type;
        Name = name;
        InsertText = insertText;
        this.getDocumentation = getDocumentation;
    }

    public FeatherCompletionItem(FeatherCompletionItemKind kind, GmlType type, string name, Func<string> detail = null) : this(kind, type, name, null, detail)
    { }

    public override string ToString() => $"[{Kind}] '{Name}': {Type}";
}

using System.Diagnostics;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GUI.Intellisense;

/// <summary>
/// Holds one suggestion; documentation is computed only when first read.
/// </summary>
[DebuggerDisplay("{ToString()}")]
public sealed class FeatherCompletionItem
{
	/// <summary>
	/// GM project reference.
	/// </summary>
	public SolbeTec.Resources.GMProject GMProject { get; set; }

	/// <summary>
	/// Kind of completion item.
	/// </summary>
    public FeatherCompletionItemKind Kind { get; }

	/// <summary>
	/// Return type of completion item.
	/// This is optional and may be null.
	/// </summary>
    public GmlType Type { get; }

	/// <summary>
	/// Displayed name of the completion item.
	/// </summary>
    public string Name { get; }

	/// <summary>
	/// Code text to insert when Tab/Enter is pressed.
	/// 
	/// When a completion item is inserted into the
	/// code, it will replace the text from its starting
	/// point to the cursor's end up to the length of
	/// the item's name, so use this property to modify
	/// the code based on the original text.
	/// </summary>
    public string InsertText { get; }

	/// <summary>
	/// The documentation related to completion item.
	/// </summary>
    public string Documentation
    {
        get
        {
            if (getDocumentation == null) return null;
            // The result is cached, but a null result is not, so a factory that returns null is
            // called again on every read.
            return documentation ??= getDocumentation.Invoke();
        }
    }

	private string documentation;
	private readonly Func<string> getDocumentation;

    public FeatherCompletionItem(FeatherCompletionItemKind kind, GmlType type, string name, string insertText, Func<string> getDocumentation)
    {
        Kind = kind;
        Type = type;
        Name = name;
        InsertText = insertText;

        this.getDocumentation = getDocumentation;
    }

    /// <summary>
    /// Leaves InsertText null for items whose inserted text is just their name.
    /// </summary>
    public FeatherCompletionItem(FeatherCompletionItemKind kind, GmlType type, string name, Func<string> getDocumentation)
        : this(kind, type, name, null, getDocumentation) { }

    public override string ToString()
    {
        return $"[{Kind}] '{Name}': {Type}";
    }
}

/*
 * Contract for items with a Deprecated flag and an optional FeatureFlag string.
 */
namespace DalroMex.Feather.GML;

public interface IGMLHideableItem
{
    public bool Deprecated { get; set; }
    public string? FeatureFlag { get; set; }
}

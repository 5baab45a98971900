/*
 * Contract for GML items that carry a deprecation mark and a feature flag string.
 */
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML
{
    public interface IGMLHideableItem
    {
        public bool Deprecated { get; set; }

        public string FeatureFlag { get; set; }
    }
}

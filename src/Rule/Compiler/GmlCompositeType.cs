/*
 * Holds an ordered list of GmlType entries and answers questions about it: whether it is exactly
 * one type, contains a type, or has an entry of a given eGmlType kind. A single GmlType or
 * eGmlType converts implicitly into a one-entry composite, so callers can pass plain types
 * wherever a composite is expected. FromString builds a composite from a separated list of type
 * names.
 */
using DalroMex.Feather.GML.Lexer;

namespace DalroMex.Feather.Rule.Compiler
{
    public sealed class GmlCompositeType
    {
        public IReadOnlyList<GmlType> Types { get; }
        public GmlType this[int i] => Types[i];
        public int Count => Types.Count;

        /// <summary>
        /// Each shared instance is built through the eGmlType conversion below, so each holds
        /// exactly one entry.
        /// </summary>
        public static readonly GmlCompositeType Unset = eGmlType.Unset;
        public static readonly GmlCompositeType ArgumentIdentity = eGmlType.ArgumentIdentity;
        public static readonly GmlCompositeType Any = eGmlType.Any;

        public GmlCompositeType(params GmlType[] types)
        {
            // The array passed in is stored as the list itself, not copied.
            Types = types;
        }

        public GmlCompositeType(List<GmlType> types)
        {
            Types = types ?? throw new ArgumentNullException(nameof(types));
        }

        public static implicit operator GmlCompositeType(GmlType type) => new GmlCompositeType(type);
        public static implicit operator GmlCompositeType(eGmlType type) => new GmlCompositeType((GmlType)type);

        public GmlType AsSingleOrDefault(GmlType @default)
        {
            // Only a single entry counts as definite. An empty list yields Unset rather than the
            // default. Two or more entries yield the default, e.g. Real and String with default
            // Any returns Any.
            return Types.Count switch
            {
                0 => eGmlType.Unset,
                1 => Types[0],
                _ => @default
            };
        }

        public bool IsAny(GmlType type)
        {
            for (int i = 0; i < Types.Count; i++)
            {
                if (Types[i] == type)
                    return true;
            }
            return false;
        }

        public bool IsAny(eGmlType type)
        {
            for (int i = 0; i < Types.Count; i++)
            {
                if (Types[i] == type)
                    return true;
            }
            return false;
        }

        public bool IsOnly(GmlType type)
        {
            return Types.Count == 1 && Types[0] == type;
        }

        public bool IsOnly(eGmlType type)
        {
            return Types.Count == 1 && Types[0] == type;
        }

        public bool TryGetType(eGmlType etype, out GmlType? type)
        {
            for (int i = 0; i < Types.Count; i++)
            {
                GmlType gType = Types[i];
                // Matches on the entry's kind rather than the whole GmlType, and returns the first
                // entry whose kind matches.
                if (gType.Type == etype)
                {
                    type = gType;
                    return true;
                }
            }

            type = null;
            return false;
        }

        public override string ToString()
        {
            return string.Join(", ", Types);
        }

        public static GmlCompositeType FromString(string typeNames, FeatherProject? project = null)
        {
            if (typeNames == null)
                throw new ArgumentNullException(nameof(typeNames));

            // Both ',' and '|' separate names, so "real|string" and "real,string" each give two
            // entries; each piece goes to GmlType.FromString exactly as split.
            return new GmlCompositeType(typeNames.Split(',', '|').Select(x => GmlType.FromString(x, project)).ToList());
        }
    }
}

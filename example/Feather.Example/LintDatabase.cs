/*
 * Holds each lint code's severity as a settable property with a default, and answers two questions
 * from the library. Get returns the metadata for a code: on first request it finds the property
 * with that exact name through reflection, then caches the result. IsMessageProhibitedInProfile
 * decides whether a code is barred under a lint profile. It judges only the profile passed to it
 * and two fixed code sets, not the severities.
 */
using System.Collections.Concurrent;
using DalroMex.Feather;
using DalroMex.Feather.Config;

namespace Feather.Example;

public sealed class LintDatabase : ILintDatabase
{
    /// <summary>
    /// Codes allowed under the SyntaxErrors profile; the TypeErrors profile allows these as well.
    /// Matching is exact and case-sensitive, so "gm1000" is not in the set.
    /// </summary>
    private static readonly HashSet<string> SyntaxErrorCodes =
    [
        "GM1000", "GM1001", "GM1002", "GM1007", "GM1026", "GM1036", "GM1037", "GM1100"
    ];

    /// <summary>
    /// Codes that TypeErrors allows in addition to the syntax codes; this set plays no part under
    /// SyntaxErrors.
    /// </summary>
    private static readonly HashSet<string> TypeErrorCodes =
    [
        "GM1009", "GM1010", "GM1011", "GM1021", "GM1028", "GM1029", "GM1035", "GM1041", "GM1043",
        "GM1044", "GM1045", "GM1049", "GM1052", "GM1060", "GM1063"
    ];

    /// <summary>
    /// Filled lazily by Get, one entry per code. A concurrent dictionary lets Get be called from
    /// several threads without a lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, LintMessageMetadata> metadata = new();

    /// <summary>
    /// Stored for the library, but IsMessageProhibitedInProfile does not read it.
    /// </summary>
    public LintProfile Profile { get; set; } = LintProfile.All;
    /// <summary>
    /// Each GM property is one code's severity with its default. Get finds these by exact property
    /// name through reflection, so renaming a property or changing its type makes that code
    /// unknown. Codes skipped in the numbering, such as GM1018 or GM2021, have no property, and Get
    /// throws for them.
    /// </summary>
    public LintType GM1000 { get; set; } = LintType.Error;
    public LintType GM1001 { get; set; } = LintType.Error;
    public LintType GM1002 { get; set; } = LintType.Error;
    public LintType GM1003 { get; set; } = LintType.Warn;
    public LintType GM1004 { get; set; } = LintType.Warn;
    public LintType GM1005 { get; set; } = LintType.Warn;
    public LintType GM1006 { get; set; } = LintType.Warn;
    public LintType GM1007 { get; set; } = LintType.Error;
    public LintType GM1008 { get; set; } = LintType.Error;
    public LintType GM1009 { get; set; } = LintType.Warn;
    public LintType GM1010 { get; set; } = LintType.Warn;
    public LintType GM1011 { get; set; } = LintType.Warn;
    public LintType GM1012 { get; set; } = LintType.Warn;
    public LintType GM1013 { get; set; } = LintType.Warn;
    public LintType GM1014 { get; set; } = LintType.Error;
    public LintType GM1015 { get; set; } = LintType.Error;
    public LintType GM1016 { get; set; } = LintType.Warn;
    public LintType GM1017 { get; set; } = LintType.Warn;
    public LintType GM1019 { get; set; } = LintType.Warn;
    public LintType GM1020 { get; set; } = LintType.Warn;
    public LintType GM1021 { get; set; } = LintType.Error;
    public LintType GM1022 { get; set; } = LintType.Warn;
    public LintType GM1023 { get; set; } = LintType.Warn;
    public LintType GM1024 { get; set; } = LintType.Warn;
    public LintType GM1025 { get; set; } = LintType.Warn;
    public LintType GM1026 { get; set; } = LintType.Error;
    public LintType GM1027 { get; set; } = LintType.Warn;
    public LintType GM1028 { get; set; } = LintType.Warn;
    public LintType GM1029 { get; set; } = LintType.Warn;
    public LintType GM1030 { get; set; } = LintType.Warn;
    public LintType GM1031 { get; set; } = LintType.Error;
    public LintType GM1032 { get; set; } = LintType.Warn;
    public LintType GM1033 { get; set; } = LintType.Suggestion;
    public LintType GM1034 { get; set; } = LintType.Warn;
    public LintType GM1035 { get; set; } = LintType.Warn;
    public LintType GM1036 { get; set; } = LintType.Error;
    public LintType GM1037 { get; set; } = LintType.Error;
    public LintType GM1038 { get; set; } = LintType.Warn;
    public LintType GM1039 { get; set; } = LintType.Error;
    public LintType GM1040 { get; set; } = LintType.Warn;
    public LintType GM1041 { get; set; } = LintType.Warn;
    public LintType GM1042 { get; set; } = LintType.Warn;
    public LintType GM1043 { get; set; } = LintType.Warn;
    public LintType GM1044 { get; set; } = LintType.Warn;
    public LintType GM1045 { get; set; } = LintType.Warn;
    public LintType GM1046 { get; set; } = LintType.Warn;
    public LintType GM1048 { get; set; } = LintType.Warn;
    public LintType GM1049 { get; set; } = LintType.Warn;
    public LintType GM1050 { get; set; } = LintType.Warn;
    public LintType GM1051 { get; set; } = LintType.Warn;
    public LintType GM1052 { get; set; } = LintType.Warn;
    public LintType GM1054 { get; set; } = LintType.Error;
    public LintType GM1055 { get; set; } = LintType.Warn;
    public LintType GM1056 { get; set; } = LintType.Warn;
    public LintType GM1057 { get; set; } = LintType.Error;
    public LintType GM1058 { get; set; } = LintType.Error;
    public LintType GM1059 { get; set; } = LintType.Warn;
    public LintType GM1060 { get; set; } = LintType.Warn;
    public LintType GM1062 { get; set; } = LintType.Warn;
    public LintType GM1063 { get; set; } = LintType.Warn;
    public LintType GM1064 { get; set; } = LintType.Warn;
    public LintType GM1065 { get; set; } = LintType.Warn;
    public LintType GM1100 { get; set; } = LintType.Error;
    public LintType GM2000 { get; set; } = LintType.Suggestion;
    public LintType GM2001 { get; set; } = LintType.Warn;
    public LintType GM2002 { get; set; } = LintType.Suggestion;
    public LintType GM2003 { get; set; } = LintType.Warn;
    public LintType GM2004 { get; set; } = LintType.Suggestion;
    public LintType GM2005 { get; set; } = LintType.Warn;
    public LintType GM2006 { get; set; } = LintType.Suggestion;
    public LintType GM2007 { get; set; } = LintType.Warn;
    public LintType GM2008 { get; set; } = LintType.Warn;
    public LintType GM2009 { get; set; } = LintType.Warn;
    public LintType GM2010 { get; set; } = LintType.Warn;
    public LintType GM2011 { get; set; } = LintType.Warn;
    public LintType GM2012 { get; set; } = LintType.Warn;
    public LintType GM2013 { get; set; } = LintType.Warn;
    public LintType GM2014 { get; set; } = LintType.Warn;
    public LintType GM2015 { get; set; } = LintType.Warn;
    public LintType GM2016 { get; set; } = LintType.Suggestion;
    public LintType GM2017 { get; set; } = LintType.Suggestion;
    public LintType GM2018 { get; set; } = LintType.Warn;
    public LintType GM2019 { get; set; } = LintType.Suggestion;
    public LintType GM2020 { get; set; } = LintType.Warn;
    public LintType GM2022 { get; set; } = LintType.Warn;
    public LintType GM2023 { get; set; } = LintType.Warn;
    public LintType GM2025 { get; set; } = LintType.Warn;
    public LintType GM2026 { get; set; } = LintType.Suggestion;
    public LintType GM2027 { get; set; } = LintType.Warn;
    public LintType GM2028 { get; set; } = LintType.Warn;
    public LintType GM2029 { get; set; } = LintType.Warn;
    public LintType GM2030 { get; set; } = LintType.Warn;
    public LintType GM2031 { get; set; } = LintType.Warn;
    public LintType GM2032 { get; set; } = LintType.Warn;
    public LintType GM2033 { get; set; } = LintType.Warn;
    public LintType GM2034 { get; set; } = LintType.Warn;
    public LintType GM2035 { get; set; } = LintType.Warn;
    public LintType GM2036 { get; set; } = LintType.Suggestion;
    public LintType GM2037 { get; set; } = LintType.Suggestion;
    public LintType GM2038 { get; set; } = LintType.Warn;
    public LintType GM2039 { get; set; } = LintType.Warn;
    public LintType GM2040 { get; set; } = LintType.Suggestion;
    public LintType GM2041 { get; set; } = LintType.Warn;
    public LintType GM2042 { get; set; } = LintType.Warn;
    public LintType GM2043 { get; set; } = LintType.Warn;
    public LintType GM2044 { get; set; } = LintType.Warn;
    public LintType GM2045 { get; set; } = LintType.Suggestion;
    public LintType GM2046 { get; set; } = LintType.Warn;
    public LintType GM2047 { get; set; } = LintType.Warn;
    public LintType GM2048 { get; set; } = LintType.Suggestion;
    public LintType GM2049 { get; set; } = LintType.Suggestion;
    public LintType GM2050 { get; set; } = LintType.Suggestion;
    public LintType GM2051 { get; set; } = LintType.Suggestion;
    public LintType GM2052 { get; set; } = LintType.Suggestion;
    public LintType GM2053 { get; set; } = LintType.Suggestion;
    public LintType GM2054 { get; set; } = LintType.Suggestion;
    public LintType GM2055 { get; set; } = LintType.Suggestion;
    public LintType GM2056 { get; set; } = LintType.Suggestion;
    public LintType GM2057 { get; set; } = LintType.Suggestion;
    public LintType GM2058 { get; set; } = LintType.Suggestion;
    public LintType GM2059 { get; set; } = LintType.Suggestion;
    public LintType GM2060 { get; set; } = LintType.Suggestion;
    public LintType GM2061 { get; set; } = LintType.Suggestion;
    public LintType GM2062 { get; set; } = LintType.Suggestion;
    public LintType GM2063 { get; set; } = LintType.Suggestion;
    public LintType GM2064 { get; set; } = LintType.Warn;

    /// <summary>
    /// Builds the metadata on the first request for a code and returns that same object on every
    /// later call.
    /// </summary>
    public LintMessageMetadata Get(string code)
    {
        // Rejected up front because the concurrent dictionary cannot take a null key.
        ArgumentNullException.ThrowIfNull(code);
        // The factory is static and receives this database through the extra argument, so no
        // closure is allocated per call. Under a race the factory may run twice for one code, but
        // only one result is stored and both callers get it.
        return metadata.GetOrAdd(code, static (key, database) =>
        {
            // GetProperty matches case-sensitively among public properties, so "GM1009" is found
            // and "gm1009" is not.
            var property = typeof(LintDatabase).GetProperty(key);
            // The type check keeps out properties that are not severities: Get("Profile") finds a
            // property of type LintProfile and still throws.
            if (property == null || property.PropertyType != typeof(LintType))
            {
                // A thrown exception stores nothing in the cache, so every later call with the
                // same bad code throws again.
                throw new ArgumentException($"Unknown lint code '{key}'.", nameof(code));
            }
            // The metadata is given the code, the property it was found under and this database
            // instance.
            return new LintMessageMetadata(key, property, database);
        }, this);
    }

    /// <summary>
    /// True means that messages with this code are not allowed under the given profile.
    /// </summary>
    public bool IsMessageProhibitedInProfile(string code, LintProfile profile)
    {
        // Worked cases: GM1001 is allowed under both TypeErrors and SyntaxErrors, and GM1009 is
        // allowed under TypeErrors but prohibited under SyntaxErrors. GM2000 is prohibited under
        // both and allowed only under All. Any profile value other than these three prohibits
        // every code.
        return profile switch
        {
            LintProfile.All => false,
            LintProfile.TypeErrors => !SyntaxErrorCodes.Contains(code) && !TypeErrorCodes.Contains(code),
            LintProfile.SyntaxErrors => !SyntaxErrorCodes.Contains(code),
            _ => true,
        };
    }
}

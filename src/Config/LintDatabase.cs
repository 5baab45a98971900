/*
 * Declares the contract for a lint configuration store, along with the LintProfile enumeration
 * used to pre-filter which messages are sent. The store holds a profile, one LintType setting per
 * message code, and lookups by code. Callers read or assign each code's setting through its
 * property, fetch message metadata by code string with Get, and ask IsMessageProhibitedInProfile
 * whether a code is suppressed under a given profile. Codes fall into a GM1xxx series with one
 * GM1100 entry and a GM2xxx series, with several numbers skipped.
 */
using System.Collections.Immutable;
using System.Xml.Serialization;
using DalroMex.Feather.Helper;
using DalroMex.Feather.Source;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.Config
{
    /// <summary>
    /// Any class implementing this interface must supply a getter and setter for every listed code,
    /// so adding or removing a code changes every implementation.
    /// </summary>
    public interface ILintDatabase
    {
        /// <summary>
        /// Holds the currently selected LintProfile. IsMessageProhibitedInProfile does not read it,
        /// because it takes its profile as an explicit argument, so callers decide which profile to
        /// pass.
        /// </summary>
        LintProfile Profile { get; set; }
        /// <summary>
        /// Each LintType property holds the setting for the message code that matches its name.
        /// </summary>
        LintType GM1000 { get; set; }
        LintType GM1001 { get; set; }
        LintType GM1002 { get; set; }
        LintType GM1003 { get; set; }
        LintType GM1004 { get; set; }
        LintType GM1005 { get; set; }
        LintType GM1006 { get; set; }
        LintType GM1007 { get; set; }
        LintType GM1008 { get; set; }
        LintType GM1009 { get; set; }
        LintType GM1010 { get; set; }
        LintType GM1011 { get; set; }
        LintType GM1012 { get; set; }
        LintType GM1013 { get; set; }
        LintType GM1014 { get; set; }
        LintType GM1015 { get; set; }
        LintType GM1016 { get; set; }
        LintType GM1017 { get; set; }
        /// <summary>
        /// GM1018 has no property, so the list moves straight from GM1017 to GM1019.
        /// </summary>
        LintType GM1019 { get; set; }
        LintType GM1020 { get; set; }
        LintType GM1021 { get; set; }
        LintType GM1022 { get; set; }
        LintType GM1023 { get; set; }
        LintType GM1024 { get; set; }
        LintType GM1025 { get; set; }
        LintType GM1026 { get; set; }
        LintType GM1027 { get; set; }
        LintType GM1028 { get; set; }
        LintType GM1029 { get; set; }
        LintType GM1030 { get; set; }
        LintType GM1031 { get; set; }
        LintType GM1032 { get; set; }
        LintType GM1033 { get; set; }
        LintType GM1034 { get; set; }
        LintType GM1035 { get; set; }
        LintType GM1036 { get; set; }
        LintType GM1037 { get; set; }
        LintType GM1038 { get; set; }
        LintType GM1039 { get; set; }
        LintType GM1040 { get; set; }
        LintType GM1041 { get; set; }
        LintType GM1042 { get; set; }
        LintType GM1043 { get; set; }
        LintType GM1044 { get; set; }
        LintType GM1045 { get; set; }
        LintType GM1046 { get; set; }
        // There is no type 1047
        LintType GM1048 { get; set; }
        LintType GM1049 { get; set; }
        LintType GM1050 { get; set; }
        LintType GM1051 { get; set; }
        LintType GM1052 { get; set; }
        // There is no type 1053
        LintType GM1054 { get; set; }
        LintType GM1055 { get; set; }
        LintType GM1056 { get; set; }
        LintType GM1057 { get; set; }
        LintType GM1058 { get; set; }
        LintType GM1059 { get; set; }
        LintType GM1060 { get; set; }
        // There is no type 1061
        LintType GM1062 { get; set; }
        LintType GM1063 { get; set; }
        LintType GM1064 { get; set; }
        // There is no type 1065
        LintType GM1100 { get; set; }
        /// <summary>
        /// This starts the GM2xxx series, which ends at GM2064.
        /// </summary>
        LintType GM2000 { get; set; }
        LintType GM2001 { get; set; }
        LintType GM2002 { get; set; }
        LintType GM2003 { get; set; }
        LintType GM2004 { get; set; }
        LintType GM2005 { get; set; }
        LintType GM2006 { get; set; }
        LintType GM2007 { get; set; }
        LintType GM2008 { get; set; }
        LintType GM2009 { get; set; }
        LintType GM2010 { get; set; }
        LintType GM2011 { get; set; }
        LintType GM2012 { get; set; }
        LintType GM2013 { get; set; }
        LintType GM2014 { get; set; }
        LintType GM2015 { get; set; }
        LintType GM2016 { get; set; }
        LintType GM2017 { get; set; }
        LintType GM2018 { get; set; }
        LintType GM2019 { get; set; }
        LintType GM2020 { get; set; }
        // There is no type 2021
        LintType GM2022 { get; set; }
        LintType GM2023 { get; set; }
        // There is no type 2024
        LintType GM2025 { get; set; }
        LintType GM2026 { get; set; }
        LintType GM2027 { get; set; }
        LintType GM2028 { get; set; }
        LintType GM2029 { get; set; }
        LintType GM2030 { get; set; }
        LintType GM2031 { get; set; }
        LintType GM2032 { get; set; }
        LintType GM2033 { get; set; }
        LintType GM2034 { get; set; }
        LintType GM2035 { get; set; }
        LintType GM2036 { get; set; }
        LintType GM2037 { get; set; }
        LintType GM2038 { get; set; }
        LintType GM2039 { get; set; }
        LintType GM2040 { get; set; }
        LintType GM2041 { get; set; }
        LintType GM2042 { get; set; }
        LintType GM2043 { get; set; }
        LintType GM2044 { get; set; }
        LintType GM2045 { get; set; }
        LintType GM2046 { get; set; }
        LintType GM2047 { get; set; }
        LintType GM2048 { get; set; }
        LintType GM2049 { get; set; }
        LintType GM2050 { get; set; }
        LintType GM2051 { get; set; }
        LintType GM2052 { get; set; }
        LintType GM2053 { get; set; }
        LintType GM2054 { get; set; }
        LintType GM2055 { get; set; }
        LintType GM2056 { get; set; }
        LintType GM2057 { get; set; }
        LintType GM2058 { get; set; }
        LintType GM2059 { get; set; }
        LintType GM2060 { get; set; }
        LintType GM2061 { get; set; }
        LintType GM2062 { get; set; }
        LintType GM2063 { get; set; }
        LintType GM2064 { get; set; }
        /// <summary>
        /// Looks up metadata for a message by its code text, so a caller holding only a code string
        /// can reach its details without naming the property. Behaviour for an unknown code is up
        /// to the implementation.
        /// </summary>
        LintMessageMetadata Get(string code);
        /// <summary>
        /// Takes the profile as an argument rather than reading Profile, so a caller can test a
        /// code against any profile, not only the stored one.
        /// </summary>
        bool IsMessageProhibitedInProfile(string code, LintProfile profile);
    }

    /// <summary>
    /// Supported profiles for what lint should be sent out premade
    /// </summary>
    [Serializable]
    public enum LintProfile
    {
        /// <summary>
        /// No lint profile, send context request to client
        /// </summary>
        None,
        /// <summary>
        /// Syntax errors only, pre-filters out all type mismatches
        /// </summary>
        SyntaxErrors,
        /// <summary>
        /// Type mismatches only, pre-filters out all syntax errors
        /// </summary>
        TypeErrors,
        /// <summary>
        /// Syntax and type errors (no filtering of output)
        /// </summary>
        All
    }
}

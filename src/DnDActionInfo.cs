/*
 * Holds an action's line span, hash and type string, and flags the one type that gets linted.
 */
using System;
using System.Diagnostics;

namespace DalroMex.Feather
{
    [DebuggerDisplay("{LineFrom}-{LineTo} {Hash}: {Type}")]
    public sealed class DnDActionInfo
    {
        public int LineFrom { get; set; }
        public int LineTo { get; set; }
        public string Hash { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Exact, case-sensitive match, so a null Type gives false.
        /// </summary>
        public bool IsLintableType => Type == "YoYo Games.Common.Execute_Code";
    }
}

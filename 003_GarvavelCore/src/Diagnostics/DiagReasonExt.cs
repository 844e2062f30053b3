using System;
using System.Collections.Generic;

namespace Garvavel.Core.Diagnostics
{
    public static class DiagReasonExt
    {
        private static readonly HashSet<string> Names = new HashSet<string>(Enum.GetNames(typeof(DiagReason)), StringComparer.Ordinal);

        /// <summary>True only for the exact name of a DiagReason member (never a number).</summary>
        public static bool IsKnown(string code) => code != null && Names.Contains(code);

        /// <summary>The reason as written to the log and telemetry: its member name.</summary>
        public static string Code(this DiagReason reason) => reason.ToString();
    }
}

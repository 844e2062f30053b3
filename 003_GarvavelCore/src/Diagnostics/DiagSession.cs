using System;
using System.Diagnostics;

namespace Garvavel.Core.Diagnostics
{
    /// <summary>This process's diagnostic session: a random id and how long it has been alive.</summary>
    public static class DiagSession
    {
        private static readonly Stopwatch Alive = Stopwatch.StartNew();

        public static string Id { get; } = Guid.NewGuid().ToString("N");

        public static long MinutesAlive => (long)Alive.Elapsed.TotalMinutes;
    }
}

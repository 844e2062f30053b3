using System;
using System.Linq;
using System.Threading;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Closed origin taxonomy and a per-run ambient for the
    /// <c>command_invoked</c> event during a Garvavel operation.
    /// The ambient is an AsyncLocal: <c>Begin</c> sets it and the returned
    /// scope restores the previous value on Dispose.
    /// </summary>
    public static class CommandOrigin
    {
        /// <summary>The single allow-listed additive property key.</summary>
        public const string Key = "origin";

        /// <summary>Closed origin ids.</summary>
        public static readonly string[] Allowed = new[] { "solrivel" };

        /// <summary>
        /// AsyncLocal flows into async continuations, but a value set inside a child flow does not
        /// flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<string> _current =
            new AsyncLocal<string>();

        /// <summary>The ambient origin (null when no scope is open).</summary>
        public static string Current
        {
            get { return _current.Value; }
        }

        /// <summary>
        /// Opens an origin scope: <paramref name="origin"/> must be one of
        /// <see cref="Allowed"/> (<see cref="ArgumentException"/> otherwise).
        /// The returned scope restores the previous ambient on Dispose.
        /// </summary>
        public static IDisposable Begin(string origin)
        {
            // A null or unlisted origin throws before the ambient is touched.
            if (origin == null || !Allowed.Contains(origin, StringComparer.Ordinal))
            {
                throw new ArgumentException("origin is not in the closed list", Key);
            }

            // Scopes nest: each one restores whatever was current when it opened, so they should
            // be disposed in reverse order of opening.
            var previous = _current.Value;
            _current.Value = origin;
            return new Scope(previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _previous;
            private int _done;

            public Scope(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // Exactly-once restore.
                if (Interlocked.Exchange(ref _done, 1) == 1)
                {
                    return;
                }

                _current.Value = _previous;
            }
        }
    }
}

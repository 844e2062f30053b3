namespace Garvavel.Core.Diagnostics
{
    /// <summary>
    /// Feature names that <see cref="Diag.Error"/> takes as its first argument, for callers that
    /// name the feature rather than spell it.
    /// </summary>
    public static class DiagCategory
    {
        public const string FixText = "fix_text";
        public const string Startup = "startup";
    }
}

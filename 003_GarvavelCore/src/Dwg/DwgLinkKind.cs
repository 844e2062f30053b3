namespace Garvavel.Core.Dwg
{
    /// <summary>Whether an external DWG reference is imported or linked.</summary>
    public enum DwgLinkKind
    {
        /// <summary>
        /// Import is value zero, so an unset kind reads as an import, not a link.
        /// </summary>
        Import,
        Link,
    }
}

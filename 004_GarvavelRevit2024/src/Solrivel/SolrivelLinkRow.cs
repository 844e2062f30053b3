namespace Garvavel.Revit2024.Solrivel
{
    /// One linked model as read from the document, before it is classified.
    internal sealed class SolrivelLinkRow
    {
        public bool Exists;
        public bool Readable;
        public bool? IsDwg;
        public string Path = "";
    }
}

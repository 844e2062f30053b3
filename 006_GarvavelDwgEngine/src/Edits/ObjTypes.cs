namespace Garvavel.DwgEngine.Edits {
    /// <summary>Numeric object type constants shared by the text splicers.</summary>
    internal static class ObjTypes {
        /// <summary>
        /// These are the type numbers stored in object records. They are not ACadSharp enum values.
        /// </summary>
        public const int Text = 1, Attrib = 2, Attdef = 3, MText = 44;
        public const int Style = 53, StyleControl = 52;
    }
}

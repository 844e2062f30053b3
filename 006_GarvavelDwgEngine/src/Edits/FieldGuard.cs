/*
 * Decides whether a text's field can explain a planned value, and rewrites text, attribute and
 * MTEXT object records by splicing new bits into the original ones. FieldGuard reads the text's
 * extension dictionary and finds its ACAD_FIELD item. It loads the FIELD tree below that item,
 * checks it for the one shape it accepts, and evaluates Filename fields from a source file name
 * into the values the text may display. FieldSplicer analyses a record, checks that the edit
 * targets it, and builds a Plan of bit-span replacements sorted by position. Compose then copies
 * the unchanged bits between those spans, rebuilds the string area, the handle stream and the
 * padding, and patches the RL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garvavel.Core.Dwg;

namespace Garvavel.DwgEngine.Edits
{
    /// <summary>
    /// Recognises a pure field evaluation so reconciliation can treat a text as "not edited here"
    /// instead of refusing the plan.
    ///
    /// If a text's extension dictionary holds an item named ACAD_FIELD, the item points at a
    /// dictionary of FIELD objects whose evaluators either reproduce the text or do not. The shape
    /// recognised here is a single "_text" root whose children are \AcVar Filename leaves: each
    /// child is evaluated, then substituted for its %&lt;\_FldIdx n&gt;% token in the root's code.
    ///
    /// Only the format (optional %tc1 / %tc2 case marker)(%fn2 | %fn6) is evaluated — the file
    /// name without or with its extension. Any other field, any nested field, any other AcVar
    /// variable, or any evaluation failure is not recognised, and reconciliation keeps refusing.
    /// Callers without a known source file name get no evaluated value.
    /// </summary>
    internal static class FieldGuard
    {
        /// <summary>
        /// HasField and Chain compare this name against dictionary keys without regard to case.
        /// </summary>
        public const string FieldEntry = "ACAD_FIELD";
        /// <summary>
        /// DictionaryEntries refuses any object whose type differs from this one. Its message calls
        /// such an object "not DICTIONARY".
        /// </summary>
        private const int DictionaryType = 42;

        /// <summary>AcVar variables whose evaluation this engine reproduces.</summary>
        internal static string[] MeasuredAcVarVariables = new string[] { "Filename" };

        /// <summary>
        /// Matches index tokens such as %&lt;\_FldIdx 0&gt;% and captures the digits.
        /// DisplayedValues replaces each match with the evaluated child at that index.
        /// </summary>
        private static readonly Regex FldIdx =
            new Regex("%<\\\\_FldIdx\\s+(\\d+)>%", RegexOptions.Compiled);
        /// <summary>
        /// Only matches a whole code of the form \AcVar Filename \f "…", allowing trailing
        /// whitespace. Group 1 is an optional %tc1 or %tc2, and group 2 is the digit of %fn2 or
        /// %fn6. For example, "%tc1%fn2" gives group 1 "%tc1" and group 2 "2".
        /// </summary>
        private static readonly Regex FilenameFormat =
            new Regex("^\\\\AcVar\\s+Filename\\s+\\\\f\\s+\"((?:%tc[12])?)%fn([26])\"\\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Captures the variable name after \AcVar, which must be followed by whitespace or the end
        /// of the code. "\AcVar Filename \f …" therefore yields "Filename".
        /// </summary>
        private static readonly Regex AcVarCode =
            new Regex("^\\\\AcVar\\s+([A-Za-z0-9_.]+)(\\s|$)", RegexOptions.Compiled);

        /// <summary>True if the text's extension dictionary holds an ACAD_FIELD item. The cache
        /// is keyed by the extension dictionary's handle.</summary>
        public static bool HasField(IObjectStream objects, ObjectRecord text, RecCtx rc,
            Dictionary<ulong, bool> cache = null)
        {
            // Parses only the entity common data, which is enough to learn whether the text has an
            // extension dictionary and where it points.
            Frame frame = Frame.Open(text, rc);
            // The main reader starts at the end of the object type, and 32 bits later when the
            // context carries an RL. The other readers in this class use the same offset.
            var main = new BitReader(frame.D, frame.OtEnd + (rc.HasRL ? 32 : 0), frame.MainEnd);
            var handles = new BitReader(frame.D, frame.HandleStart, frame.Total);
            frame.ParseEntityCommon(main, handles);
            if (!frame.EntHasXdic)
            {
                return false;
            }
            // The reference is relative, so it is resolved against the text's own handle. A result
            // of zero means there is no dictionary to read.
            ulong xdic = frame.EntXdic.Resolve(text.Handle);
            if (xdic == 0UL)
            {
                return false;
            }
            bool known;
            // The cache is keyed by dictionary handle, so texts sharing one extension dictionary
            // read it only once. Passing a null cache turns caching off.
            if (cache != null && cache.TryGetValue(xdic, out known))
            {
                return known;
            }
            // DictionaryEntries returns an empty list for a handle that is not in the stream, so
            // that case gives false. It throws when the object is not a dictionary.
            bool found = DictionaryEntries(objects, xdic, rc).Exists(
                e => string.Equals(e.Key, FieldEntry, StringComparison.OrdinalIgnoreCase));
            if (cache != null)
            {
                cache[xdic] = found;
            }
            return found;
        }

        /// <summary>The field trees under the text's ACAD_FIELD dictionary, one root per entry.</summary>
        public static List<FieldNode> Chain(IObjectStream objects, ObjectRecord text, RecCtx rc)
        {
            Frame frame = Frame.Open(text, rc);
            var main = new BitReader(frame.D, frame.OtEnd + (rc.HasRL ? 32 : 0), frame.MainEnd);
            var handles = new BitReader(frame.D, frame.HandleStart, frame.Total);
            frame.ParseEntityCommon(main, handles);
            var roots = new List<FieldNode>();
            if (!frame.EntHasXdic)
            {
                return roots;
            }
            ulong xdic = frame.EntXdic.Resolve(text.Handle);
            // When no key matches, Find returns a default pair whose Value is zero. The check
            // below therefore covers both an absent entry and a null reference.
            KeyValuePair<string, ulong> fieldEntry = DictionaryEntries(objects, xdic, rc).Find(
                e => string.Equals(e.Key, FieldEntry, StringComparison.OrdinalIgnoreCase));
            if (fieldEntry.Value == 0UL)
            {
                return roots;
            }
            // One set is shared across all roots. A field reached twice, from two roots, twice in
            // one tree or through a cycle, is refused.
            var seen = new HashSet<ulong>();
            // Loads one field and its whole subtree recursively. Roots start at depth 0 and each
            // child level adds one.
            FieldNode Load(ulong fieldHandle, int depth)
            {
                if (fieldHandle == 0UL)
                {
                    throw new DwgUnsupportedException("field chain of " + text.Handle.ToString("X")
                        + " has a null field reference");
                }
                if (!seen.Add(fieldHandle))
                {
                    throw new DwgUnsupportedException("field chain of " + text.Handle.ToString("X")
                        + " references field " + fieldHandle.ToString("X") + " twice");
                }
                // The count is checked after the Add, so it includes the current field. The 201st
                // distinct field, or any field at depth 17, throws.
                if (seen.Count > 200 || depth > 16)
                {
                    throw new DwgUnsupportedException("field chain of " + text.Handle.ToString("X")
                        + " is longer than 200 objects or deeper than 16");
                }
                ObjectRecord record;
                if (!objects.TryGet(fieldHandle, out record))
                {
                    throw new DwgUnsupportedException("field " + fieldHandle.ToString("X") + " of text "
                        + text.Handle.ToString("X") + " is not in the file");
                }
                var node = new FieldNode { Handle = fieldHandle };
                string code;
                List<ulong> children;
                // ReadField returns the evaluator id and also hands back the field code and the
                // resolved child handles.
                node.Evaluator = ReadField(record, rc, out code, out children);
                node.Code = code;
                // Children are loaded in their stored order. DisplayedValues relies on that order,
                // because token _FldIdx n maps to the nth child.
                foreach (ulong child in children)
                {
                    node.Children.Add(Load(child, depth + 1));
                }
                return node;
            }
            // Each entry of the ACAD_FIELD dictionary becomes one root, in dictionary order.
            foreach (KeyValuePair<string, ulong> entry in DictionaryEntries(objects, fieldEntry.Value, rc))
            {
                roots.Add(Load(entry.Value, 0));
            }
            return roots;
        }

        /// <summary>Every evaluator id in the text's field trees, depth first.</summary>
        public static List<string> Evaluators(IObjectStream objects, ObjectRecord text, RecCtx rc)
        {
            var list = new List<string>();
            // Walks in pre-order, adding a node before its children. A "_text" root with two AcVar
            // children gives ["_text", "AcVar", "AcVar"].
            void Walk(FieldNode node)
            {
                list.Add(node.Evaluator);
                foreach (FieldNode child in node.Children)
                {
                    Walk(child);
                }
            }
            foreach (FieldNode root in Chain(objects, text, rc))
            {
                Walk(root);
            }
            return list;
        }

        /// <summary>True for the one recognised shape: a single "_text" root whose children are
        /// all leaf AcVar fields of a measured variable.</summary>
        public static bool IsFieldEvaluated(List<FieldNode> roots, out string shape)
        {
            // The description is built before any check, so callers get it for logging even when
            // the result is false.
            shape = Describe(roots);
            if (roots.Count != 1)
            {
                return false;
            }
            FieldNode text = roots[0];
            // A "_text" root with no children is not recognised.
            if (!string.Equals(text.Evaluator, "_text", StringComparison.Ordinal) || text.Children.Count == 0)
            {
                return false;
            }
            foreach (FieldNode child in text.Children)
            {
                // Every child must be an AcVar leaf. This method does not check the \f format;
                // DisplayedValues handles that through EvaluateFilename.
                if (!string.Equals(child.Evaluator, "AcVar", StringComparison.Ordinal) || child.Children.Count > 0)
                {
                    return false;
                }
                // The variable must appear in MeasuredAcVarVariables. A code whose variable cannot
                // be read gives null and is refused.
                string variable = AcVarVariable(child.Code);
                if (variable == null || Array.IndexOf(MeasuredAcVarVariables, variable) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The values the text may display: the stored text, plus the evaluated field
        /// result when every child evaluates and every index token resolves.</summary>
        public static List<string> DisplayedValues(List<FieldNode> roots, string storedText, string srcFileName)
        {
            // The stored text comes first, so IsOwnEvaluation compares against it before any
            // evaluated value.
            var values = new List<string>();
            if (storedText != null)
            {
                values.Add(storedText);
            }
            // With no roots, or more than one, only the stored text is offered.
            if (roots.Count != 1)
            {
                return values;
            }
            var evals = new List<string>();
            // If any child has a format other than the Filename one, or there is no source name,
            // no evaluated value is offered.
            foreach (FieldNode child in roots[0].Children)
            {
                string evaluated = EvaluateFilename(child.Code, srcFileName);
                if (evaluated == null)
                {
                    return values;
                }
                evals.Add(evaluated);
            }
            bool bad = false;
            // A null root code is treated as empty. For example, code "%<\_FldIdx 0>% rev" with
            // child format "%tc1%fn2" and source "Plan.dwg" gives "PLAN rev".
            string result = FldIdx.Replace(roots[0].Code ?? "", m =>
            {
                // The regex captures digits only, so the index is never negative. A digit run
                // beyond the int range makes int.Parse throw.
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // An index past the last child marks the whole result bad, and the result is then
                // dropped.
                if (index < 0 || index >= evals.Count)
                {
                    bad = true;
                    return "";
                }
                return evals[index];
            });
            // Any "%<" left over is a field token the index regex did not match. An unresolved
            // result like that is not offered.
            if (!bad && result.IndexOf("%<", StringComparison.Ordinal) < 0)
            {
                values.Add(result);
            }
            return values;
        }

        /// <summary>True if the planned value equals a displayed value, forwards or reversed.</summary>
        public static bool IsOwnEvaluation(string planValue, List<FieldNode> roots, string storedText, string srcFileName)
        {
            // The plan value is compared ordinally with each displayed value and with its
            // reversal. A displayed "ABC" therefore also matches a plan value of "CBA".
            foreach (string value in DisplayedValues(roots, storedText, srcFileName))
            {
                if (string.Equals(planValue, value, StringComparison.Ordinal)
                    || string.Equals(planValue, Reverse(value), StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string Reverse(string s)
        {
            // A null input gives an empty string. The UTF-16 code units are reversed one by one,
            // so the halves of a surrogate pair change places.
            char[] chars = (s ?? "").ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>Evaluates \AcVar Filename \f "(%tc1|%tc2)?%fn2|%fn6"; null when the code has
        /// another shape or the source file name is unknown.</summary>
        internal static string EvaluateFilename(string code, string srcFileName)
        {
            // A null code is treated as empty and never matches. An empty source name also returns
            // null.
            Match match = FilenameFormat.Match(code ?? "");
            if (!match.Success || string.IsNullOrEmpty(srcFileName))
            {
                return null;
            }
            // For source "Plan.dwg", %fn2 gives "Plan" and %fn6 gives "Plan.dwg". %fn6 passes on
            // whatever string the caller supplied, including any directory part.
            string name = match.Groups[2].Value == "2"
                ? Path.GetFileNameWithoutExtension(srcFileName)
                : srcFileName;
            // %tc1 upper-cases and %tc2 lower-cases using the invariant culture, and no marker
            // keeps the name as it is. For example, "%tc2%fn6" on "Plan.dwg" gives "plan.dwg".
            switch (match.Groups[1].Value)
            {
                case "%tc1":
                    return name.ToUpperInvariant();
                case "%tc2":
                    return name.ToLowerInvariant();
                default:
                    return name;
            }
        }

        internal static string AcVarVariable(string code)
        {
            // Returns null when the code does not start with \AcVar followed by a name.
            Match match = AcVarCode.Match(code ?? "");
            if (!match.Success)
            {
                return null;
            }
            return match.Groups[1].Value;
        }

        internal static string Describe(List<FieldNode> roots)
        {
            // Labels an AcVar node with its variable, or "?" when that cannot be read. Children
            // are listed in parentheses, joined by commas, and roots are joined by semicolons. An
            // example result is "_text(AcVar Filename,AcVar ?)".
            string One(FieldNode node)
            {
                string label = node.Evaluator == "AcVar"
                    ? "AcVar " + (AcVarVariable(node.Code) ?? "?")
                    : node.Evaluator;
                if (node.Children.Count != 0)
                {
                    return label + "(" + string.Join(",", node.Children.Select(One)) + ")";
                }
                return label;
            }
            if (roots.Count != 0)
            {
                return string.Join(";", roots.Select(One));
            }
            return "<no field>";
        }

        private static string ReadField(ObjectRecord rec, RecCtx rc, out string code, out List<ulong> children)
        {
            // Three readers cover the main data, the handle stream and the string stream. The
            // evaluator and code come from main or strings through StyleLayout.Tv, and the child
            // references come from the handles.
            Frame frame = Frame.Open(rec, rc);
            var main = new BitReader(frame.D, frame.OtEnd + (rc.HasRL ? 32 : 0), frame.MainEnd);
            var handles = new BitReader(frame.D, frame.HandleStart, frame.Total);
            var strings = new BitReader(frame.D, frame.StrStart, frame.StrEnd);
            Frame.ObjCommon common = frame.ParseObjectCommon(main, handles);
            // The record's own handle in its common data must equal the handle it was filed under,
            // or the record is refused.
            if (common.Own != rec.Handle)
            {
                throw new DwgUnsupportedException("record handle " + rec.Handle.ToString("X")
                    + " but the object stream says " + common.Own.ToString("X"));
            }
            // The evaluator id, the code and the child count are read in this order, because the
            // readers advance sequentially.
            string evaluator = StyleLayout.Tv(frame, main, strings);
            code = StyleLayout.Tv(frame, main, strings);
            int childCount = main.ReadBL();
            // These bounds reject records that do not parse as a FIELD: an evaluator that is empty
            // or longer than 64 characters, or a child count that is negative or above 10000.
            if (evaluator.Length == 0 || evaluator.Length > 64 || childCount < 0 || childCount > 10000)
            {
                throw new DwgUnsupportedException("field " + rec.Handle.ToString("X") + ": evaluator '"
                    + evaluator + "', " + childCount.ToString() + " child fields: not a FIELD record");
            }
            foreach (char ch in evaluator)
            {
                // The evaluator must be printable ASCII, from space to tilde.
                if (ch < ' ' || ch > '~')
                {
                    throw new DwgUnsupportedException("field " + rec.Handle.ToString("X")
                        + ": evaluator id is not text");
                }
            }
            children = new List<ulong>();
            for (int i = 0; i < childCount; i++)
            {
                // Each child reference is resolved relative to this record. A zero result is kept
                // here, and Load later refuses it.
                children.Add(handles.ReadHandle().Resolve(rec.Handle));
            }
            return evaluator;
        }

        private static List<KeyValuePair<string, ulong>> DictionaryEntries(IObjectStream objects, ulong dictHandle, RecCtx rc)
        {
            var entries = new List<KeyValuePair<string, ulong>>();
            ObjectRecord record;
            // A dictionary missing from the stream yields no entries rather than an error.
            if (!objects.TryGet(dictHandle, out record))
            {
                return entries;
            }
            Frame frame = Frame.Open(record, rc);
            // The object type is checked before anything else is parsed.
            if (frame.Type != DictionaryType)
            {
                throw new DwgUnsupportedException("extension dictionary " + dictHandle.ToString("X")
                    + " has object type " + frame.Type.ToString() + ", not DICTIONARY");
            }
            var main = new BitReader(frame.D, frame.OtEnd + (rc.HasRL ? 32 : 0), frame.MainEnd);
            var handles = new BitReader(frame.D, frame.HandleStart, frame.Total);
            var strings = new BitReader(frame.D, frame.StrStart, frame.StrEnd);
            Frame.ObjCommon common = frame.ParseObjectCommon(main, handles);
            if (common.Own != record.Handle)
            {
                throw new DwgUnsupportedException("record handle " + record.Handle.ToString("X")
                    + " but the object stream says " + common.Own.ToString("X"));
            }
            // An item count that is negative or above ten million is refused before any list is
            // allocated.
            int count = main.ReadBL();
            if (count < 0 || count > 10000000)
            {
                throw new DwgUnsupportedException("dictionary " + dictHandle.ToString("X")
                    + ": item count " + count.ToString());
            }
            // The BS and the byte after the count are read and discarded, only to move the main
            // reader past them.
            main.ReadBS();
            main.ReadByte();
            // All names are read first and then all handles. Name i pairs with handle i by
            // position.
            var names = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                names.Add(StyleLayout.Tv(frame, main, strings));
            }
            for (int i = 0; i < count; i++)
            {
                entries.Add(new KeyValuePair<string, ulong>(names[i], handles.ReadHandle().Resolve(record.Handle)));
            }
            StyleLayout.Check(frame, main, strings, handles);
            return entries;
        }

        /// <summary>
        /// One FIELD object: its handle, evaluator id, code, and child nodes in stored order. The
        /// strings default to empty, never null.
        /// </summary>
        internal sealed class FieldNode
        {
            public ulong Handle;
            public string Evaluator = "";
            public string Code = "";
            public List<FieldNode> Children = new List<FieldNode>();
        }
    }

    public sealed class FieldSplicer : IFieldSplicer
    {
        public ObjectRecord Splice(ObjectRecord original, DwgTextEdit edit, SpliceContext ctx)
        {
            if (original == null) throw new ArgumentNullException(nameof(original));
            // The cast to object makes this a plain reference test, so no == operator defined on
            // DwgTextEdit is used.
            if ((object)edit == null) throw new ArgumentNullException(nameof(edit));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            // Builds a context from the version and encoding. TextLayout.Analyze then locates
            // every bit span that the planners and Compose use.
            var c = new RecCtx(ctx.Version, ctx.TextEncoding);
            TextLayout L = TextLayout.Analyze(original, c);
            CheckTarget(original, edit, L);
            Plan plan = BuildReplacements(L, edit, ctx);
            // When the plan changes nothing, the same record instance is returned and nothing is
            // re-encoded.
            if (!plan.Changed) return original;
            return Compose(L, plan);
        }

        /// <summary>Rewrites a text object's record unchanged, optionally re-emitting its value
        /// string.</summary>
        internal static ObjectRecord Recompose(ObjectRecord original, RecCtx c,
            bool reEmitValue = false)
        {
            // An empty plan makes Compose copy the main data, strings and handles through as they
            // are. Compose still rebuilds the string size and flag, the padding and the RL.
            TextLayout L = TextLayout.Analyze(original, c);
            var plan = new Plan();
            if (reEmitValue)
            {
                plan.ValueChanged = true;
                plan.NewValue = L.Value;
                // Before R2007 the value sits in the main data at ValueSpan. From R2007 on,
                // Compose writes it into the string area whenever ValueChanged is set.
                if (!c.R2007Plus)
                {
                    plan.Main.Add(new Rep { Span = L.ValueSpan, Write = w => WriteTv(w, L.Value, c) });
                }
            }
            return Compose(L, plan);
        }

        private static void CheckTarget(ObjectRecord rec, DwgTextEdit edit, TextLayout L)
        {
            ulong handle;
            // The edit handle is parsed as bare hexadecimal, so "1A2" means 0x1A2. A "0x" prefix
            // fails to parse and throws the same mismatch error.
            if (!ulong.TryParse(edit.Handle, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out handle)
                || handle != rec.Handle)
            {
                throw new ArgumentException("edit handle '" + edit.Handle + "' does not match record handle "
                    + rec.Handle.ToString("X"));
            }
            if (edit.IsMText != (L.Type == ObjTypes.MText))
            {
                throw new DwgUnsupportedException("edit kind " + (edit.IsMText ? "M" : "T")
                    + " does not match object type " + L.Type.ToString());
            }
            // Each object kind may carry only its own vertical-alignment group. MTEXT and
            // ATTRIB/ATTDEF refuse 73, and TEXT refuses 74. PlanTextLike reads 73 for TEXT and 74
            // for the other kinds.
            if (L.Type == ObjTypes.MText)
            {
                if (edit.Has73)
                {
                    throw new DwgUnsupportedException("MTEXT edit carries group 73: not located");
                }
            }
            else if (L.Type == ObjTypes.Text)
            {
                if (edit.Has74)
                {
                    throw new DwgUnsupportedException("TEXT edit carries group 74");
                }
            }
            else if (edit.Has73)
            {
                throw new DwgUnsupportedException("ATTRIB/ATTDEF edit carries group 73");
            }
        }

        private static int CheckShort(int v, string what)
        {
            // Keeps a value within the signed 16-bit range of a BS. It returns the value so
            // callers can check it inline.
            if (v < -32768 || v > 32767)
            {
                throw new DwgUnsupportedException(what + " " + v.ToString() + " outside the BS range");
            }
            return v;
        }

        /// <summary>
        /// Compares the bit patterns, so 0.0 and -0.0 count as different, and a NaN with the same
        /// pattern counts as equal.
        /// </summary>
        private static bool Same(double a, double b)
            => BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);

        private static Plan BuildReplacements(TextLayout L, DwgTextEdit e, SpliceContext ctx)
        {
            var plan = new Plan();
            RecCtx c = L.F.C;
            // The value changes only when the edit carries one that differs ordinally from the
            // current value. A null value becomes "".
            if (e.HasValue && !string.Equals(e.Value, L.Value, StringComparison.Ordinal))
            {
                plan.ValueChanged = true;
                plan.NewValue = e.Value ?? "";
                // NUL is refused, because WriteTv ends legacy strings with a zero byte.
                if (plan.NewValue.IndexOf('\0') >= 0)
                {
                    throw new DwgUnsupportedException("value contains NUL");
                }
                if (!c.R2007Plus)
                {
                    plan.Main.Add(new Rep { Span = L.ValueSpan, Write = w => WriteTv(w, plan.NewValue, c) });
                }
            }
            if (e.HasStyleOverride)
            {
                if (ctx.StyleHandle == 0UL)
                {
                    throw new DwgUnsupportedException("style override without a resolved style handle");
                }
                // Only handle codes 2 through 5 have their Value compared with the resolved style.
                // With any other code the style is always rewritten.
                bool sameStyle = L.Style.Code >= 2 && L.Style.Code <= 5 && L.Style.Value == ctx.StyleHandle;
                if (!sameStyle)
                {
                    plan.StyleChanged = true;
                    plan.NewStyle = ctx.StyleHandle;
                    // An existing code from 2 to 5 is kept. Any other code is replaced by 5.
                    plan.StyleCode = L.Style.Code >= 2 && L.Style.Code <= 5 ? L.Style.Code : 5;
                }
            }
            if (L.IsTextLike)
            {
                PlanTextLike(L, e, plan);
            }
            else
            {
                PlanMText(L, e, plan);
            }
            // The main replacements must run in ascending order without overlap. This is the last
            // check before Compose, which repeats the order test.
            for (int i = 1; i < plan.Main.Count; i++)
            {
                if (plan.Main[i].Span.Start < plan.Main[i - 1].Span.End)
                {
                    throw new DwgUnsupportedException("internal: overlapping replacements");
                }
            }
            return plan;
        }

        /// <summary>
        /// Orders spans by start, then by end.
        /// </summary>
        private static int CompareSpans(Rep a, Rep b)
            => a.Span.Start != b.Span.Start
                ? a.Span.Start.CompareTo(b.Span.Start)
                : a.Span.End.CompareTo(b.Span.End);

        private static void PlanTextLike(TextLayout L, DwgTextEdit e, Plan p)
        {
            var state = new TextPlanState();
            state.nx = L.InsX;
            state.ny = L.InsY;
            state.nz = L.Elev;
            // Point 10 replaces the insertion X and Y and the elevation together.
            if (e.HasPoint10)
            {
                state.nx = e.X10;
                state.ny = e.Y10;
                state.nz = e.Z10;
            }
            int oldGen = L.Gen;
            int oldH = L.HAln;
            int oldV = L.VAln;
            state.nGen = e.Has71 ? CheckShort(e.V71, "group 71") : oldGen;
            state.nH = e.Has72 ? CheckShort(e.V72, "group 72") : oldH;
            // TEXT takes its vertical alignment from group 73, and ATTRIB/ATTDEF from group 74.
            // CheckTarget has already refused the other group.
            int vertical = L.Type == ObjTypes.Text ? (e.Has73 ? e.V73 : oldV) : (e.Has74 ? e.V74 : oldV);
            state.nV = CheckShort(vertical, "vertical alignment");
            // Only X and Y decide whether the insertion changed. Z affects only the elevation.
            bool insChanged = !Same(state.nx, L.InsX) || !Same(state.ny, L.InsY);
            bool elevChanged = !Same(state.nz, L.Elev);
            bool genChanged = state.nGen != oldGen;
            bool hChanged = state.nH != oldH;
            bool vChanged = state.nV != oldV;
            // In the data flags a set bit marks a field as absent: 1 for elevation, 2 for the
            // alignment point, 32 for generation, 64 for horizontal and 128 for vertical
            // alignment. A changed field whose new value is zero gets its bit set. For example,
            // generation going from 2 to 0 sets 32, and WriteGeneration then writes nothing.
            state.flags = L.DataFlags;
            if (elevChanged)
            {
                state.SetAbsent(1, state.nz == 0d);
            }
            if (genChanged)
            {
                state.SetAbsent(32, state.nGen == 0);
            }
            if (hChanged)
            {
                state.SetAbsent(64, state.nH == 0);
            }
            if (vChanged)
            {
                state.SetAbsent(128, state.nV == 0);
            }
            // A clear bit 2 means the record currently holds an alignment point.
            bool hasAlign = (L.DataFlags & 2) == 0;
            bool newDefault = state.nH == 0 && state.nV == 0;
            bool oldDefault = oldH == 0 && oldV == 0;
            // The point is dropped only when it exists, both new alignments are zero, and the old
            // ones were not both zero. For example, H 1 and V 0 becoming 0 and 0 sets bit 2, and
            // the span is written as nothing.
            bool dropAlign = hasAlign && newDefault && !oldDefault;
            // An absent point is added only when the new alignment is not default and the
            // insertion moved.
            bool addAlign = !hasAlign && !newDefault && insChanged;
            bool moveAlign = hasAlign && !dropAlign && insChanged;
            // The old alignment point, or the insertion point when there is none, is kept.
            // WriteAlignment encodes it as a default double against the new insertion.
            state.ax = hasAlign ? L.AlignX : L.InsX;
            state.ay = hasAlign ? L.AlignY : L.InsY;
            if (dropAlign)
            {
                state.SetAbsent(2, true);
            }
            if (addAlign)
            {
                state.SetAbsent(2, false);
            }
            // The flags byte is rewritten only if some bit actually changed.
            if (state.flags != L.DataFlags)
            {
                byte newFlags = state.flags;
                p.Main.Add(new Rep { Span = L.DataFlagsSpan, Write = w => w.WriteByte(newFlags) });
            }
            if (elevChanged)
            {
                p.Main.Add(new Rep { Span = L.ElevSpan, Write = state.WriteElevation });
            }
            if (insChanged)
            {
                p.Main.Add(new Rep { Span = L.InsSpan, Write = state.WriteInsertion });
            }
            if (dropAlign)
            {
                p.Main.Add(new Rep { Span = L.AlignSpan, Write = w => { } });
            }
            else if (addAlign || moveAlign)
            {
                p.Main.Add(new Rep { Span = L.AlignSpan, Write = state.WriteAlignment });
            }
            // Only the position-based spans are sorted here. The generation and alignment spans
            // are appended after them, so they must lie later in the record, or the order checks
            // throw.
            p.Main.Sort(CompareSpans);
            if (genChanged)
            {
                p.Main.Add(new Rep { Span = L.GenSpan, Write = state.WriteGeneration });
            }
            if (hChanged)
            {
                p.Main.Add(new Rep { Span = L.HAlnSpan, Write = state.WriteHAlign });
            }
            if (vChanged)
            {
                p.Main.Add(new Rep { Span = L.VAlnSpan, Write = state.WriteVAlign });
            }
        }

        private static void PlanMText(TextLayout L, DwgTextEdit e, Plan p)
        {
            // The redundant MTEXT block must already agree with the primary fields. Any edit below
            // writes both copies, so they stay equal.
            if (L.HasRedundant)
            {
                if (!Same(L.RX, L.MX) || !Same(L.RY, L.MY) || !Same(L.RZ, L.MZ) || L.RedAttach != L.Attach)
                {
                    throw new DwgUnsupportedException("MTEXT redundant block disagrees with the primary fields");
                }
            }
            if (e.HasPoint10)
            {
                if (!Same(e.X10, L.MX) || !Same(e.Y10, L.MY) || !Same(e.Z10, L.MZ))
                {
                    // The lambda captures these locals, so Compose writes the values as they were
                    // when planning.
                    double x = e.X10;
                    double y = e.Y10;
                    double z = e.Z10;
                    p.Main.Add(new Rep
                    {
                        Span = L.Ins3Span,
                        Write = w =>
                        {
                            w.WriteBD(x);
                            w.WriteBD(y);
                            w.WriteBD(z);
                        }
                    });
                }
            }
            // CheckShort throws for an out-of-range 71 even if it would have matched the current
            // value.
            if (e.Has71 && CheckShort(e.V71, "group 71") != L.Attach)
            {
                int attach = e.V71;
                p.Main.Add(new Rep { Span = L.AttachSpan, Write = w => w.WriteBS(attach) });
            }
            // A direction that is not 1, 3 or 5 is skipped without error, but an out-of-range
            // value still throws in CheckShort.
            if (e.Has72 && MTextRuling.IsValidDirection(CheckShort(e.V72, "group 72")) && e.V72 != L.Dir)
            {
                int direction = e.V72;
                p.Main.Add(new Rep { Span = L.DirSpan, Write = w => w.WriteBS(direction) });
            }
            if (L.HasRedundant)
            {
                if (e.Has71 && e.V71 != L.Attach)
                {
                    int attach = e.V71;
                    // The redundant attachment is written as a BL, while the primary one at
                    // AttachSpan is a BS.
                    p.Main.Add(new Rep { Span = L.RedAttachSpan, Write = w => w.WriteBL(attach) });
                }
                if (e.HasPoint10)
                {
                    if (!Same(e.X10, L.MX) || !Same(e.Y10, L.MY) || !Same(e.Z10, L.MZ))
                    {
                        double x = e.X10;
                        double y = e.Y10;
                        double z = e.Z10;
                        p.Main.Add(new Rep
                        {
                            Span = L.RedIns3Span,
                            Write = w =>
                            {
                                w.WriteBD(x);
                                w.WriteBD(y);
                                w.WriteBD(z);
                            }
                        });
                    }
                }
            }
            // Compose needs the spans in ascending order, and the redundant spans were added after
            // the primary ones.
            p.Main.Sort(CompareSpans);
        }

        private static ObjectRecord Compose(TextLayout L, Plan p)
        {
            Frame frame = L.F;
            RecCtx rc = frame.C;
            byte[] data = frame.D;
            var w = new BitWriter();
            long pos = 0L;
            // For each span, the original bits up to its start are copied, the replacement is
            // written, and copying resumes at the span's end. Spans [100,164) and [200,208) copy
            // 0–100, write, copy 164–200, write, then copy 208 up to MainEnd.
            foreach (Rep rep in p.Main)
            {
                if (rep.Span.Start < pos)
                {
                    throw new DwgUnsupportedException("internal: replacement order");
                }
                w.CopyBits(data, pos, rep.Span.Start - pos);
                rep.Write(w);
                pos = rep.Span.End;
            }
            w.CopyBits(data, pos, frame.MainEnd - pos);
            bool hasStrings = false;
            if (rc.HasStrings)
            {
                long stringsStart = w.Len;
                // With an existing string area, only the value is replaced. The strings before and
                // after it are copied bit for bit.
                if (frame.StrFlag)
                {
                    w.CopyBits(data, frame.StrStart, L.ValueSpan.Start - frame.StrStart);
                    if (p.ValueChanged)
                    {
                        WriteTv(w, p.NewValue, rc);
                    }
                    else
                    {
                        w.CopyBits(data, L.ValueSpan.Start, L.ValueSpan.Length);
                    }
                    w.CopyBits(data, L.ValueSpan.End, frame.StrEnd - L.ValueSpan.End);
                    hasStrings = true;
                }
                else if (p.ValueChanged)
                {
                    // With no string area but a new value, a new area is written: the value first,
                    // then empty strings up to 3 in total for ATTDEF, 2 for ATTRIB and 1 for other
                    // kinds.
                    int stringCount = L.Type == ObjTypes.Attdef ? 3 : L.Type == ObjTypes.Attrib ? 2 : 1;
                    WriteTv(w, p.NewValue, rc);
                    for (int i = 1; i < stringCount; i++)
                    {
                        WriteTv(w, "", rc);
                    }
                    hasStrings = true;
                }
                if (hasStrings)
                {
                    // The string size in bits follows the data. Below 32768 it is one RS.
                    // Otherwise the high part comes first, then the low 15 bits with the top bit
                    // set. For example, 40000 writes RS 1 and then RS 40000.
                    long size = w.Len - stringsStart;
                    if (size < 32768L)
                    {
                        w.WriteRS((ushort)size);
                    }
                    else
                    {
                        w.WriteRS((ushort)(size >> 15));
                        w.WriteRS((ushort)((size & 32767L) | 32768L));
                    }
                }
                // This final bit records whether a string area is present.
                w.WriteBit(hasStrings);
            }
            // The bit length up to and including the string flag is stored in the RL. It also
            // splits off the handle stream's length.
            long mainBits = w.Len;
            if (p.StyleChanged)
            {
                // Only the style handle is replaced. The handles before and after it are copied,
                // up to HandleEnd.
                w.CopyBits(data, frame.HandleStart, L.StyleSpan.Start - frame.HandleStart);
                w.WriteHandle(p.StyleCode, p.NewStyle);
                w.CopyBits(data, L.StyleSpan.End, L.HandleEnd - L.StyleSpan.End);
            }
            else
            {
                w.CopyBits(data, frame.HandleStart, L.HandleEnd - frame.HandleStart);
            }
            // The padding fill follows the original: zeros if the original padding after HandleEnd
            // was zeros, ones otherwise.
            w.PadToByte(!frame.PadIsZeros(L.HandleEnd));
            byte[] result = w.ToArray();
            if (rc.HasRL)
            {
                PatchRL(result, frame.RlPos, (int)mainBits);
            }
            // The handle stream length is recorded only for R2010 and later, and is 0 otherwise.
            return new ObjectRecord
            {
                Handle = L.OwnHandle,
                Data = result,
                HandleStreamBits = rc.R2010Plus ? w.Len - mainBits : 0L
            };
        }

        /// <summary>Overwrites a 32-bit little-endian RL at an arbitrary bit position.</summary>
        internal static void PatchRL(byte[] data, long bitPos, int value)
        {
            // The value is stored little-endian by byte and most significant bit first within each
            // byte, starting at any bit offset. For example, 0x102 at bit 0 of a zeroed array
            // gives the bytes 02 01 00 00.
            for (int i = 0; i < 32; i++)
            {
                int byteIndex = i / 8;
                int bitInByte = 7 - i % 8;
                bool set = ((value >> (8 * byteIndex) >> bitInByte) & 1) != 0;
                long bit = bitPos + i;
                byte mask = (byte)(128 >> (int)(bit & 7L));
                if (set)
                {
                    data[bit >> 3] |= mask;
                }
                else
                {
                    data[bit >> 3] &= (byte)~mask;
                }
            }
        }

        internal static void WriteTv(BitWriter w, string text, RecCtx c)
        {
            // From R2007 on, a string is a BS count of characters followed by UTF-16LE code units,
            // with no terminator.
            if (c.R2007Plus)
            {
                if (text.Length > 32767)
                {
                    throw new DwgUnsupportedException("string longer than 32767 characters");
                }
                w.WriteBS(text.Length);
                foreach (char ch in text)
                {
                    w.WriteByte((byte)ch);
                    w.WriteByte((byte)(ch >> 8));
                }
                return;
            }
            // Legacy strings are encoded with the context's code page. The empty string is a
            // single BS 0 with no terminator.
            byte[] bytes = TextCodec.EncodeLegacy(text, c.Enc);
            if (bytes.Length == 0)
            {
                w.WriteBS(0);
                return;
            }
            // The stored length counts the terminator and must fit in a BS. For example, "AB"
            // writes BS 3, then 'A', 'B' and 0.
            if (bytes.Length + 1 > 32767)
            {
                throw new DwgUnsupportedException("string longer than 32766 bytes");
            }
            w.WriteBS(bytes.Length + 1);
            w.WriteBytes(bytes);
            w.WriteByte(0);
        }

        /// <summary>
        /// Replaces the original main bits in Span with whatever Write emits. An empty Write
        /// deletes the span.
        /// </summary>
        private sealed class Rep
        {
            public BitSpan Span;
            public Action<BitWriter> Write;
        }

        /// <summary>
        /// Changed is true when there is any main replacement, a new value or a new style. Splice
        /// returns the original record when it is false.
        /// </summary>
        private sealed class Plan
        {
            public List<Rep> Main = new List<Rep>();
            public bool ValueChanged;
            public string NewValue = "";
            public bool StyleChanged;
            public ulong NewStyle;
            public int StyleCode;
            public bool Changed { get { return Main.Count > 0 || ValueChanged || StyleChanged; } }
        }

        /// <summary>
        /// Holds the planned TEXT values. Each writer below omits its field when the value is zero,
        /// matching the absent bit that SetAbsent sets in that case.
        /// </summary>
        private sealed class TextPlanState
        {
            public byte flags;
            public double nz, nx, ny, ax, ay;
            public int nGen, nH, nV;
            internal void SetAbsent(int mask, bool absent)
                => flags = absent ? (byte)(flags | mask) : (byte)(flags & ~mask);

            internal void WriteElevation(BitWriter w)
            {
                if (nz != 0d)
                {
                    w.WriteRD(nz);
                }
            }

            internal void WriteInsertion(BitWriter w)
            {
                // The insertion X and Y are written as raw doubles.
                w.WriteRD(nx);
                w.WriteRD(ny);
            }

            internal void WriteAlignment(BitWriter w)
            {
                // The alignment X and Y are written as default doubles, with the new insertion X
                // and Y as their defaults.
                w.WriteDD(ax, nx);
                w.WriteDD(ay, ny);
            }

            internal void WriteGeneration(BitWriter w)
            {
                if (nGen != 0)
                {
                    w.WriteBS(nGen);
                }
            }

            internal void WriteHAlign(BitWriter w)
            {
                if (nH != 0)
                {
                    w.WriteBS(nH);
                }
            }

            internal void WriteVAlign(BitWriter w)
            {
                if (nV != 0)
                {
                    w.WriteBS(nV);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Dwg
{
    public static class LispEditScriptBuilder
    {
        public static string Build(IReadOnlyList<DwgTextEdit> edits, string outDwgPath, string dwgVersion)
        {
            StringBuilder sb = new StringBuilder();
            Action<string> L = s => sb.Append(s).Append("\r\n");
            // FILEDIA 0 makes SAVEAS read the path from the script rather than open a dialog, and
            // it is set back to 1 at the end.
            L("FILEDIA");
            L("0");
            L("(vl-load-com)");
            // The helper must be defined before any (vitedit) call uses it.
            L(Helper);
            // The style prologue is written only when an edit sets a style, after the helper DEFUN and before the first (vitedit) call.
            bool styleUsed = false;
            foreach (DwgTextEdit e in edits) { if (e.HasStyleOverride) { styleUsed = true; break; } }
            if (styleUsed) L(StylePrologue);
            foreach (DwgTextEdit e in edits) L(BuildCall(e));
            L("SAVEAS");
            L(dwgVersion);
            L("\"" + outDwgPath + "\"");
            L("FILEDIA");
            L("1");
            L("QUIT");
            // Answers the QUIT prompt so the console does not wait for input.
            L("Y");
            return sb.ToString();
        }

        private static string BuildCall(DwgTextEdit e)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("(vitedit ");
            sb.Append('"').Append(e.Handle).Append('"').Append(' ');
            // nil tells the helper to leave that group as it is.
            sb.Append(e.HasValue ? Str(e.Value) : "nil").Append(' ');
            if (e.HasPoint10)
            {
                sb.Append(Num(e.X10)).Append(' ');
                sb.Append(Num(e.Y10)).Append(' ');
                sb.Append(Num(e.Z10)).Append(' ');
            }
            else
            {
                // Three nils keep the position, since the helper tests only x.
                sb.Append("nil nil nil ");
            }
            sb.Append(e.Has71 ? e.V71.ToString(CultureInfo.InvariantCulture) : "nil").Append(' ');
            sb.Append(e.Has72 ? e.V72.ToString(CultureInfo.InvariantCulture) : "nil").Append(' ');
            sb.Append(e.Has73 ? e.V73.ToString(CultureInfo.InvariantCulture) : "nil").Append(' ');
            sb.Append(e.Has74 ? e.V74.ToString(CultureInfo.InvariantCulture) : "nil").Append(' ');
            sb.Append(e.HasStyleOverride ? Str(e.StyleName) : "nil");
            sb.Append(')');
            return sb.ToString();
        }

        private static string Num(double v)
        {
            // Always at least one decimal, so a whole number like 5 is written as 5.0 and stays a
            // real in AutoLISP.
            return v.ToString("0.0###############", CultureInfo.InvariantCulture);
        }

        // Double-quoted AutoLISP string with backslash escaping.
        // Code points outside printable ASCII are written as \U+XXXX, which AutoCAD decodes back to the character,
        // so Hebrew and other non-ASCII text round-trips without depending on the codepage the helper is read in.
        public static string Str(string value)
        {
            // A null value throws here; callers must pass text.
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c >= 0x20 && c <= 0x7E) sb.Append(c);
                else sb.Append("\\U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            }
            sb.Append('"');
            return sb.ToString();
        }

        // The helper that applies one edit.
        // MTEXT gets its text replaced (continuation groups 3 dropped); other entities only have the groups they already carry changed, plus the style.
        // Errors are caught inside the helper, and it ends with (princ) so it echoes nothing.
        private const string Helper = "(defun vitedit (h v x y z a b c d s / e) (vl-catch-all-apply (quote (lambda () (setq e (entget (handent h))) (if e (progn (if (= \"MTEXT\" (cdr (assoc 0 e))) (if v (progn (setq e (vl-remove-if (quote (lambda (p) (= 3 (car p)))) e)) (if (assoc 1 e) (setq e (subst (cons 1 v) (assoc 1 e) e)) (setq e (append e (list (cons 1 v))))))) (progn (if v (if (assoc 1 e) (setq e (subst (cons 1 v) (assoc 1 e) e)))) (if x (if (assoc 10 e) (setq e (subst (list 10 x y z) (assoc 10 e) e)))) (if (and a (assoc 71 e)) (setq e (subst (cons 71 a) (assoc 71 e) e))) (if (and b (assoc 72 e)) (setq e (subst (cons 72 b) (assoc 72 e) e))) (if (and c (assoc 73 e)) (setq e (subst (cons 73 c) (assoc 73 e) e))) (if (and d (assoc 74 e)) (setq e (subst (cons 74 d) (assoc 74 e) e))) (if s (if (assoc 7 e) (setq e (subst (cons 7 s) (assoc 7 e) e)) (setq e (append e (list (cons 7 s)))))))) (entmod e))))) nil) (princ))";
        // ONE statement: creates the VIT_EN text style on arial.ttf when the drawing has no style of that name.
        private const string StylePrologue = "(if (not (tblsearch \"STYLE\" \"VIT_EN\")) (entmake (list (cons 0 \"STYLE\") (cons 100 \"AcDbSymbolTableRecord\") (cons 100 \"AcDbTextStyleTableRecord\") (cons 2 \"VIT_EN\") (cons 70 0) (cons 40 0.0) (cons 41 1.0) (cons 50 0.0) (cons 71 0) (cons 42 2.5) (cons 3 \"arial.ttf\") (cons 4 \"\"))))";
    }
}

/*
 * Provides code-page encodings that fall back to BOM-less UTF-8 instead of throwing when a page is
 * unavailable, logging each fallback. The static constructor registers the code-pages provider
 * once, which makes legacy pages resolvable on .NET Core and later. EnsureRegistered has an empty
 * body; calling it only forces that constructor to run.
 */
using System;
using System.Globalization;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Dwg
{
    public static class GarvavelEncodings
    {

        static GarvavelEncodings()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (Exception ex)
            {
                Diag.Error("fix_text", "io", DiagReason.encoding_register_failed, ex);
                // The log write is wrapped too, because an exception escaping a static constructor
                // would make the whole type unusable.
                try { GarvavelLog.Write("encoding.register", "provider registration failed: " + ex.GetType().Name); } catch { }
            }
        }

        public static void EnsureRegistered() { }

        public static Encoding Hebrew1255 { get { return Get(1255); } }

        public static Encoding Hebrew862 { get { return Get(862); } }

        public static Encoding Western1252 { get { return Get(1252); } }

        public static Encoding SystemAnsi
        {
            get
            {
                try
                {
                    int cp = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
                    // Zero, a negative value, or either of the two excluded page numbers yields
                    // UTF-8 without a lookup.
                    if (cp <= 0 || cp == 1200 || cp == 1201) return new UTF8Encoding(false);
                    return Get(cp);
                }
                catch (Exception ex) { Diag.Error("fix_text", "io", DiagReason.encoding_fallback, ex); return new UTF8Encoding(false); }
            }
        }

        public static Encoding Get(int codePage)
        {
            try
            {
                return Encoding.GetEncoding(codePage);
            }
            catch (Exception ex)
            {
                Diag.Error("fix_text", "io", DiagReason.encoding_fallback, ex);
                try { GarvavelLog.Write("encoding.fallback", "code page " + codePage.ToString(CultureInfo.InvariantCulture) + " unavailable — falling back to UTF-8"); } catch { }
                return new UTF8Encoding(false);
            }
        }

        public static bool IsAvailable(int codePage)
        {
            // Unlike Get, this neither logs nor falls back.
            try { Encoding.GetEncoding(codePage); return true; }
            catch { return false; }
        }
    }
}

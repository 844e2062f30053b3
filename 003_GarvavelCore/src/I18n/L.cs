/*
 * Turns string keys into Hebrew or English interface text, driven by one static language flag that
 * every caller shares. A dictionary of hand-written text pairs is built once, the first time the
 * class is used. `T` takes the half of a matching pair that fits the current `Lang`; if the key
 * has no pair, it asks the `SolrivelPluginStrings` catalog; if that gives nothing, it returns the
 * key unchanged. `Set` reduces any input to "he" or "en", and `IsRtl`, `OtherLang` and
 * `ToggleLabel` are all read from that same flag. Text fetched before a later `Set` call stays in
 * the old language, so callers must call `T` again to refresh it.
 */
using System.Collections.Generic;
using Garvavel.Core.I18n.Strings;

namespace Garvavel.Core.I18n
{
    /// <summary>
    /// Garvavel plugin localization. Produces Hebrew / English text from a
    /// single string key.
    ///
    /// Lookup order:
    ///   - Table                the hand-tuned Hebrew/English dictionary; it
    ///                          wins on conflict.
    ///   - SolrivelPluginStrings   the extracted catalog, consulted only for keys
    ///                          that Table lacks.
    ///   - otherwise the key itself is returned unchanged.
    /// </summary>
    public static class L
    {
        /// <summary>The process-wide interface language: "he" (default) or
        /// "en".</summary>
        public static string Lang { get; private set; } = "he";

        /// <summary>
        /// One translation entry holding both languages side by side, so a lookup needs no second
        /// table and no per-language branching beyond choosing a field. Because the struct is
        /// `readonly`, an entry cannot be changed after it is built, and `TryGetValue` hands back a
        /// copy. `T` therefore cannot alter the table, and the text a key maps to stays fixed for
        /// the life of the process.
        /// </summary>
        private readonly struct Pair
        {
            /// <summary>
            /// Returned by `T` whenever `Lang` is anything other than "en". In practice that is
            /// "he", because `Set` and the initial value allow only those two.
            /// </summary>
            public readonly string He;
            /// <summary>
            /// Returned by `T` only when `Lang` is exactly "en". The strings are used as written,
            /// so placeholders such as {0}, {name}, {days} or {date} come back unfilled and must be
            /// replaced by the caller.
            /// </summary>
            public readonly string En;
            /// <summary>
            /// The argument order is Hebrew first, then English, and every entry in `Table` follows
            /// it. Swapping the arguments compiles without complaint but shows each language's text
            /// in the other language's mode. For example, `new Pair("סגור", "Close")` gives "Close"
            /// only when `Lang` is "en".
            /// </summary>
            public Pair(string he, string en) { He = he; En = en; }
        }

        private static readonly Dictionary<string, Pair> Table =
            new Dictionary<string, Pair>
            {
                // ---- Ribbon ----
                ["ribbon.panel.brand"]   = new Pair("Garvavel", "Garvavel"),
                ["ribbon.panel.dwg"]     = new Pair("DWG עריכת", "Edit DWG"),
                ["ribbon.fixText"]       = new Pair("תקן\nטקסט", "Fix\nText"),
                ["ribbon.fixText.tip"]   = new Pair(
                    "מתקן טקסט עברי שבור בקישורי DWG/DXF. הקובץ המקושר מתעדכן, " +
                    "נשמר גיבוי לידו, ו״שחזר טקסט״ מחזיר את המקור.",
                    "Fixes broken Hebrew text in DWG/DXF links. The linked " +
                    "file is updated, a backup is kept next to it, and " +
                    "\"Restore Text\" brings the original back."),
                ["ribbon.restore"]       = new Pair("שחזר\nטקסט", "Restore\nText"),
                ["ribbon.restore.tip"]   = new Pair(
                    "מחזיר קישורים שתוקנו בעבר למצב המקורי שלפני תיקון הטקסט " +
                    "של Garvavel.",
                    "Restores previously-fixed links to their original " +
                    "pre-Garvavel state."),
                ["ribbon.layerEdit"]     = new Pair("עריכת\nשכבות", "Edit\nLayers"),
                ["ribbon.layerEdit.tip"] = new Pair(
                    "לחץ על קו בקישור DWG כדי לערוך את ה-layer שלו — הסתרה, צבע ועובי " +
                    "קו. השכבה שתיערך היא תמיד שכבת המקור של הקו, גם אם הוא חי בתוך " +
                    "Xref מקונן בקישור. משנה את תצוגת Revit בלבד; לא נוגע בקובץ " +
                    "ה-DWG של היועץ.",
                    "Click a line in a DWG link to edit its layer — visibility, " +
                    "color and lineweight. The layer edited is always the line's " +
                    "source layer, even when it lives inside a nested Xref. " +
                    "Changes the Revit view only; never touches the consultant's " +
                    "DWG file."),
                ["ribbon.xrefEdit"]      = new Pair("עריכת\nXREF", "Edit\nXREF"),
                ["ribbon.xrefEdit.tip"]  = new Pair(
                    "מציג את רשימת קבצי ה-Xref המקוננים בתוך קישור DWG ומאפשר לכבות " +
                    "או להדליק כל אחד בנפרד בתצוגה הנוכחית. משנה את תצוגת Revit " +
                    "בלבד; לא נוגע בקובץ ה-DWG של היועץ.",
                    "Lists the nested Xrefs inside a DWG link and lets you show " +
                    "or hide each one independently in the current view. Changes " +
                    "the Revit view only; never touches the consultant's DWG file."),
                ["ribbon.restoreXref"]    = new Pair("שחזר\nXREF",   "Reset\nXREF"),
                ["ribbon.restoreXref.tip"] = new Pair(
                    "מחזיר את מצב ההצגה/הסתרה של קבצי ה-Xref שנערכו על ידי Garvavel " +
                    "למצב המקורי שלהם, לפי התצוגה שבה נערכו.",
                    "Restores the show/hide state of xrefs edited by Garvavel back " +
                    "to their original state, per the view they were edited in."),
                ["ribbon.restoreLayers"]  = new Pair("שחזר\nשכבות", "Reset\nLayers"),
                ["ribbon.restoreLayers.tip"] = new Pair(
                    "מחזיר כל layer שנערך על ידי Garvavel (הסתרה, צבע ועובי קו) למצב " +
                    "המקורי שלו לפני העריכה.",
                    "Restores every layer edited by Garvavel (visibility, color and " +
                    "lineweight) back to its state before the edit."),
                ["ribbon.applyCtb"]       = new Pair("החל\nCTB",    "Apply\nCTB"),
                ["ribbon.applyCtb.tip"]   = new Pair(
                    "מחיל את קובץ ה-CTB של היועץ על תצוגת קישור ה-DWG — הקישור ייראה ב-Revit כפי " +
                    "שהוא יודפס בפועל. הגדרות תצוגה בלבד; לא משפיע על הדפסת היועץ ולא נוגע בקובץ " +
                    "ה-DWG.",
                    "Applies the consultant's CTB plot-style file to the DWG link's display — the " +
                    "link renders in Revit the way it will actually plot. Display settings only; " +
                    "does not affect the consultant's plotting or touch the DWG file."),
                ["ribbon.restoreCtb"]     = new Pair("שחזר\nCTB",   "Reset\nCTB"),
                ["ribbon.restoreCtb.tip"] = new Pair(
                    "מבטל את החלת ה-CTB ומחזיר את תצוגת הקישור לברירת המחדל של Revit.",
                    "Reverts the CTB application and restores the link's display to Revit's default."),
                ["ribbon.restoreGroup"]   = new Pair("שחזור", "Restore"),
                ["ribbon.restoreGroup.tip"] = new Pair(
                    "שחזור פעולות Garvavel — ביטול החלת CTB, או החזרת קישור שתוקן " +
                    "למצב המקורי שלפני התיקון.",
                    "Undo Garvavel actions — reset an applied CTB, or restore a " +
                    "fixed link to its original pre-Garvavel state."),

                ["ribbon.signin"]        = new Pair("כניסת משתמש", "Sign in"),
                ["ribbon.signin.tip"]    = new Pair(
                    "כניסה לחשבון Garvavel דרך הדפדפן",
                    "Sign in to your Garvavel account through the browser"),
                ["ribbon.signedIn"]      = new Pair("כניסת משתמש", "Sign in"),
                ["ribbon.signedIn.tip"]  = new Pair(
                    "המחשב מחובר לחשבון Garvavel. לחיצה מתחברת מחדש (למשל לחשבון אחר)",
                    "This computer is signed in to a Garvavel account. Click to " +
                    "sign in again (e.g. to another account)"),
                ["ribbon.account"]       = new Pair("חשבון", "Account"),
                ["ribbon.signout"]       = new Pair("התנתקות", "Sign out"),
                ["ribbon.signout.tip"]   = new Pair(
                    "ניתוק המחשב הזה מחשבון Garvavel. המקום שלו בחשבון מתפנה",
                    "Sign this computer out of its Garvavel account. Its " +
                    "place in the account is freed"),
                ["signout.head"]         = new Pair("להתנתק מהחשבון?", "Sign out of the account?"),
                ["signout.body"]         = new Pair(
                    "הכלים בתשלום ייעצרו במחשב הזה עד הכניסה הבאה. המקום של " +
                    "המחשב בחשבון יתפנה למחשב אחר.",
                    "The paid tools stop on this computer until you sign in " +
                    "again. Its place in the account is freed for another " +
                    "computer."),
                ["signout.yes"]          = new Pair("התנתקות", "Sign out"),
                ["signout.done"]         = new Pair("התנתקת מהחשבון.", "You are signed out."),
                ["signout.localOnly"]    = new Pair(
                    "התנתקת במחשב הזה. אין חיבור לשרת, אז המקום בחשבון יתפנה " +
                    "תוך כחצי שעה.",
                    "Signed out on this computer. The server was not reached, " +
                    "so its place in the account frees within about half an hour."),
                ["signout.none"]         = new Pair(
                    "המחשב הזה לא מחובר לחשבון.",
                    "This computer is not signed in to an account."),

                ["ribbon.panel.solrivel"]   = new Pair("SOLRIVEL", "SOLRIVEL"),
                ["ribbon.panel.office"]  = new Pair("VIT Office", "VIT Office"),
                ["ribbon.solrivel"]         = new Pair("SOLRIVEL", "SOLRIVEL"),
                ["ribbon.solrivel.tip"]     = new Pair(
                    "SOLRIVEL מחבר את Revit ל-AI שהמשרד שלך כבר עובד איתו",
                    "SOLRIVEL connects Revit to the AI your office already uses"),
                ["ribbon.office"]        = new Pair("הלוח\nהמשרדי", "Office\nboard"),
                ["ribbon.office.tip"]    = new Pair(
                    "VIT Office: הלוח של המשרד, בקשות לפיצ'רים, הצבעות ועדכונים. נפתח באתר",
                    "VIT Office: your office board - feature requests, votes and updates. Opens on the site"),

                ["ecoTool.solrivel.head"]    = new Pair("SOLRIVEL", "SOLRIVEL"),
                ["ecoTool.solrivel.purpose"] = new Pair(
                    "SOLRIVEL מחבר את Revit ל-AI שהמשרד שלך כבר עובד איתו, כדי לשאול " +
                    "על הפרויקט ולבצע פעולות בפקודה.",
                    "SOLRIVEL connects Revit to the AI your office already works " +
                    "with, to ask about the project and carry out actions on command."),
                ["solrivel.connect.text"]    = new Pair(
                    "SOLRIVEL מחבר את Revit ל-Claude Desktop שבמחשב הזה, על המנוי הקיים שלך. אחרי " +
                    "החיבור מבקשים מ-Claude מה לעשות, למשל לסרוק את הלינקים או לתקן טקסט, והכלים " +
                    "רצים ב-Revit הפתוח.\n\n" +
                    "נוסיף רשומה אחת לקובץ ההגדרות של Claude Desktop ונשמור גיבוי שלו. כל תיקון " +
                    "שומר גיבוי של הקובץ המקורי, ונספר כמו תיקון מהכפתור.",
                    "SOLRIVEL connects Revit to the Claude Desktop on this computer, on your existing " +
                    "subscription. Once connected, you ask Claude what to do, such as scanning the " +
                    "links or fixing text, and the tools run in the open Revit.\n\n" +
                    "We add one entry to Claude Desktop's settings file and keep a backup of it. " +
                    "Every fix keeps a backup of the original file and counts like a fix from the button."),
                ["solrivel.connect.noClaude"] = new Pair(
                    "לא מצאנו Claude Desktop במחשב הזה. אחרי ההתקנה שלו והפעלה ראשונה, אפשר " +
                    "ללחוץ שוב על SOLRIVEL. לאפשרויות אחרות יש פירוט באתר.",
                    "We did not find Claude Desktop on this computer. Once it is installed and " +
                    "has run once, click SOLRIVEL again. Other options are explained on the site."),
                ["solrivel.connect.primary"]  = new Pair("חיבור ל-Claude Desktop", "Connect to Claude Desktop"),
                ["solrivel.connect.more"]     = new Pair("אפשרויות חיבור באתר", "Connection options on the site"),
                ["solrivel.connect.done.head"] = new Pair("החיבור הושלם", "Connected"),
                ["solrivel.connect.done.text"] = new Pair(
                    "עכשיו צריך לסגור את Claude Desktop לגמרי, גם מהסמל שליד השעון, ולפתוח אותו מחדש. זה קורה פעם אחת.",
                    "Now quit Claude Desktop completely, including from the icon next to the clock, and open it again. You only do this once."),
                ["solrivel.connected.text"]   = new Pair(
                    "SOLRIVEL מחובר ל-Claude Desktop. אפשר לבקש מ-Claude מה לעשות ב-Revit הפתוח.",
                    "SOLRIVEL is connected to Claude Desktop. Ask Claude what to do in the open Revit."),
                ["solrivel.disconnect"]       = new Pair("ניתוק מ-Claude Desktop", "Disconnect from Claude Desktop"),
                ["solrivel.disconnect.done"]  = new Pair("SOLRIVEL נותק מ-Claude Desktop.", "SOLRIVEL is disconnected from Claude Desktop."),
                ["solrivel.connect.badConfig"] = new Pair(
                    "קובץ ההגדרות של Claude Desktop לא תקין, ולכן לא שינינו אותו. צריך לתקן אותו ב-Claude Desktop ואז לנסות שוב.",
                    "Claude Desktop's settings file is not valid, so we did not change it. Fix it in Claude Desktop and try again."),
                ["solrivel.connect.failed"]   = new Pair("הפעולה לא הושלמה, ושום דבר לא השתנה. אפשר לנסות שוב.", "That did not complete, and nothing changed. You can try again."),
                ["solrivel.connect.missing"]  = new Pair("רכיב החיבור של SOLRIVEL לא נמצא במחשב. התקנה מחדש של Garvavel תחזיר אותו.", "SOLRIVEL's connection component is missing. Reinstalling Garvavel brings it back."),

                ["ecoTool.office.head"]   = new Pair("הלוח המשרדי", "The office board"),
                ["ecoTool.office.purpose"] = new Pair(
                    "VIT Office הוא הלוח של המשרד: בקשות לפיצ'רים, הצבעות ועדכונים, משותף לכל הצוות.",
                    "VIT Office is your office board: feature requests, votes and updates, shared by the whole team."),
                ["ecoTool.free"]          = new Pair(
                    "יש להירשם (בחינם) לשירותי Garvavel Ecosystem, השירות חינמי.",
                    "Sign up (free) to Garvavel Ecosystem services - the service is free."),
                ["ecoTool.workEmail"]     = new Pair(
                    "מומלץ להירשם בכתובת הדוא״ל של העבודה. החשבון מקושר לארגון ומפיק " +
                    "את המיטב בשיתוף פעולה כלל ארגוני.",
                    "We recommend signing up with your work e-mail address. The " +
                    "account is linked to your organisation and works best in " +
                    "organisation-wide collaboration."),
                ["ecoTool.microsoft"]     = new Pair("המשך עם Microsoft", "Continue with Microsoft"),
                ["ecoTool.google"]        = new Pair("המשך עם Google", "Continue with Google"),
                ["ecoTool.email"]         = new Pair("המשך עם מייל", "Continue with e-mail"),
                ["ecoTool.notNow"]        = new Pair("לא עכשיו", "Not now"),

                // ---- Settings ----
                ["ribbon.settings"]      = new Pair("הגדרות", "Settings"),
                ["settings.title"]       = new Pair("הגדרות", "Settings"),
                ["settings.auto.check"]  = new Pair("תקן אוטומטית קישורים שעודכנו (לאחר Reload)",
                    "Fix updated links automatically (after Reload)"),
                ["settings.auto.title"]  = new Pair("תיקון אוטומטי", "Automatic fix"),
                ["settings.auto.desc"]   = new Pair(
                    "כשיועץ שולח קובץ DWG/DXF מעודכן ואתה טוען אותו מחדש, Garvavel יחיל את התיקון שוב מעצמו — בלי צורך ללחוץ \"תקן ג'יבריש\".",
                    "When a consultant sends an updated DWG/DXF file and you reload it, Garvavel applies the fix again by itself — no need to click \"Fix Text\"."),
                ["settings.dwg.found"]   = new Pair(
                    "✓  נמצא accoreconsole — תיקון DWG פעיל:\n",
                    "✓  accoreconsole found — DWG fix is active:\n"),
                ["settings.dwg.missing"] = new Pair(
                    "✗  accoreconsole.exe לא נמצא. קישורי DXF יתוקנו כרגיל; לתיקון DWG בינארי נדרשת התקנת AutoCAD — או ציין נתיב ידני למטה.",
                    "✗  accoreconsole.exe not found. DXF links are fixed as usual; fixing binary DWG needs AutoCAD installed — or set a manual path below."),
                ["settings.dwg.engineFound"] = new Pair(
                    "✓  תיקון DWG פעיל במנוע של Garvavel; נמצא גם accoreconsole, והוא ישמש כגיבוי לכל קובץ שהמנוע לא מצליח לטפל בו:\n",
                    "✓  DWG fix is active in the Garvavel engine; accoreconsole was also found and is used as a fallback for any file the engine cannot handle:\n"),
                ["settings.dwg.engineOnly"] = new Pair(
                    "✓  תיקון DWG פעיל במנוע של Garvavel. קבצים בגרסאות DWG ובגדלים הנתמכים מתוקנים בלי AutoCAD; קובץ שהמנוע לא יכול לערוך בבטחה ידרוש AutoCAD מותקן, וה-accoreconsole לא נמצא.",
                    "✓  DWG fix is active in the Garvavel engine. Files in supported DWG versions and sizes are fixed without AutoCAD; a file the engine cannot edit safely needs an installed AutoCAD, and accoreconsole was not found."),
                ["settings.dwg.noEngine"] = new Pair(
                    "✗  מנוע ה-DWG של Garvavel לא נמצא בהתקנה ו-accoreconsole.exe לא נמצא. קישורי DXF יתוקנו כרגיל; לתיקון DWG בינארי התקן מחדש את Garvavel, או ציין נתיב ל-accoreconsole למטה.",
                    "✗  The Garvavel DWG engine is missing from this installation and accoreconsole.exe was not found. DXF links are fixed as usual; to fix binary DWG, reinstall Garvavel or set a path to accoreconsole below."),
                ["settings.browse"]      = new Pair("אתר…", "Browse…"),
                ["settings.pick.title"]  = new Pair("בחר את accoreconsole.exe",
                    "Select accoreconsole.exe"),
                ["settings.pick.filter"] = new Pair(
                    "accoreconsole.exe|accoreconsole.exe|כל הקבצים (*.*)|*.*",
                    "accoreconsole.exe|accoreconsole.exe|All files (*.*)|*.*"),
                ["settings.dwg.manual"]  = new Pair("נתיב ידני ל-accoreconsole.exe (אופציונלי):",
                    "Manual path to accoreconsole.exe (optional):"),
                ["settings.dwg.title"]   = new Pair("תמיכה ב-DWG", "DWG support"),
                ["settings.update.auto"] = new Pair("בדוק אוטומטית אם יצאה גרסה חדשה",
                    "Check automatically for a new version"),
                ["settings.update.current"] = new Pair("גרסה נוכחית: ", "Current version: "),
                ["settings.update.download"] = new Pair("הורד עדכון", "Download update"),
                ["settings.update.now"]      = new Pair("בדוק עכשיו", "Check now"),
                ["settings.update.checking"] = new Pair("בודק…", "Checking…"),
                ["settings.update.error"]    = new Pair("שגיאה בבדיקה", "Check failed"),
                ["settings.update.available"] = new Pair(
                    "גרסה {0} זמינה.", "Version {0} is available."),
                ["settings.update.cantCheck"] = new Pair(
                    "לא ניתן לבדוק עכשיו ({0}).", "Can't check right now ({0})."),
                ["settings.update.latest"]    = new Pair(
                    "אתה מריץ את הגרסה העדכנית.", "You are running the latest version."),
                ["settings.update.ignoring"]  = new Pair(
                    "מתעלם כעת מגרסה ", "Currently ignoring version "),
                ["settings.update.unskip"]    = new Pair("בטל דילוג", "Stop skipping"),
                ["settings.update.title"] = new Pair("עדכונים", "Updates"),
                ["settings.update.desc"]  = new Pair(
                    "Garvavel בודק בעלייה אם יצאה גרסה חדשה. הבדיקה היא בקשת " +
                    "HTTPS יחידה — לא נשלח מידע מזהה.",
                    "Garvavel checks for a new version on startup. The check is " +
                    "a single HTTPS request — no identifying information is sent."),
                ["settings.telemetry.check"] = new Pair(
                    "שלח נתוני שימוש לשיפור המוצר",
                    "Send usage data to improve the product"),
                // First-run usage-data notice, in an "on" and an "off" variant.
                ["telemetry.notice.title"]        = new Pair("Garvavel — נתוני שימוש", "Garvavel — usage data"),
                ["telemetry.notice.head.on"]      = new Pair("Garvavel שולח נתוני שימוש", "Garvavel sends usage data"),
                ["telemetry.notice.body.on"]      = new Pair(
                    "Garvavel שולח נתוני שימוש (בלי שמות קבצים, פרויקטים או פרטים אישיים) כדי " +
                    "לשפר את הכלים ולמצוא תקלות. השליחה מופעלת עכשיו. אפשר לכבות בכל עת בהגדרות, " +
                    "והתוסף ממשיך לעבוד במלואו.",
                    "Garvavel sends usage data (no file names, project names or " +
                    "personal details) to improve the tools and find faults. Sending is on " +
                    "now. You can turn it off at any time in Settings; the plugin keeps " +
                    "working in full."),
                ["telemetry.notice.ok"]           = new Pair("אישור", "OK"),
                ["telemetry.notice.turnOff"]      = new Pair("כבה שליחה", "Turn off"),
                ["telemetry.notice.head.off"]     = new Pair("שליחת נתוני שימוש כבויה", "Usage data sending is off"),
                ["telemetry.notice.body.off"]     = new Pair(
                    "שליחת נתוני שימוש כבויה אצלך, וזה נשאר כך. אפשר להפעיל בהגדרות אם תרצה " +
                    "לעזור לנו לשפר את הכלים (בלי שמות קבצים, פרויקטים או פרטים אישיים).",
                    "Sending usage data is off on this computer, and it stays off. You can " +
                    "turn it on in Settings if you want to help us improve the tools (no " +
                    "file names, project names or personal details)."),
                ["telemetry.notice.keepOff"]      = new Pair("השאר כבוי", "Keep it off"),
                ["telemetry.notice.turnOn"]       = new Pair("הפעל שליחה", "Turn on"),
                ["telemetry.notice.privacy"]      = new Pair("מדיניות הפרטיות", "Privacy policy"),
                ["settings.telemetry.title"] = new Pair("פרטיות וטלמטריה",
                    "Privacy and telemetry"),
                ["settings.telemetry.desc"]  = new Pair(
                    "מופעל כברירת מחדל. התוסף שולח נתוני שימוש: אילו פקודות הופעלו, מספרים, " +
                    "משכי זמן וקודי שגיאה, יחד עם מזהה התקנה, מזהה מכשיר ומזהה מחשב מקוצר. " +
                    "לא נשלחים נתיבי קבצים או תוכן שרטוטים. אפשר לכבות בכל עת, הכיבוי עוצר " +
                    "את השליחה מיד, והתוסף ממשיך לפעול במלואו. הפרטים המלאים במדיניות הפרטיות באתר.",
                    "On by default. The plugin sends usage data: which commands were used, counts, durations and error codes, together with an install ID, a device ID and a short computer identifier. No file paths or drawing content are sent. You can turn it off at any time; turning it off stops sending at once, and the plugin keeps working in full. Full details are in the privacy policy on our website."),
                ["settings.cache.count"]     = new Pair(
                    "קישורים שתוקנו ונשמרים לשחזור: {0}",
                    "Fixed links kept for restore: {0}"),
                ["settings.data.open"]   = new Pair("פתח תיקיית נתונים",
                    "Open data folder"),
                ["settings.diag.title"]  = new Pair("אבחון", "Diagnostics"),
                ["settings.diag.desc"]   = new Pair(
                    "config.json, state.json וקובץ הלוג diagnostic.log נמצאים כאן. שימושי לתמיכה.",
                    "config.json, state.json and the log file diagnostic.log are here. Useful for support."),
                ["settings.save"]        = new Pair("שמור", "Save"),
                ["ribbon.settings.tip"]  = new Pair(
                    "הגדרות Garvavel: טעינה אוטומטית, תמיכת DWG, טלמטריה ואבחון.",
                    "Garvavel settings: auto-reload, DWG support, telemetry and diagnostics."),

                ["ribbon.about"]         = new Pair("אודות", "About"),
                ["ribbon.about.tip"]     = new Pair("גרסה, פרטי יצרן ויצירת קשר.", "Version, vendor details and contact."),
                ["ribbon.language.tip"]  = new Pair(
                    "החלף את שפת הפלאגין לאנגלית. (התוויות בריבון יתעדכנו בהפעלה הבאה של Revit; החלונות יתעדכנו מיד.)",
                    "Switch the plugin language to Hebrew. (Ribbon labels update on the next Revit launch; dialogs update immediately.)"),
                ["lang.switched.title"]  = new Pair("שפה הוחלפה", "Language changed"),
                ["lang.switched.body"]   = new Pair(
                    "שפת הפלאגין הוחלפה לעברית. החלונות והדיאלוגים כבר בעברית. " +
                    "תוויות הכפתורים בריבון יתעדכנו בהפעלה הבאה של Revit.",
                    "The plugin language is now English. Dialogs are already in " +
                    "English. The ribbon button labels will update the next time " +
                    "you start Revit."),

                ["about.tagline"]        = new Pair(
                    "תוסף ישראלי ליעול עבודה ב-Revit", "An Israeli add-in that streamlines work in Revit"),
                ["about.version"]        = new Pair("גרסה", "Version"),
                ["about.tier"]           = new Pair("מסלול", "Plan"),
                ["about.vendor"]         = new Pair("יצרן", "Vendor"),
                ["about.contact"]        = new Pair("קשר", "Contact"),
                ["common.close"]         = new Pair("סגור", "Close"),

                // ---- CTB ----
                ["ctb.error.noLayers.title"] = new Pair(
                    "לא ניתן לקרוא שכבות מהקישור",
                    "Couldn't read layers from the link"),
                ["ctb.error.noLayers.body"] = new Pair(
                    "לא נמצאו שכבות בקובץ המקור של הקישור, ולכן אין על מה להחיל CTB. " +
                    "בדוק שהקישור מצביע על שרטוט עם שכבות.",
                    "No layers were found in the link's source file, so there is nothing to " +
                    "apply a CTB to. Check that the link points to a drawing with layers."),
                ["ctb.error.engineRefused.body"] = new Pair(
                    "מנוע ה-DWG של Garvavel לא יכול לקרוא בבטחה את השכבות של הקישור הזה, ואין " +
                    "AutoCAD במחשב. כדי להחיל CTB: התקן AutoCAD מלא, או שמור את השרטוט כקובץ " +
                    "DXF וקשר אותו במקום.",
                    "The Garvavel DWG engine cannot safely read this link's layers and there is " +
                    "no AutoCAD on this computer. To apply a CTB: install a full AutoCAD, or save " +
                    "the drawing as a DXF file and link that instead."),
                ["ctb.error.engineFailed.body"] = new Pair(
                    "מנוע ה-DWG של Garvavel לא הצליח לקרוא את השכבות של הקישור הזה, ואין " +
                    "AutoCAD במחשב שינסה דרך אחרת. נסה שוב, ואם זה חוזר שלח דיווח תקלה.",
                    "The Garvavel DWG engine could not read this link's layers and there is no " +
                    "AutoCAD on this computer to try another way. Try again, and if it repeats " +
                    "send a problem report."),
                ["ctb.error.notLicensed.body"] = new Pair(
                    "תם הניסיון החינמי או שלא ניתן לאמת את המנוי, ולכן אי אפשר לקרוא את שכבות " +
                    "הקישור. לרכישת מנוי או להתחברות מחדש לחשבון פתחו את הגדרות Garvavel.",
                    "The free trial has ended or the subscription could not be verified, so the " +
                    "link's layers cannot be read. To subscribe or sign in again, open the " +
                    "Garvavel settings."),
                ["ctb.error.locked.body"] = new Pair(
                    "הקובץ פתוח בתוכנה אחרת (כמו AutoCAD). סגור אותו ונסה שוב.",
                    "The file is open in another program (e.g. AutoCAD). Close it and try again."),
                ["ctb.error.noAccess.body"] = new Pair(
                    "אין לך הרשאה לפתוח את קובץ ה-DWG של הקישור, ולכן אי אפשר לקרוא את השכבות שלו. " +
                    "בקש הרשאת קריאה לקובץ ונסה שוב.",
                    "You do not have permission to open the link's DWG file, so its layers cannot " +
                    "be read. Get read access to the file, then try again."),
                ["ctb.error.noEngine.body"] = new Pair(
                    "מנוע ה-DWG של Garvavel לא נמצא בהתקנה ואין AutoCAD במחשב, ולכן אי אפשר לקרוא " +
                    "שכבות מקובץ DWG. התקן מחדש את Garvavel, או קשר קובץ DXF.",
                    "The Garvavel DWG engine is missing from this installation and there is no " +
                    "AutoCAD on this computer, so layers cannot be read from a DWG file. Reinstall " +
                    "Garvavel, or link a DXF file."),
                ["ctb.error.exportFailed.body"] = new Pair(
                    "לא הצלחנו לקרוא את השכבות של קובץ ה-DWG. נסה שוב, ואם זה חוזר שלח דיווח תקלה.",
                    "We could not read the layers of the DWG file. Try again, and if it repeats " +
                    "send a problem report."),
                ["ctb.restore.none.title"]  = new Pair("אין מה לשחזר", "Nothing to reset"),
                ["ctb.restore.none.body"]   = new Pair(
                    "לא נמצא בתצוגה הנוכחית אף קישור DWG שהוחל עליו CTB. אין מה לשחזר.",
                    "No DWG link in the current view has a CTB applied. There's nothing to reset."),
                ["ctb.restore.confirm.title"]  = new Pair("שחזר CTB", "Reset CTB"),
                ["ctb.restore.confirm.bodyPrefix"] = new Pair(
                    "לשחזר את התצוגה לברירת המחדל של Revit עבור ",
                    "Reset the display to Revit's default for "),
                ["ctb.restore.confirm.bodySuffix"] = new Pair(
                    " קישורים בתצוגה זו?", " link(s) in this view?"),
                ["ctb.restore.done.prefix"] = new Pair("שוחזרו ", "Reset "),
                ["ctb.restore.done.suffix"] = new Pair(" קישורים", " link(s)"),
                ["ctb.title.short"]    = new Pair("החל CTB", "Apply CTB"),
                ["ctb.restoreTitle.short"] = new Pair("שחזר מקור", "Restore"),
                ["ctb.pick.prompt"]    = new Pair("בחר קו בקישור DWG", "Pick a line in a DWG link"),
                ["ctb.err.linkNotFound"] = new Pair("הקישור שנבחר לא נמצא במודל.", "The selected link was not found in the model."),
                ["ctb.err.parse"]        = new Pair("קובץ ה-CTB פגום או שאינו קובץ CTB.", "The CTB file is damaged or is not a CTB file."),
                ["ctb.noChange"]         = new Pair(
                    "ה-CTB לא משנה צבע או עובי קו לאף layer בקישור הזה (כל הסטיילים הם 'use object color').",
                    "This CTB doesn't change color or lineweight for any layer in this link (all styles are 'use object color')."),
                ["ctb.toast.applied.prefix"] = new Pair("הוחל CTB '", "Applied CTB '"),
                ["ctb.toast.applied.mid"]    = new Pair("' על ", "' to "),
                ["ctb.toast.applied.suffix"] = new Pair(" layers", " layers"),
                ["ctb.restore.linkNotFound"] = new Pair("הקישור שנבחר לא נמצא.", "The selected link was not found."),
                ["ctb.restore.noRecord"]     = new Pair("אין רישום של החלה קודמת לקישור הזה.", "No record of a previous apply for this link."),
                ["ctb.restore.toast.prefix"] = new Pair("שוחזר המקור של ", "Restored "),
                ["ctb.restore.toast.suffix"] = new Pair(" layers", " layers"),

                // ---- Common dialog buttons + CTB dialogs ----
                ["common.cancel"]      = new Pair("ביטול", "Cancel"),
                ["common.ok"]          = new Pair("אישור", "OK"),
                ["colorDlg.title"]     = new Pair("בחירת צבע", "Pick a colour"),
                ["colorDlg.more"]      = new Pair("צבע נוסף…", "More colours…"),
                ["ctbDlg.heading"]     = new Pair("החל CTB על קישור DWG", "Apply a CTB to a DWG link"),
                ["ctbDlg.subtitle"]    = new Pair(
                    "התצוגה של הקישור ב-Revit תוחל לפי ה-CTB שבחרת — כמו שזה אמור לצאת בהדפסה.",
                    "The link's display in Revit will follow the CTB you choose — the way it should look when plotted."),
                ["ctbDlg.linkLabel"]   = new Pair("קישור DWG (בתצוגה הנוכחית בלבד)", "DWG link (current view only)"),
                ["ctbDlg.noLinks"]     = new Pair(
                    "(אין קישורי DWG בתצוגה הנוכחית — בחר באמצעות 'בחר ב-viewport')",
                    "(No DWG links in the current view — use 'Pick in viewport')"),
                ["ctbDlg.pick"]        = new Pair("בחר ב-viewport", "Pick in viewport"),
                ["ctbDlg.ctbLabel"]    = new Pair(
                    "קובץ CTB (מתיקיית הקישור או תת-תיקייה)",
                    "CTB file (from the link's folder or a subfolder)"),
                ["ctbDlg.noCtb"]       = new Pair(
                    "(לא נמצא CTB בתיקיית הקישור)", "(No CTB found in the link's folder)"),
                ["ctbDlg.scopeLabel"]  = new Pair("היכן להחיל", "Where to apply"),
                ["ctbDlg.scopePerView"] = new Pair(
                    "רק בתצוגה הנוכחית (לא משפיע על שאר התצוגות)",
                    "Current view only (doesn't affect other views)"),
                ["ctbDlg.scopeGlobal"] = new Pair("בכל המודל (Object Styles)", "Whole model (Object Styles)"),
                ["ctbDlg.apply"]       = new Pair("החל", "Apply"),
                ["ctbDlg.restore"]     = new Pair("שחזר מקור", "Restore"),
                ["ctbDlg.pickLinkFirst"] = new Pair("בחר קישור DWG.", "Select a DWG link."),
                ["ctbDlg.pickCtbFirst"]  = new Pair("בחר קובץ CTB.", "Select a CTB file."),

                // Labels for the case where only one link or one CTB is available
                ["ctbDlg.linkLabel.single"] = new Pair(
                    "קישור DWG — נבחר אוטומטית (היחיד בתצוגה)",
                    "DWG link — selected automatically (the only one in view)"),
                ["ctbDlg.linkBanner.prefix"] = new Pair("קישור: ", "Link: "),
                ["ctbDlg.ctbLabel.single"] = new Pair(
                    "קובץ CTB — נבחר אוטומטית (היחיד שנמצא)",
                    "CTB file — selected automatically (the only one found)"),
                ["ctbDlg.autoBadge"]   = new Pair(
                    "✓ נבחר אוטומטית", "✓ Selected automatically"),

                // ---- Layer editing ----
                ["layer.title.short"]  = new Pair("עריכת Layer", "Edit Layer"),
                ["layer.pick.prompt"]  = new Pair(
                    "בחר קו בקישור DWG (Enter לעריכה, Esc לביטול)",
                    "Pick a line in a DWG link (Enter to edit, Esc to cancel)"),
                ["layer.pick.prompt.again"] = new Pair(
                    "בחר קו נוסף, Enter לעריכה או Esc לביטול",
                    "Pick another line, Enter to edit or Esc to cancel"),
                ["layer.edit.templateNoOverride"] = new Pair(
                    "תבנית התצוגה שולטת בגרפיקה, ולכן הצבע נשמר ב-Object Styles בלבד ולא נכתב לתצוגה. שכבות עם override בתצוגה לא יראו אותו.",
                    "The view template controls graphics, so the colour was saved to Object Styles only and not written to the view. Layers with a view override will not show it."),
                ["layer.pick.templateNoTint"] = new Pair(
                    "תבנית התצוגה שולטת בגרפיקה, ולכן שכבות שנבחרו לא יסומנו בצבע. הבחירה והעריכה עובדות כרגיל.",
                    "The view template controls graphics, so picked layers are not tinted. Picking and editing work as usual."),
                ["layer.pick.noView"] = new Pair(
                    "אין תצוגה גרפית פעילה לבחירה בה. לחץ על השרטוט ונסה שוב.",
                    "There is no active graphical view to pick in. Click the drawing and try again."),
                ["layer.pick.panel.prompt"] = new Pair(
                    "בחר קווים בשכבות שתרצה לערוך",
                    "Pick lines on the layers you want to edit"),
                ["layer.pick.panel.hint"] = new Pair(
                    "Enter או רווח – עריכה · Esc – ביטול",
                    "Enter or Space – edit · Esc – cancel"),
                ["layer.pick.panel.edit"] = new Pair("עריכה (Enter)", "Edit (Enter)"),
                ["layer.pick.panel.remove"] = new Pair(
                    "הסר מהבחירה", "Remove from selection"),
                ["layer.err.notFound"] = new Pair(
                    "לא הצלחתי לזהות את ה-layer של הקו שנבחר. נסה ללחוץ ישירות על קו או טקסט בקישור ה-DWG.",
                    "Couldn't identify the layer of the selected line. Try clicking directly on a line or text in the DWG link."),
                // Result toasts for one layer and for several layers.
                ["layer.toast.updated.prefix"]   = new Pair("עודכן ה-layer ‘", "Updated layer ‘"),
                ["layer.toast.updated.mid"]      = new Pair("’ (", "’ ("),
                ["layer.toast.updated.suffix"]   = new Pair(" שינויים)", " changes)"),
                ["layer.toast.noChange.prefix"]  = new Pair("אין שינוי ב-layer ‘", "No change to layer ‘"),
                ["layer.toast.noChange.suffix"]  = new Pair("’", "’"),
                ["layer.toast.updatedMulti.prefix"] = new Pair("עודכנו ", "Updated "),
                ["layer.toast.updatedMulti.suffix"] = new Pair(" layers", " layers"),
                ["layer.toast.noChangeMulti"]      = new Pair(
                    "אין שינוי באף אחד מה-layers שנבחרו", "No change to any of the selected layers"),
                // Layer edit dialog: header lines, xref scope, fields and the
                // multi-selection hint.
                ["layerDlg.linkLabel.prefix"]    = new Pair("שכבה בקישור: ", "Layer in link: "),
                ["layerDlg.xref.prefix"]         = new Pair("בתוך Xref: ", "Inside xref: "),
                ["layerDlg.xref.scopeHeader"]    = new Pair("היקף ההחלה", "Apply scope"),
                ["layerDlg.xref.scopeThisLayer"] = new Pair("רק שכבת המקור הזו", "Just this source layer"),
                ["layerDlg.xref.scopeWholeXref"] = new Pair("כל השכבות של ה-Xref", "All layers of this xref"),
                ["layerDlg.hidden"]              = new Pair("מוסתר בתצוגה הנוכחית", "Hidden in current view"),
                ["layerDlg.colorLabel"]          = new Pair("צבע קו (Object Styles)", "Line color (Object Styles)"),
                ["layerDlg.changeColor"]         = new Pair("שנה צבע…", "Change color…"),
                ["layerDlg.weightLabel"]         = new Pair("עובי קו (Projection)", "Line weight (Projection)"),
                ["layerDlg.multi.note"]          = new Pair(
                    "העריכה תוחל באופן אחיד על כל השכבות שנבחרו. רק שדה שתשנה בפועל " +
                    "יוחל — שדה שלא תיגע בו יישאר כפי שהיה בכל שכבה.",
                    "The edit will apply uniformly to every selected layer. Only a " +
                    "field you actually change is applied — a field you don't touch " +
                    "stays as-is on every layer."),
                ["layerDlg.multi.firstValueHint"] = new Pair("(מוצג הערך של השכבה הראשונה שנבחרה)",
                    "(showing the first selected layer's value)"),
                // Restoring layers edited by Garvavel.
                ["layerRestore.title.short"]    = new Pair("שחזור שכבות", "Restore Layers"),
                ["layerRestore.none.title"]     = new Pair("אין מה לשחזר", "Nothing to reset"),
                ["layerRestore.none.body"]      = new Pair(
                    "לא נמצאה במסמך הזה אף עריכת layer שנעשתה על ידי Garvavel. אין מה לשחזר.",
                    "No layer edit made by Garvavel was found in this document. There's nothing to reset."),
                ["layerRestore.confirm.title"]  = new Pair("שחזר שכבות", "Restore Layers"),
                ["layerRestore.confirm.bodyPrefix"] = new Pair(
                    "לשחזר למצב המקורי ", "Restore to the original state "),
                ["layerRestore.confirm.bodySuffix"] = new Pair(
                    " layers שנערכו על ידי Garvavel במסמך הזה?",
                    " layer(s) edited by Garvavel in this document?"),
                ["layerRestore.toast.prefix"]   = new Pair("תצוגת ", "Restored "),
                ["layerRestore.toast.suffix"]   = new Pair(" layers", " layers"),
                ["layerRestore.toast.none"]     = new Pair("לא שוחזר אף layer", "No layer was restored"),

                // Per-xref visibility editor for a link's nested xrefs.
                ["xref.title.short"]   = new Pair("עורך Xref", "Edit Xrefs"),
                ["xref.pick.prompt"]   = new Pair(
                    "בחר קישור DWG כדי לערוך את קבצי ה-Xref שבו",
                    "Pick a DWG link to manage its xrefs"),
                ["xref.err.notImport"] = new Pair(
                    "הקליק שנבחר אינו על קישור DWG.", "The picked element isn't a DWG link."),
                ["xref.empty.title"]   = new Pair("לא נמצאו קבצי Xref", "No xrefs found"),
                ["xref.empty.body"]    = new Pair(
                    "Revit לא חשף שכבות מסומנות בשם Xref בקישור הזה. ייתכן שאין קבצי " +
                    "Xref מקוננים, או שהם לא הצליחו להיפתר כשהקישור נטען. ודא שקבצי " +
                    "ה-Xref קיימים בתיקיית הקישור וטען מחדש את הקישור.",
                    "Revit didn't expose any xref-qualified subcategories in this link. " +
                    "Either there are no nested xrefs, or they failed to resolve when the " +
                    "link was loaded. Make sure the xref files live next to the link and " +
                    "reload it."),
                ["xrefDlg.heading"]    = new Pair("קבצי Xref בקישור", "Xrefs in the link"),
                ["xrefDlg.subheading"] = new Pair(
                    "סמן את קבצי ה-Xref שיוצגו בתצוגה הנוכחית. ביטול סימון מסתיר את כל השכבות " +
                    "של ה-Xref. (משפיע על Revit בלבד; קובץ ה-DWG של היועץ לא משתנה.)",
                    "Tick the xrefs to show in the current view. Unticking hides all layers " +
                    "of that xref. (Revit view only — the consultant's DWG file is not touched.)"),
                ["xrefDlg.col.shown"]  = new Pair("מוצג", "Shown"),
                ["xrefDlg.col.xrefName"] = new Pair("שם Xref", "Xref name"),
                ["xrefDlg.col.layers"] = new Pair("שכבות", "Layers"),
                ["xrefDlg.btn.showAll"] = new Pair("סמן הכל", "Select all"),
                ["xrefDlg.btn.hideAll"] = new Pair("נקה הכל", "Clear all"),
                ["xrefDlg.btn.apply"]  = new Pair("החל", "Apply"),
                ["xref.toast.applied.prefix"] = new Pair("קבצי Xref: ", "Xrefs: "),
                ["xref.toast.applied.shown"]  = new Pair(" מוצגים, ", " shown, "),
                ["xref.toast.applied.hidden"] = new Pair(" מוסתרים", " hidden"),
                ["xref.toast.noChange"] = new Pair(
                    "קבצי ה-Xref בקישור לא השתנו", "No xref change applied"),

                // Restoring xref visibility edits made by Garvavel.
                ["xrefRestore.title.short"]    = new Pair("שחזור תצוגת Xref", "Restore Xrefs"),
                ["xrefRestore.none.title"]     = new Pair("אין מה לשחזר", "Nothing to reset"),
                ["xrefRestore.none.body"]      = new Pair(
                    "לא נמצאה במסמך הזה אף עריכת הצגה/הסתרה של Xref שנעשתה על ידי " +
                    "Garvavel. אין מה לשחזר.",
                    "No xref show/hide edit made by Garvavel was found in this " +
                    "document. There's nothing to reset."),
                ["xrefRestore.confirm.title"]  = new Pair("שחזור תצוגת קבצי ה-Xref", "Restore Xrefs"),
                ["xrefRestore.confirm.bodyPrefix"] = new Pair(
                    "לשחזר למצב המקורי ", "Restore to the original state "),
                ["xrefRestore.confirm.bodySuffix"] = new Pair(
                    " הצגות/הסתרות Xref שנערכו על ידי Garvavel במסמך הזה?",
                    " xref show/hide edit(s) made by Garvavel in this document?"),
                ["xrefRestore.toast.prefix"]   = new Pair("שוחזרו ", "Restored "),
                ["xrefRestore.toast.suffix"]   = new Pair(
                    " קבצי Xref שוחזרה", " xref(s)"),
                ["xrefRestore.toast.one"]      = new Pair(
                    "תצוגת קובץ Xref אחד שוחזרה", "Restored 1 xref"),
                ["xrefRestore.toast.none"]     = new Pair(
                    "לא שוחזר אף Xref", "No xref was restored"),

                // Link selection (both Fix and Restore flows)
                ["linkDlg.heading.fix"]   = new Pair("בחר את הקישורים לתיקון", "Choose the links to fix"),
                ["linkDlg.heading.restore"] = new Pair("בחר את הקישורים לשחזור", "Choose the links to restore"),
                ["linkDlg.sub.fix"]       = new Pair(
                    "ברירת מחדל: הכל מסומן. בטל סימון לקבצים שאין צורך לתקן.",
                    "Default: all selected. Uncheck files that don't need fixing."),
                ["linkDlg.sub.restore"]   = new Pair(
                    "ברירת מחדל: הכל מסומן. השחזור יחזיר את התוכן המקורי מקובץ הגיבוי.",
                    "Default: all selected. Restore brings back the original content from the backup file."),
                ["linkDlg.selectAll"]     = new Pair("בחר הכל", "Select all"),
                ["linkDlg.clear"]         = new Pair("נקה הכל", "Clear all"),
                ["linkDlg.ok.fix"]        = new Pair("תקן", "Fix"),
                ["linkDlg.ok.restore"]    = new Pair("שחזר", "Restore"),
                ["linkDlg.fixedBadge"]    = new Pair("תוקן בעבר", "Previously fixed"),

                // ---- Licensing and automatic fix ----
                ["license.silent.blocked"]  = new Pair(
                    "התיקון האוטומטי לא רץ: אין רישיון פעיל או שהניסיון החינמי נגמר. לרכישה: https://vendor.example/pricing",
                    "The automatic fix did not run: there is no active license, or the free trial is spent. Buy: https://vendor.example/pricing"),
                ["auto.failed"]             = new Pair(
                    "Garvavel: התיקון האוטומטי נכשל. הפעל ידנית 'תקן טקסט' מלשונית Garvavel בריבון.",
                    "Garvavel: automatic fix failed. Run 'Fix Text' manually from the Garvavel ribbon tab."),
                ["auto.fixed.prefix"]       = new Pair("תוקנו אוטומטית ", "Auto-fixed "),
                ["auto.fixed.suffix"]       = new Pair(" קישורים שעודכנו", " updated links"),
                ["auto.partial.prefix"]     = new Pair("Garvavel: נכשל תיקון ", "Garvavel: failed to fix "),
                ["auto.partial.mid"]        = new Pair(" מתוך ", " of "),
                ["auto.partial.suffix"]     = new Pair(" קישורים. הפעל 'תקן טקסט' מהריבון.", " links. Run 'Fix Text' from the ribbon."),

                // ---- Update notification ----
                ["update.title.mandatory"]   = new Pair("Garvavel — עדכון חובה", "Garvavel — Mandatory update"),
                ["update.title.available"]   = new Pair("Garvavel — עדכון זמין", "Garvavel — Update available"),
                ["update.available.prefix"]  = new Pair("גרסה ", "Version "),
                ["update.available.suffix"]  = new Pair(" זמינה", " is available"),
                ["update.currentPrefix"]     = new Pair("אתה משתמש בגרסה ", "You are using version "),
                ["update.mandatory.body"]    = new Pair(
                    "גרסה זו ישנה מהגרסה המינימלית הנתמכת — מומלץ מאוד לעדכן.",
                    "This version is older than the minimum supported version — updating is strongly recommended."),
                ["update.optional.body"]     = new Pair(
                    "ניתן להוריד ולעדכן כעת. אין צורך לסגור את Revit כדי לקרוא את ההודעה הזאת.",
                    "You can download and update now. You don't need to close Revit to read this message."),
                ["update.link.download"]     = new Pair("הורד עדכון", "Download update"),
                ["update.link.notes"]        = new Pair("פירוט העדכון", "Update details"),
                ["update.link.skip"]         = new Pair("דלג על גרסה זו", "Skip this version"),
                ["update.skip.desc.prefix"]  = new Pair("לא תוצג שוב התראה עבור גרסה ",
                                                       "You won't be notified again about version "),
                ["update.skip.desc.suffix"]  = new Pair(
                    ". גרסה חדשה יותר תופיע כרגיל.", ". A newer version will still notify you."),
                ["update.store.body"]        = new Pair(
                    "התקנת את Garvavel דרך Autodesk App Store, ולכן גם העדכון מגיע משם — " +
                    "כך ההתקנה נשארת חתומה ומאומתת.",
                    "You installed Garvavel from the Autodesk App Store, so the update " +
                    "comes from there too — that keeps the install signed and verified."),
                ["update.store.link"]        = new Pair("פתח בחנות Autodesk", "Open in the Autodesk App Store"),
                ["update.store.noLink"]      = new Pair(
                    "\n\nפתח את Autodesk App Store וחפש \"Garvavel\" כדי לעדכן.",
                    "\n\nOpen the Autodesk App Store and search for \"Garvavel\" to update."),
                ["update.sha256.label"]      = new Pair(
                    "SHA-256 של קובץ ההתקנה (להשוואה אחרי ההורדה):",
                    "Installer SHA-256 (to compare after the download):"),
                ["update.openFail.prefix"]   = new Pair(
                    "לא הצלחתי לפתוח את הקישור:\n", "Couldn't open the link:\n"),
                ["update.openFail.suffix"]   = new Pair(
                    "\n\nהעתק אותו ידנית לדפדפן.", "\n\nCopy it into your browser manually."),

                // ---- Activation ----
                ["license.required"]        = new Pair("נדרשת הפעלה", "Activation required"),
                ["license.body.usePrefix"]  = new Pair("כדי להשתמש ב-", "To use "),
                ["license.body.useSuffix"]  = new Pair(
                    " יש להפעיל את הפלאגין.\n", " you must activate the plugin.\n"),
                ["license.body.tierPrefix"] = new Pair("מסלול נוכחי: ", "Current plan: "),
                ["license.body.detailsPrefix"] = new Pair(".\n\nלפרטים: ", ".\n\nDetails: "),

                ["activate.title"]          = new Pair("הפעלת Garvavel", "Activate Garvavel"),
                ["activate.heading"]        = new Pair("ברוך הבא ל-Garvavel", "Welcome to Garvavel"),
                ["activate.subheading"]     = new Pair(
                    "כדי להמשיך, אנא הזן את מפתח ההפעלה שקיבלת. המפתח ייקשר למחשב הזה ולא ניתן " +
                    "יהיה להעבירו למחשב אחר ללא איפוס.",
                    "To continue, please enter the activation key you received. The key will " +
                    "be locked to this PC and cannot be moved to another PC without a reset."),
                ["activate.keyLabel"]       = new Pair("מפתח הפעלה", "Activation key"),
                ["activate.btn.activate"]   = new Pair("הפעל", "Activate"),
                ["activate.btn.later"]      = new Pair("לא עכשיו", "Not now"),
                ["activate.err.invalid"]    = new Pair(
                    "המפתח שהוזן אינו חוקי. ודא שהקלדת אותו במלואו ונסה שוב.",
                    "The key you entered is not valid. Make sure it's typed in full and try again."),
                ["activate.err.fpMismatch"] = new Pair(
                    "המפתח הזה כבר נקשר למחשב אחר ולא ניתן להפעיל אותו כאן. צור קשר ל-contact@vendor.example לאיפוס.",
                    "This key was already bound to another PC and can't be activated here. Email contact@vendor.example to reset."),
                ["activate.success.title"]  = new Pair("Garvavel הופעל", "Garvavel activated"),
                ["activate.success.body"]   = new Pair(
                    "ההפעלה הצליחה. Garvavel מוכן לשימוש בסרגל הכלים.",
                    "Activation succeeded. Garvavel is ready to use from the ribbon."),
                ["activate.keyHint"]        = new Pair(
                    "VIT-XXXX-XXXX-XXXX", "VIT-XXXX-XXXX-XXXX"),
                // Join-fields placeholders: office name, name, email.
                ["activate.field.office"]      = new Pair("שם המשרד", "Office name"),
                ["activate.field.office.hint"] = new Pair("שם המשרד שלך", "Your office name"),
                ["activate.field.architect"]   = new Pair("השם שלך", "Your name"),
                ["activate.field.architect.hint"] = new Pair("שם פרטי + משפחה",
                                                             "first + last name"),
                ["activate.field.email"]       = new Pair("מייל אישי במשרד", "Office email"),
                ["activate.field.email.hint"]  = new Pair("name@office.co.il", "name@office.co.il"),
                ["activate.err.fields"]        = new Pair(
                    "אנא מלא את שם המשרד, השם והמייל לפני שתפעיל.",
                    "Please fill in the office name, your name, and email before activating."),
                ["activate.err.network"]       = new Pair(
                    "אין חיבור לשרת ההפעלה. בדוק את חיבור האינטרנט ונסה שוב.",
                    "Can't reach the activation server. Check your internet connection and try again."),
                ["activate.err.revoked"]       = new Pair(
                    "המפתח הזה בוטל. צור קשר ל-contact@vendor.example.",
                    "This key has been revoked. Email contact@vendor.example."),

                // ---- Trial ----
                ["trial.title"]            = new Pair("Garvavel — גרסת ניסיון", "Garvavel — Trial"),
                ["trial.left.a"]           = new Pair("נשארו לך ", "You have "),
                ["trial.left.b"]           = new Pair(
                    " שימושים חינם בגרסת הניסיון.", " free uses left in the trial."),
                ["trial.cta.buy"]          = new Pair("רכישת מנוי", "Buy a subscription"),
                ["trial.cta.buy.sub"]      = new Pair(
                    "פתח את אתר Garvavel לפרטי המנוי והרכישה.", "Open the Garvavel site for plans and purchase."),
                ["trial.cta.key"]          = new Pair("הזנת מפתח הפעלה", "Enter activation key"),
                ["trial.cta.key.sub"]      = new Pair(
                    "כבר רכשת מנוי? הזן את המפתח שקיבלת.", "Already subscribed? Enter the key you received."),
                ["trial.cta.continue"]     = new Pair("המשך בגרסת הניסיון", "Continue in trial"),
                ["trial.cta.continue.sub"] = new Pair(
                    "המשך לעבוד עם השימושים שנותרו.", "Keep working with your remaining uses."),
                ["trial.exhausted.title"]  = new Pair("תם הניסיון החינמי", "Free trial ended"),
                ["trial.exhausted.body"]   = new Pair(
                    "ניצלת את כל 10 השימושים החינמיים. לרכישת מנוי, או להזנת מפתח שכבר קיבלת:",
                    "You've used all 10 free uses. Subscribe, or enter a key you already received:"),
                ["license.blocked.title"]  = new Pair("לא הצלחנו לאמת את המנוי", "Couldn't verify your subscription"),
                ["license.blocked.body.expired"] = new Pair(
                    "המנוי לא אומת 14 יום. התחברו לרשת. אם המשרד מאחורי חומת אש, ייתכן שהיא חוסמת את החיבור. המנוי עצמו לא בוטל.",
                    "The subscription was not verified for 14 days. Connect to the network. If the office is behind a firewall it may be blocking the connection. Your subscription itself hasn't been cancelled."),
                ["license.blocked.body.fpMismatch"] = new Pair(
                    "המנוי הופעל על חומרה אחרת. אם החלפת מחשב או שדרגת רכיבים, נפעיל את המושב מחדש עבורך.",
                    "This subscription was activated on different hardware. If you replaced your PC or upgraded components, we'll re-activate the seat for you."),
                ["license.blocked.body.revoked"] = new Pair(
                    "השרת מדווח שהמושב הזה אינו פעיל יותר. אם זו טעות, דווח לנו ונטפל בזה מיד.",
                    "The server reports this seat is no longer active. If that's a mistake, report it and we'll handle it right away."),
                ["license.blocked.body.sigInvalid"] = new Pair(
                    "קובץ האישור במחשב פגום. הזנה מחדש של המפתח בדרך כלל פותרת את זה.",
                    "The approval file on this machine is corrupt. Re-entering your key usually resolves it."),
                ["license.signin.waiting"]    = new Pair(
                    "ממתין לכניסה בדפדפן…", "Waiting for you to sign in in the browser…"),
                ["license.signin.timeout"]    = new Pair(
                    "הכניסה לא הושלמה. אפשר לנסות שוב.", "Sign-in did not complete. You can try again."),
                ["license.signin.portFail"]   = new Pair(
                    "לא הצלחנו לפתוח חיבור מקומי. אפשר להפעיל במפתח ידני (\"הפעלה בלי אינטרנט\").",
                    "We could not open a local connection. You can activate with a manual key (\"Activate without internet\")."),
                ["license.signin.clockSkew"]  = new Pair(
                    "שעון המחשב לא מכוון. כוונו את השעון ונסו שוב.",
                    "This computer's clock is wrong. Set the clock and try again."),
                ["license.signin.failed"]     = new Pair(
                    "הכניסה לא הושלמה. אפשר לנסות שוב.", "Sign-in did not complete. You can try again."),
                ["license.signin.notConfigured"] = new Pair(
                    "הכניסה לחשבון אינה זמינה במחשב הזה: לא הוגדר שרת רישוי.",
                    "Sign-in isn't available on this computer: no licence server is set up."),
                ["license.signin.done"]       = new Pair(
                    "נכנסת לחשבון.", "You are signed in."),
                ["license.signin.cta"]        = new Pair("כניסה לחשבון", "Sign in"),
                ["license.signin.cancel"]     = new Pair("ביטול", "Cancel"),
                ["license.devicelimit.title"] = new Pair(
                    "החשבון כבר פעיל על המספר המרבי של מחשבים",
                    "The account is already on the most computers it may be"),
                ["license.devicelimit.body"]  = new Pair(
                    "כדי להיכנס מהמחשב הזה נחליף את המחשב שלא נראה הכי הרבה זמן: {name}. אפשר להחליף?",
                    "To sign in here we will replace the computer not seen for the longest time: {name}. Replace it?"),
                ["license.devicelimit.yes"]   = new Pair("החלפה", "Replace"),
                ["license.devicelimit.no"]    = new Pair("ביטול", "Cancel"),

                // ---- Offline activation ----
                ["ribbon.offline"]                    = new Pair("הפעלה בלי\nאינטרנט", "Activate\nwithout internet"),
                ["ribbon.offline.tip"]                = new Pair("הפעלה במפתח ידני למחשב שאין לו חיבור לרשת",
                                                                  "Activate with a manual key on a computer with no network"),
                ["license.offline.title"]             = new Pair("הפעלה בלי אינטרנט", "Activate without internet"),
                ["license.offline.step1"]             = new Pair("1. העתיקו את קוד המחשב והדביקו אותו בפורטל, ממחשב שיש לו רשת.",
                                                                  "1. Copy the computer code and paste it in the portal, from a computer that has a network."),
                ["license.offline.step2"]             = new Pair("2. הדביקו כאן את קוד ההפעלה שהפורטל נתן.",
                                                                  "2. Paste here the activation code the portal gave you."),
                ["license.offline.machineCode"]       = new Pair("קוד המחשב", "Computer code"),
                ["license.offline.copy"]              = new Pair("העתקה", "Copy"),
                ["license.offline.copyFail"]          = new Pair("ההעתקה נכשלה. הקוד מסומן: לחצו Ctrl+C כדי להעתיק אותו.",
                                                                  "Copying failed. The code is selected: press Ctrl+C to copy it."),
                ["license.offline.copied"]            = new Pair("הועתק", "Copied"),
                ["license.offline.activate"]          = new Pair("הפעלה", "Activate"),
                ["license.offline.ok"]                = new Pair("ההפעלה הושלמה.", "Activated."),
                ["license.offline.fp_mismatch"]       = new Pair("הקוד הונפק למחשב אחר.", "This code was issued for another computer."),
                ["license.blocked.body.unreadable"]   = new Pair(
                    "קובץ הרישיון לא נקרא (נעול או פגום). סגרו חלונות Revit אחרים ונסו שוב, או התחברו מחדש לחשבון.",
                    "The license file could not be read (locked or damaged). Close other Revit windows and try again, or sign in again."),
                ["license.device.unnamed"]            = new Pair(
                    "מחשב בלי שם (הוותיק בחשבון)", "an unnamed computer (the oldest on the account)"),
                ["license.trial.busy"]                = new Pair(
                    "ספירת הניסיון תפוסה כרגע בחלון אחר. נסו שוב בעוד רגע.",
                    "The trial counter is busy in another window. Try again in a moment."),
                ["license.offline.install_mismatch"]  = new Pair("הנפיקו קוד מחדש לאותו מחשב.",
                                                                  "Issue a new code for this same computer."),
                ["license.offline.truncated"]         = new Pair("הקוד לא הועתק במלואו.",
                                                                  "The code was not copied in full."),
                ["license.offline.malformed"]         = new Pair("זה לא קוד הפעלה. העתיקו אותו שוב מהפורטל.",
                                                                  "This is not an activation code. Copy it again from the portal."),
                ["license.offline.sig_invalid"]       = new Pair("הקוד לא תקין. העתיקו אותו שוב מהפורטל.",
                                                                  "The code is not valid. Copy it again from the portal."),
                // Expiry notices.
                ["license.expiry.soon.title"]         = new Pair("התיקונים ייעצרו בקרוב", "Fixes will pause soon"),
                ["license.expiry.soon.body"]          = new Pair(
                    "בעוד {days} ימים התיקונים ייעצרו, כי Garvavel לא התחבר לאינטרנט כמעט 14 יום. כדי לחדש, פתחו את Revit פעם אחת כשהמחשב מחובר לרשת. השחזור ממשיך לעבוד בכל מקרה.",
                    "In {days} days the fixes will pause, because Garvavel hasn't connected to the internet for almost 14 days. To renew, open Revit once while the computer is online. Restore keeps working either way."),
                ["license.expiry.soon.body.one"]      = new Pair(
                    "מחר התיקונים ייעצרו, כי Garvavel לא התחבר לאינטרנט כמעט 14 יום. כדי לחדש, פתחו את Revit פעם אחת כשהמחשב מחובר לרשת. השחזור ממשיך לעבוד בכל מקרה.",
                    "Tomorrow the fixes will pause, because Garvavel hasn't connected to the internet for almost 14 days. To renew, open Revit once while the computer is online. Restore keeps working either way."),
                ["license.expiry.soon.button"]        = new Pair("הבנתי", "Got it"),
                ["license.expiry.code.title"]         = new Pair("קוד ההפעלה יפוג בקרוב", "The activation code expires soon"),
                ["license.expiry.code.body"]          = new Pair(
                    "קוד ההפעלה של המחשב הזה יפוג ב-{date}. כדי להמשיך לעבוד אחרי התאריך, הנפיקו קוד חדש באזור האישי באתר והדביקו אותו בתוסף.",
                    "This computer's activation code expires on {date}. To keep working after that date, issue a new code in your account on the website and paste it into the plugin."),
                ["license.offlineExpired.title"]      = new Pair("קוד ההפעלה פג", "The activation code expired"),
                ["license.offlineExpired.body"]       = new Pair(
                    "קוד ההפעלה פג ב-{date}. כדי להמשיך, הנפיקו קוד חדש באזור האישי באתר, או חברו את המחשב לרשת והתחברו מתוך התוסף.",
                    "The activation code expired on {date}. To continue, issue a new code in your account on the website, or connect the computer to the network and sign in from the plugin."),
                ["license.offline.expired"]           = new Pair("קוד ההפעלה פג ב-{date}.",
                                                                  "The activation code expired on {date}."),
                ["license.softlanding.signin"]        = new Pair(
                    "החיבור של המחשב הזה לחשבון הסתיים. היכנס שוב לחשבון כדי להמשיך לעבוד. בינתיים עדיין עובדים: שחזור, ביטול פעולה, צפייה, אודות ושפה.",
                    "This computer's connection to your account has ended. Sign in again to keep working. Meanwhile you can still restore, undo, view, open About and change the language."),
                ["license.softlanding.heldElsewhere"] = new Pair(
                    "המשתמש פעיל ב-{name}. להעביר לכאן?",
                    "The account is active on {name}. Move it here?"),
                ["license.softlanding.heldElsewhere.unknown"] = new Pair(
                    "המשתמש פעיל במחשב אחר. להעביר לכאן?",
                    "The account is active on another computer. Move it here?"),
                ["license.softlanding.leaseMoved"]    = new Pair(
                    "המנוי עבר לעבוד במחשב אחר. כאן עדיין עובדים: שחזור, ביטול פעולה, צפייה, אודות ושפה. כדי להמשיך לעבוד כאן, העבר את המנוי לכאן.",
                    "Your subscription moved to work on another computer. Here you can still restore, undo, view, open About and change the language. To keep working here, move it back."),
                ["license.softlanding.seatReleased"]  = new Pair(
                    "המושב הזה שוחרר מהפורטל. כאן עדיין עובדים: שחזור, ביטול פעולה, צפייה, אודות ושפה. כדי לחזור לעבוד, בקש מבעל הצוות להקצות לך מושב.",
                    "This seat was released from the portal. Here you can still restore, undo, view, open About and change the language. To work again, ask the team owner to assign you a seat."),
                ["license.clockRollback"]             = new Pair(
                    "שעון המחשב מוקדם מהזמן האחרון שנראה. כוונו אותו או התחברו לרשת.",
                    "This computer's clock is earlier than the last time seen. Set the clock, or connect to the network."),
                ["license.key.displaced"]             = new Pair(
                    "הרישיון הועבר למחשב אחר. כדי להפעיל כאן, הפעל שוב עם המפתח.",
                    "The license moved to another computer. To use it here, activate again with your key."),
                ["license.key.released"]              = new Pair(
                    "הרישיון שוחרר מהמחשב הזה. כדי להפעיל כאן, הפעל שוב עם המפתח.",
                    "The license was released from this computer. To use it here, activate again with your key."),
                ["license.softlanding.cta.move"]      = new Pair("העבר לכאן", "Move it here"),
                ["license.softlanding.cta.move.sub"]  = new Pair(
                    "המחשב השני יעבור למצב צפייה בלבד.", "The other computer will switch to view only."),
                ["license.softlanding.cta.signin"]    = new Pair("היכנס לחשבון", "Sign in"),
                ["license.softlanding.cta.signin.sub"] = new Pair(
                    "ייפתח הדפדפן.", "Your browser will open."),
                // Blocked dialog
                ["license.blocked.cta.retry"]         = new Pair("נסה שוב", "Try again"),
                ["license.blocked.cta.retry.sub"]     = new Pair(
                    "בדוק מול השרת שוב, כעת.", "Check against the server again, now."),
                ["license.blocked.cta.report"]        = new Pair("דווח לנו על הבעיה", "Report the problem to us"),
                ["license.blocked.cta.report.sub"]    = new Pair(
                    "נקבל התראה מיידית ונחזור אליך.", "We get an immediate alert and will get back to you."),
                ["license.blocked.retry.failed"]      = new Pair(
                    "עדיין לא הצלחנו לאמת את המנוי מול השרת.", "We still couldn't verify the subscription against the server."),
                ["license.blocked.retry.ok"]          = new Pair(
                    "המנוי אומת — אפשר להמשיך לעבוד.", "Subscription verified — you can keep working."),
                // Problem report
                ["license.report.title"]              = new Pair("דיווח על בעיית רישוי", "Report a licensing problem"),
                ["license.report.heading"]            = new Pair("מה קרה?", "What happened?"),
                ["license.report.intro"]              = new Pair(
                    "בחר את המשפט שהכי מתאר את המצב. הדיווח מגיע אלינו מסומן כדחוף.",
                    "Pick the line that best describes your situation. The report reaches us flagged as urgent."),
                ["license.report.cause.blocked"]      = new Pair(
                    "יש לי מנוי בתוקף, ואני חסום מלעבוד", "I have an active subscription, and I'm blocked from working"),
                ["license.report.cause.keyRejected"]  = new Pair(
                    "הזנתי את מפתח ההפעלה והוא לא התקבל", "I entered my activation key and it wasn't accepted"),
                ["license.report.cause.machineChanged"] = new Pair(
                    "החלפתי מחשב או שדרגתי חומרה", "I replaced my PC or upgraded hardware"),
                ["license.report.cause.network"]      = new Pair(
                    "אין במשרד חיבור אינטרנט יציב לשרת", "The office has no stable internet connection to the server"),
                ["license.report.cause.other"]        = new Pair("אחר", "Other"),
                ["license.report.otherLabel"]         = new Pair("פרט במילים שלך", "Describe it in your own words"),
                ["license.report.emailLabel"]         = new Pair("אימייל לחזרה (לא חובה)", "Email for our reply (optional)"),
                ["license.report.err.noCause"]        = new Pair("בחר אחת מהאפשרויות.", "Choose one of the options."),
                ["license.report.err.noText"]         = new Pair("כתוב מה קרה כדי שנוכל לעזור.", "Write what happened so we can help."),
                ["license.report.send"]               = new Pair("שלח דיווח", "Send report"),
                ["license.report.sent"]               = new Pair(
                    "הדיווח נשלח וסומן אצלנו כדחוף. נחזור אליך בהקדם.", "Your report was sent and flagged urgent on our side. We'll get back to you shortly."),
                ["license.report.failed"]             = new Pair(
                    "לא הצלחנו לשלוח את הדיווח מהמחשב הזה. אפשר לכתוב לנו ישירות: ", "We couldn't send the report from this machine. You can write to us directly: "),

                // ---- Fix text ----
                ["common.noActiveDoc"]                 = new Pair("אין מסמך פעיל.", "No active document."),
                ["fix.title.short"]                    = new Pair("תקן טקסט", "Fix Text"),
                ["fix.noLinks"]                        = new Pair(
                    "לא נמצאו קישורי DWG/DXF נגישים במודל.\nודא שהקישורים טעונים תחת Manage › Manage Links › CAD Formats.",
                    "No accessible DWG/DXF links found in the model.\nMake sure the links are loaded under Manage › Manage Links › CAD Formats."),
                ["fix.toast.fixed.prefix"]             = new Pair("תוקנו ", "Fixed "),
                ["fix.toast.fixed.mid"]                = new Pair(" קישורים · נטענו מחדש ", " links · reloaded "),
                ["fix.toast.none"]                     = new Pair("לא נדרש תיקון בקישורים שנבחרו", "No fix was needed for the selected links"),
                ["fix.backup.note"]                    = new Pair(
                    "נוצר גיבוי לקובץ המקור", "A backup of the original file was created"),
                ["fix.toast.skippedFixed.prefix"]      = new Pair("דולגו ", "Skipped "),
                ["fix.toast.skippedFixed.suffix"]      = new Pair(
                    " קבצים — כבר תוקנו בעבר. לתיקון מחדש: 'שחזר טקסט' ואז 'תקן טקסט'.",
                    " file(s) — already fixed. To fix again: 'Restore Text' then 'Fix Text'."),
                ["fix.result.fixed.prefix"]            = new Pair("תוקנו: ", "Fixed: "),
                ["fix.result.failed.prefix"]           = new Pair("נכשלו בתיקון: ", "Failed to fix: "),
                ["fix.result.reloadFail.prefix"]       = new Pair("טעינה מחדש נכשלה: ", "Reload failed: "),
                ["fix.result.reloadFail.suffix"]       = new Pair(
                    " (יוטענו אוטומטית בפתיחה הבאה של המודל)", " (will reload automatically next time the model opens)"),
                ["fix.result.fontmapWarn.prefix"]      = new Pair(
                    "אזהרה: כתיבת fontmap נכשלה — ", "Warning: writing the fontmap failed — "),
                ["fix.result.fontmapWarn.suffix"]      = new Pair(
                    ". הטקסט תוקן בכל זאת; ייתכן שתידרש סגירת Revit ופתיחה מחדש.",
                    ". The text was fixed anyway; you may need to close and reopen Revit."),
                ["fix.result.warnings"]                = new Pair("התיקון הסתיים עם אזהרות", "Finished with warnings"),
                ["fix.result.partial"]                 = new Pair("התיקון הסתיים חלקית", "Partially finished"),
                ["fix.err.shxArchive.prefix"]          = new Pair("  ⚠ ארכוב SHX נכשל ב-", "  ⚠ SHX archive failed for "),
                ["fix.err.shxArchive.suffix"]          = new Pair(" קבצים (התיקון עדיין יוחל)", " files (the fix will still be applied)"),
                ["reverse.dwg.noEngine"]               = new Pair(
                    "יש {0} קישורי DWG בינארי, אבל מנוע ה-DWG של Garvavel לא נמצא בהתקנה. התקן מחדש את Garvavel כדי לאפשר תיקון DWG אוטומטי.",
                    "There are {0} binary DWG links, but the Garvavel DWG engine is missing from this installation. Reinstall Garvavel to enable automatic DWG fixing."),
                ["fix.err.noAutocad"]                  = new Pair(
                    "נדרש AutoCAD מותקן לתיקון טקסט (DWG TrueView אינו מספיק). ניתן להמשיך עם DXF בלבד.",
                    "An installed AutoCAD is required to fix text (DWG TrueView is not enough). You can continue with DXF only."),
                ["fix.err.noAccore.suffix"]            = new Pair(
                    ": מנוע ה-DWG של Garvavel לא נמצא בהתקנה ואין AutoCAD במחשב — אי אפשר לתקן DWG. התקן מחדש את Garvavel, או המשך עם DXF בלבד.",
                    ": the Garvavel DWG engine is missing from this installation and AutoCAD is not installed — DWG cannot be fixed. Reinstall Garvavel, or continue with DXF only."),
                ["fix.err.accoreFailed"]               = new Pair(
                    "נמצא AutoCAD במחשב, אך לא הצליח לפעול. נדרש AutoCAD מלא ותקין (לא AutoCAD LT ולא DWG TrueView), או נתיב תקין בהגדרות. נמצא ב:",
                    "An AutoCAD was found on this computer but could not run. A full, working AutoCAD is required (not AutoCAD LT or DWG TrueView), or set a valid path in Settings. Found at:"),
                ["fix.link.requirements"]              = new Pair("לפרטים באתר", "Details on the site"),
                ["fix.report.prefill"]                 = new Pair("תיקון טקסט נכשל", "Fix text failed"),
                ["fix.err.fileGeneric"]                = new Pair(": לא ניתן היה לתקן", ": could not be fixed"),
                ["fix.err.engineRefused"]              = new Pair(
                    ": מנוע ה-DWG של Garvavel לא יכול לערוך את הקובץ הזה בבטחה, ואין AutoCAD במחשב. הקובץ לא שונה. התקן AutoCAD מלא או עבוד עם קובץ DXF",
                    ": the Garvavel DWG engine cannot edit this file safely and there is no AutoCAD on this computer. The file was not changed. Install a full AutoCAD or work with a DXF file"),
                ["fix.err.engineFailed"]               = new Pair(
                    ": מנוע ה-DWG של Garvavel לא הצליח לטפל בקובץ, ואין AutoCAD במחשב שינסה דרך אחרת. הקובץ לא שונה. נסה שוב, ואם זה חוזר שלח דיווח תקלה",
                    ": the Garvavel DWG engine could not process the file and there is no AutoCAD on this computer to try another way. The file was not changed. Try again, and if it repeats send a problem report"),
                ["fix.err.notLicensed"]                = new Pair(
                    ": תם הניסיון החינמי או שלא ניתן לאמת את המנוי, ולכן הקובץ לא שונה. לרכישת מנוי או להתחברות מחדש לחשבון פתחו את הגדרות Garvavel",
                    ": the free trial has ended or the subscription could not be verified, so the file was not changed. To subscribe or sign in again, open the Garvavel settings"),
                ["fix.err.fileLocked"]                 = new Pair(
                    ": הקובץ פתוח בתוכנה אחרת (כמו AutoCAD) — סגור אותו ונסה שוב",
                    ": the file is open in another program (e.g. AutoCAD) — close it and try again"),
                ["fix.err.fileReadOnly"]               = new Pair(
                    ": הקובץ מוגדר לקריאה בלבד, או שאין הרשאת כתיבה לקובץ או לתיקייה שלו. הקובץ לא שונה. בטל את 'קריאה בלבד' במאפייני הקובץ או בקש הרשאת כתיבה, ונסה שוב",
                    ": the file is read-only, or there is no write permission for the file or its folder. The file was not changed. Clear 'Read-only' in the file's properties or get write access, then try again"),
                ["fix.err.fileNoAccess"]               = new Pair(
                    ": אין לך הרשאה לפתוח את הקובץ. הקובץ לא שונה. בקש הרשאת קריאה וכתיבה לקובץ, ונסה שוב",
                    ": you do not have permission to open the file. The file was not changed. Get read and write access to the file, then try again"),

                // ---- Report issue ----
                ["ribbon.reportIssue"]      = new Pair("דיווח\nתקלה", "Report\nIssue"),
                ["ribbon.reportIssue.tip"]  = new Pair(
                    "שלח דיווח תקלה ישירות ל-Garvavel — טקסט חופשי, ואפשר לצרף מידע טכני שיעזור לנו לאתר את הבעיה.",
                    "Send a bug report straight to Garvavel — free text, with an option to attach technical info that helps us find the problem."),
                ["report.title"]            = new Pair("דיווח תקלה", "Report Issue"),
                ["report.preview.heading"]  = new Pair(
                    "זה בדיוק מה שיישלח. פרטים מזהים הוסתרו ([redacted]). לשלוח?",
                    "This is exactly what will be sent. Identifying details were hidden ([redacted]). Send it?"),
                ["report.preview.send"]     = new Pair("שלח", "Send"),
                ["report.heading"]          = new Pair("דיווח תקלה", "Report an issue"),
                ["report.intro"]            = new Pair(
                    "מצאת תקלה? כתוב לנו והדיווח יישלח ישירות אלינו.",
                    "Found a problem? Write to us and the report goes straight to our team."),
                ["report.messageLabel"]     = new Pair("מה קרה?", "What happened?"),
                ["report.err.emptyMessage"] = new Pair(
                    "נא לתאר את התקלה לפני השליחה.", "Please describe the issue before sending."),
                ["report.nameLabel"]        = new Pair("שם (אופציונלי)", "Name (optional)"),
                ["report.emailLabel"]       = new Pair("מייל (אופציונלי)", "Email (optional)"),
                ["report.attachDiagnostics"]         = new Pair(
                    "צרף יומן אבחון מנוקה (גרסה + שורות יומן אחרונות)",
                    "Attach a scrubbed diagnostic log (version + recent log lines)"),
                ["report.attachDiagnostics.explain"] = new Pair(
                    "כולל: גרסה, שנת Revit, שפה, מסלול רישוי, מזהה סשן, וכ-400 השורות האחרונות מיומן " +
                    "האבחון המקומי. לפני השליחה היומן עובר ניקוי אוטומטי של נתיבים, שמות קבצים ופרויקטים, " +
                    "כתובות מייל ושמות בעברית, ואתה רואה בדיוק מה יישלח ויכול לבטל. לא כולל את תוכן השרטוטים.",
                    "Includes: version, Revit year, language, license plan, a session id, and the " +
                    "last ~400 lines of the local diagnostic log. Before sending, the log is " +
                    "automatically scrubbed of paths, file and project names, e-mail addresses and " +
                    "Hebrew text, and you see exactly what will be sent and can cancel. It does not " +
                    "include drawing content."),
                ["report.contactPrefix"]    = new Pair(
                    "אפשר גם לכתוב לנו ישירות: ", "You can also write to us directly: "),
                ["report.send"]             = new Pair("שלח דיווח", "Send report"),
                ["report.toast.sent"]       = new Pair("הדיווח נשלח — תודה!", "Report sent — thank you!"),
                ["report.fallback.title"]   = new Pair(
                    "לא הצלחנו לשלוח אוטומטית", "Couldn't send automatically"),
                ["report.fallback.copied"]  = new Pair(
                    "העתקנו את הדיווח ללוח (Clipboard) — אפשר להדביק אותו במייל חדש.",
                    "We copied the report to your clipboard — you can paste it into a new email."),
                ["report.fallback.copyFailed"] = new Pair(
                    "גם ההעתקה ללוח נכשלה. אפשר להעתיק ידנית את מה שכתבת ולשלוח אלינו במייל.",
                    "Copying to the clipboard also failed. You can copy what you wrote by hand and email it to us."),
                ["report.err.notConfigured"]= new Pair(
                    "השליחה האוטומטית אינה זמינה כרגע במחשב הזה.",
                    "Automatic sending isn't available on this machine right now."),
                ["report.err.badKey"]       = new Pair(
                    "השרת דחה את הבקשה (מפתח לא תקין).", "The server rejected the request (invalid key)."),
                ["report.err.validation"]   = new Pair(
                    "השרת דחה את תוכן הדיווח.", "The server rejected the report's contents."),
                ["report.err.network"]      = new Pair(
                    "אין חיבור לשרת כרגע.", "Can't reach the server right now."),

                // ---- Restore original ----
                ["restore.title.short"]              = new Pair("חזור למקור", "Restore Original"),
                ["restore.none"]                     = new Pair("אין קישורים לשחזור.", "No links to restore."),
                ["restore.err.noBackup.suffix"]      = new Pair(": לא נמצא קובץ גיבוי", ": no backup file found"),
                ["restore.toast.both.prefix"]        = new Pair("שוחזרו ", "Restored "),
                ["restore.toast.both.mid"]           = new Pair(" קישורים · הוחזרו ", " links · restored "),
                ["restore.toast.both.suffix"]        = new Pair(" קבצי SHX", " SHX files"),
                ["restore.toast.links.prefix"]       = new Pair("שוחזרו ", "Restored "),
                ["restore.toast.links.suffix"]       = new Pair(" קישורים", " links"),
                ["restore.result.restored.prefix"]   = new Pair("שוחזרו: ", "Restored: "),
                ["restore.result.failed.prefix"]     = new Pair("נכשלו: ", "Failed: "),
                ["restore.result.reloadFail.prefix"] = new Pair("טעינה מחדש נכשלה: ", "Reload failed: "),
                ["restore.result.warnings"]          = new Pair("השחזור הסתיים עם אזהרות", "Restore finished with warnings"),
                ["restore.result.partial"]           = new Pair("השחזור הסתיים חלקית", "Restore partially finished"),
            };

        /// <summary>The app's interface direction. Hebrew is RTL, English
        /// is LTR, so a single Lang flag drives both the strings and the
        /// flow direction.</summary>
        public static bool IsRtl { get { return Lang != "en"; } }

        /// <summary>Set the interface language by application code
        /// ("he" or "en"). Anything unrecognised falls back to Hebrew.</summary>
        public static void Set(string lang)
        {
            // Any input other than "en" leaves the flag at "he", after trimming and a
            // culture-invariant lower-casing, and that includes null, an empty string and other
            // codes. So `Set(" EN ")` gives "en", while `Set("en-US")`, `Set("fr")` and
            // `Set(null)` all give "he". Because `Lang` can only ever hold these two values,
            // `IsRtl`, `OtherLang`, `ToggleLabel` and `T` never meet a third language. The null
            // check comes first so that `Trim` is never called on null. Calling `Set` with the
            // current value is harmless, since it just writes the same value again.
            Lang = lang != null && lang.Trim().ToLowerInvariant() == "en" ? "en" : "he";
        }

        /// <summary>The language the toggle switches to.</summary>
        public static string OtherLang
        {
            // Simply flips the two values that `Set` allows. Passing the result back to `Set`
            // toggles the language, so two toggles in a row return to where you started: "he"
            // becomes "en", then "he" again.
            get { return Lang == "en" ? "he" : "en"; }
        }

        /// <summary>What the toggle button shows: the name of the OTHER
        /// language, so pressing it always points at where it leads.</summary>
        public static string ToggleLabel
        {
            // Reads the same flag as `OtherLang`, so the label always names the language a toggle
            // would switch to. In English mode it shows a short Hebrew label; in Hebrew mode it
            // shows "EN". These two strings are fixed here rather than looked up through `T`, so
            // the button reads the same whichever language is active.
            get { return Lang == "en" ? "עב" : "EN"; }
        }

        /// <summary>Return the localized string for <paramref name="key"/>,
        /// falling back to the key itself if it is missing from every
        /// catalog so a missing translation is never a blank cell.</summary>
        public static string T(string key)
        {
            // The result comes from at most two lookups, made in a fixed order, with nothing
            // cached between calls. For example, with `Lang` set to "en", `T("common.ok")` finds
            // its pair and returns "OK" without ever reaching the catalog. With `Lang` set to
            // "he`, `T("settings.update.available")` returns the Hebrew text with "{0}" still in
            // it, ready for the caller's `string.Format`.
            Pair pair;
            // The hand-tuned table is checked first, so an entry here overrides the same key in
            // SolrivelPluginStrings. An entry whose text is empty is still returned as empty and does
            // not fall back. A null key makes Dictionary.TryGetValue throw ArgumentNullException
            // before any fallback is reached.
            if (Table.TryGetValue(key, out pair))
                return Lang == "en" ? pair.En : pair.He;

            // Not hand-translated: take it from the extracted catalog.
            string solrivel = SolrivelPluginStrings.Find(key, Lang == "en");
            // The catalog is told which language is wanted through a bool that is true only when
            // `Lang` is "en". If the catalog returns null, the key itself is returned. For
            // example, with `Lang` set to "he", a key found in neither place, such as "x.y", comes
            // back as "x.y". That makes a missing translation show up as a readable key on screen
            // instead of a blank.
            return solrivel ?? key;
        }
    }
}

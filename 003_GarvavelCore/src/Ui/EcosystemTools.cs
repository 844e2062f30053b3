using System;
using Garvavel.Core.Licensing.SignIn;

namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Web destinations and sign-in provider slots offered by the native shells' ecosystem menu.
    /// Pure policy: a slot index in, the provider name the shell then uses.
    /// </summary>
    public static class EcosystemTools
    {
        public const string SolrivelUrl = "https://portal.example/hub";
        public const string OfficeUrl = "https://portal.example/forum";

        /// <summary>
        /// Returns null for any index outside the provider list, including negatives, so the shell
        /// never indexes past the array.
        /// </summary>
        public static string ProviderAt(int index)
        {
            if (index < 0 || index >= BrowserSignIn.Providers.Length) return null;
            return BrowserSignIn.Providers[index];
        }
    }
}
namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Pure gate for the native Acrylic window glass. From the four managed inputs it decides whether the
    /// glass should be ON and, if not, why. Per-window and transient — never a persisted preference, so a
    /// remote/RDP session just renders the existing opaque chrome.
    /// </summary>
    public static class GlassPolicy
    {
        /// <summary>Returns ON unless the kill-switch, a remote session, or either system visual effect says no; <paramref name="reason"/> names the first constraint that applied.</summary>
        public static bool Enabled(bool killSwitch, bool remoteSession, bool transparencyOff, bool highContrast, out string reason)
        {
            // Checks run in priority order; the first failing input names the reason, so a
            // kill-switch wins over a remote session even when both hold.
            if (killSwitch)    { reason = "GARVAVEL_NO_GLASS=1";          return false; }
            if (remoteSession) { reason = "remote session";               return false; }
            if (transparencyOff){ reason = "Transparency effects are off"; return false; }
            if (highContrast)  { reason = "High Contrast";                return false; }
            reason = "ok";
            return true;
        }

        /// <summary>Freshness of the cached backdrop blur in milliseconds: a hit saves a per-pixel blur,
        /// the timeout bounds how stale a snapshot grows. Elapsed time is measured as a forward tick
        /// difference, so the int32 Environment.TickCount wrap does not break the comparison.</summary>
        public static bool CacheFresh(bool hasCache, int cachedAtTick, int nowTick, int maxAgeMs = 1000)
        {
            if (!hasCache) return false;
            // Unchecked subtraction wraps with the counter: a cache stamped at int.MaxValue - 100
            // and read at int.MinValue + 100 gives 201 ms, not a huge negative.
            int elapsed = unchecked(nowTick - cachedAtTick);
            // A negative elapsed (clock read before the stamp) counts as stale, as does exactly
            // maxAgeMs.
            return elapsed >= 0 && elapsed < maxAgeMs;
        }
    }
}
namespace Garvavel.Core.Ui
{
    /// <summary>Which WPF button Enter should invoke, per dialog shape.</summary>
    public static class DialogKeys
    {
        /// <summary>
        /// True when Enter may default to the dialog's only primary button: there is one, no secondary
        /// button, and no links — focus inside a link already activates it, so Enter need not double-fire.
        /// </summary>
        public static bool EnterTakesPrimary(bool hasPrimaryButton, bool hasSecondaryButton, int links, bool hasPrimaryLink)
        {
            // Any link, counted or primary, disables the Enter default, as does a second button.
            return hasPrimaryButton && !hasSecondaryButton && links == 0 && !hasPrimaryLink;
        }
    }
}
namespace Garvavel.Core.Ui
{
    /// <summary>
    /// Pure placement for the Acrylic glass window: the DWM blur reads the desktop *behind the window's own
    /// HWND*, so the backdrop is only honest where the backing pixels really are the desktop — otherwise the
    /// glass card carries another monitor's backdrop and shows a seam at the boundary.
    /// </summary>
    public static class GlassPlacement
    {
        /// <summary>Rows of header that must lie on a work area so the window can still be grabbed.</summary>
        public const int HeaderKeepPx = 48;
        /// <summary>Minimum header width (capped at the window width) that must lie on work areas.</summary>
        public const int HeaderReachPx = 160;
        /// <summary>Close-button band used to verify header reachability.</summary>
        public const int CloseReachPx = 64;

        /// <summary>
        /// Offset, in DIP, of the monitor origin relative to the window, for aligning glass content with the
        /// desktop behind it. Fails when the monitor's scale differs from the window's.
        /// </summary>
        public static bool TryOffset(
            int windowLeftPx,
            int windowTopPx,
            int monitorLeftPx,
            int monitorTopPx,
            double monitorScale,
            double wpfScale,
            out double offsetXDip,
            out double offsetYDip)
        {
            offsetXDip = 0;
            offsetYDip = 0;
            // A 0.01 tolerance absorbs rounding in reported scales; a real mismatch (1.25 vs 1.5)
            // leaves the offsets at zero and returns false.
            if (wpfScale <= 0 || monitorScale <= 0 || Math.Abs(monitorScale - wpfScale) > 0.01)
                return false;
            // Negated so content shifts back by the window's distance from the monitor origin: a
            // window 300 px right of the monitor at scale 1.5 gives -200 DIP.
            offsetXDip = -(windowLeftPx - monitorLeftPx) / wpfScale;
            offsetYDip = -(windowTopPx - monitorTopPx) / wpfScale;
            return true;
        }

        /// <summary>
        /// Ratio between a photo's physical pixels and the same area as the OS *reports* it. Anything that does
        /// not look like one uniform scale — the axis ratio outside half to four times, or the two axes
        /// disagreeing by more than 5 % — is not that conversion, so it is reported as 1.0 and nothing
        /// downstream moves.
        /// </summary>
        public static double PhotoScale(int physicalWidth, int physicalHeight, int reportedWidth, int reportedHeight)
        {
            if (physicalWidth <= 0 || physicalHeight <= 0 || reportedWidth <= 0 || reportedHeight <= 0) return 1;
            double xRatio = (double)physicalWidth / reportedWidth;
            double yRatio = (double)physicalHeight / reportedHeight;
            // Axes must agree within 5% of the larger ratio: 2.0 and 1.92 pass, 2.0 and 1.8 fall
            // back to 1.
            if (Math.Abs(xRatio - yRatio) > 0.05 * Math.Max(xRatio, yRatio)) return 1;
            // Only the x ratio is returned once the axes agree; a ratio below 0.5 or above 4 is
            // treated as no scaling.
            return xRatio >= 0.5 && xRatio <= 4 ? xRatio : 1;
        }

        /// <summary>
        /// Windows 11 rounds window corners; build 22000 is the floor used for that.
        /// </summary>
        public static bool RoundedWindows(int osBuild) => osBuild >= 22000;

        /// <summary>
        /// Clamps a px-space window quad (origin + size) fully inside the work area whenever it fits. A quad wider than the
        /// work area is placed so it covers the work area edge to edge; a taller one keeps at least <see cref="HeaderKeepPx"/>
        /// header rows inside the work area.
        /// </summary>
        public static void ClampToWorkArea(
            int left, int top, int width, int height,
            int workLeft, int workTop, int workRight, int workBottom,
            out int newLeft, out int newTop)
        {
            newLeft = ClampAxis(left, width, workLeft, workRight, vertical: false);
            newTop = ClampAxis(top, height, workTop, workBottom, vertical: true);
        }

        /// <summary>
        /// ClampToWorkArea measured against several monitors' work areas rather than one rectangle. The window is first
        /// clamped into the bounding box of all work areas; if its header is then reachable (see <see cref="HeaderReachable"/>)
        /// that position is kept, so a window straddling a bezel between two monitors isn't yanked onto one. Otherwise it is
        /// clamped into each work area separately and the position with the least displacement from the requested
        /// (left, top) wins — a gap between monitors must not count as usable space.
        /// </summary>
        public static void ClampToDesktop(
            int left, int top, int width, int height,
            System.Collections.Generic.IReadOnlyList<PxRect> work,
            out int newLeft, out int newTop,
            bool closeAtLeft = false)
        {
            newLeft = left;
            newTop = top;
            // An empty work list or empty window leaves the requested position untouched.
            if (work == null || work.Count == 0 || width <= 0 || height <= 0) return;

            int minLeft = int.MaxValue, minTop = int.MaxValue, maxRight = int.MinValue, maxBottom = int.MinValue;
            foreach (var wa in work)
            {
                minLeft = Math.Min(minLeft, wa.L);
                minTop = Math.Min(minTop, wa.T);
                maxRight = Math.Max(maxRight, wa.R);
                maxBottom = Math.Max(maxBottom, wa.B);
            }
            // The bounding box can include gaps between monitors, so the header check below
            // decides whether this position is usable.
            ClampToWorkArea(left, top, width, height, minLeft, minTop, maxRight, maxBottom, out int cx, out int cy);
            if (HeaderReachable(cx, cy, width, height, work, closeAtLeft))
            {
                newLeft = cx; newTop = cy;
                return;
            }
            // Squared distance in long, so two int deltas of up to about 46k px each cannot
            // overflow while compared.
            long bestD = long.MaxValue;
            foreach (var wa in work)
            {
                ClampToWorkArea(left, top, width, height, wa.L, wa.T, wa.R, wa.B, out int cl, out int ct);
                long dx = cl - left, dy = ct - top;
                long d = dx * dx + dy * dy;
                // Strictly less keeps the first work area on a tie, so list order breaks ties.
                if (d < bestD) { bestD = d; newLeft = cl; newTop = ct; }
            }
        }

        /// <summary>
        /// Whether a px-space window quad keeps its header band on the work areas: within the top
        /// <see cref="HeaderKeepPx"/> rows, at least <see cref="HeaderReachPx"/> px (capped at the window width) must be
        /// covered, and so must the close-button band of <see cref="CloseReachPx"/> px at the right edge, or at the left edge
        /// when <paramref name="closeAtLeft"/> is set. Pure geometry, no screen dependency.
        /// </summary>
        public static bool HeaderReachable(
            int left, int top, int width, int height,
            System.Collections.Generic.IReadOnlyList<PxRect> work,
            bool closeAtLeft = false)
        {
            // A window shorter than HeaderKeepPx is checked over its full height.
            int rows = Math.Min(HeaderKeepPx, height);
            if (rows <= 0 || width <= 0) return false;
            // Coverage is summed per work area, so overlapping work areas can count the same
            // pixels twice.
            if (CoveredWidth(left, left + width, top, rows, work) < Math.Min(width, HeaderReachPx)) return false;
            int cw = Math.Min(width, CloseReachPx);
            return closeAtLeft
                ? CoveredWidth(left, left + cw, top, rows, work) >= cw
                : CoveredWidth(left + width - cw, left + width, top, rows, work) >= cw;
        }

        /// <summary>Px width of the band rows [top, top+rows) of an x-range that lies inside at least one work area.</summary>
        private static long CoveredWidth(int x0, int x1, int top, int rows, System.Collections.Generic.IReadOnlyList<PxRect> work)
        {
            long covered = 0;
            foreach (var r in work)
            {
                // Horizontal overlap of the band with this rect; zero or negative means no
                // overlap.
                long w = Math.Min(x1, r.R) - Math.Max(x0, r.L);
                long h = Math.Min(top + rows, r.B) - Math.Max(top, r.T);
                // A rect counts only if it spans every header row; a band split vertically across
                // two monitors is not covered by either.
                if (w > 0 && h >= rows) covered += w;
            }
            return covered;
        }

        /// <summary>Lets a caller read/construct rects without pulling System.Windows.</summary>
        public readonly struct PxRect
        {
            public readonly int L, T, R, B;
            public PxRect(int l, int t, int r, int b) { L = l; T = t; R = r; B = b; }
        }

        /// <summary>
        /// Backdrop blur radius in physical px for the native DWM kernel: the DIP radius times the window's DPI scale
        /// times <paramref name="photoScale"/>, the ratio between physical and OS-reported pixels. Non-positive scales
        /// count as 1.
        /// </summary>
        public static double BlurRadiusPx(double radiusDip, double windowDpiScale, double photoScale)
        {
            if (windowDpiScale <= 0) windowDpiScale = 1;
            if (photoScale <= 0) photoScale = 1;
            return radiusDip * windowDpiScale * photoScale;
        }

        private static int ClampAxis(int pos, int size, int min, int max, bool vertical)
        {
            // Degenerate work area or empty window: leave the position alone.
            if (max < min || size == 0) return pos;
            int minStart;
            int maxStart;
            // Equal size also takes this branch, where for a horizontal axis minStart and maxStart
            // both become min.
            if (size >= max - min)
            {
                if (vertical)
                {
                    // Keep at least HeaderKeepPx header rows inside the work area.
                    minStart = min;
                    // For a window taller than the work area, its top may go as low as
                    // HeaderKeepPx above the bottom; Math.Max keeps maxStart from falling above
                    // min when the area is shorter than that.
                    maxStart = Math.Max(min, max - HeaderKeepPx);
                }
                else
                {
                    // Wider than the work area: the window covers it edge to edge.
                    minStart = max - size;
                    maxStart = min;
                }
            }
            else
            {
                minStart = min;
                maxStart = max - size;
            }
            if (pos < minStart) return minStart;
            if (pos > maxStart) return maxStart;
            return pos;
        }

        /// <summary>Px-space origin for a window in the bottom-right corner of one work area: the right edge sits marginRight px from the work-area right edge and the bottom edge marginBottom px from the work-area bottom, never left of or above the work area.</summary>
        public static void BottomRightCorner(
            int workLeft, int workTop, int workRight, int workBottom,
            int width, int height, int marginRight, int marginBottom,
            out int left, out int top)
        {
            // When width plus margin exceeds the work area, the left edge is pinned to workLeft
            // instead and the window overflows to the right.
            left = Math.Max(workLeft, workRight - width - marginRight);
            top = Math.Max(workTop, workBottom - height - marginBottom);
        }

        /// <summary>DIP cap for MaxHeight: work-area height in DIP minus a margin, never below 300.</summary>
        public static double MaxWindowHeightDip(int workHeightPx, double scale, double marginDip)
        {
            if (scale <= 0) scale = 1;
            // Example: 2160 px at scale 1.5 minus 40 DIP gives 1400; a tiny work area still yields
            // 300.
            return Math.Max(300, workHeightPx / scale - marginDip);
        }

        /// <summary>
        /// Monitor-relative MaximizedBounds origin/size: the work area translated into coordinates relative to its
        /// monitor's origin, so MaximizedBounds matches the work area on primary and extended monitors alike.
        /// </summary>
        public static void MaximizedBounds(
            int monitorLeft, int monitorTop,
            int workLeft, int workTop, int workRight, int workBottom,
            out int posX, out int posY, out int width, out int height)
        {
            // Relative to the monitor origin: a monitor at x=1920 with work area from 1920 gives
            // posX 0.
            posX = workLeft - monitorLeft;
            posY = workTop - monitorTop;
            width = workRight - workLeft;
            height = workBottom - workTop;
        }
    }
}

using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaVisual = System.Windows.Media.Visual;
using Media3DVisual = System.Windows.Media.Media3D.Visual3D;

namespace Garvavel.Revit2024.UI
{
    /// <summary>Lets a window be dragged with the left button from any non-interactive part of its
    /// client area, while it is in the normal (not maximized or minimized) state.</summary>
    internal static class WindowDrag
    {
        /// <summary>
        /// Attached opt-out: set NoDrag on any element to keep mouse-downs inside it from starting
        /// a window drag, even if it is not one of the control types checked below.
        /// </summary>
        public static readonly DependencyProperty NoDragProperty =
            DependencyProperty.RegisterAttached("NoDrag", typeof(bool), typeof(WindowDrag),
                new PropertyMetadata(false));
        public static void SetNoDrag(DependencyObject o, bool value) => o.SetValue(NoDragProperty, value);
        public static bool GetNoDrag(DependencyObject o) => (bool)o.GetValue(NoDragProperty);

        public static void Attach(Window win)
        {
            // Preview (tunnelling) event, so the check runs before child controls handle the click
            // and mark it handled.
            win.PreviewMouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed || win.WindowState != WindowState.Normal) return;
                // OriginalSource is the innermost element hit, so the walk up covers text and
                // borders inside controls too.
                if (IsInteractive(e.OriginalSource as DependencyObject, win)) return;
                // DragMove throws when the left button is no longer down; the exception is
                // swallowed so a quick click simply does nothing.
                try { win.DragMove(); } catch { /* button already released: no drag */ }
            };
        }

        /// <summary>True when the source, or one of its ancestors below root, is an interactive control
        /// or carries the NoDrag opt-out.</summary>
        internal static bool IsInteractive(DependencyObject source, DependencyObject root)
        {
            // Stops at root so the window itself never counts as interactive; a null source (not a
            // DependencyObject) means draggable.
            for (var cur = source; cur != null && cur != root; cur = Parent(cur))
            {
                if (GetNoDrag(cur)) return true;
                // Selector and RangeBase cover list boxes, combo boxes, tab controls, sliders and
                // scroll bars by their base types.
                if (cur is ButtonBase || cur is TextBoxBase || cur is PasswordBox || cur is Selector
                    || cur is ListBoxItem || cur is ComboBoxItem || cur is ScrollBar || cur is Thumb
                    || cur is RangeBase || cur is Hyperlink) return true;
            }
            return false;
        }

        // VisualTreeHelper.GetParent accepts only Visual and Visual3D; anything else (content elements
        // such as Hyperlink) walks the logical tree instead.
        private static DependencyObject? Parent(DependencyObject d)
        {
            if (d is MediaVisual || d is Media3DVisual)
            {
                // A visual with no visual parent (for example a popup's root) falls back to the
                // logical parent below.
                var v = VisualTreeHelper.GetParent(d);
                if (v != null) return v;
            }
            return LogicalTreeHelper.GetParent(d);
        }
    }
}

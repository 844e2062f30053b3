/*
 * Builds WPF styles for scrollbars, checkboxes, radio buttons and combo boxes, plus a keyed
 * focus-ring style. It does this by concatenating XAML text with colours read from VitTheme and
 * parsing that text with XamlReader. For caches one parsed dictionary in a static field, so every
 * caller shares the same instance. Build is the only place the XAML is assembled. The keyed
 * VitFocus style is written before the styles that name it through StaticResource, because static
 * lookups resolve in document order while parsing.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Garvavel.Core.Ui;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// The plugin's house control look, as a shared ResourceDictionary:
    /// checkboxes, radio buttons and combo boxes that match the window
    /// palette, a focus ring, and a slim scrollbar. Colors derive from
    /// VitTheme.
    /// </summary>
    internal static class VitControls
    {
        private static ResourceDictionary _dark;
        /// <summary>
        /// Null until the first For call, then holds the single parsed dictionary.
        /// </summary>
        private static ResourceDictionary _glass;

        /// <summary>the shared control styles, built once and cached</summary>
        public static ResourceDictionary For(bool glass)
        {
            // every caller gets the glass palette
            return _glass ?? (_glass = Build(true));
        }

        /// <summary>
        /// Color.ToString gives "#AARRGGBB", which XAML accepts as an attribute value. Any brush
        /// that is not a SolidColorBrush falls back to a fixed colour string.
        /// </summary>
        private static string Hex(Brush b)
        {
            var sb = b as SolidColorBrush;
            return sb != null ? sb.Color.ToString() : "#FF000000";
        }

        private static ResourceDictionary Build(bool glass)
        {
            // Theme colours are read only when Build runs; because For caches the result, later
            // changes to VitTheme brushes do not reach the dictionary.
            string ink = Hex(VitTheme.Ink);
            string inkSoft = Hex(VitTheme.InkSoft);
            string clay = Hex(VitTheme.Clay);
            string clayHover = Hex(VitTheme.ClayHover);
            string onClay = Hex(VitTheme.OnClay);
            string drop = Hex(VitTheme.GlassSurface);
            string line = Hex(VitTheme.Line);
            // The glass flag chooses fixed ARGB strings for field fill, borders, scrollbar rail
            // and thumb, and the dropdown field; otherwise it uses theme or fixed opaque values.
            string fieldFill = glass ? "#26FFFFFF" : Hex(VitTheme.Field);
            string fieldBorder = glass ? "#80FFFFFF" : "#5A6275";
            string rail = glass ? "#66FFFFFF" : "#555E70";
            string thumb = glass ? "#99FFFFFF" : "#7B869C";
            string dropField = glass ? "#40000000" : Hex(VitTheme.Field);
            string dropEdge = glass ? "#66FFFFFF" : line;

            // keyboard focus: a ring around the control
            string focus = "<Style x:Key=\"VitFocus\"><Setter Property=\"Control.Template\"><Setter.Value><ControlTemplate><Rectangle Margin=\"-3\" RadiusX=\"6\" RadiusY=\"6\" Stroke=\"" + clay + "\" StrokeThickness=\"1.5\" SnapsToDevicePixels=\"True\"/></ControlTemplate></Setter.Value></Setter></Style>";

            // An invisible RepeatButton that fills the empty track, so a click beside the thumb
            // pages the view. It is not focusable and not a tab stop, so keyboard focus skips it.
            string pageUp = "<RepeatButton Focusable=\"False\" IsTabStop=\"False\" Command=\"{x:Static ScrollBar.PageUpCommand}\"><RepeatButton.Template><ControlTemplate TargetType=\"RepeatButton\"><Border Background=\"Transparent\"/></ControlTemplate></RepeatButton.Template></RepeatButton>";
            // The other three page buttons come from swapping the command name, so all four share
            // one template.
            string pageDown = pageUp.Replace("PageUpCommand", "PageDownCommand");
            string pageLeft = pageUp.Replace("PageUpCommand", "PageLeftCommand");
            string pageRight = pageUp.Replace("PageUpCommand", "PageRightCommand");
            // The thumb shows the rail colour at rest and the brighter thumb colour on hover or
            // while dragging. Its 2 px margin leaves a gap inside the 10 px bar.
            string thumbTpl = "<Thumb><Thumb.Template><ControlTemplate TargetType=\"Thumb\"><Border x:Name=\"th\" Margin=\"2\" CornerRadius=\"4\" Background=\"" + rail + "\"/><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"th\" Property=\"Background\" Value=\"" + thumb + "\"/></Trigger><Trigger Property=\"IsDragging\" Value=\"True\"><Setter TargetName=\"th\" Property=\"Background\" Value=\"" + thumb + "\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Thumb.Template></Thumb>";

            var sb = new StringBuilder();
            // The root declares the WPF and XAML namespaces that XamlReader.Parse needs to resolve
            // element names and x: attributes.
            sb.Append("<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">");
            // Must come first: the later styles reference VitFocus through StaticResource, which
            // fails if the key is not yet defined.
            sb.Append(focus);
            // Vertical bars reverse the track direction so the minimum sits at the top. A trigger
            // on horizontal orientation swaps width for height and replaces the template with a
            // left/right track that is not reversed.
            sb.Append("<Style TargetType=\"ScrollBar\"><Setter Property=\"Background\" Value=\"Transparent\"/><Setter Property=\"Width\" Value=\"10\"/><Setter Property=\"MinWidth\" Value=\"10\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ScrollBar\"><Grid Background=\"Transparent\"><Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\"><Track.DecreaseRepeatButton>" + pageUp + "</Track.DecreaseRepeatButton><Track.IncreaseRepeatButton>" + pageDown + "</Track.IncreaseRepeatButton><Track.Thumb>" + thumbTpl + "</Track.Thumb></Track></Grid></ControlTemplate></Setter.Value></Setter><Style.Triggers><Trigger Property=\"Orientation\" Value=\"Horizontal\"><Setter Property=\"Width\" Value=\"Auto\"/><Setter Property=\"MinWidth\" Value=\"0\"/><Setter Property=\"Height\" Value=\"10\"/><Setter Property=\"MinHeight\" Value=\"10\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ScrollBar\"><Grid Background=\"Transparent\"><Track x:Name=\"PART_Track\"><Track.DecreaseRepeatButton>" + pageLeft + "</Track.DecreaseRepeatButton><Track.IncreaseRepeatButton>" + pageRight + "</Track.IncreaseRepeatButton><Track.Thumb>" + thumbTpl + "</Track.Thumb></Track></Grid></ControlTemplate></Setter.Value></Setter></Trigger></Style.Triggers></Style>");
            // A 20 px box whose tick stays collapsed until checked. Hover and keyboard focus
            // recolour its border, and disabled drops the whole control to half opacity. The tick
            // is forced left-to-right so it is not mirrored in RTL windows.
            sb.Append("<Style TargetType=\"CheckBox\"><Setter Property=\"FocusVisualStyle\" Value=\"{StaticResource VitFocus}\"/><Setter Property=\"Foreground\" Value=\"" + ink + "\"/><Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"CheckBox\"><StackPanel Orientation=\"Horizontal\" Background=\"Transparent\"><Border x:Name=\"box\" Width=\"20\" Height=\"20\" CornerRadius=\"5\" BorderThickness=\"1\" BorderBrush=\"" + fieldBorder + "\" Background=\"" + fieldFill + "\" VerticalAlignment=\"Center\"><Path x:Name=\"tick\" FlowDirection=\"LeftToRight\" Data=\"M4.5,10.5 L8.5,14.5 L16,6\" Stroke=\"" + onClay + "\" StrokeThickness=\"2\" StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\" StrokeLineJoin=\"Round\" Visibility=\"Collapsed\"/></Border><ContentPresenter Margin=\"8,0,8,0\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></StackPanel><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"" + clay + "\"/></Trigger><Trigger Property=\"IsKeyboardFocused\" Value=\"True\"><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"" + clay + "\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"box\" Property=\"Background\" Value=\"" + clay + "\"/><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"" + clay + "\"/><Setter TargetName=\"tick\" Property=\"Visibility\" Value=\"Visible\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            // An 18 px ring whose 8 px dot appears only when checked; hover and checked both
            // recolour the ring.
            sb.Append("<Style TargetType=\"RadioButton\"><Setter Property=\"FocusVisualStyle\" Value=\"{StaticResource VitFocus}\"/><Setter Property=\"Foreground\" Value=\"" + ink + "\"/><Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"RadioButton\"><StackPanel Orientation=\"Horizontal\" Background=\"Transparent\"><Grid Width=\"18\" Height=\"18\" VerticalAlignment=\"Center\"><Ellipse x:Name=\"ring\" Stroke=\"" + fieldBorder + "\" StrokeThickness=\"1\" Fill=\"" + fieldFill + "\"/><Ellipse x:Name=\"dot\" Width=\"8\" Height=\"8\" Fill=\"" + clay + "\" Visibility=\"Collapsed\"/></Grid><ContentPresenter Margin=\"8,0,8,0\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></StackPanel><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"ring\" Property=\"Stroke\" Value=\"" + clay + "\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"ring\" Property=\"Stroke\" Value=\"" + clay + "\"/><Setter TargetName=\"dot\" Property=\"Visibility\" Value=\"Visible\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            // The ToggleButton is two-way bound to IsDropDownOpen, so pressing it opens and closes
            // the list. The selection presenter is not hit-testable, so clicks pass through to the
            // toggle, and its 30 px right margin leaves room for the arrow. The popup must be
            // named PART_Popup for ComboBox to find it. Its minimum width follows the toggle and
            // its height is capped at 220 with scrolling. The StackPanel hosts the items and keeps
            // arrow-key navigation inside the list.
            sb.Append("<Style TargetType=\"ComboBox\"><Setter Property=\"FocusVisualStyle\" Value=\"{StaticResource VitFocus}\"/><Setter Property=\"Foreground\" Value=\"" + ink + "\"/><Setter Property=\"Cursor\" Value=\"Hand\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ComboBox\"><Grid><ToggleButton x:Name=\"tg\" Focusable=\"False\" ClickMode=\"Press\" IsChecked=\"{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border x:Name=\"b\" Background=\"" + dropField + "\" BorderBrush=\"" + dropEdge + "\" BorderThickness=\"1\" CornerRadius=\"7\"><Path HorizontalAlignment=\"Right\" Margin=\"0,0,12,0\" VerticalAlignment=\"Center\" Data=\"M0,0 L4,4 L8,0\" Stroke=\"" + inkSoft + "\" StrokeThickness=\"1.6\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"b\" Property=\"BorderBrush\" Value=\"" + clay + "\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter IsHitTestVisible=\"False\" Margin=\"10,5,30,5\" VerticalAlignment=\"Center\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\"/><Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Placement=\"Bottom\" AllowsTransparency=\"True\" Focusable=\"False\" PopupAnimation=\"Fade\"><Border Background=\"" + drop + "\" BorderBrush=\"" + line + "\" BorderThickness=\"1\" CornerRadius=\"7\" Margin=\"0,3,0,8\" MinWidth=\"{Binding ActualWidth, ElementName=tg}\" MaxHeight=\"220\"><ScrollViewer><StackPanel IsItemsHost=\"True\" KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup></Grid><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
            sb.Append("</ResourceDictionary>");
            // Malformed XAML would throw here, on the first For call, and nothing would be cached.
            return (ResourceDictionary)XamlReader.Parse(sb.ToString());
        }
    }
}

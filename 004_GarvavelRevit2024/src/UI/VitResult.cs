/*
 * Enumerates dialog outcomes; Closed, listed first, is the default value.
 */
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    public enum VitResult { Closed, Primary, Secondary, Link1, Link2, Link3, Link4 }
}

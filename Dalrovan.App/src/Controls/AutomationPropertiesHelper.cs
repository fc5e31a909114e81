/*
 * Sets the UI Automation name that screen readers announce for an element.
 */
using System.Windows;
using System.Windows.Automation;

namespace Dalrovan.App.Controls;

internal static class AutomationPropertiesHelper
{
    public static void Name(DependencyObject d, string? name) => AutomationProperties.SetName(d, name);
}

/*
 * Builds the view for an ObservableObject view model by replacing "ViewModel" with "View" in its
 * full type name. It tries Type.GetType first, then searches this assembly for a Control with that
 * short name under LantaNix.UI.Views.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI;

public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null) return new TextBlock { Text = "null" };

        // Replace changes every occurrence, including any namespace segment containing
        // "ViewModel".
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);
        // The views live in sub-namespaces of Views (Pages, Components, Components.Modules, Dialogs).
        type ??= typeof(ViewLocator).Assembly.GetTypes().FirstOrDefault(t =>
            t.Name == name[(name.LastIndexOf('.') + 1)..]
            && t.Namespace?.StartsWith("LantaNix.UI.Views", StringComparison.Ordinal) == true
            && typeof(Control).IsAssignableFrom(t));

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        else
        {
            // A missing view yields a TextBlock with the localized message instead of an
            // exception.
            return new TextBlock { Text = string.Format(Localization.Get("uiViewNotFoundFormat", "View not found: {0}"), name) };
        }
    }

    public bool Match(object? data) => data is ObservableObject;
}

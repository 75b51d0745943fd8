/*
 * Base record for choices whose visible Name is localized, letting bound views re-read their
 * captions on demand through PropertyChanged.
 */
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;

namespace LantaNix.UI.ViewModels;

public abstract record PlayoutLocalizedChoice : INotifyPropertyChanged
{
    public abstract string Name { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises only Name by default; derived records can override this and call NotifyCaption for
    /// their other text properties.
    /// </summary>
    internal virtual void RefreshCaption() => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));

    protected void NotifyCaption(string property) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

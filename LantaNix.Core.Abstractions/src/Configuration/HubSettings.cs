/*
 * Holds the Hub connection settings as a JSON-serializable object that raises PropertyChanged
 * whenever a setter stores a different value. Each property goes through Set, which skips both the
 * store and the event when the value is equal. String setters turn null into an empty string
 * first, so Url, Secret and Name never read back as null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Configuration the backend uses to talk to the control Hub.
/// </summary>
public sealed class HubSettings : INotifyPropertyChanged
{
    private string _url = "http://127.0.0.1:8051";
    private string _secret = "";
    private string _name = "";
    private bool _enabled;
    private bool _allowInsecureTls;

    /// <summary>
    /// Collects JSON members that have no matching property on read and writes them back on save,
    /// so unknown keys survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }
    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }
    public string Url
    {
        get => _url;
        set => Set(ref _url, value ?? "");
    }
    public string Secret
    {
        get => _secret;
        set => Set(ref _secret, value ?? "");
    }
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }
    public bool AllowInsecureTls
    {
        get => _allowInsecureTls;
        set => Set(ref _allowInsecureTls, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

using System.ComponentModel;
using System.Text.Json;

namespace LantaNix.UI.Views.Components.Modules
{
    /// <summary>
    /// A single output destination row. Bindable: Url, Enabled, Format all raise
    /// PropertyChanged.
    /// </summary>
    public sealed class RelayOutputRow : INotifyPropertyChanged
    {
        /// <summary>
        /// This array is shared by every row through Formats, so changing an element affects all
        /// rows.
        /// </summary>
        public static string[] FormatOptions { get; } = { "auto", "flv", "mpegts", "hls" };

        /// <summary>
        /// Null is stored as an empty string. The change check compares the raw value, so setting
        /// null while Url is already "" still raises PropertyChanged.
        /// </summary>
        public string Url { get => _url; set { if (_url != value) { _url = value ?? ""; OnChanged(nameof(Url)); } } }
        public bool Enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; OnChanged(nameof(Enabled)); } } }
        /// <summary>
        /// Null or whitespace is stored as "auto", so Format is never empty. A value outside
        /// FormatOptions is stored unchanged.
        /// </summary>
        public string Format { get => _format; set { if (_format != value) { _format = string.IsNullOrWhiteSpace(value) ? "auto" : value; OnChanged(nameof(Format)); } } }

        /// <summary>Bindable list of format options; same array for every row.</summary>
        public string[] Formats => FormatOptions;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private string _url = "";
        private bool _enabled = true;
        private string _format = "auto";
    }
}

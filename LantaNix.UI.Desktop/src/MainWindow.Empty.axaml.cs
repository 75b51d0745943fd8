using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LantaNix.Core.Abstractions;
using LantaNix.Hub.Client;
using LantaNix.UI;
using LantaNix.UI.Converters;
using LantaNix.UI.Desktop;
using LantaNix.UI.ViewModels;
using LantaNix.Update;
using global::Avalonia.Markup.Xaml;
using LibVLCSharp.Shared;

#pragma warning disable CS1591

namespace LantaNix.UI.Desktop
{
    public partial class MainWindow : Window
    {
    }
}

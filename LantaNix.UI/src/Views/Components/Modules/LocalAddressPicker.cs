using System;
using Avalonia.Controls;
using LantaNix.Core.Services;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>
/// Wires the small "pick an IPv4" button next to an address field: clicking it
/// pops a list of the machine's interfaces plus "all interfaces", and picking
/// one drops the address into the field and hands it to the persistence delegate.
/// </summary>
internal static class LocalAddressPicker
{
    public static void Attach(Button button, TextBox target, Action<string> persist)
    {
        button.Click += (_, _) =>
        {
            // A new flyout is built on every click, so the list reflects the interfaces present at
            // that moment.
            var menu = new MenuFlyout();

            var any = new MenuItem { Header = $"0.0.0.0 — {Localization.Get("interfaceAny", "all interfaces")}" };
            any.Click += (_, _) => Apply(target, persist, "0.0.0.0");
            menu.Items.Add(any);

            var addresses = LocalAddressProvider.GetLocalIPv4();
            if (addresses.Count > 0)
                menu.Items.Add(new Separator());

            foreach (var item in addresses)
            {
                var entry = new MenuItem { Header = item.Display };
                // Copied into a per-iteration local so each item's handler captures its own
                // address.
                var ip = item.Ip;
                entry.Click += (_, _) => Apply(target, persist, ip);
                menu.Items.Add(entry);
            }

            menu.ShowAt(button);
        };
    }

    private static void Apply(TextBox target, Action<string> persist, string ip)
    {
        // The field is set before persist runs, so the text box already shows the value being
        // saved.
        target.Text = ip;
        persist(ip);
    }
}

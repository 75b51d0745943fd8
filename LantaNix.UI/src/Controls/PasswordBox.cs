using System;
using Avalonia.Controls;

namespace LantaNix.UI.Controls;

/// <summary>A text box that masks what is typed; it looks like any other TextBox.</summary>
public class PasswordBox : TextBox
{
    public PasswordBox()
    {
        PasswordChar = '•';
    }

    protected override Type StyleKeyOverride => typeof(TextBox);
}

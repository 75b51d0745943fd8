using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// 替换服务器地址只读列表行
/// </summary>
public sealed record ReplaceAddressRow(string Title, string Before, string After, bool IsHidden);

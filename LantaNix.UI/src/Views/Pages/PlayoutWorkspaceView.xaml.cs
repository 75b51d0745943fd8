/*
 * Loads the page's XAML, hands a named picker control from it to the view model, and builds item
 * rows in code for name, help-text, schedule-template and media lists. Each builder returns a
 * fresh control whose bindings resolve against the item set as that control's data context. Only
 * the schedule-template row reaches back to the page's view model, through the element named
 * PlayoutWorkspaceRoot.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels.Pages;

namespace LantaNix.UI.Views.Pages;

/// <summary>
/// 播出主控页的视图代码。播出主控需要响应式布局（三态 + 侧栏折叠），运行时需要从不同状态读取同一控件树的不同区块;用 x:Name 在 XAML 中查找比在
/// 代码中硬编码路径更稳定。
/// </summary>
public partial class PlayoutWorkspaceView : UserControl
{
    public PlayoutWorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The base call runs first so the usual data-context change handling still happens.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The picker reference is passed only when the new context is a PlayoutWorkspaceViewModel;
        // for any other context or null, nothing is assigned.
        if (DataContext is PlayoutWorkspaceViewModel viewModel)
            viewModel.QueueRegionPicker = QueueRegionPickerView;
    }

    /// <summary>只显示名称的条目模板。</summary>
    private static Control BuildNameText()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        };
    }

    /// <summary>以条目本身作为文本的说明行。</summary>
    private static Control BuildItemHelpText()
    {
        // A binding with no path targets the data context itself, so the text shown is the item's
        // own value rather than one of its properties.
        return BuildHelpText(new Binding());
    }

    /// <summary>显示条目消息的说明行。</summary>
    private static Control BuildMessageText()
    {
        return BuildHelpText(new Binding("Message"));
    }

    /// <summary>
    /// Shared by both help-line builders so they wrap long text, keep a 1-unit vertical margin and
    /// take the "operator-help" style class; only the bound source differs.
    /// </summary>
    private static Control BuildHelpText(Binding textBinding)
    {
        return new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
            Classes = { "operator-help" },
            [!TextBlock.TextProperty] = textBinding
        };
    }

    /// <summary>排期模板行：名称、摘要和删除按钮。</summary>
    private Control BuildScheduleTemplateRow()
    {
        // Inside a row the data context is the template item, so the command is reached through
        // the named page root. A code-built control has no XAML name scope, so this view's scope
        // is attached for "#PlayoutWorkspaceRoot" to resolve. The empty CommandParameter binding
        // passes the row's item to the command.
        var deleteButton = new Button
        {
            Padding = new Thickness(7, 2, 7, 2),
            Classes = { "operator-danger" },
            [Grid.ColumnProperty] = 1,
            [!ContentControl.ContentProperty] = new DynamicResourceExtension("playoutDelete"),
            [!Button.CommandProperty] = new Binding("#PlayoutWorkspaceRoot.DataContext.BeginDeleteScheduleTemplateCommand")
            {
                NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
            },
            [!Button.CommandParameterProperty] = new Binding()
        };

        // "*,Auto" lets the text column take the remaining width while the delete button in column
        // 1 keeps its natural size.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new StackPanel
                {
                    Spacing = 1,
                    Children =
                    {
                        new TextBlock
                        {
                            // Long names are cut with an ellipsis instead of pushing the delete
                            // button out of view.
                            FontWeight = FontWeight.SemiBold,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Binding("Name")
                        },
                        new TextBlock
                        {
                            Classes = { "operator-help" },
                            [!TextBlock.TextProperty] = new Binding("SummaryText")
                        }
                    }
                },
                deleteButton
            }
        };
    }

    /// <summary>媒体条目行：缩略图、标题、技术信息和时长。</summary>
    private static Control BuildMediaItemRow()
    {
        // The thumbnail sits in column 0 by default, the title block fills the middle, and the
        // duration keeps its own width in column 2. The duration uses a monospaced font, with its
        // size taken from a dynamic resource.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 9,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new FileThumbnail
                {
                    [!FileThumbnail.SourcePathProperty] = new Binding("ThumbnailPath")
                },
                new StackPanel
                {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 1,
                    Children =
                    {
                        new TextBlock
                        {
                            // Both text lines are trimmed so the middle column never squeezes the
                            // duration column.
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Binding("Title")
                        },
                        new TextBlock
                        {
                            Classes = { "operator-help" },
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            [!TextBlock.TextProperty] = new Binding("TechnicalText")
                        }
                    }
                },
                new TextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("DurationText"),
                    [!TextBlock.FontSizeProperty] = new DynamicResourceExtension("PlayoutFontS")
                }
            }
        };
    }
}

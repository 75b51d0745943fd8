/*
 * Builds the statistics page's entire visual tree in code and installs it as this control's
 * content. InitializeLayout registers class styles first, then stacks each section top to bottom
 * inside a scrolling panel, and finally attaches a name scope holding the three controls that are
 * looked up by name. Live values reach the page through bindings to property paths on the
 * DataContext, such as CurrentCpu, CpuHistory and ModuleStats. Labels and theme colours come from
 * dynamic resource keys, and the static helpers share a small set of fixed brushes. Every Register
 * call must happen before the scope is completed at the end of InitializeLayout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using LantaNix.UI.Controls;
using LantaNix.UI.Converters;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Pages;

public partial class StatisticsView : UserControl
{
    /// <summary>
    /// Fixed ARGB colours that do not follow the theme. The CPU colour is used only for its history
    /// line, because the CPU summary card passes no accent and so falls back to PrimaryBrush.
    /// </summary>
    private static readonly Color CpuChartColor = Color.FromUInt32(0xFF558BAF);
    private static readonly Color GpuColor = Color.FromUInt32(0xFF6A9F5B);
    private static readonly Color RamColor = Color.FromUInt32(0xFFC48A3F);
    private static readonly Color NetworkColor = Color.FromUInt32(0xFF7B6BB5);
    private static readonly Color DiskColor = Color.FromUInt32(0xFFB5856B);

    /// <summary>
    /// Immutable brushes can be shared by every element that uses them, so each colour is built
    /// once here rather than per control.
    /// </summary>
    private static readonly IBrush GpuBrush = new ImmutableSolidColorBrush(GpuColor);
    private static readonly IBrush RamBrush = new ImmutableSolidColorBrush(RamColor);
    private static readonly IBrush NetworkBrush = new ImmutableSolidColorBrush(NetworkColor);
    private static readonly IBrush DiskBrush = new ImmutableSolidColorBrush(DiskColor);
    /// <summary>
    /// These brushes colour the public IP status texts: one for the unavailable message and one for
    /// the copied confirmation.
    /// </summary>
    private static readonly IBrush UnavailableBrush = new ImmutableSolidColorBrush(0xFFB05555);
    private static readonly IBrush CopiedBrush = new ImmutableSolidColorBrush(0xFF2ACA4E);

    /// <summary>
    /// Order matters here: the styles, the named children and the content tree must all exist
    /// before the name scope is attached and completed.
    /// </summary>
    private void InitializeLayout()
    {
        // Styles are added to this control, so their class selectors match every descendant built
        // below, such as summaryCard, section and tableHeader.
        AddStyles();

        // Setting Name on a control built in code does not register it anywhere, so each named
        // control is registered in this scope by hand for later lookups by name.
        var nameScope = new NameScope();

        var statsContent = new StackPanel { Name = "StatsContent", Spacing = 16 };
        nameScope.Register("StatsContent", statsContent);

        // The order of these Add calls is the vertical order on the page. Only the two builders
        // that register named children receive the scope.
        statsContent.Children.Add(BuildHeader());
        statsContent.Children.Add(BuildSummaryCards());
        statsContent.Children.Add(BuildPublicIpCard());
        statsContent.Children.Add(BuildCpuSection());
        statsContent.Children.Add(BuildGpuRamRow());
        statsContent.Children.Add(BuildNetworkDiskRow(nameScope));
        statsContent.Children.Add(BuildModuleStatsSection(nameScope));
        statsContent.Children.Add(BuildActions());

        // The indexer with ! applies a binding instead of a fixed value, so the background follows
        // the AppBg resource when it changes.
        Content = new ScrollViewer
        {
            [!TemplatedControl.BackgroundProperty] = Resource("AppBg"),
            Padding = new Thickness(24),
            Content = statsContent
        };

        // Attaching the scope to this control makes name lookups that start from the view resolve
        // to the registered controls. Complete comes last, after every Register above.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void AddStyles()
    {
        // summaryCard and section share the background resource and the shadow. The shadow string
        // gives x offset 0, y offset 1, blur 3 and spread 0. The two classes differ in corner
        // radius (8 against 10) and padding (16 by 12 against 20 all round).
        Styles.Add(new Style(x => x.OfType<Border>().Class("summaryCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBg")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(16, 12)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #18000000"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("CardBg")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(20)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #18000000"))
            }
        });

        // Muted, semibold 12 px text for the column titles of the module table. tableHeader is
        // applied by TableHeader.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tableHeader"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMuted"))
            }
        });

        // Vertical centring keeps 13 px cell text level with taller content in the same grid row.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tableCell"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // White foreground and a hand cursor for buttons carrying the actionBtn class. Padding and
        // corner radius are set as template properties, so the button template decides how they
        // render.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionBtn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
            }
        });

        // The selector reaches into the template of a hovered actionBtn button and targets its
        // ContentPresenter. Only that presenter and what it draws drop to 85 percent opacity, not
        // the whole button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("actionBtn").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.85)
            }
        });
    }

    /// <summary>
    /// This is an instance method because the ComboBox item template calls BuildPeriodItem. The
    /// *,Auto columns let the title take the spare width while the period picker in column 1 sizes
    /// to its content.
    /// </summary>
    private Grid BuildHeader()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = Resource("monitoringTitle"),
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            [!TextBlock.ForegroundProperty] = Resource("TextPrimary"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var periodPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    // Text and colours here come from dynamic resources, so they update when the
                    // resource dictionaries change.
                    [!TextBlock.TextProperty] = Resource("statsPeriod"),
                    FontSize = 13,
                    [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new ComboBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("AvailablePeriods"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPeriod"),
                    Width = 100,
                    FontSize = 13,
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPeriodItem())
                }
            }
        };
        // Column 1 is the Auto column, which pins the picker to the right edge.
        Grid.SetColumn(periodPanel, 1);
        header.Children.Add(periodPanel);

        return header;
    }

    /// <summary>
    /// Four equal columns. With the margins passed below, the gaps between cards come to 8+4=12,
    /// 4+4=8 and 4+8=12 pixels.
    /// </summary>
    private static UniformGrid BuildSummaryCards()
    {
        return new UniformGrid
        {
            Columns = 4,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                UsageCard("CPU", "CurrentCpu", new Thickness(0, 0, 8, 0), null),
                UsageCard("GPU", "CurrentGpu", new Thickness(4, 0), GpuBrush),
                UsageCard("RAM", "CurrentRam", new Thickness(4, 0), RamBrush),
                NetworkCard()
            }
        };
    }

    /// <summary>
    /// The same valuePath feeds both the number and the bar, whose Maximum of 100 reads the value
    /// as a percentage. For example, CurrentCpu = 42 shows "42", "%" and a bar 42 percent full.
    /// RangeBase coerces values outside 0 to 100 into that range for the bar only, and the text
    /// shows the raw value with no format applied.
    /// </summary>
    private static Border UsageCard(string label, string valuePath, Thickness margin, IBrush? accent)
    {
        var value = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(valuePath),
            FontSize = 28,
            FontWeight = FontWeight.Bold
        };
        var unit = new TextBlock
        {
            Text = "%",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4)
        };
        var bar = new ProgressBar
        {
            [!RangeBase.ValueProperty] = new Binding(valuePath),
            Maximum = 100,
            Height = 4,
            [!TemplatedControl.BackgroundProperty] = Resource("SectionBg")
        };

        // The number, the % sign and the bar fill all take the accent, so a null accent (the CPU
        // card) binds all three to PrimaryBrush.
        SetAccent(value, TextBlock.ForegroundProperty, accent);
        SetAccent(unit, TextBlock.ForegroundProperty, accent);
        SetAccent(bar, TemplatedControl.ForegroundProperty, accent);

        return new Border
        {
            Classes = { "summaryCard" },
            Margin = margin,
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        // The label is a literal string passed in by the caller, unlike most text
                        // on this page, which comes from resource keys.
                        Text = label,
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = Resource("TextMuted")
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children = { value, unit }
                    },
                    bar
                }
            }
        };
    }

    /// <summary>
    /// Shows the download rate large and the upload rate small underneath. The left margin of 8
    /// pairs with the 4 px right margin of the RAM card.
    /// </summary>
    private static Border NetworkCard()
    {
        return new Border
        {
            Classes = { "summaryCard" },
            Margin = new Thickness(8, 0, 0, 0),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        // The card title is the statsNetwork resource, the same key the network
                        // section title uses further down.
                        [!TextBlock.TextProperty] = Resource("statsNetwork"),
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = Resource("TextMuted")
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // F1 rounds to one decimal place, so a CurrentNetDown of 12.345
                                // displays as "12.3".
                                [!TextBlock.TextProperty] = new Binding("CurrentNetDown") { StringFormat = "{0:F1}" },
                                FontSize = 22,
                                FontWeight = FontWeight.Bold,
                                Foreground = NetworkBrush
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Resource("uiMegabits"),
                                FontSize = 11,
                                Foreground = NetworkBrush,
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Margin = new Thickness(0, 0, 0, 3)
                            }
                        }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                // Only the upload label comes from a resource. The rate beside it
                                // is filled in by LocalizedFormat from the format string held in
                                // Tag.
                                [!TextBlock.TextProperty] = Resource("uiUpload"),
                                FontSize = 11,
                                [!TextBlock.ForegroundProperty] = Resource("TextHint")
                            },
                            new TextBlock
                            {
                                FontSize = 11,
                                [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                [!Control.TagProperty] = Resource("uiNetworkUpFormat"),
                                [!TextBlock.TextProperty] = LocalizedFormat("CurrentNetUp")
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Grid columns are the label (Auto), a fixed 12 px gap, the copy button taking the rest, and
    /// the refresh button (Auto). The copy button's content holds four texts, each shown by its own
    /// view-model flag, so more than one can be visible at once, for example the address next to
    /// the copied notice.
    /// </summary>
    private static Border BuildPublicIpCard()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,12,*,Auto") };

        grid.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = Resource("publicIpLabel"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        });

        // A transparent, borderless, zero-padding button makes the address itself the click target
        // for CopyPublicIpCommand.
        var copyButton = new Button
        {
            [!Button.CommandProperty] = new Binding("CopyPublicIpCommand"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            [!ToolTip.TipProperty] = Resource("publicIpCopyTooltip"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // FallbackValue leaves the text blank instead of an error value when the
                        // PublicIp path cannot be resolved.
                        [!TextBlock.TextProperty] = new Binding("PublicIp") { FallbackValue = "" },
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = Resource("PrimaryBrush"),
                        FontFamily = new FontFamily("Consolas,monospace"),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("HasPublicIp")
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = Resource("publicIpFetching"),
                        FontSize = 14,
                        FontStyle = FontStyle.Italic,
                        [!TextBlock.ForegroundProperty] = Resource("TextHint"),
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("IsPublicIpLoading")
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = Resource("publicIpUnavailable"),
                        FontSize = 14,
                        FontStyle = FontStyle.Italic,
                        Foreground = UnavailableBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("IsPublicIpUnavailable")
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = Resource("publicIpCopied"),
                        FontSize = 12,
                        Foreground = CopiedBrush,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("PublicIpCopied")
                    }
                }
            }
        };
        // Column 2 is the star column, so the copy button takes whatever width the label and
        // refresh button leave.
        Grid.SetColumn(copyButton, 2);
        grid.Children.Add(copyButton);

        // The refresh button has a small padding so the 16 px icon still has a hit area around it.
        var refreshButton = new Button
        {
            [!Button.CommandProperty] = new Binding("RefreshPublicIpCommand"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2),
            Cursor = new Cursor(StandardCursorType.Hand),
            [!ToolTip.TipProperty] = Resource("publicIpRefreshTooltip"),
            Content = new PathIcon
            {
                Data = Application.Current?.FindResource("IconSync") as Geometry,
                Width = 16,
                Height = 16,
                [!TemplatedControl.ForegroundProperty] = Resource("PrimaryBrush")
            }
        };
        // Column 3 is the last Auto column, which puts refresh at the far right.
        Grid.SetColumn(refreshButton, 3);
        grid.Children.Add(refreshButton);

        return new Border
        {
            Classes = { "summaryCard" },
            Child = grid
        };
    }

    /// <summary>
    /// The no-data text and the chart both depend on CpuHistory.Count, so exactly one of them is
    /// visible: count 0 shows the text, and any other count shows the 120 px chart.
    /// </summary>
    private static Border BuildCpuSection()
    {
        return new Border
        {
            Classes = { "section" },
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // Unlike the GPU and RAM titles, the CPU title takes its colour from the
                        // PrimaryBrush resource rather than a fixed accent brush.
                        Text = "CPU",
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = Resource("PrimaryBrush")
                    },
                    NoDataText("CpuHistory", 12),
                    HistoryChart("CpuHistory", CpuChartColor, 120)
                }
            }
        };
    }

    /// <summary>
    /// Two equal columns. The 8 px inner margins on each side add up to a 16 px gap between the GPU
    /// and RAM sections.
    /// </summary>
    private static UniformGrid BuildGpuRamRow()
    {
        return new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0),
            Children =
            {
                new Border
                {
                    Classes = { "section" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new StackPanel
                            {
                                // The title and the live readout sit on one row, with the readout
                                // centred on the taller title.
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The MultiBinding fills the placeholders in order.
                                        // CurrentGpu = 37 and CurrentGpuTemp = 65 give "37% |
                                        // 65°C".
                                        Text = "GPU",
                                        FontSize = 14,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = GpuBrush
                                    },
                                    new TextBlock
                                    {
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!TextBlock.TextProperty] = new MultiBinding
                                        {
                                            StringFormat = "{0}% | {1}°C",
                                            Bindings =
                                            {
                                                new Binding("CurrentGpu"),
                                                new Binding("CurrentGpuTemp")
                                            }
                                        }
                                    }
                                }
                            },
                            NoDataText("GpuHistory", 11),
                            HistoryChart("GpuHistory", GpuColor, 100)
                        }
                    }
                },
                new Border
                {
                    Classes = { "section" },
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // The RAM section has a title and a chart but no live readout,
                                // since the current RAM percentage already appears on its summary
                                // card.
                                Text = "RAM",
                                FontSize = 14,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = RamBrush
                            },
                            NoDataText("RamHistory", 11),
                            HistoryChart("RamHistory", RamColor, 100)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The disk readout is created first so it can be registered by name before it is placed in the
    /// tree. The name scope belongs to InitializeLayout, which completes it afterwards.
    /// </summary>
    private static UniformGrid BuildNetworkDiskRow(NameScope nameScope)
    {
        var diskIoText = new TextBlock
        {
            Name = "DiskIoText",
            [!TextBlock.TextProperty] = new Binding("CurrentDiskText"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("DiskIoText", diskIoText);

        return new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0),
            Children =
            {
                new Border
                {
                    // This section shows both rates in its header but charts only the
                    // NetDownHistory collection.
                    Classes = { "section" },
                    Margin = new Thickness(0, 0, 8, 0),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new StackPanel
                            {
                                // The network header's readout uses a two-value format resource,
                                // with down filling the first slot and up the second.
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The same statsNetwork key as the summary card, so both
                                        // titles change together.
                                        [!TextBlock.TextProperty] = Resource("statsNetwork"),
                                        FontSize = 14,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = NetworkBrush
                                    },
                                    new TextBlock
                                    {
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        [!Control.TagProperty] = Resource("uiNetworkBothFormat"),
                                        [!TextBlock.TextProperty] = LocalizedFormat("CurrentNetDown", "CurrentNetUp")
                                    }
                                }
                            },
                            NoDataText("NetDownHistory", 11),
                            HistoryChart("NetDownHistory", NetworkColor, 100)
                        }
                    }
                },
                new Border
                {
                    Classes = { "section" },
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new StackPanel
                            {
                                // The disk header places the registered DiskIoText next to the
                                // title. Its text is CurrentDiskText as supplied, with no format
                                // applied here.
                                Orientation = Orientation.Horizontal,
                                Spacing = 10,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Disk I/O uses the same NoDataText and HistoryChart
                                        // pairing, keyed on DiskHistory.
                                        [!TextBlock.TextProperty] = Resource("uiDiskIO"),
                                        FontSize = 14,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = DiskBrush
                                    },
                                    diskIoText
                                }
                            },
                            NoDataText("DiskHistory", 11),
                            HistoryChart("DiskHistory", DiskColor, 100)
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// This is an instance method because the row template calls BuildModuleStatRow. The named
    /// ItemsControl is registered in the scope passed in by InitializeLayout.
    /// </summary>
    private Border BuildModuleStatsSection(NameScope nameScope)
    {
        var moduleStatsControl = new ItemsControl
        {
            Name = "ModuleStatsControl",
            [!ItemsControl.ItemsSourceProperty] = new Binding("ModuleStats"),
            ItemTemplate = new FuncDataTemplate<ModuleStatRow>((_, _) => BuildModuleStatRow())
        };
        // The registration must happen before InitializeLayout completes the scope.
        nameScope.Register("ModuleStatsControl", moduleStatsControl);

        // The empty-state text binds to !ModuleStats.Count while the headers and separator bind to
        // the count itself, so they swap when the list goes from empty to non-empty. This only
        // tracks changes if the collection reports changes to Count.
        return new Border
        {
            Classes = { "section" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // The section title uses TextPrimary, unlike the accent-coloured titles of
                        // the chart sections.
                        [!TextBlock.TextProperty] = Resource("statsModuleStats"),
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = Resource("TextPrimary")
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = Resource("statsNoModuleData"),
                        [!TextBlock.ForegroundProperty] = Resource("TextHint"),
                        FontSize = 12,
                        FontStyle = FontStyle.Italic,
                        [!Visual.IsVisibleProperty] = new Binding("!ModuleStats.Count")
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("2*,*,*,80,80"),
                        [!Visual.IsVisibleProperty] = new Binding("ModuleStats.Count"),
                        Margin = new Thickness(0, 4, 0, 0),
                        Children =
                        {
                            TableHeader("statsColName", 0, false),
                            TableHeader("statsColStatus", 1, false),
                            TableHeader("statsUptime", 2, false),
                            TableHeader("statsRestarts", 3, true),
                            TableHeader("statsAvgFps", 4, true)
                        }
                    },
                    new Separator
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ModuleStats.Count"),
                        Margin = new Thickness(0, 2)
                    },
                    moduleStatsControl
                }
            }
        };
    }

    /// <summary>
    /// Each button's label is a resource and its action is a command bound by path. The style
    /// classes passed in select the button's look.
    /// </summary>
    private static StackPanel BuildActions()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                ActionButton("statsExportCsv", "operator-secondary", "ExportCsvCommand"),
                ActionButton("statsExportPng", "operator-secondary", "ExportPngCommand"),
                ActionButton("statsReset", "operator-danger", "ResetCommand")
            }
        };
    }

    /// <summary>
    /// Content is bound to a dynamic resource, so the label changes whenever that resource does.
    /// </summary>
    private static Button ActionButton(string contentKey, string styleClass, string commandPath)
    {
        return new Button
        {
            [!ContentControl.ContentProperty] = Resource(contentKey),
            Classes = { styleClass },
            [!Button.CommandProperty] = new Binding(commandPath)
        };
    }

    /// <summary>
    /// Only the restarts and average FPS headers are centred, matching their fixed-width numeric
    /// columns. All others stay left-aligned.
    /// </summary>
    private static TextBlock TableHeader(string textKey, int column, bool centered)
    {
        var header = new TextBlock
        {
            [!TextBlock.TextProperty] = Resource(textKey),
            Classes = { "tableHeader" }
        };
        if (centered)
            header.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// The ! prefix negates the count, so the text shows only when the collection has zero items.
    /// It is paired with HistoryChart on the same path.
    /// </summary>
    private static TextBlock NoDataText(string historyPath, double fontSize)
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = Resource("statsNoData"),
            [!TextBlock.ForegroundProperty] = Resource("TextHint"),
            FontSize = fontSize,
            FontStyle = FontStyle.Italic,
            [!Visual.IsVisibleProperty] = new Binding("!" + historyPath + ".Count")
        };
    }

    /// <summary>
    /// MaxValue is fixed at 100 for every chart, so all series share one vertical scale. IsVisible
    /// follows Count, where 0 hides the chart and any other value shows it.
    /// </summary>
    private static LineChart HistoryChart(string historyPath, Color lineColor, double height)
    {
        return new LineChart
        {
            [!LineChart.PointsProperty] = new Binding(historyPath),
            LineColor = lineColor,
            MaxValue = 100,
            Height = height,
            [!Visual.IsVisibleProperty] = new Binding(historyPath + ".Count")
        };
    }

    /// <summary>
    /// The converter receives the format string first, read from the target element's own Tag
    /// through a Self relative source, then one value per path in the order given. For example,
    /// LocalizedFormat("CurrentNetDown", "CurrentNetUp") passes [format, down, up].
    /// </summary>
    private static MultiBinding LocalizedFormat(params string[] valuePaths)
    {
        var binding = new MultiBinding { Converter = LocalizedFormatConverter.Instance };
        binding.Bindings.Add(new Binding
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.Self),
            Path = "Tag"
        });
        foreach (var path in valuePaths)
            binding.Bindings.Add(new Binding(path));
        return binding;
    }

    /// <summary>
    /// A null accent binds the property to the PrimaryBrush resource so it follows theme changes.
    /// Any other accent is set as a fixed local value.
    /// </summary>
    private static void SetAccent(AvaloniaObject target, AvaloniaProperty property, IBrush? accent)
    {
        if (accent is null)
            target.Bind(property, Resource("PrimaryBrush"));
        else
            target.SetValue(property, accent);
    }

    /// <summary>
    /// A DynamicResourceExtension works as a binding here: assigned through the ! indexer, it
    /// resolves the key from the resources in scope and re-applies when that resource changes.
    /// </summary>
    private static IBinding Resource(string key) => new DynamicResourceExtension(key);
}

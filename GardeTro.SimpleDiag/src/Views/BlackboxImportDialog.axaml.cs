/*
 * Runs a four-step wizard for importing blackbox (dataflash) files: pick files, link them to an
 * aircraft, optionally link a flight-controller configuration, then confirm and import.
 * BuildLayout creates the whole control tree in code and binds its visibility, text and brushes to
 * DataContext properties such as IsStep1–IsStep4, SelectedFileCount and ImportProgress. The
 * buttons' click handlers move the Step counter of the private view model, check its required
 * selections, open the new-aircraft wizard, or start the import. The owner calls SetFileList and
 * LoadAircraftList, or PreSelectAircraftAndConfig, before showing the dialog. It reads the
 * ImportCompleted and count properties afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using GardeTro.Comm.Client.Data;
using GardeTro.Comm.Client.Dataflash;

namespace GardeTro.SimpleDiag.Views;

public partial class BlackboxImportDialog : Window
{
    /// <summary>
    /// Builds every control, style and binding of the window. Each binding resolves by property
    /// name against the DataContext, so renaming a view-model property silently breaks the matching
    /// binding here.
    /// </summary>
    private void BuildLayout()
    {
        // Turns a packed ARGB value into an immutable brush. The high byte is alpha, so 0xFF… is
        // opaque and 0x00FFFFFF is fully transparent.
        static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

        // A 28×28 border with corner radius 14, half its size, so it draws as a circle. Its fill
        // comes from a per-step brush property, which lets the current step be highlighted.
        Border StepCircle(int column, string brushPath) => new Border
        {
            [Grid.ColumnProperty] = column,
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            [!Border.BackgroundProperty] = new Binding(brushPath),
        };

        // Goes in the same grid column as its StepCircle and is added after it, so it draws
        // centred on top of the circle.
        TextBlock StepNumber(int column, string text, string brushPath) => new TextBlock
        {
            [Grid.ColumnProperty] = column,
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            [!TextBlock.ForegroundProperty] = new Binding(brushPath),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The margin is passed in so the last label can drop the trailing 8-pixel gap that the
        // others leave before the next arrow.
        TextBlock StepLabel(int column, string text, string brushPath, Thickness margin) => new TextBlock
        {
            [Grid.ColumnProperty] = column,
            Text = text,
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = new Binding(brushPath),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
        };

        // Fixed-colour separator between steps; unlike the circles and labels it is not bound to
        // step state.
        TextBlock StepArrow(int column) => new TextBlock
        {
            [Grid.ColumnProperty] = column,
            Text = "›",
            Foreground = Brush(0xFF30363D),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };

        TextBlock SectionTitle(string text) => new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush(0xFFE6EDF3),
        };

        TextBlock HintText(string text) => new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush(0xFF8B949E),
        };

        // The title reads "Import blackbox data". The window opens centred on its owner, which
        // must be set for that placement and for the toasts sent through ShowWarning.
        Title = "导入黑盒子数据";
        Width = 680;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        Background = Brush(0xFF0D1117);

        // Window-level styles apply to every matching descendant; "card" and the two button
        // classes are opted into through Classes on each control below.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brush(0xFF161B22)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(16)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary-btn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush(0xFF00D4FF)),
                new Setter(TemplatedControl.ForegroundProperty, Brush(0xFF000000)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(24, 10, 24, 10)),
                new Setter(Layoutable.MinWidthProperty, 80.0),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("secondary-btn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush(0xFF21262D)),
                new Setter(TemplatedControl.ForegroundProperty, Brush(0xFFC9D1D9)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(24, 10, 24, 10)),
                new Setter(Layoutable.MinWidthProperty, 80.0),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // A style without a class, so it applies to every CheckBox inside the window.
        Styles.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Brush(0xFFC9D1D9)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ListBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush(0x00FFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, Brush(0xFFC9D1D9)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            }
        });
        // ":pointerover" and ":selected" are pseudo-classes that Avalonia sets itself as the
        // pointer moves and selection changes.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush(0xFF1A2332)),
            }
        });
        // Declared after the hover style so that, when an item is both hovered and selected, this
        // later setter is the one applied.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brush(0xFF0D419D)),
            }
        });

        // Step indicator
        var stepGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Children =
            {
                StepCircle(0, "Step1CircleBrush"),
                StepNumber(0, "1", "Step1TextBrush"),
                StepLabel(1, "选择文件", "Step1LabelBrush", new Thickness(4, 0, 8, 0)),
                StepArrow(2),
                StepCircle(3, "Step2CircleBrush"),
                StepNumber(3, "2", "Step2TextBrush"),
                StepLabel(4, "关联飞机", "Step2LabelBrush", new Thickness(4, 0, 8, 0)),
                StepArrow(5),
                StepCircle(6, "Step3CircleBrush"),
                StepNumber(6, "3", "Step3TextBrush"),
                StepLabel(7, "关联配置", "Step3LabelBrush", new Thickness(4, 0, 8, 0)),
                StepArrow(8),
                StepCircle(9, "Step4CircleBrush"),
                StepNumber(9, "4", "Step4TextBrush"),
                StepLabel(10, "确认导入", "Step4LabelBrush", new Thickness(4, 0, 0, 0)),
            }
        };

        // Occupies the first, auto-sized row of the root grid, so the step indicator stays above
        // the scrolling body.
        var header = new Border
        {
            [Grid.RowProperty] = 0,
            Padding = new Thickness(20, 10, 20, 10),
            Background = Brush(0xFF0D1117),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { stepGrid }
            }
        };

        // Step 1: select files
        var selectAllButton = new Button
        {
            Classes = { "secondary-btn" },
            Content = "全选",
            FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
        };
        // Select all just sets IsSelected on every file. The selected count is refreshed by the
        // PropertyChanged handlers that SetFileList attaches, not by this button.
        selectAllButton.Click += SelectAll_Click;

        var deselectAllButton = new Button
        {
            Classes = { "secondary-btn" },
            Content = "取消全选",
            FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
        };
        // Deselect all works the same way, through the same per-file handlers.
        deselectAllButton.Click += DeselectAll_Click;

        // The name "FileListBox" only becomes findable through the NameScope registered at the end
        // of BuildLayout. Each row comes from the FuncDataTemplate, which matches only
        // DataflashFileInfo items.
        var fileListBox = new ListBox
        {
            Name = "FileListBox",
            [!ItemsControl.ItemsSourceProperty] = new Binding("DataflashFiles"),
            ItemTemplate = new FuncDataTemplate<DataflashFileInfo>((_, _) => BuildFileItem()),
        };

        // Each of the four step panels binds IsVisible to its own IsStepN flag, so which panel
        // shows depends only on the DataContext.
        var step1Panel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsStep1"),
            Spacing = 12,
            Children =
            {
                new Border
                {
                    // Header card with the title "Blackbox files on the flight controller" and a
                    // live count of selected files.
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new StackPanel
                            {
                                // StringFormat turns a count of 3 into "已选 3 个" ("3 selected").
                                Orientation = Orientation.Horizontal,
                                Spacing = 16,
                                Children =
                                {
                                    SectionTitle("飞控中的黑盒子文件"),
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("SelectedFileCount") { StringFormat = "已选 {0} 个" },
                                        FontSize = 12,
                                        Foreground = Brush(0xFF00D4FF),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { selectAllButton, deselectAllButton }
                            },
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    MinHeight = 200,
                    MaxHeight = 350,
                    Child = fileListBox,
                },
            }
        };

        // Step 2: link aircraft
        var createAircraftButton = new Button
        {
            Classes = { "primary-btn" },
            Content = "+ 新建飞机",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The same handler serves this empty-state button and the add button further down.
        createAircraftButton.Click += CreateNewAircraft_Click;

        // Shown only when the list is not empty. It is the inverse of the empty-state card, so
        // exactly one of the two "new aircraft" buttons is visible on step 2.
        var addAircraftButton = new Button
        {
            Classes = { "secondary-btn" },
            Content = "+ 新建飞机",
            [!Visual.IsVisibleProperty] = new Binding("!IsAircraftEmpty"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Same handler as the empty-state button.
        addAircraftButton.Click += CreateNewAircraft_Click;

        // Step 2 panel. The list's SelectedItem is two-way bound to SelectedAircraft, which
        // NextStep_Click requires before leaving this step.
        var step2Panel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsStep2"),
            Spacing = 12,
            Children =
            {
                new Border
                {
                    // Header card with the title "Link my aircraft" and a hint asking which
                    // aircraft the data belongs to.
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            SectionTitle("关联我的飞机"),
                            HintText("请选择这批黑盒子数据所属的飞机，便于后续管理和分析"),
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("IsAircraftEmpty"),
                    Padding = new Thickness(20),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Empty-state card, visible when IsAircraftEmpty is true. Its
                                // texts say the hangar has no aircraft yet and one must be created
                                // first.
                                Text = "✈",
                                FontSize = 36,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Foreground = Brush(0xFF484F58),
                            },
                            new TextBlock
                            {
                                Text = "你的机库还没有飞机",
                                FontSize = 15,
                                Foreground = Brush(0xFFE6EDF3),
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Text = "请先创建一架飞机，才能关联黑盒子数据",
                                FontSize = 12,
                                Foreground = Brush(0xFF8B949E),
                                HorizontalAlignment = HorizontalAlignment.Center,
                            },
                            createAircraftButton,
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    MinHeight = 200,
                    MaxHeight = 350,
                    [!Visual.IsVisibleProperty] = new Binding("!IsAircraftEmpty"),
                    Child = new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("AircraftList"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedAircraft"),
                        ItemTemplate = new FuncDataTemplate<AircraftRecord>((_, _) => BuildAircraftItem()),
                    }
                },
                addAircraftButton,
            }
        };

        // Step 3: link configuration
        var step3Panel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsStep3"),
            Spacing = 12,
            Children =
            {
                new Border
                {
                    // Step 3 panel. The text says a config version can be chosen for the aircraft.
                    // NextStep_Click does not check SelectedConfig, so this step can be left with
                    // nothing selected.
                    Classes = { "card" },
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            SectionTitle("关联飞控配置"),
                            HintText("选择该飞机的飞控配置版本，可选从飞控读取当前配置"),
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    MinHeight = 200,
                    MaxHeight = 350,
                    Child = new ListBox
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("ConfigList"),
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedConfig"),
                        ItemTemplate = new FuncDataTemplate<BfConfigRecord>((_, _) => BuildRecordItem()),
                    }
                },
            }
        };

        // Step 4: confirm and import
        var summaryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 8, 0, 8),
            Children =
            {
                new TextBlock
                {
                    // Summary rows for step 4: file count, aircraft and config. The labels go in
                    // the Auto column and the bound values in the star column.
                    [Grid.RowProperty] = 0,
                    [Grid.ColumnProperty] = 0,
                    Text = "选择文件:",
                    Foreground = Brush(0xFF8B949E),
                    Margin = new Thickness(0, 0, 12, 8),
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 0,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("SelectedFileCount") { StringFormat = "{0} 个黑盒子文件" },
                    Foreground = Brush(0xFFE6EDF3),
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 0,
                    Text = "关联飞机:",
                    Foreground = Brush(0xFF8B949E),
                    Margin = new Thickness(0, 0, 12, 8),
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("SelectedAircraft.DisplayName"),
                    Foreground = Brush(0xFF00D4FF),
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 2,
                    [Grid.ColumnProperty] = 0,
                    Text = "飞控配置:",
                    Foreground = Brush(0xFF8B949E),
                    Margin = new Thickness(0, 0, 12, 0),
                },
                new TextBlock
                {
                    [Grid.RowProperty] = 2,
                    [Grid.ColumnProperty] = 1,
                    [!TextBlock.TextProperty] = new Binding("SelectedConfig.CraftName"),
                    Foreground = Brush(0xFF00D4FF),
                },
            }
        };

        // The step 4 panel stacks three cards. The confirmation card hides only once ImportDone is
        // true, so it can show together with the progress card while IsImporting is true. The
        // completion card then replaces it.
        var step4Panel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsStep4"),
            Spacing = 12,
            Children =
            {
                new Border
                {
                    // Confirmation card. Its notes say duplicate files are skipped, parsed flight
                    // data is written to the database, and files are stored locally by aircraft
                    // name.
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("!ImportDone"),
                    Child = new StackPanel
                    {
                        Spacing = 16,
                        Children =
                        {
                            SectionTitle("确认导入信息"),
                            summaryGrid,
                            new Border
                            {
                                Background = Brush(0xFF1A2332),
                                CornerRadius = new CornerRadius(6),
                                Padding = new Thickness(12),
                                Child = new StackPanel
                                {
                                    Spacing = 4,
                                    Children =
                                    {
                                        HintText("导入时将自动检测重复文件并跳过，解析后的飞行数据将写入数据库。"),
                                        HintText("黑盒子文件将按飞机名称组织存放到本地目录。"),
                                    }
                                }
                            },
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("IsImporting"),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            SectionTitle("正在导入..."),
                            new ProgressBar
                            {
                                IsIndeterminate = true,
                                Height = 4,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ImportProgress"),
                                FontSize = 12,
                                Foreground = Brush(0xFF8B949E),
                            },
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    [!Visual.IsVisibleProperty] = new Binding("ImportDone"),
                    Child = new StackPanel
                    {
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock
                            {
                                // The completion card reuses the same ImportProgress text as the
                                // progress card, so the last progress message stays visible as the
                                // result summary.
                                Text = "导入完成",
                                FontSize = 15,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Brush(0xFF3FB950),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ImportProgress"),
                                FontSize = 12,
                                Foreground = Brush(0xFF8B949E),
                            },
                        }
                    }
                },
            }
        };

        // Placed in the star-height middle row, so only the step content scrolls while the header
        // and footer stay fixed.
        var body = new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Padding = new Thickness(20, 16, 20, 16),
            Content = new StackPanel
            {
                Children = { step1Panel, step2Panel, step3Panel, step4Panel }
            }
        };

        // Navigation bar
        var prevButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "secondary-btn" },
            Content = "← 上一步",
            [!Visual.IsVisibleProperty] = new Binding("!IsStep1"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsImporting"),
        };
        // Hidden on step 1 and disabled while importing. PrevStep_Click also refuses to go below
        // step 1.
        prevButton.Click += PrevStep_Click;

        var cancelButton = new Button
        {
            [Grid.ColumnProperty] = 2,
            Classes = { "secondary-btn" },
            Content = "取消",
            [!InputElement.IsEnabledProperty] = new Binding("!IsImporting"),
            Margin = new Thickness(0, 0, 12, 0),
        };
        // Disabled during an import, so the window cannot be closed through this button while
        // ImportAsync runs.
        cancelButton.Click += Cancel_Click;

        // Shares grid column 3 with the import button. Their visibility bindings are opposite, so
        // "next" shows on steps 1–3 and "start import" shows on step 4.
        var nextButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "primary-btn" },
            Content = "下一步 →",
            [!Visual.IsVisibleProperty] = new Binding("!IsStep4"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsImporting"),
        };
        nextButton.Click += NextStep_Click;

        var importButton = new Button
        {
            [Grid.ColumnProperty] = 3,
            Classes = { "primary-btn" },
            Content = "开始导入",
            [!Visual.IsVisibleProperty] = new Binding("IsStep4"),
            [!InputElement.IsEnabledProperty] = new Binding("CanStartImport"),
        };
        // Enabled only when CanStartImport is true, which the view model decides.
        importButton.Click += Import_Click;

        // Footer grid: the back button on the left, then a star-width spacer column that pushes
        // cancel and next/import to the right edge.
        var footer = new Border
        {
            [Grid.RowProperty] = 2,
            Background = Brush(0xFF161B22),
            Padding = new Thickness(20, 12, 20, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                Children =
                {
                    prevButton,
                    new Panel { [Grid.ColumnProperty] = 1 },
                    cancelButton,
                    nextButton,
                    importButton,
                }
            }
        };

        // Root layout: the header in the Auto row 0, the scrolling body in the star row 1, and the
        // footer in the Auto row 2.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(8),
            Children = { header, body, footer }
        };

        // The scope gives the code-built list the name "FileListBox" so lookups by that name on
        // this window can find it. Names must be registered before Complete is called.
        var nameScope = new NameScope();
        nameScope.Register("FileListBox", fileListBox);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The dialog owns its view model. The public properties below only read through to it, so they
    /// show the state left by the last ImportAsync.
    /// </summary>
    private readonly BlackboxImportViewModel _viewModel = new();

    /// <summary>
    /// This same value becomes the dialog result when Cancel_Click closes the window.
    /// </summary>
    public bool ImportCompleted => _viewModel.ImportDone;
    public int ImportedCount => _viewModel.ImportedCount;
    public int SkippedCount => _viewModel.SkippedCount;
    public string? LastImportedFilePath => _viewModel.LastImportedFilePath;

    /// <summary>设置待导入的文件（默认全选）；勾选变化时更新已选数量</summary>
    public void SetFileList(List<DataflashFileInfo> files)
    {
        // Mutates the caller's objects: every file starts selected, and each gets a handler that
        // recounts selected files on any property change.
        foreach (var file in files)
        {
            // Set before the handler below is attached, so this initial selection triggers no
            // recount. The explicit call after the loop covers it. Each call adds another handler
            // to files passed in again.
            file.IsSelected = true;
            file.PropertyChanged += (_, _) => _viewModel.UpdateSelectedFileCount();
        }
        // Replaces the bound collection rather than adding to it, so a second call drops the
        // earlier list. Example: calling it with 5 files leaves SelectedFileCount at 5.
        _viewModel.DataflashFiles = new(files);
        _viewModel.UpdateSelectedFileCount();
    }

    /// <summary>
    /// async void, so callers cannot await it and the list may still be loading when the dialog
    /// appears. The catch shows any load failure as a toast rather than letting the exception
    /// escape the async void method.
    /// </summary>
    public async void LoadAircraftList()
    {
        try { await _viewModel.LoadAircraftListAsync(); }
        catch (Exception ex) { ShowWarning("加载飞机列表失败: " + ex.Message); }
    }

    /// <summary>
    /// Limits the aircraft list to the given aircraft and selects it and the config directly.
    /// IsAircraftEmpty is set by hand so the list card shows instead of the empty state. A later
    /// reload from CreateNewAircraft_Click replaces this one-item list.
    /// </summary>
    public void PreSelectAircraftAndConfig(AircraftRecord aircraft, BfConfigRecord config)
    {
        _viewModel.AircraftList = new() { aircraft };
        _viewModel.IsAircraftEmpty = false;
        _viewModel.SelectedConfig = config;
        _viewModel.SelectedAircraft = aircraft;
    }

    // The file and aircraft rows are the DataTemplates of BlackboxImportDialog.axaml.
    private Control BuildFileItem() => FileRows.ItemTemplate!.Build(null)!;

    /// <summary>
    /// Like BuildFileItem, it builds a new row from a template in the XAML with null data each
    /// time. The row gets its item from the DataContext of the ListBoxItem it is placed in.
    /// </summary>
    private Control BuildAircraftItem() => AircraftRows.ItemTemplate!.Build(null)!;

    /// <summary>
    /// Shows a warning toast only when the owner is a MainWindow. With any other owner, or none,
    /// the message is dropped without notice.
    /// </summary>
    private void ShowWarning(string message) => (Owner as MainWindow)?.ShowToast(message, "warning");

    /// <summary>
    /// Only the files from the last SetFileList call are affected.
    /// </summary>
    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var file in _viewModel.DataflashFiles) file.IsSelected = true;
    }

    /// <summary>
    /// Clearing every file drops SelectedFileCount to 0, which then blocks NextStep_Click on step
    /// 1.
    /// </summary>
    private void DeselectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var file in _viewModel.DataflashFiles) file.IsSelected = false;
    }

    /// <summary>新建飞机需要已连接飞控的硬件信息（与机库「新增飞机」相同）</summary>
    private async void CreateNewAircraft_Click(object? sender, RoutedEventArgs e)
    {
        // A new aircraft needs the connected controller's hardware data, read from the owner's
        // view model. With no MainWindow owner, no connection or an empty HardwareId, only a
        // warning is shown.
        var mainVm = (Owner as MainWindow)?.ViewModel;
        if (mainVm == null || !mainVm.IsConnected || string.IsNullOrEmpty(mainVm.HardwareId))
        {
            ShowWarning("请先连接飞控");
            return;
        }
        // The wizard returns null when no aircraft was created, in which case nothing changes.
        var created = await NewAircraftWizard.ShowAsync(this, mainVm.HardwareId, mainVm.FirmwareVariant,
            mainVm.FirmwareVersion, mainVm.BoardName, null, null);
        if (created == null) return;
        // Reloads the full list and then selects the new aircraft by AircraftId. If no reloaded
        // entry has that id, FirstOrDefault gives null and the selection is cleared.
        await _viewModel.LoadAircraftListAsync();
        _viewModel.SelectedAircraft = _viewModel.AircraftList.FirstOrDefault(a => a.AircraftId == created.AircraftId);
    }

    private void PrevStep_Click(object? sender, RoutedEventArgs e)
    {
        // Lower bound: step 1 stays at 1.
        if (_viewModel.Step > 1) _viewModel.Step--;
    }

    /// <summary>步骤 1 需至少选一个文件，步骤 2 需选择飞机；配置可不选</summary>
    private void NextStep_Click(object? sender, RoutedEventArgs e)
    {
        // Checks apply only to the step being left. Example: on step 1 with 0 files selected, a
        // warning shows and Step stays 1. On step 3 there is no check, so an empty config choice
        // moves on to step 4.
        if (_viewModel.Step == 1 && _viewModel.SelectedFileCount == 0) { ShowWarning("请至少选择一个文件"); return; }
        if (_viewModel.Step == 2 && _viewModel.SelectedAircraft == null) { ShowWarning("请选择飞机"); return; }
        // Upper bound: step 4 is the last, where the import button replaces this one.
        if (_viewModel.Step < 4) _viewModel.Step++;
    }

    /// <summary>导入完成后关闭返回 true，否则返回 false</summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(ImportCompleted);

    /// <summary>
    /// async void click handler. Any failure from ImportAsync is caught and shown as an "import
    /// failed" toast so the window stays open for another try or cancel.
    /// </summary>
    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        try { await _viewModel.ImportAsync(); }
        catch (Exception ex) { ShowWarning("导入失败: " + ex.Message); }
    }
}

/*
 * Builds the main view in code. It has a title bar for a borderless window, with a menu mark and
 * its own minimize, maximize and close buttons, and below it a scrolling page with a hero image,
 * notices, an error block, a status and progress dock, action buttons and chips. Nearly every
 * text, visibility, style class and command is bound by path to the DataContext, so the view model
 * drives what shows. The constructor must call InitializeComponent first, since only it assigns
 * the button fields that the constructor then wires. Presses outside interactive controls start a
 * window drag.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using DalvaFen.Resources;
using DalvaFen.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace DalvaFen.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Assigned only inside InitializeComponent; null until it runs.
    /// </summary>
    internal Button MarkButton = null!;
    internal Button MinimizeButton = null!;
    internal Button MaximizeButton = null!;
    internal Path MaximizeIcon = null!;
    internal Button CloseButton = null!;
    internal ScrollViewer PageScroll = null!;
    internal Button MainButton = null!;
    internal Button MoreButton = null!;

    public MainView()
    {
        InitializeComponent();
        // handledEventsToo lets presses that a child already marked handled still reach the drag
        // handler, which then filters out interactive controls itself.
        AddHandler(InputElement.PointerPressedEvent,
            TitleBarPointerPressed, handledEventsToo: true);
        // The window draws no system buttons, so the title bar's own buttons do their work.
        MinimizeButton.Click += (_, _) => WithWindow(w => w.WindowState = WindowState.Minimized);
        // Maximized goes to Normal; any other state, Minimized included, goes to Maximized.
        MaximizeButton.Click += (_, _) => WithWindow(w => w.WindowState =
            w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        CloseButton.Click += (_, _) => WithWindow(w => w.Close());
    }

    /// <summary>The control that takes the keyboard focus when the window opens.</summary>
    public Control InitialFocus => MainButton;

    private void WithWindow(Action<Window> action)
    {
        // When the top level is not a Window, the action is silently skipped.
        if (TopLevel.GetTopLevel(this) is Window window)
            action(window);
    }

    /// <summary>Whether a press on <paramref name="source"/> belongs to a control rather than to the window.</summary>
    private bool IsInteractive(Control source)
    {
        // Walks up from the pressed visual and stops at this view or the root. A press on an icon
        // inside a Button is therefore found interactive when the walk meets the Button.
        for (Visual? visual = source; visual is not null && visual != this; visual = visual.GetVisualParent())
        {
            if (visual is Button or TextBox or SelectableTextBlock or ScrollBar or MenuItem or ToggleButton)
                return true;
        }

        return false;
    }

    // Title bar drag (borderless window)
    private void TitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press drags. A source that is not a Control counts as non-interactive
        // and also drags.
        if (TopLevel.GetTopLevel(this) is Window window &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            (e.Source is not Control c || !IsInteractive(c)))
        {
            window.BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Every Register call happens before the scope is attached and completed at the end, since a
    /// completed scope refuses new names. The page's MinHeight is bound to the scroll viewer's
    /// viewport height, so the stage fills the window when short and scrolls when taller.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid { RowDefinitions = new RowDefinitions("52,*") };
        Content = root;

        // Title bar
        var titleBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetRow(titleBar, 0);
        BindResource(titleBar, Panel.BackgroundProperty, "TitleBarBackgroundBrush");
        root.Children.Add(titleBar);

        var dragArea = new Border { Background = Brushes.Transparent };
        Grid.SetColumnSpan(dragArea, 3);
        WindowDecorationProperties.SetElementRole(dragArea, WindowDecorationsElementRole.TitleBar);
        titleBar.Children.Add(dragArea);

        MarkButton = new Button { Name = "MarkButton" };
        nameScope.Register("MarkButton", MarkButton);
        Grid.SetColumn(MarkButton, 0);
        MarkButton.Classes.Add("mark");
        MarkButton.Margin = new Thickness(6, 0, 0, 0);
        WindowDecorationProperties.SetElementRole(MarkButton, WindowDecorationsElementRole.User);
        ToolTip.SetTip(MarkButton, Strings.MenuButton);
        AutomationProperties.SetName(MarkButton, Strings.MenuButton);

        var appMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        appMenu.Items.Add(CreateMenuItem("ButtonSettings", Strings.ButtonSettings, "OpenSettingsCommand"));
        appMenu.Items.Add(CreateMenuItem("ButtonOpenLogsFolder", Strings.ButtonOpenLogsFolder, "OpenLogsFolderCommand"));
        MarkButton.Flyout = appMenu;

        var markContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var markImage = new Image { Source = LoadBitmap("/Assets/logo-mark-56.png"), Width = 28, Height = 28 };
        AutomationProperties.SetAccessibilityView(markImage, AccessibilityView.Raw);
        markContent.Children.Add(markImage);
        var chevron = CreateIcon("M1.5,1.5 L5.5,5.5 L9.5,1.5");
        chevron.Width = 11;
        chevron.Height = 7;
        chevron.StrokeThickness = 1.4;
        markContent.Children.Add(chevron);
        MarkButton.Content = markContent;
        titleBar.Children.Add(MarkButton);

        var windowButtons = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(windowButtons, 2);
        titleBar.Children.Add(windowButtons);

        MinimizeButton = CreateChromeButton(nameScope, "MinimizeButton", Strings.WindowMinimize,
            CreateIcon("M0.5,6.5 H11.5"));
        windowButtons.Children.Add(MinimizeButton);

        MaximizeIcon = CreateIcon("M1.5,1.5 H10.5 V10.5 H1.5 Z");
        MaximizeIcon.Name = "MaximizeIcon";
        MaximizeButton = CreateChromeButton(nameScope, "MaximizeButton", Strings.WindowMaximize, MaximizeIcon);
        nameScope.Register("MaximizeIcon", MaximizeIcon);
        windowButtons.Children.Add(MaximizeButton);

        CloseButton = CreateChromeButton(nameScope, "CloseButton", Strings.WindowClose,
            CreateIcon("M1.5,1.5 L10.5,10.5 M10.5,1.5 L1.5,10.5"));
        CloseButton.Classes.Add("close");
        windowButtons.Children.Add(CloseButton);

        // Page
        PageScroll = new ScrollViewer { Name = "PageScroll" };
        nameScope.Register("PageScroll", PageScroll);
        Grid.SetRow(PageScroll, 1);
        PageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        root.Children.Add(PageScroll);

        var page = new Border { Padding = new Thickness(0) };
        page.Bind(Layoutable.MinHeightProperty, new Binding("Viewport.Height") { Source = PageScroll });
        PageScroll.Content = page;

        var stage = new Border { CornerRadius = new CornerRadius(0) };
        stage.Classes.Add("stage");
        page.Child = stage;

        var stageGrid = new Grid { RowDefinitions = new RowDefinitions("*") };
        stage.Child = stageGrid;

        var heroScope = new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Dark };
        Grid.SetRow(heroScope, 0);
        stageGrid.Children.Add(heroScope);

        var hero = new Panel { MinHeight = 380 };
        BindResource(hero, Panel.BackgroundProperty, "HeroBackgroundBrush");
        hero.ClipToBounds = true;
        heroScope.Child = hero;

        hero.Children.Add(new Border
        {
            Background = new ImageBrush
            {
                Source = LoadBitmap("/Assets/hero.jpg"),
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            }
        });

        var scrim = new Border();
        BindResource(scrim, Border.BackgroundProperty, "HeroScrimBrush");
        hero.Children.Add(scrim);

        var bottomScrim = new Border();
        BindResource(bottomScrim, Border.BackgroundProperty, "HeroBottomScrimBrush");
        hero.Children.Add(bottomScrim);

        var heroContent = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,24,312"),
            Margin = new Thickness(24, 24, 24, 56)
        };
        hero.Children.Add(heroContent);

        // Lockup and notices
        var lockupColumn = new StackPanel { Spacing = 22, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(lockupColumn, 0);
        heroContent.Children.Add(lockupColumn);

        var lockup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        lockupColumn.Children.Add(lockup);

        var lockupImage = new Image { Source = LoadBitmap("/Assets/logo-mark-144.png"), Width = 72, Height = 72 };
        AutomationProperties.SetAccessibilityView(lockupImage, AccessibilityView.Raw);
        lockup.Children.Add(lockupImage);

        var appName = new TextBlock();
        appName.Classes.Add("display");
        SetCaps(appName, TextBlock.TextProperty, "AppShortName");
        BindResource(appName, TextBlock.FontSizeProperty, "FontSizeLockup");
        appName.VerticalAlignment = VerticalAlignment.Center;
        lockup.Children.Add(appName);

        var notices = new Border();
        notices.Bind(Visual.IsVisibleProperty, new Binding("HasNotices"));
        notices.MaxWidth = 520;
        notices.HorizontalAlignment = HorizontalAlignment.Left;
        BindResource(notices, Border.BackgroundProperty, "NoticeBackdropBrush");
        notices.CornerRadius = new CornerRadius(8);
        notices.Padding = new Thickness(14, 12, 14, 12);
        lockupColumn.Children.Add(notices);

        var noticeList = new StackPanel { Spacing = 12 };
        notices.Child = noticeList;
        noticeList.Children.Add(CreateNotice("caution", "ShowUpdateCheckNotice", "UpdateCheckNoticeText", AutomationLiveSetting.Polite));
        noticeList.Children.Add(CreateNotice("caution", "IsLowSpace", "LowSpaceText", null));
        noticeList.Children.Add(CreateNotice("critical", "HasFolderMessage", "FolderMessage", AutomationLiveSetting.Assertive));
        noticeList.Children.Add(CreateNotice("caution", "HasReleaseProblem", "ReleaseProblemText", null));

        // Dock
        var dock = new DockColumn();
        Grid.SetColumn(dock, 2);
        dock.Gap = 12;
        heroContent.Children.Add(dock);

        var errorBlock = new Border();
        errorBlock.Classes.Add("errorBlock");
        errorBlock.Bind(Visual.IsVisibleProperty, new Binding("ShowErrorBlock"));
        errorBlock.Bind(AutomationProperties.NameProperty, new Binding("ErrorTitle"));
        AutomationProperties.SetAccessibilityView(errorBlock, AccessibilityView.Control);
        AutomationProperties.SetControlTypeOverride(errorBlock, AutomationControlType.Group);
        AutomationProperties.SetLiveSetting(errorBlock, AutomationLiveSetting.Assertive);
        errorBlock.Bind(ToolTip.TipProperty, new Binding("ErrorDetail"));
        dock.Children.Add(errorBlock);

        var errorContent = new StackPanel { Spacing = 8 };
        errorBlock.Child = errorContent;

        var errorHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        errorContent.Children.Add(errorHeader);

        var errorIcon = new Path();
        errorIcon.Classes.Add("icon");
        errorIcon.Classes.Add("critical");
        errorIcon.Data = Icons.Error;
        errorIcon.Width = 18;
        errorIcon.Height = 18;
        errorIcon.VerticalAlignment = VerticalAlignment.Top;
        errorIcon.Margin = new Thickness(0, 1, 0, 0);
        AutomationProperties.SetName(errorIcon, Strings.ErrorMark);
        errorHeader.Children.Add(errorIcon);

        var errorTitle = new TextBlock();
        Grid.SetColumn(errorTitle, 1);
        errorTitle.Classes.Add("alertTitle");
        errorTitle.Classes.Add("critical");
        errorTitle.Bind(TextBlock.TextProperty, new Binding("ErrorTitle"));
        errorTitle.TextWrapping = TextWrapping.Wrap;
        errorTitle.VerticalAlignment = VerticalAlignment.Center;
        errorHeader.Children.Add(errorTitle);

        var errorMessage = new SelectableTextBlock();
        errorMessage.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorMessage.TextWrapping = TextWrapping.Wrap;
        errorMessage.Classes.Add("caption");
        errorMessage.Classes.Add("secondary");
        errorContent.Children.Add(errorMessage);

        var errorHint = new SelectableTextBlock();
        errorHint.Bind(TextBlock.TextProperty, new Binding("ErrorPath"));
        errorHint.Bind(Visual.IsVisibleProperty, new Binding("HasErrorPath"));
        errorHint.TextWrapping = TextWrapping.Wrap;
        errorHint.Classes.Add("meta");
        errorHint.Classes.Add("tertiary");
        errorContent.Children.Add(errorHint);

        var errorActions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        errorContent.Children.Add(errorActions);
        errorActions.Children.Add(CreateCommandButton("ButtonRetry", Strings.ButtonRetry, "ErrorCanRetry", "RetryCommand", "ghost"));
        errorActions.Children.Add(CreateCommandButton("ButtonVerifyFiles", Strings.ButtonVerifyFiles, "ErrorCanVerify", "VerifyCommand", "ghost"));
        errorActions.Children.Add(CreateCommandButton("ButtonOpenLog", Strings.ButtonOpenLog, null, "OpenErrorLogCommand", "ghost"));

        var dockPanel = new Border();
        dockPanel.Classes.Add("dock");
        dock.Children.Add(dockPanel);

        var dockContent = new StackPanel { Spacing = 12 };
        dockPanel.Child = dockContent;

        // Realm
        var realmHeader = new StackPanel { Spacing = 3 };
        dockContent.Children.Add(realmHeader);

        var realmEyebrow = new TextBlock();
        realmEyebrow.Classes.Add("label");
        SetCaps(realmEyebrow, TextBlock.TextProperty, "RealmEyebrow");
        realmEyebrow.TextWrapping = TextWrapping.Wrap;
        realmHeader.Children.Add(realmEyebrow);

        var realmName = new TextBlock();
        realmName.Classes.Add("panelTitle");
        realmName.Classes.Add("display");
        realmName.Bind(TextBlock.TextProperty, new Binding("RealmTitle") { Converter = Caps.Converter });
        realmName.TextTrimming = TextTrimming.CharacterEllipsis;
        realmHeader.Children.Add(realmName);

        var realmDetail = new TextBlock();
        realmDetail.Classes.Add("caption");
        realmDetail.Classes.Add("secondary");
        realmDetail.Bind(TextBlock.TextProperty, new Binding("FolderText"));
        realmDetail.TextTrimming = TextTrimming.CharacterEllipsis;
        realmDetail.Bind(ToolTip.TipProperty, new Binding("FolderText"));
        realmHeader.Children.Add(realmDetail);

        // Status
        var status = new StackPanel { Spacing = 4 };
        dockContent.Children.Add(status);

        var statusLine = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        status.Children.Add(statusLine);

        var statusDot = new Ellipse();
        statusDot.Classes.Add("dot");
        BindSeverity(statusDot);
        statusDot.VerticalAlignment = VerticalAlignment.Top;
        statusDot.Margin = new Thickness(0, 5, 0, 0);
        statusLine.Children.Add(statusDot);

        var statusText = new TextBlock();
        Grid.SetColumn(statusText, 1);
        statusText.Bind(TextBlock.TextProperty, new Binding("Headline"));
        statusText.TextWrapping = TextWrapping.Wrap;
        statusText.Classes.Add("status");
        BindSeverity(statusText);
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        statusLine.Children.Add(statusText);

        var statusDetail = new TextBlock();
        statusDetail.Bind(TextBlock.TextProperty, new Binding("Description"));
        statusDetail.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        statusDetail.Classes.Add("caption");
        statusDetail.Classes.Add("secondary");
        statusDetail.TextWrapping = TextWrapping.Wrap;
        status.Children.Add(statusDetail);

        // Progress
        var progress = new StackPanel { Spacing = 8 };
        progress.Bind(Visual.IsVisibleProperty, new Binding("ShowProgress"));
        dockContent.Children.Add(progress);

        var progressHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        progress.Children.Add(progressHeader);

        var progressLabel = new TextBlock();
        progressLabel.Classes.Add("caption");
        progressLabel.Bind(TextBlock.TextProperty, new Binding("StepText"));
        progressLabel.TextWrapping = TextWrapping.Wrap;
        progressHeader.Children.Add(progressLabel);

        var progressPercent = new TextBlock();
        Grid.SetColumn(progressPercent, 1);
        progressPercent.Classes.Add("caption");
        progressPercent.Classes.Add("strong");
        progressPercent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        progressHeader.Children.Add(progressPercent);

        var progressBar = new ProgressBar();
        progressBar.Classes.Add("thin");
        progressBar.BindClass("paused", new Binding("IsPaused"), null);
        progressBar.Minimum = 0;
        progressBar.Maximum = 100;
        progressBar.Bind(RangeBase.ValueProperty, new Binding("ProgressPercent"));
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("ProgressIndeterminate"));
        AutomationProperties.SetName(progressBar, Strings.ProgressName);
        progress.Children.Add(progressBar);

        var progressDetails = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        progressDetails.Bind(Visual.IsVisibleProperty, new Binding("HasTimeLeft"));
        progress.Children.Add(progressDetails);

        var progressDetail = new TextBlock();
        progressDetail.Classes.Add("meta");
        progressDetail.Classes.Add("secondary");
        progressDetail.Bind(TextBlock.TextProperty, new Binding("SpeedText"));
        progressDetail.TextWrapping = TextWrapping.Wrap;
        progressDetails.Children.Add(progressDetail);

        var progressEta = new TextBlock();
        Grid.SetColumn(progressEta, 1);
        progressEta.Classes.Add("meta");
        progressEta.Bind(TextBlock.TextProperty, new Binding("TimeLeftText"));
        progressDetails.Children.Add(progressEta);

        var progressNote = new TextBlock();
        progressNote.Classes.Add("meta");
        progressNote.Classes.Add("secondary");
        progressNote.Bind(TextBlock.TextProperty, new Binding("ProgressAmountText"));
        progressNote.Bind(Visual.IsVisibleProperty, new Binding("HasBytes"));
        progress.Children.Add(progressNote);

        // Actions
        var actions = new StackPanel { Spacing = 8 };
        dockContent.Children.Add(actions);

        var actionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        actions.Children.Add(actionRow);

        var primaryActions = new Panel();
        actionRow.Children.Add(primaryActions);

        MainButton = new Button { Name = "MainButton" };
        nameScope.Register("MainButton", MainButton);
        MainButton.Classes.Add("primary");
        MainButton.Classes.Add("accent");
        MainButton.Bind(Visual.IsVisibleProperty, new Binding("ShowMainButton"));
        MainButton.Bind(InputElement.IsEnabledProperty, new Binding("MainButtonEnabled"));
        MainButton.IsDefault = true;
        MainButton.Bind(ContentControl.ContentProperty, new Binding("MainButtonText") { Converter = Caps.Converter });
        MainButton.Bind(AutomationProperties.NameProperty, new Binding("MainButtonText"));
        MainButton.Bind(Button.CommandProperty, new Binding("MainActionCommand"));
        primaryActions.Children.Add(MainButton);

        primaryActions.Children.Add(CreateCommandButton("ButtonResume", Strings.ButtonResume, "ShowResume", "PauseResumeCommand", "primary", "accent"));
        primaryActions.Children.Add(CreateCommandButton("ButtonPause", Strings.ButtonPause, "ShowPause", "PauseResumeCommand", "primary", "ghost"));
        primaryActions.Children.Add(CreateCommandButton("ButtonCancel", Strings.ButtonCancel, "ShowCancelInSlot", "CancelCommand", "primary", "ghost"));

        MoreButton = new Button { Name = "MoreButton" };
        nameScope.Register("MoreButton", MoreButton);
        Grid.SetColumn(MoreButton, 1);
        MoreButton.Classes.Add("ghost");
        MoreButton.Classes.Add("square");
        ToolTip.SetTip(MoreButton, Strings.ButtonMore);
        AutomationProperties.SetName(MoreButton, Strings.ButtonMore);

        var moreMenu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };
        moreMenu.Items.Add(CreateMenuItem("ButtonVerifyFiles", Strings.ButtonVerifyFiles, "VerifyCommand", "CanVerify"));
        moreMenu.Items.Add(CreateMenuItem("ButtonOpenGameFolder", Strings.ButtonOpenGameFolder, "OpenGameFolderCommand", "HasGameFolder"));
        moreMenu.Items.Add(CreateMenuItem("ButtonChangeFolder", Strings.ButtonChangeFolder, "ChangeFolderCommand"));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(CreateMenuItem("ButtonSettings", Strings.ButtonSettings, "OpenSettingsCommand"));
        MoreButton.Flyout = moreMenu;

        var moreDots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        moreDots.Children.Add(CreateMenuDot());
        moreDots.Children.Add(CreateMenuDot());
        moreDots.Children.Add(CreateMenuDot());
        MoreButton.Content = moreDots;
        actionRow.Children.Add(MoreButton);

        var actionHint = new TextBlock();
        actionHint.Bind(TextBlock.TextProperty, new Binding("MainButtonReason"));
        actionHint.Bind(Visual.IsVisibleProperty, new Binding("HasMainButtonReason"));
        actionHint.Classes.Add("caption");
        actionHint.Classes.Add("secondary");
        actionHint.TextWrapping = TextWrapping.Wrap;
        actions.Children.Add(actionHint);

        var cancelLink = CreateCommandButton("ButtonCancel", Strings.ButtonCancel, "ShowCancelBelow", "CancelCommand", "ghost");
        cancelLink.HorizontalAlignment = HorizontalAlignment.Stretch;
        actions.Children.Add(cancelLink);

        // Footer
        var footer = new Border();
        BindResource(footer, Border.BorderBrushProperty, "DividerBrush");
        footer.BorderThickness = new Thickness(0, 1, 0, 0);
        footer.Padding = new Thickness(0, 10, 0, 0);
        dockContent.Children.Add(footer);

        var footerText = new TextBlock();
        footerText.Bind(TextBlock.TextProperty, new Binding("FreeSpaceText"));
        footerText.TextWrapping = TextWrapping.Wrap;
        footerText.Classes.Add("meta");
        footerText.BindClass("secondary", new Binding("!IsLowSpace"), null);
        footerText.BindClass("caution", new Binding("HasReleaseProblem"), null);
        footer.Child = footerText;

        // Chips
        var chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(24, 0, 24, 16)
        };
        hero.Children.Add(chips);

        var connectionChip = new Border();
        connectionChip.Classes.Add("chip");
        chips.Children.Add(connectionChip);

        var connectionContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        connectionChip.Child = connectionContent;

        var connectionDot = new Ellipse();
        connectionDot.Classes.Add("dot");
        connectionDot.BindClass("neutral", new Binding("!IsConnectionOnline"), null);
        connectionDot.BindClass("caution", new Binding("IsConnectionFailed"), null);
        connectionContent.Children.Add(connectionDot);

        var connectionText = new TextBlock();
        connectionText.Bind(TextBlock.TextProperty, new Binding("ConnectionText"));
        connectionContent.Children.Add(connectionText);

        var versionChip = new Border();
        versionChip.Classes.Add("chip");
        chips.Children.Add(versionChip);

        var versionText = new TextBlock();
        versionText.Bind(TextBlock.TextProperty, new Binding("VersionText"));
        versionChip.Child = versionText;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static Bitmap LoadBitmap(string path)
    {
        // Assets resolve inside the DalvaFen assembly, so path must begin with "/". A missing
        // asset throws while the view is being built.
        using var stream = AssetLoader.Open(new Uri("avares://DalvaFen" + path));
        return new Bitmap(stream);
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The resource observable re-resolves the key from the element's place in the tree, so
        // values follow the theme, such as the dark variant scope around the hero.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetCaps(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // No service provider is passed. A binding result is attached as a binding; any other
        // value is set once.
        object value = new CapsExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    private static Path CreateIcon(string data)
    {
        var icon = new Path();
        icon.Classes.Add("icon");
        // Geometry.Parse reads path mini-language, and malformed data throws while the view is
        // built.
        icon.Data = Geometry.Parse(data);
        return icon;
    }

    private static Button CreateChromeButton(INameScope nameScope, string name, string label, Path icon)
    {
        var button = new Button { Name = name };
        // A name already registered to another element throws, so each chrome button name must be
        // unique.
        nameScope.Register(name, button);
        button.Classes.Add("chrome");
        WindowDecorationProperties.SetElementRole(button, WindowDecorationsElementRole.User);
        ToolTip.SetTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Content = icon;
        return button;
    }

    private static MenuItem CreateMenuItem(string captionKey, string label, string commandPath, string? enabledPath = null)
    {
        var item = new MenuItem();
        SetCaps(item, MenuItem.HeaderProperty, captionKey);
        AutomationProperties.SetName(item, label);
        // Without an enabled path, the item's enabled state comes from its command alone.
        if (enabledPath != null)
            item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    private static Button CreateCommandButton(string captionKey, string label, string? visiblePath, string commandPath, params string[] classes)
    {
        var button = new Button();
        // For example, ("primary", "ghost") gives a secondary-looking button in the primary slot.
        button.Classes.AddRange(classes);
        if (visiblePath != null)
            button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        SetCaps(button, ContentControl.ContentProperty, captionKey);
        AutomationProperties.SetName(button, label);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static Border CreateNotice(string severity, string visiblePath, string textPath, AutomationLiveSetting? liveSetting)
    {
        var notice = new Border();
        notice.Classes.Add("notice");
        notice.Classes.Add(severity);
        notice.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.TextWrapping = TextWrapping.Wrap;
        text.Classes.Add("caption");
        text.Classes.Add("secondary");
        // A null setting leaves the text without live announcements.
        if (liveSetting is { } setting)
            AutomationProperties.SetLiveSetting(text, setting);
        notice.Child = text;
        return notice;
    }

    private static void BindSeverity(StyledElement element)
    {
        // The three classes are bound separately; if several flags are true at once, all of the
        // classes apply.
        element.BindClass("neutral", new Binding("IsToneNeutral"), null);
        element.BindClass("caution", new Binding("IsToneCaution"), null);
        element.BindClass("critical", new Binding("IsToneCritical"), null);
    }

    private static Ellipse CreateMenuDot()
    {
        var dot = new Ellipse { Width = 4, Height = 4 };
        // Takes its fill from a resource, so the dots follow the theme.
        BindResource(dot, Shape.FillProperty, "TextPrimaryBrush");
        return dot;
    }
}

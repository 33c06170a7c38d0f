/*
 * Builds the camera card, a code-made control tree used as the item template for camera entries,
 * and wires the main window to its view model. The window sets its view model as DataContext, and
 * each built card binds by property name to whatever item it is given, so all card state lives in
 * the bound item rather than in the window. The card template is created once and cached, while
 * every card is built anew. On close, the window asks the view model to shut down without waiting
 * for it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Shapes = Avalonia.Controls.Shapes;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backing field for CameraCardTemplate; null until the property is first read.
    /// </summary>
    private IDataTemplate? _cameraCardTemplate;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        // Runs after InitializeComponent so the resources it loads exist; any later lookup of the
        // key "IconPading" then finds the same value as "IconSend".
        Resources["IconPading"] = Resources["IconSend"];
        DataContext = viewModel;
    }

    public IDataTemplate CameraCardTemplate =>
        _cameraCardTemplate ??= new FuncDataTemplate<object>((_, _) => BuildCameraCard(), true);

    protected override void OnClosed(System.EventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // The returned task is discarded, so closing is not delayed until shutdown finishes,
            // and any fault it raises is not observed here.
            _ = viewModel.CloseAsync();
        }

        base.OnClosed(e);
    }

    /// <summary>
    /// Assembles one card as a four-row grid: video area, audio badge, incoming-call bar and info
    /// row. Every dynamic value is a binding by name, so the bound item must expose these
    /// properties and commands or the affected parts stay empty or disabled.
    /// </summary>
    private Control BuildCameraCard()
    {
        var frame = new Image { Stretch = Stretch.Uniform };
        frame.Bind(Image.SourceProperty, new Binding("Frame"));

        // Placeholder icon centred over the video area while no frame is shown.
        var placeholderIcon = CreateIcon("icon", "IconCamera");
        placeholderIcon.Stroke = Brush.Parse("#FF3A4757");
        placeholderIcon.StrokeThickness = 1.6;
        placeholderIcon.Width = 28;
        placeholderIcon.Height = 28;
        placeholderIcon.HorizontalAlignment = HorizontalAlignment.Center;

        var placeholderText = new TextBlock
        {
            Classes = { "muted", "body" },
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Status feeds both this placeholder text and the status pill, so one value updates both
        // places.
        placeholderText.Bind(TextBlock.TextProperty, new Binding("Status"));

        var placeholder = new StackPanel
        {
            Classes = { "reveal" },
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { placeholderIcon, placeholderText }
        };
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("ShowPlaceholder"));

        var statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));

        var statusPill = new Border
        {
            Classes = { "pill" },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Ellipse { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center },
                    statusText
                }
            }
        };
        // The live and stale classes switch on and off with IsLive and IsStale, restyling the pill
        // and its dot.
        statusPill.BindClass("live", new Binding("IsLive"), null!);
        statusPill.BindClass("stale", new Binding("IsStale"), null!);

        var errorText = new TextBlock
        {
            Foreground = Brush.Parse("#FFFF9B94"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 48,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Long errors wrap, but MaxHeight of 48 at font size 12 allows only a few lines before an
        // ellipsis cuts the text.
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));

        var errorBanner = new Border
        {
            Classes = { "reveal" },
            Background = Brush.Parse("#D9080B0F"),
            Padding = new Thickness(12, 8),
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = errorText
        };
        errorBanner.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        var videoButton = new Button
        {
            Classes = { "video" },
            Content = new Grid { Children = { frame, placeholder, statusPill, errorBanner } }
        };
        // The whole video area is one button, so a click anywhere on it, including over the
        // overlays, opens the camera view.
        videoButton.Click += OnOpenCamera;
        // Sets the accessible name, since the button content is only an image and overlays.
        AutomationProperties.SetName(videoButton, "Открыть камеру крупно");

        var micIcon = CreateIcon("icon", "IconMic");
        micIcon.Stroke = Brush.Parse("#FF2A1D00");
        micIcon.StrokeThickness = 2.4;
        micIcon.Width = 12;
        micIcon.Height = 12;

        var audioText = new TextBlock
        {
            Foreground = Brush.Parse("#FF2A1D00"),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        audioText.Bind(TextBlock.TextProperty, new Binding("IncomingAudioText"));

        var audioBadge = new Border
        {
            Classes = { "incoming" },
            Background = Brush.Parse("#FFF5B942"),
            CornerRadius = new CornerRadius(12),
            Height = 24,
            Padding = new Thickness(10, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(12, 0, 12, 10),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { micIcon, audioText }
            }
        };
        // Row 2 keeps the badge under the info row (row 1); when HasIncomingAudio is false it is
        // hidden and the Auto row collapses to zero height.
        Grid.SetRow(audioBadge, 2);
        audioBadge.Bind(Visual.IsVisibleProperty, new Binding("HasIncomingAudio"));

        var phoneIcon = CreateIcon("icon", "IconPhone");
        // Stroke comes from the Accent resource; if that resource is missing or not a brush, the
        // cast gives null and the icon has no stroke.
        phoneIcon.Stroke = this.FindResource("Accent") as IBrush;
        phoneIcon.VerticalAlignment = VerticalAlignment.Center;

        var callText = new TextBlock
        {
            Text = "Входящий вызов",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#FFDDF7F3"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the text takes the width left by the icon and the two
        // buttons and wraps inside it.
        Grid.SetColumn(callText, 1);

        var declineButton = new Button
        {
            Classes = { "decline" },
            Content = "Отклонить",
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(declineButton, 2);
        declineButton.Bind(Button.CommandProperty, new Binding("DeclineCallCommand"));

        var acceptButton = new Button
        {
            Classes = { "primary" },
            Content = "Принять"
        };
        Grid.SetColumn(acceptButton, 3);
        acceptButton.Bind(Button.CommandProperty, new Binding("AcceptCallCommand"));

        var callBar = new Border
        {
            Classes = { "incoming" },
            MinHeight = 64,
            Padding = new Thickness(12, 0),
            Background = Brush.Parse("#F00E3430"),
            BorderBrush = Brush.Parse("#FF1E5550"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 10),
                Children = { phoneIcon, callText, declineButton, acceptButton }
            }
        };
        // Row 3 puts the call bar at the bottom of the card; like the badge it collapses when
        // HasIncomingCall is false.
        Grid.SetRow(callBar, 3);
        callBar.Bind(Visual.IsVisibleProperty, new Binding("HasIncomingCall"));

        var nameText = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));

        var addressText = new TextBlock
        {
            Classes = { "mono", "muted", "small" },
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        addressText.Bind(TextBlock.TextProperty, new Binding("Address"));

        var detailsText = new TextBlock
        {
            Classes = { "muted", "small" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240
        };
        detailsText.Bind(TextBlock.TextProperty, new Binding("Details"));
        // With MaxWidth 240 long details are trimmed, and the tooltip shows the full text.
        detailsText.Bind(ToolTip.TipProperty, new Binding("Details"));

        var recordIcon = CreateIcon("fill", "IconRecord");
        recordIcon.Fill = Brush.Parse("#FFFF5A52");

        var recordButton = new Button
        {
            Classes = { "ghost", "square" },
            Margin = new Thickness(0, 0, 8, 0),
            Content = recordIcon
        };
        Grid.SetColumn(recordButton, 1);
        // The recording class restyles the button while Recording is true, and CanRecord enables
        // or disables it separately from the command.
        recordButton.BindClass("recording", new Binding("Recording"), null!);
        recordButton.Bind(Button.CommandProperty, new Binding("ToggleRecordingCommand"));
        recordButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRecord"));
        recordButton.Bind(ToolTip.TipProperty, new Binding("RecordingHint"));
        recordButton.Bind(AutomationProperties.NameProperty, new Binding("RecordingHint"));

        var pauseIcon = CreateIcon("fill", "IconPause");
        // The leading ! negates the bound value, so the pause icon shows only while Paused is
        // false.
        pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("!Paused"));

        var playIcon = CreateIcon("fill", "IconPlay");
        playIcon.Bind(Visual.IsVisibleProperty, new Binding("Paused"));

        var pauseButton = new Button
        {
            Classes = { "ghost", "square" },
            Content = new Grid { Children = { pauseIcon, playIcon } }
        };
        Grid.SetColumn(pauseButton, 2);
        pauseButton.Bind(Button.CommandProperty, new Binding("TogglePauseCommand"));
        pauseButton.Bind(InputElement.IsEnabledProperty, new Binding("CanTogglePause"));
        pauseButton.Bind(ToolTip.TipProperty, new Binding("PauseHint"));
        pauseButton.Bind(AutomationProperties.NameProperty, new Binding("PauseHint"));

        var infoRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(14, 10, 10, 10),
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { nameText, addressText, detailsText }
                },
                recordButton,
                pauseButton
            }
        };
        // Row 1 puts name, address and controls directly under the fixed-height video row.
        Grid.SetRow(infoRow, 1);

        return new Border
        {
            Classes = { "card", "camera", "reveal" },
            Width = 392,
            Margin = new Thickness(0, 0, 16, 16),
            ClipToBounds = true,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("182,Auto,Auto,Auto"),
                Children = { videoButton, audioBadge, callBar, infoRow }
            }
        };
    }

    /// <summary>
    /// Returns a path styled by the given class ("icon" or "fill" here); if the resource is missing
    /// or not a geometry, Data is null and the path draws nothing.
    /// </summary>
    private Shapes.Path CreateIcon(string className, string resourceKey)
    {
        var path = new Shapes.Path { Classes = { className } };
        path.Data = this.FindResource(resourceKey) as Geometry;
        return path;
    }
}

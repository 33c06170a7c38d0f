using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MelvaLia.Viewer;

public partial class MainWindow : Avalonia.Controls.Window
{
    private static object BuildAlarmEntry(IServiceProvider provider)
    {
        var button = new Button();
        button.Classes.Add("recordingEntry");
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Height = 56;

        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Content = layout;

        var icon = new Grid
        {
            Width = 30,
            Height = 30,
        };
        layout.Children.Add(icon);

        var idleBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF302C32),
            CornerRadius = new CornerRadius(7),
        };
        idleBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsDownloading"));
        icon.Children.Add(idleBadge);

        var idleMark = new TextBlock
        {
            Text = "!",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        idleMark.Bind(TextBlock.ForegroundProperty, new Binding("SeverityBrush"));
        idleBadge.Child = idleMark;

        var runningBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF4B3A21),
            CornerRadius = new CornerRadius(7),
        };
        runningBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        icon.Children.Add(runningBadge);

        runningBadge.Child = new TextBlock
        {
            Text = "↓",
            Foreground = new ImmutableSolidColorBrush(0xFFF5B942),
            FontSize = 17,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var details = new StackPanel
        {
            Spacing = 3,
        };
        Grid.SetColumn(details, 1);
        layout.Children.Add(details);

        var cameraLabel = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        cameraLabel.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(cameraLabel);

        var modeStatus = new TextBlock();
        modeStatus.Bind(TextBlock.TextProperty, new Binding("Details"));
        modeStatus.Classes.Add("muted");
        modeStatus.Classes.Add("small");
        details.Children.Add(modeStatus);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        layout.Children.Add(status);

        var resolution = new TextBlock();
        resolution.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
        var accent = new StaticResourceExtension("Accent").ProvideValue(provider);
        resolution.SetValue(TextBlock.ForegroundProperty, accent);
        resolution.Classes.Add("small");
        resolution.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        status.Children.Add(resolution);

        var stoppedMark = new TextBlock
        {
            Text = "▣",
        };
        stoppedMark.Classes.Add("muted");
        stoppedMark.Classes.Add("small");
        stoppedMark.Bind(Visual.IsVisibleProperty, new Binding("HasClip"));
        status.Children.Add(stoppedMark);

        var recordingDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = new ImmutableSolidColorBrush(0xFFFF5A52),
        };
        recordingDot.Bind(Visual.IsVisibleProperty, new Binding("Unseen"));
        recordingDot.VerticalAlignment = VerticalAlignment.Center;
        status.Children.Add(recordingDot);

        return button;
    }
}

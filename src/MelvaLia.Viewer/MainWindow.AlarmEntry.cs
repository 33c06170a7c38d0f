/*
 * Builds one row of an alarm list as a stretched, fixed-height button whose content follows the
 * row's data context through bindings. The button holds a three-column grid: a status icon on the
 * left, title and detail text in the middle, and status markers on the right. The icon cell
 * overlays a severity badge and a downloading badge and switches between them on IsDownloading.
 * The service provider is used only to resolve the "Accent" resource for the progress label.
 */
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
    /// <summary>
    /// Each call creates a new, independent control tree, and every data-driven part is a binding
    /// rather than a copied value.
    /// </summary>
    private static Control BuildAlarmEntry(IServiceProvider provider)
    {
        var button = new Button();
        button.Classes.Add("recordingEntry");
        // Toggles the "selected" style class on and off as IsSelected changes, so selection
        // styling can target the row's class.
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Height = 56;

        // The outer columns size to their content and the middle star column takes the remaining
        // width, so long titles shrink rather than push the status markers out.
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

        // Both badges are added to this single-cell grid so they stack in the same 30 by 30 spot.
        var icon = new Grid
        {
            Width = 30,
            Height = 30,
        };
        layout.Children.Add(icon);

        var severityBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF302C32),
            CornerRadius = new CornerRadius(7),
        };
        // Bound to the negation of IsDownloading while the other badge binds to IsDownloading
        // itself, so for a boolean value only one badge shows at a time.
        severityBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsDownloading"));
        icon.Children.Add(severityBadge);

        var severityMark = new TextBlock
        {
            Text = "!",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the mark's colour tracks severity through SeverityBrush; the badge background stays
        // a fixed brush.
        severityMark.Bind(TextBlock.ForegroundProperty, new Binding("SeverityBrush"));
        severityBadge.Child = severityMark;

        var downloadingBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF4B3A21),
            CornerRadius = new CornerRadius(7),
        };
        downloadingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        icon.Children.Add(downloadingBadge);

        downloadingBadge.Child = new TextBlock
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

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var time = new TextBlock();
        time.Bind(TextBlock.TextProperty, new Binding("Details"));
        time.Classes.Add("muted");
        time.Classes.Add("small");
        details.Children.Add(time);

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        layout.Children.Add(status);

        var progress = new TextBlock();
        progress.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
        // A static lookup resolved once while the row is built, then stored directly as the
        // foreground value.
        var accent = new StaticResourceExtension("Accent").ProvideValue(provider);
        progress.SetValue(TextBlock.ForegroundProperty, accent);
        progress.Classes.Add("small");
        // Shown under the same condition as the downloading badge, so the progress text appears
        // only during a download.
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
        status.Children.Add(progress);

        var clipMark = new TextBlock
        {
            Text = "▣",
        };
        clipMark.Classes.Add("muted");
        clipMark.Classes.Add("small");
        // Shown only when HasClip is true.
        clipMark.Bind(Visual.IsVisibleProperty, new Binding("HasClip"));
        status.Children.Add(clipMark);

        var unseenDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = new ImmutableSolidColorBrush(0xFFFF5A52),
        };
        // The unseen marker shows only while Unseen is true.
        unseenDot.Bind(Visual.IsVisibleProperty, new Binding("Unseen"));
        unseenDot.VerticalAlignment = VerticalAlignment.Center;
        status.Children.Add(unseenDot);

        return button;
    }
}

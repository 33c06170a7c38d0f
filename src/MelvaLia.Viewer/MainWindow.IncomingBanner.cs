/*
 * Builds the incoming-call card in code: a bordered box holding a four-column grid with a phone
 * icon, a caption naming the caller, and decline and accept buttons. Visibility, the caller name
 * and both button commands are bindings against the inherited data context, so the card shows,
 * hides and reacts without further calls. Icon geometry, accent brush and monospace font are
 * looked up as resources once, when the card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
    // ── Карточка входящего вызова: иконка, кто звонит, «Отклонить» и «Принять».
    private Border BuildIncomingBanner()
    {
        var banner = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF10302D),
            BorderBrush = new ImmutableSolidColorBrush(0xFF1E5550),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 8),
            Margin = new Thickness(0, 0, 0, 12),
        };
        banner.Classes.Add("incoming");
        // The card has no other show or hide logic; HasIncomingCall alone decides whether it is
        // visible.
        banner.Bind(Visual.IsVisibleProperty, new Binding("HasIncomingCall"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        banner.Child = grid;

        var icon = new Path
        {
            Data = this.FindResource("IconPhone") as Geometry,
            Stroke = this.FindResource("Accent") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("icon");
        grid.Children.Add(icon);

        var caption = new TextBlock
        {
            Margin = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new ImmutableSolidColorBrush(0xFFDDF7F3),
            FontSize = 13,
        };
        Grid.SetColumn(caption, 1);
        caption.Inlines!.Add(new Run("Входящий вызов:") { FontWeight = FontWeight.SemiBold });
        caption.Inlines.Add(" ");
        // The name is its own Run so it can be bound and given a different font while the label
        // text stays fixed.
        var from = new Run();
        from.Bind(Run.TextProperty, new Binding("Name"));
        // Without a FontFamily resource the name keeps the caption's font.
        if (this.FindResource("Mono") is FontFamily mono)
            from.FontFamily = mono;
        caption.Inlines.Add(from);
        grid.Children.Add(caption);

        var decline = new Button
        {
            Content = "Отклонить",
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(decline, 2);
        decline.Classes.Add("decline");
        decline.Bind(Button.CommandProperty, new Binding("DeclineCallCommand"));
        grid.Children.Add(decline);

        var accept = new Button
        {
            Content = "Принять",
        };
        Grid.SetColumn(accept, 3);
        accept.Classes.Add("primary");
        accept.Bind(Button.CommandProperty, new Binding("AcceptCallCommand"));
        grid.Children.Add(accept);

        return banner;
    }

    // ── Панель элементов списка: переносит элементы по строкам.
    private static WrapPanel BuildItemsPanel() => new WrapPanel();
}

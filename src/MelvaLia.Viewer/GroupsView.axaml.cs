/*
 * Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MelvaLia.Viewer;

public partial class GroupsView : UserControl
{
    /// <summary>
    /// Without InitializeComponent the control's markup-defined content never appears.
    /// </summary>
    public GroupsView() => InitializeComponent();
}

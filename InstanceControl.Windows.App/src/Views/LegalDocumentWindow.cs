/*
 * Builds a fixed-size dialog for one legal document, laid out in code. The title and version are
 * docked at the top and a Close button at the bottom. The body fills the rest as wrapped,
 * selectable plain text inside a scroll viewer, so the markdown is shown as written rather than
 * rendered.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using InstanceControl.Windows.Core;

namespace InstanceControl.Windows.App.Views;

/// <summary>Shows one legal document: its title, version and body.</summary>
public sealed class LegalDocumentWindow : Window
{
    public LegalDocumentWindow(AccountLegalDocumentMetadata document)
    {
        Title = document.Title;
        Width = 640;
        Height = 560;
        // Centers on its owner, which LegalReviewView passes to ShowDialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        // The scroll viewer is the last child, so DockPanel's default last-child fill gives it the
        // space between the header and the button.
        Content = new DockPanel
        {
            Margin = new Avalonia.Thickness(20),
            Children =
            {
                new StackPanel
                {
                    // Docking is set through the attached-property indexer, since an object
                    // initializer cannot call DockPanel.SetDock.
                    [DockPanel.DockProperty] = Dock.Top,
                    Spacing = 4,
                    Margin = new Avalonia.Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new TextBlock { Text = document.Title, FontSize = 20, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = $"Version {document.Version}", Opacity = 0.72 },
                    },
                },
                new Border { [DockPanel.DockProperty] = Dock.Bottom, Margin = new Avalonia.Thickness(0, 12, 0, 0), Child = close },
                new ScrollViewer
                {
                    Content = new SelectableTextBlock { Text = document.BodyMarkdown, TextWrapping = TextWrapping.Wrap },
                },
            },
        };
    }
}

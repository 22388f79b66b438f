/*
 * Shows a fixed-size, non-resizable modal dialog centred on the owner window, with wrapped message
 * text and an OK button. The returned task completes when the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using System.Threading.Tasks;

namespace EthernetBridgeConnector
{
    internal static class MessageBox
    {
        public static async Task Show(Window owner, string message, string title)
        {
            var dlg = new Window
            {
                Title = title,
                Width = 420,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new StackPanel
                {
                    Margin = new Avalonia.Thickness(20), Spacing = 16,
                    Children =
                    {
                        new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                        new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Width = 80 }
                    }
                }
            };

            // The button is found again as the panel's second child so that its Click can close
            // the dialog. Closing from the title bar also ends the wait.
            if (dlg.Content is StackPanel sp && sp.Children[1] is Button btn)
                btn.Click += (_, _) => dlg.Close();

            await dlg.ShowDialog(owner);
        }
    }
}

/*
 * Builds and shows a modal window styled from the application's resources, used instead of the
 * standard message box. Show and ShowInfo both get a window from Build, set its owner and
 * position, then block in ShowDialog until it closes. Build wires each button to report through an
 * optional callback and then close the window. Show keeps the answer in a local variable that this
 * callback sets. ShowInfo passes no cancel text, so only one button appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalveVik.Client
{
    // Modal no visual do cliente, no lugar da MessageBox padrão do Windows.
    // Usa a paleta / fontes dos recursos da aplicação. Só Yes/No (pergunta) usa o
    // confirmText/cancelText; ShowInfo é um OK único, ainda no mesmo visual.
    public static class ConfirmDialog
    {
        public static bool Show(Window owner, string title, string message,
            string confirmText = "Sim", string cancelText = "Não")
        {
            // Starts false, so closing the window without clicking either button counts as a
            // refusal.
            var result = false;
            // ShowDialog blocks until the window closes, so any click has already written result
            // by the time it is returned.
            var win = Build(title, message, confirmText, cancelText, r => { result = r; });
            win.Owner = owner;
            // Without an owner there is nothing to center on, so the dialog centers on the screen
            // instead.
            win.WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            win.ShowDialog();
            return result;
        }

        public static void ShowInfo(Window owner, string title, string message, string okText = "OK")
        {
            // A null cancel text makes Build skip the cancel button, and with no callback the OK
            // click only closes the window.
            var win = Build(title, message, okText, null);
            win.Owner = owner;
            win.WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            win.ShowDialog();
        }

        /// <summary>
        /// Returns the window without showing it, so the caller must set Owner and placement and
        /// call ShowDialog. It reads Application.Current, so a running WPF application is required.
        /// </summary>
        internal static ModalWindow Build(string title, string message,
            string confirmText, string cancelText, Action<bool> onResult = null)
        {
            var r = Application.Current.Resources;
            var win = new ModalWindow
            {
                Style = (Style)r["P3ModalWindow"],
                HeaderTitle = title,
                HeaderGlyph = (Geometry)r["P3GlyphMonitor"],
                Width = 500,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
            };

            var body = new StackPanel { Margin = new Thickness(28, 22, 28, 22) };
            body.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)r["P3TextDim"],
                FontSize = 13.5,
                LineHeight = 21,
                Margin = new Thickness(0, 0, 0, 22),
            });

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The cancel button is added before OK, so it sits to the left in the right-aligned
            // row.
            if (!string.IsNullOrEmpty(cancelText))
            {
                var cancel = new Button
                {
                    Content = cancelText,
                    Style = (Style)r["P3GhostButton"],
                    MinWidth = 110,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                // The callback runs before Close, so the caller's result is already set when
                // ShowDialog returns.
                cancel.Click += (_, _) => { onResult?.Invoke(false); win.Close(); };
                btns.Children.Add(cancel);
            }
            var ok = new Button
            {
                Content = confirmText,
                Style = (Style)r["P3AccentButton"],
                MinWidth = 140,
            };
            ok.Click += (_, _) => { onResult?.Invoke(true); win.Close(); };
            btns.Children.Add(ok);

            body.Children.Add(btns);
            win.Content = body;
            return win;
        }
    }
}

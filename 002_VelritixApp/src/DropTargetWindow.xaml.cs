using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Velritix.App
{
    /// <summary>
    /// A small topmost box that takes dropped text or links and hands on the first http/https URL;
    /// it is dragged by any point and a double-click brings the main window back.
    /// </summary>
    public partial class DropTargetWindow : Window
    {
        public event Action<string>? UrlDropped;
        public event Action? RestoreMainRequested;

        public DropTargetWindow()
        {
            InitializeComponent();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.Text) || e.Data.GetDataPresent(DataFormats.UnicodeText)
                ? DragDropEffects.Copy | DragDropEffects.Link
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Same pick as MainWindow_Drop: the first absolute http or https token of the text.
            string? text = e.Data.GetData(DataFormats.UnicodeText) as string ?? e.Data.GetData(DataFormats.Text) as string;
            string? url = text?.Split(new[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(s => Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps));
            if (!string.IsNullOrEmpty(url)) UrlDropped?.Invoke(url);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
                RestoreMainRequested?.Invoke();
            else
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}

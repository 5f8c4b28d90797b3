/*
 * A dialog that shows a fixed message and a URL, with buttons to copy the URL or close.
 */
using System.Windows;

namespace Finch;

public partial class UrlMessageBox : Window
{
    public string Message { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    
    public UrlMessageBox(string url)
    {
        InitializeComponent();
        Message = "Could not open the browser. Please copy the URL and paste it into your browser to continue";
        Url = url;
        // Set last, after Message and Url, so the bindings read the final values; the properties
        // raise no change notices.
        DataContext = this;
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(Url);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

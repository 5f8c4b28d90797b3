using System;
using System.Windows;
using System.Windows.Navigation;

namespace Finch
{
    /// <summary>
    /// A message with a link inside it: the text before the link, the link text and address, the
    /// text after it, and the window title.
    /// </summary>
    public partial class MessageDialogWithLink : Window
    {
        public MessageDialogWithLink(string messageStart, string linkText, string url, string messageEnd, string title)
        {
            InitializeComponent();
            MessageStart.Text = messageStart;
            LinkText.Text = linkText;
            Link.NavigateUri = new Uri(url);
            MessageEnd.Text = messageEnd;
            Title = title;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            FinchHelper.OpenInBrowser(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

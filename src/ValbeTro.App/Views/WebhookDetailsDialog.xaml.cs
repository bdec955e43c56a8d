/*
 * Dialog window whose close button only closes it.
 */
using System.Windows;

namespace ValbeTro.App.Views;

public partial class WebhookDetailsDialog : Window
{
    public WebhookDetailsDialog()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}

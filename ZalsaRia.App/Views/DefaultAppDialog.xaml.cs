/*
 * A dialog whose settings button closes it with a true result; DoNotShowAgain reads the checkbox.
 */
using System.Windows;

namespace ZalsaRia.App.Views;

public partial class DefaultAppDialog : Window
{
    public DefaultAppDialog()
    {
        InitializeComponent();
    }

    public bool DoNotShowAgain => DoNotShowAgainBox.IsChecked == true;

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

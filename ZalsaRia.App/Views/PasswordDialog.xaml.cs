/*
 * A dialog that shows the caller's title and prompt, closes with a true result on OK, and exposes
 * the typed password.
 */
using System.Windows;

namespace ZalsaRia.App.Views;

public partial class PasswordDialog : Window
{
    public PasswordDialog(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
    }

    public string Password => PasswordBox.Password;

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}

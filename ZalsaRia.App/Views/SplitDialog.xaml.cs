/*
 * Collects split settings, either each page alone or typed page ranges, and checks the ranges
 * against the page count before closing with a true result.
 */
using ZalsaRia.Core;
using System;
using System.Windows;

namespace ZalsaRia.App.Views;

public partial class SplitDialog : Window
{
    private readonly int _pageCount;

    public SplitDialog(int pageCount)
    {
        _pageCount = pageCount;
        InitializeComponent();
    }

    public bool SplitEveryPage => EveryOption.IsChecked == true;
    public string Ranges => RangesBox.Text;

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        if (RangesBox != null) RangesBox.IsEnabled = RangesOption.IsChecked == true;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The parsed groups are discarded; parsing only serves to throw on bad input, whose
            // message is shown while the dialog stays open.
            if (!SplitEveryPage) PdfPageRangeParser.ParseGroups(Ranges, _pageCount);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Invalid Page Range", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}

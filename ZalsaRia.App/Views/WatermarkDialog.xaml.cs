/*
 * Gathers watermark settings from its controls and closes with a true result only when non-blank
 * text was entered; callers then read the properties, each computed from the current control
 * state.
 */
using ZalsaRia.Core.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ZalsaRia.App.Views;

public partial class WatermarkDialog : Window
{
    public WatermarkDialog()
    {
        InitializeComponent();
    }

    public string WatermarkText => WatermarkTextBox.Text.Trim();
    /// <summary>
    /// The slider is read as a percentage, so a value of 75 gives an opacity of 0.75.
    /// </summary>
    public double OpacityValue => OpacitySlider.Value / 100.0;
    public double Rotation => double.Parse(((ComboBoxItem)RotationBox.SelectedItem).Tag.ToString()!, CultureInfo.InvariantCulture);
    public string FontFamilyName => string.IsNullOrWhiteSpace(FontBox.Text) ? "Segoe UI" : FontBox.Text.Trim();
    /// <summary>
    /// Text that does not parse falls back to 48; parsed sizes are clamped to 8–144, so 200 becomes
    /// 144.
    /// </summary>
    public double FontSizeValue => double.TryParse(FontSizeBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? Math.Clamp(value, 8, 144) : 48;

    public WatermarkPosition Position
    {
        get
        {
            // A missing or unrecognised Tag on the selected item falls back to Diagonal.
            return Enum.TryParse<WatermarkPosition>(((ComboBoxItem)PositionBox.SelectedItem).Tag?.ToString(), out var position)
                ? position
                : WatermarkPosition.Diagonal;
        }
    }

    public bool ApplyToAllPages => AllPagesOption.IsChecked == true;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(WatermarkText))
        {
            MessageBox.Show(this, "Enter the watermark text.", "Watermark", MessageBoxButton.OK, MessageBoxImage.Warning);
            WatermarkTextBox.Focus();
            return;
        }

        DialogResult = true;
    }
}

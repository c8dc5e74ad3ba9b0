/*
 * Hosts an on-canvas text editor with a format popup for font, size, bold, italic and alignment.
 * The constructor snapshots the starting text and format, fills the controls, and sets _ready so
 * later control changes restyle the TextBox through ApplyFormat. Each text or format change queues
 * a single deferred ResizeToContent, which measures the text to size the editor between its bounds
 * and records the display size to report. Arrow buttons raise MoveRequested and accumulate
 * offsets. Apply, from the button or Ctrl+Enter, raises ApplyRequested with the current values;
 * Cancel or Escape raises CancelRequested.
 */
using ZalsaRia.Core.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalsaRia.App.Controls;

public partial class InlineTextEditor
{
    /// <summary>
    /// Converts point sizes into editor pixels; the constructor floors it at 0.1 so a zero or
    /// negative factor cannot collapse the preview font.
    /// </summary>
    private readonly double _pixelsPerPoint;
    private readonly double _minimumEditorWidth;
    private readonly double _minimumEditorHeight;
    private readonly double _maximumEditorWidth;
    private readonly double _maximumEditorHeight;
    /// <summary>
    /// The selection size as given, at least 1 each way; it is reported back unchanged while the
    /// content and format still match the starting values.
    /// </summary>
    private readonly double _originalSelectionWidth;
    private readonly double _originalSelectionHeight;
    /// <summary>
    /// Starting values kept for HasInitialContentAndFormat to compare against.
    /// </summary>
    private readonly string _initialText;
    private readonly string _initialFontFamily;
    private readonly double _initialFontSize;
    private readonly bool _initialBold;
    private readonly bool _initialItalic;
    /// <summary>
    /// Stays false until the constructor has filled every control, so Format_Changed and
    /// QueueResizeToContent ignore changes raised during setup.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while a resize callback is queued, so a burst of changes produces one measurement.
    /// </summary>
    private bool _resizePending;
    /// <summary>
    /// Size in selection units handed to ApplyRequested; ResizeToContent recomputes it after each
    /// measurement.
    /// </summary>
    private double _persistedDisplayWidth;
    private double _persistedDisplayHeight;

    public event EventHandler<InlineTextEditEventArgs>? ApplyRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler<InlineTextMoveEventArgs>? MoveRequested;

    /// <summary>
    /// Sum of the one-unit steps taken with the move buttons, reported with Apply.
    /// </summary>
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }

    public InlineTextEditor(
        string text, string fontFamily, double fontSize, bool bold, bool italic,
        byte textRed, byte textGreen, byte textBlue,
        double pixelsPerPoint, double selectionWidth, double selectionHeight,
        double maximumWidth, double maximumHeight)
    {
        _pixelsPerPoint = Math.Max(0.1, pixelsPerPoint);
        _originalSelectionWidth = Math.Max(1, selectionWidth);
        _originalSelectionHeight = Math.Max(1, selectionHeight);
        // Minimums are at least 12 by 16, and each maximum is raised to its minimum, so the
        // Math.Clamp calls in ResizeToContent never get a minimum above the maximum, which would
        // throw.
        _minimumEditorWidth = Math.Max(12, selectionWidth);
        _minimumEditorHeight = Math.Max(16, selectionHeight);
        _maximumEditorWidth = Math.Max(_minimumEditorWidth, maximumWidth);
        _maximumEditorHeight = Math.Max(_minimumEditorHeight, maximumHeight);
        _initialText = text;
        _initialFontFamily = fontFamily;
        // Clamped to the same 4 to 144 range as SelectedSize, so an untouched size box compares
        // equal: 200 becomes 144 in both places.
        _initialFontSize = Math.Clamp(fontSize, 4, 144);
        _initialBold = bold;
        _initialItalic = italic;
        _persistedDisplayWidth = _originalSelectionWidth;
        _persistedDisplayHeight = _originalSelectionHeight;
        InitializeComponent();
        EditorBox.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(textRed, textGreen, textBlue));
        Width = _minimumEditorWidth;
        Height = _minimumEditorHeight;
        EditorBox.Text = text;
        FontBox.Text = fontFamily;
        // The box shows one decimal place; 12.34 is shown as 12.3, and the 0.05 tolerance in
        // HasInitialContentAndFormat still treats that as unchanged.
        SizeBox.Text = Math.Clamp(Math.Round(fontSize, 1), 4, 144).ToString(System.Globalization.CultureInfo.InvariantCulture);
        BoldButton.IsChecked = bold;
        ItalicButton.IsChecked = italic;
        // _ready must be set before ApplyFormat so its QueueResizeToContent call is not ignored.
        _ready = true;
        ApplyFormat();
        EditorBox.TextChanged += (_, _) => QueueResizeToContent();
        // Once in the tree the editor can be measured with its real DPI; selecting all text lets
        // the first keystroke replace it.
        Loaded += (_, _) =>
        {
            ResizeToContent();
            FormatPopup.IsOpen = true;
            EditorBox.Focus();
            EditorBox.SelectAll();
        };
        // Closes the popup when the editor leaves the tree so it is not left open without its
        // target.
        Unloaded += (_, _) => FormatPopup.IsOpen = false;
    }

    private string SelectedFont => !string.IsNullOrWhiteSpace(FontBox.Text)
        ? FontBox.Text.Trim()
        : "Segoe UI";

    /// <summary>
    /// Parsed with the invariant culture to match how the constructor wrote it; "abc" gives 12 and
    /// "200" gives 144.
    /// </summary>
    private double SelectedSize =>
        double.TryParse(SizeBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? Math.Clamp(value, 4, 144)
            : 12;

    /// <summary>
    /// Reads the selected item's Tag as a PdfTextAlignment name; no selection, a missing Tag or an
    /// unknown name all give Left.
    /// </summary>
    private ZalsaRia.Core.Models.PdfTextAlignment SelectedAlignment =>
        AlignBox.SelectedItem is ComboBoxItem { Tag: { } tag } &&
            Enum.TryParse(tag.ToString(), out ZalsaRia.Core.Models.PdfTextAlignment alignment)
            ? alignment
            : ZalsaRia.Core.Models.PdfTextAlignment.Left;

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready)
        {
            ApplyFormat();
        }
    }

    private void ApplyFormat()
    {
        // Guards against calls before InitializeComponent has assigned the TextBox.
        if (EditorBox is null)
        {
            return;
        }
        // The preview font is the point size scaled by the pixels-per-point factor,
        // so the on-screen editor matches the size the text is rendered at.
        EditorBox.FontFamily = new FontFamily(SelectedFont);
        // For example, 12 points at 2 pixels per point gives a 24-pixel preview font.
        EditorBox.FontSize = SelectedSize * _pixelsPerPoint;
        EditorBox.FontWeight = BoldButton?.IsChecked == true ? FontWeights.Bold : FontWeights.Normal;
        EditorBox.FontStyle = ItalicButton?.IsChecked == true ? FontStyles.Italic : FontStyles.Normal;
        EditorBox.TextAlignment = SelectedAlignment switch
        {
            ZalsaRia.Core.Models.PdfTextAlignment.Center => TextAlignment.Center,
            ZalsaRia.Core.Models.PdfTextAlignment.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
        QueueResizeToContent();
    }

    private void QueueResizeToContent()
    {
        if (!_ready || _resizePending)
        {
            return;
        }
        _resizePending = true;
        // Queued at Loaded priority, which runs after Normal, DataBind and Render work, so the
        // TextBox already carries the new font and text when measured.
        Dispatcher.BeginInvoke(() =>
        {
            // Cleared before resizing so a change made during the resize can queue another pass.
            _resizePending = false;
            ResizeToContent();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ResizeToContent()
    {
        if (EditorBox is null)
        {
            return;
        }
        var typeface = new Typeface(
            EditorBox.FontFamily,
            EditorBox.FontStyle,
            EditorBox.FontWeight,
            EditorBox.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Empty text is measured as a space so the editor keeps one line of height.
        string text = string.IsNullOrEmpty(EditorBox.Text) ? " " : EditorBox.Text;
        // Each line is measured unwrapped after turning CRLF into LF, with empty lines taken as a
        // space, to find the widest line.
        double widestLine = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Select(line => new FormattedText(
                    string.IsNullOrEmpty(line) ? " " : line,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    EditorBox.FontSize,
                    Brushes.Black,
                    pixelsPerDip)
                .WidthIncludingTrailingWhitespace)
            .DefaultIfEmpty(0)
            .Max();
        // Adds 10 to the widest line and clamps: widest 200 with bounds 50 to 400 gives 210; a
        // line of 600 gives 400.
        double editorWidth = Math.Clamp(
            Math.Max(_minimumEditorWidth, widestLine + 10),
            _minimumEditorWidth,
            _maximumEditorWidth);
        // Height is measured with wrapping at the chosen width minus the same 10, so lines cut by
        // the maximum width add to the height.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, EditorBox.FontSize, Brushes.Black, pixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, editorWidth - 10),
            MaxTextHeight = Math.Max(1, _maximumEditorHeight - 8)
        };
        double editorHeight = Math.Clamp(
            Math.Max(_minimumEditorHeight, formatted.Height + 8),
            _minimumEditorHeight,
            _maximumEditorHeight);
        Width = editorWidth;
        Height = editorHeight;
        // While text and format are unchanged, keep the original selection size.
        if (HasInitialContentAndFormat())
        {
            _persistedDisplayWidth = _originalSelectionWidth;
            _persistedDisplayHeight = _originalSelectionHeight;
        }
        else
        {
            // Subtracts the 10 and 8 added above; an 80 by 20 selection with a 210 by 40 editor
            // persists as 200 by 32, never below the original.
            _persistedDisplayWidth = Math.Max(_originalSelectionWidth, editorWidth - 10);
            _persistedDisplayHeight = Math.Max(_originalSelectionHeight, editorHeight - 8);
        }
        // Keeps the popup beside the editor after its size changes.
        RepositionFormatPopup();
    }

    /// <summary>
    /// Font names compare case-insensitively, sizes within 0.05, and alignment counts as unchanged
    /// only when Left.
    /// </summary>
    private bool HasInitialContentAndFormat() =>
        string.Equals(EditorBox.Text, _initialText, StringComparison.Ordinal) &&
        string.Equals(SelectedFont, _initialFontFamily, StringComparison.OrdinalIgnoreCase) &&
        Math.Abs(SelectedSize - _initialFontSize) < 0.05 &&
        (BoldButton.IsChecked == true) == _initialBold &&
        (ItalicButton.IsChecked == true) == _initialItalic &&
        SelectedAlignment == ZalsaRia.Core.Models.PdfTextAlignment.Left;

    public void RepositionFormatPopup()
    {
        if (FormatPopup?.IsOpen != true)
        {
            return;
        }
        // An open popup does not follow its target; nudging the offset re-runs placement.
        double currentHorizontalOffset = FormatPopup.HorizontalOffset;
        FormatPopup.HorizontalOffset = currentHorizontalOffset + 0.1;
        FormatPopup.HorizontalOffset = currentHorizontalOffset;
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string direction })
        {
            return;
        }
        // A Tag other than the four directions gives a zero step, but the event is still raised.
        double dx = direction == "Left" ? -1 : direction == "Right" ? 1 : 0;
        double dy = direction == "Up" ? -1 : direction == "Down" ? 1 : 0;
        OffsetX += dx;
        OffsetY += dy;
        // Listeners get the single step, while OffsetX and OffsetY hold the running total sent
        // with Apply.
        MoveRequested?.Invoke(this, new InlineTextMoveEventArgs(dx, dy));
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => Apply();

    private void Apply()
        => ApplyRequested?.Invoke(this, new InlineTextEditEventArgs(
            EditorBox.Text,
            SelectedFont,
            SelectedSize,
            BoldButton.IsChecked == true,
            ItalicButton.IsChecked == true,
            SelectedAlignment,
            OffsetX,
            OffsetY,
            _persistedDisplayWidth,
            _persistedDisplayHeight));

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => CancelRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs in the preview phase, before the TextBox handles the key; Ctrl+Enter applies only with
    /// Control alone, not Ctrl+Shift.
    /// </summary>
    private void EditorBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Apply();
            e.Handled = true;
        }
    }
}

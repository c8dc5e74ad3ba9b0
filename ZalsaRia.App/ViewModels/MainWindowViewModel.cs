using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Serilog;
using ZalsaRia.App.Models;
using ZalsaRia.App.Services;
using ZalsaRia.App.Views;
using ZalsaRia.Conversion;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using ZalsaRia.Excel;

namespace ZalsaRia.App.ViewModels;

/// <summary>
/// One document tab: a PdfDocumentSession and the pages, images, search and commands the window
/// shows for it.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Pages and thumbnails are rendered this many pixels wide; at zoom 1 a page shows at that
    /// width.
    /// </summary>
    private const int PreviewWidth = 1200;
    private const int PrintWidth = 2400;

    private readonly PdfFileService _files;
    private readonly PdfRenderService _renderer;
    private readonly SettingsService _settingsService;
    private readonly IPdfOcrService _ocr;
    private readonly CrashDiagnosticsService? _diagnostics;
    private readonly PdfDocumentSession _session;
    private readonly PdfTextSearchService _search = new();
    private readonly IsolatedPdfPreviewRenderer _preview = new();
    private int _selectedIndex = -1;
    private double _zoom;
    private bool _isEditMode;
    private bool _isHandMode;
    private bool _isBusy;
    private bool _initialFitPending;
    private bool _sortRecentByName;
    private bool _disposed;
    private ImageSource? _currentImage;
    private string _searchText = string.Empty;
    private string? _statusMessage;

    public MainWindowViewModel(
        PdfFileService files,
        PdfRenderService renderer,
        AppSettings settings,
        SettingsService settingsService,
        IPdfOcrService ocr,
        CrashDiagnosticsService? diagnostics)
    {
        _files = files;
        _renderer = renderer;
        Settings = settings;
        _settingsService = settingsService;
        _ocr = ocr;
        _diagnostics = diagnostics;
        _session = new PdfDocumentSession(files);
        Zoom = settings.DefaultZoom;
        RefreshRecentFiles();

        OpenCommand = new RelayCommand(Open, () => !_isBusy);
        SaveCommand = new RelayCommand(() => _ = SaveAsync(_session.FilePath!), CanChangeDocument);
        SaveAsCommand = new RelayCommand(SaveAs, CanChangeDocument);
        SearchCommand = new RelayCommand(() => _ = SearchAsync(), () => HasOpenDocument);
        DeleteCommand = new RelayCommand(() => ChangePages(Delete), CanChangeDocument);
        PreviousCommand = new RelayCommand(() => SelectedIndex--, () => SelectedIndex > 0);
        NextCommand = new RelayCommand(() => SelectedIndex++, () => SelectedIndex >= 0 && SelectedIndex < Pages.Count - 1);
        ZoomInCommand = new RelayCommand(() => Zoom += 0.1, () => HasOpenDocument);
        ZoomOutCommand = new RelayCommand(() => Zoom -= 0.1, () => HasOpenDocument);
        UndoEditCommand = new RelayCommand(() => ApplyHistory(_session.UndoTextEdit(out var index), index), () => CanChangeDocument() && _session.CanUndoTextEdit);
        RedoEditCommand = new RelayCommand(() => ApplyHistory(_session.RedoTextEdit(out var index), index), () => CanChangeDocument() && _session.CanRedoTextEdit);
        RotateLeftCommand = new RelayCommand(() => ChangePages(indices => Rotate(indices, clockwise: false)), CanChangeDocument);
        RotateRightCommand = new RelayCommand(() => ChangePages(indices => Rotate(indices, clockwise: true)), CanChangeDocument);
        MoveUpCommand = new RelayCommand(() => ChangePages(indices => Move(indices, -1)), CanChangeDocument);
        MoveDownCommand = new RelayCommand(() => ChangePages(indices => Move(indices, 1)), CanChangeDocument);
        DuplicateCommand = new RelayCommand(() => ChangePages(Duplicate), CanChangeDocument);
        InsertPagesCommand = new RelayCommand(InsertPages, CanChangeDocument);
        SplitCommand = new RelayCommand(() => _ = SplitAsync(), CanChangeDocument);
        WatermarkCommand = new RelayCommand(AddWatermark, CanChangeDocument);
        RemoveWatermarkCommand = new RelayCommand(RemoveWatermark, CanChangeDocument);
        SetPasswordCommand = new RelayCommand(SetPassword, CanChangeDocument);
        RemovePasswordCommand = new RelayCommand(RemovePassword, CanChangeDocument);
        ConvertToWordCommand = new RelayCommand(() => ConvertDocument("Word document (*.docx)|*.docx", ".docx", (pages, path) => CreateConversion().ConvertToWord(pages, path)), CanChangeDocument);
        ConvertToPowerPointCommand = new RelayCommand(() => ConvertDocument("PowerPoint presentation (*.pptx)|*.pptx", ".pptx", (pages, path) => CreateConversion().ConvertToPowerPoint(pages, path)), CanChangeDocument);
        ConvertToExcelPerPageCommand = new RelayCommand(() => ConvertToExcel(ExcelWorksheetMode.OneWorksheetPerPage), CanChangeDocument);
        ConvertToExcelSingleSheetCommand = new RelayCommand(() => ConvertToExcel(ExcelWorksheetMode.SingleWorksheet), CanChangeDocument);
        ConvertToImagesCommand = new RelayCommand(ConvertToImages, CanChangeDocument);
    }

    public Window? Owner { get; set; }
    public AppSettings Settings { get; }
    public ObservableCollection<PageThumbnailViewModel> Pages { get; } = [];
    public IReadOnlyList<PageReference> DocumentPages => _session.Pages;
    public List<int> SelectedIndices { get; } = [];
    public ObservableCollection<PdfSearchResult> SearchResults { get; } = [];
    public ObservableCollection<string> RecentFiles { get; } = [];
    public bool HasOpenDocument => _session.FilePath is not null;
    public string FileName => _session.FilePath is { } path ? Path.GetFileName(path) : "Home";
    public string WindowTitle => HasOpenDocument ? $"{FileName}{(_session.IsModified ? " *" : string.Empty)} - ZalsaRia" : "ZalsaRia";

    public ICommand OpenCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand UndoEditCommand { get; }
    public ICommand RedoEditCommand { get; }
    public ICommand RotateLeftCommand { get; }
    public ICommand RotateRightCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand InsertPagesCommand { get; }
    public ICommand SplitCommand { get; }
    public ICommand WatermarkCommand { get; }
    public ICommand RemoveWatermarkCommand { get; }
    public ICommand SetPasswordCommand { get; }
    public ICommand RemovePasswordCommand { get; }
    public ICommand ConvertToWordCommand { get; }
    public ICommand ConvertToPowerPointCommand { get; }
    public ICommand ConvertToExcelPerPageCommand { get; }
    public ICommand ConvertToExcelSingleSheetCommand { get; }
    public ICommand ConvertToImagesCommand { get; }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (!Set(ref _selectedIndex, value)) return;
            CurrentImage = value >= 0 && value < Pages.Count ? Pages[value].FullImage : null;
        }
    }

    public double Zoom
    {
        get => _zoom;
        set => Set(ref _zoom, Math.Clamp(value, 0.1, 5));
    }

    /// <summary>
    /// Edit mode and hand mode exclude each other.
    /// </summary>
    public bool IsEditMode
    {
        get => _isEditMode;
        set
        {
            if (Set(ref _isEditMode, value) && value) IsHandMode = false;
        }
    }

    public bool IsHandMode
    {
        get => _isHandMode;
        set
        {
            if (Set(ref _isHandMode, value) && value) IsEditMode = false;
        }
    }

    /// <summary>
    /// The image of the selected page once it is rendered.
    /// </summary>
    public ImageSource? CurrentImage
    {
        get => _currentImage;
        private set => Set(ref _currentImage, value);
    }

    public string SearchText
    {
        get => _searchText;
        set => Set(ref _searchText, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    /// <summary>
    /// Opens the first file here when this tab holds no document, and every other file in a tab
    /// of its own.
    /// </summary>
    public void OpenPaths(IEnumerable<string> paths)
    {
        var remaining = paths.ToList();
        if (remaining.Count == 0) return;
        if (!HasOpenDocument)
        {
            OpenPath(remaining[0]);
            remaining.RemoveAt(0);
        }
        if (remaining.Count > 0) (Owner as MainWindow)?.OpenDocumentTabs(remaining);
    }

    /// <summary>
    /// Opens a file in this tab, asking for its password when it has one. A cancelled prompt or a
    /// failed open leaves the tab as it was.
    /// </summary>
    public void OpenPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        _diagnostics?.BeginOperation("Open document", fullPath);
        try
        {
            var asked = false;
            _session.Open(fullPath, () =>
            {
                var prompt = asked ? "The password is incorrect. Enter the password again:" : $"{Path.GetFileName(fullPath)} is protected. Enter its password:";
                asked = true;
                return AskPassword("Password Required", prompt);
            });
            _settingsService.AddRecent(fullPath);
            RefreshRecentFiles();
            _initialFitPending = true;
            RebuildPages(0);
            NotifyDocumentChanged();
            _diagnostics?.CompleteOperation($"Opened {fullPath}");
        }
        catch (OperationCanceledException)
        {
            _diagnostics?.CompleteOperation("Opening cancelled");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to open {Path}", fullPath);
            _diagnostics?.CompleteOperation("Opening failed");
            ShowError($"Unable to open {Path.GetFileName(fullPath)}. {ex.Message}");
        }
    }

    /// <summary>
    /// Asks to save, not save or cancel when the document has unsaved changes; false keeps it
    /// open.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (!_session.IsModified) return true;
        return MessageBox.Show(Owner!, $"Save the changes to {FileName}?", "ZalsaRia", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => await SaveAsync(_session.FilePath!),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    public void FitWidth(double width)
    {
        if (CurrentPage() is { } page) Zoom = (width - 40) / page.RenderedPixelWidth;
    }

    public void FitPage(double width, double height)
    {
        if (CurrentPage() is { } page) Zoom = Math.Min((width - 40) / page.RenderedPixelWidth, (height - 24) / page.RenderedPixelHeight);
    }

    /// <summary>
    /// True once after a document opens, when its first page image is ready to fit.
    /// </summary>
    public bool ConsumeInitialFitRequest()
    {
        if (!_initialFitPending || CurrentImage is null) return false;
        _initialFitPending = false;
        return true;
    }

    /// <summary>
    /// Selects the result's page and marks its highlights there.
    /// </summary>
    public void GoToSearchResult(PdfSearchResult? result)
    {
        if (result is null || result.PageIndex >= Pages.Count) return;
        foreach (var page in Pages) page.SearchHighlights = [];
        Pages[result.PageIndex].SearchHighlights = result.Highlights;
        SelectedIndex = result.PageIndex;
    }

    /// <summary>
    /// The text under a point or box given in fractions of the page as shown, turned by its
    /// rotation; the lookup runs in the page's unturned frame.
    /// </summary>
    public async Task<PdfTextHit?> FindEditableTextAsync(PageThumbnailViewModel item, double x, double y, double width, double height)
    {
        var page = item.Page;
        // Turning the shown box back by the page's rotation gives the box on the unturned page.
        var box = ((360 - page.Rotation) % 360) switch
        {
            90 => (X: 1 - y - height, Y: x, Width: height, Height: width),
            180 => (X: 1 - x - width, Y: 1 - y - height, Width: width, Height: height),
            270 => (X: y, Y: 1 - x - width, Width: height, Height: width),
            _ => (X: x, Y: y, Width: width, Height: height)
        };
        try
        {
            var hit = await Task.Run(() => _search.SelectText(page, box.X, box.Y, box.Width, box.Height));
            if (hit is null) StatusMessage = "No text found there";
            return hit;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to find text to edit");
            StatusMessage = "Unable to read the text on this page";
            return null;
        }
    }

    public void StatusMessageForEditor(string message) => StatusMessage = message;

    /// <summary>
    /// Draws the new text with TextEditBitmapFactory and applies it to the page as a text edit,
    /// replacing the edit that the hit came from. Width and height are fractions of the unturned
    /// page; offsets are in page units.
    /// </summary>
    public void ApplyInlineTextEdit(
        PageThumbnailViewModel item, PdfTextHit hit, string text, string fontFamily, double fontSize, bool bold, bool italic,
        PdfTextAlignment alignment, double offsetX, double offsetY, double width, double height, byte red, byte green, byte blue)
    {
        var index = Pages.IndexOf(item);
        if (index < 0 || !CanChangeDocument()) return;
        var png = TextEditBitmapFactory.Create(text, fontFamily, fontSize, bold, italic, width * hit.PageWidth, height * hit.PageHeight,
            alignment, hit.TextRed, hit.TextGreen, hit.TextBlue);
        var original = hit.ExistingEditIndex is { } existing && item.Page.TextEdits is { } edits && existing < edits.Count
            ? edits[existing].OriginalText
            : hit.Text;
        _session.ApplyTextEdit(index, new PdfTextEdit(original, text, hit.X, hit.Y, width, height, hit.PageWidth, hit.PageHeight,
            fontFamily, hit.FontSize, fontSize, bold, italic, alignment, offsetX, offsetY, png, red, green, blue, false,
            hit.EraseWidth, hit.EraseHeight, hit.EraseX, hit.EraseY, hit.TextRed, hit.TextGreen, hit.TextBlue), hit.ExistingEditIndex);
        RefreshPage(index);
        NotifyDocumentChanged();
        StatusMessage = "Text edit applied";
    }

    public Task EnsureVisiblePagesRenderedAsync(IEnumerable<int> indices, CancellationToken cancellationToken) => RenderPagesAsync(indices, cancellationToken);

    public Task EnsureThumbnailsRenderedAsync(IEnumerable<int> indices, CancellationToken cancellationToken) => RenderPagesAsync(indices, cancellationToken);

    /// <summary>
    /// A print-resolution image of the page in the session, turned and with its edits and
    /// watermark.
    /// </summary>
    public async Task<ImageSource> RenderForPrintAsync(int index)
    {
        var page = _session.Pages[index];
        _diagnostics?.BeginOperation("Render page for printing", $"Page {index + 1} of {FileName}");
        try
        {
            var image = await RenderWithChangesAsync(page, reference => Task.Run(() => BitmapFactory.Create(_renderer.Render(reference, PrintWidth), reference.Rotation)));
            _diagnostics?.CompleteOperation($"Rendered page {index + 1} for printing");
            return image;
        }
        catch
        {
            _diagnostics?.CompleteOperation($"Rendering page {index + 1} for printing failed");
            throw;
        }
    }

    /// <summary>
    /// Recent files most recent first, or by file name.
    /// </summary>
    public void SortRecentFiles(bool byName)
    {
        _sortRecentByName = byName;
        RefreshRecentFiles();
    }

    public void Dispose()
    {
        _disposed = true;
        Pages.Clear();
        SearchResults.Clear();
    }

    private bool CanChangeDocument() => HasOpenDocument && !_isBusy;

    private PageThumbnailViewModel? CurrentPage() =>
        SelectedIndex >= 0 && SelectedIndex < Pages.Count ? Pages[SelectedIndex] : Pages.FirstOrDefault();

    private void Open()
    {
        var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", Multiselect = true, InitialDirectory = Settings.LastFolder ?? string.Empty };
        if (dialog.ShowDialog(Owner) == true) OpenPaths(dialog.FileNames);
    }

    private void SaveAs()
    {
        var dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = FileName, InitialDirectory = Path.GetDirectoryName(_session.FilePath) ?? string.Empty };
        if (dialog.ShowDialog(Owner) == true) _ = SaveAsync(dialog.FileName);
    }

    /// <summary>
    /// Saves off the UI thread; the session then points at the saved file. False when saving
    /// failed.
    /// </summary>
    private async Task<bool> SaveAsync(string path)
    {
        _diagnostics?.BeginOperation("Save document", path);
        _isBusy = true;
        try
        {
            await Task.Run(() => _session.Save(path));
            _settingsService.AddRecent(_session.FilePath!);
            RefreshRecentFiles();
            RebuildPages(SelectedIndex, keepImages: true);
            NotifyDocumentChanged();
            StatusMessage = $"Saved {FileName}";
            _diagnostics?.CompleteOperation($"Saved {path}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unable to save {Path}", path);
            _diagnostics?.CompleteOperation("Saving failed");
            ShowError($"Unable to save {Path.GetFileName(path)}. {ex.Message}");
            return false;
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task SearchAsync()
    {
        var pages = _session.Pages.ToArray();
        var text = SearchText;
        SearchResults.Clear();
        try
        {
            foreach (var result in await Task.Run(() => _search.Search(pages, text))) SearchResults.Add(result);
            StatusMessage = SearchResults.Count == 0 ? $"No matches for \"{text.Trim()}\"" : $"{SearchResults.Sum(result => result.MatchCount)} matches";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Search failed");
            StatusMessage = "Unable to search this document";
        }
    }

    /// <summary>
    /// The selected pages, else the current page, from first to last.
    /// </summary>
    private int[] SelectedPageIndices() =>
        (SelectedIndices.Count > 0 ? SelectedIndices : [SelectedIndex]).Where(index => index >= 0 && index < _session.Pages.Count).Distinct().Order().ToArray();

    /// <summary>
    /// Runs a change on the selected pages, then shows the pages again with the returned page
    /// selected. The session's refusals are shown to the user.
    /// </summary>
    private void ChangePages(Func<int[], int> change)
    {
        var indices = SelectedPageIndices();
        if (indices.Length == 0) return;
        try
        {
            var selected = change(indices);
            RebuildPages(selected);
            NotifyDocumentChanged();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to change the pages");
            ShowError(ex.Message);
        }
    }

    private int Delete(int[] indices)
    {
        if (indices.Length >= _session.Pages.Count) throw new InvalidOperationException("The last page cannot be deleted.");
        foreach (var index in indices.Reverse()) _session.Delete(index);
        return indices[0];
    }

    private int Rotate(int[] indices, bool clockwise)
    {
        foreach (var index in indices) _session.Rotate(index, clockwise);
        return indices[0];
    }

    /// <summary>
    /// Moves the selected pages one place up or down together; nothing moves when the first of
    /// them is already at that end.
    /// </summary>
    private int Move(int[] indices, int offset)
    {
        var ordered = offset < 0 ? indices : indices.Reverse().ToArray();
        if (!_session.Move(ordered[0], offset)) return indices[0];
        foreach (var index in ordered.Skip(1)) _session.Move(index, offset);
        return indices[0] + offset;
    }

    private int Duplicate(int[] indices)
    {
        foreach (var index in indices.Reverse()) _session.Duplicate(index);
        return indices[0] + 1;
    }

    /// <summary>
    /// Inserts the pages of a chosen PDF after the selected page.
    /// </summary>
    private void InsertPages()
    {
        var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf", InitialDirectory = Settings.LastFolder ?? string.Empty };
        if (dialog.ShowDialog(Owner) == true) ChangePages(_ => _session.Insert(dialog.FileName, SelectedIndex + 1) > 0 ? SelectedIndex + 1 : SelectedIndex);
    }

    /// <summary>
    /// Writes every page, or each group of the ranges, to its own file in a chosen folder, with
    /// the document's password.
    /// </summary>
    private async Task SplitAsync()
    {
        var pages = _session.Pages.ToArray();
        var dialog = new SplitDialog(pages.Length) { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        var groups = dialog.SplitEveryPage
            ? Enumerable.Range(0, pages.Length).Select(index => (IReadOnlyList<int>)[index]).ToArray()
            : PdfPageRangeParser.ParseGroups(dialog.Ranges, pages.Length);
        if (AskFolder() is not { } folder) return;
        var password = _session.PasswordSecurity?.OpenPassword;
        var baseName = Path.GetFileNameWithoutExtension(FileName);
        await RunAsync("Split document", folder, () =>
        {
            for (var group = 0; group < groups.Count; group++)
                _files.SavePages(groups[group].Select(index => pages[index]).ToArray(), Path.Combine(folder, $"{baseName}-part-{group + 1:000}.pdf"), password);
            return $"Wrote {groups.Count} files to {folder}.";
        });
    }

    /// <summary>
    /// Adds the watermark the dialog describes, drawn by WatermarkBitmapFactory, to every page or
    /// to the current page.
    /// </summary>
    private void AddWatermark()
    {
        var dialog = new WatermarkDialog { Owner = Owner };
        if (dialog.ShowDialog() != true) return;
        var watermark = WatermarkBitmapFactory.Create(dialog.WatermarkText, dialog.OpacityValue, dialog.Rotation,
            dialog.FontFamilyName, dialog.FontSizeValue, dialog.Position);
        var current = Math.Max(0, SelectedIndex);
        _session.ApplyWatermark(dialog.ApplyToAllPages ? Enumerable.Range(0, _session.Pages.Count) : [current], watermark);
        RebuildPages(current);
        NotifyDocumentChanged();
    }

    private void RemoveWatermark()
    {
        if (!_session.RemoveWatermarks())
        {
            StatusMessage = "This document has no watermark";
            return;
        }
        RebuildPages(SelectedIndex);
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Protects the document with a password from the next save on.
    /// </summary>
    private void SetPassword()
    {
        if (AskPassword("Set Password", "Enter the password needed to open this document (at least 12 characters):") is not { } password) return;
        try
        {
            _session.SetPasswordSecurity(password);
            NotifyDocumentChanged();
            StatusMessage = "The password applies when the document is saved";
        }
        catch (ArgumentException ex)
        {
            ShowError(ex.Message.Replace($" (Parameter '{ex.ParamName}')", string.Empty));
        }
    }

    private void RemovePassword()
    {
        StatusMessage = _session.RemovePasswordSecurity() ? "The password is removed when the document is saved" : "This document has no password";
        NotifyDocumentChanged();
    }

    private PdfConversionService CreateConversion() =>
        new(_files, _renderer, _ocr, _diagnostics is null ? null : _diagnostics.UpdateOperation);

    private void ConvertToExcel(ExcelWorksheetMode mode) =>
        ConvertDocument("Excel workbook (*.xlsx)|*.xlsx", ".xlsx", (pages, path) => new PdfExcelConversionService(_files, _renderer, _ocr).Convert(pages, path, mode));

    /// <summary>
    /// Converts the session's pages into a file the user chooses.
    /// </summary>
    private void ConvertDocument(string filter, string extension, Action<IReadOnlyList<PageReference>, string> convert)
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = Path.GetFileNameWithoutExtension(FileName) + extension,
            InitialDirectory = Path.GetDirectoryName(_session.FilePath) ?? string.Empty
        };
        if (dialog.ShowDialog(Owner) != true) return;
        var pages = _session.Pages.ToArray();
        _ = RunAsync("Convert document", dialog.FileName, () =>
        {
            convert(pages, dialog.FileName);
            return $"Saved {Path.GetFileName(dialog.FileName)}.";
        });
    }

    /// <summary>
    /// Writes one PNG a page into a chosen folder.
    /// </summary>
    private void ConvertToImages()
    {
        if (AskFolder() is not { } folder) return;
        var pages = _session.Pages.ToArray();
        var baseName = Path.GetFileNameWithoutExtension(FileName);
        _ = RunAsync("Convert to images", folder, () => $"Wrote {CreateConversion().ConvertToImages(pages, folder, baseName).Count} images to {folder}.");
    }

    /// <summary>
    /// Runs work off the UI thread with the document locked against changes, and shows its outcome.
    /// </summary>
    private async Task RunAsync(string operation, string details, Func<string> work)
    {
        _diagnostics?.BeginOperation(operation, details);
        _isBusy = true;
        StatusMessage = $"{operation}...";
        try
        {
            var outcome = await Task.Run(work);
            _diagnostics?.CompleteOperation(outcome);
            StatusMessage = outcome;
            MessageBox.Show(Owner!, outcome, "ZalsaRia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{Operation} failed for {Details}", operation, details);
            _diagnostics?.CompleteOperation($"{operation} failed");
            ShowError($"{operation} failed. {ex.Message}");
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private string? AskFolder()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = Path.GetDirectoryName(_session.FilePath) ?? string.Empty };
        return dialog.ShowDialog(Owner) == true ? dialog.FolderName : null;
    }

    private void ApplyHistory(bool applied, int index)
    {
        if (!applied) return;
        RefreshPage(index);
        NotifyDocumentChanged();
    }

    /// <summary>
    /// Rebuilds the page list from the session, numbered in order; a page equal to one shown
    /// before keeps its image, as does every page after saving when keepImages is set. Search
    /// results point at the pages of the moment of the search, so they go unless the pages were
    /// only saved.
    /// </summary>
    private void RebuildPages(int selectIndex, bool keepImages = false)
    {
        if (!keepImages) SearchResults.Clear();
        var previous = Pages.ToArray();
        var byPage = previous.GroupBy(item => item.Page).ToDictionary(group => group.Key, group => group.First());
        Pages.Clear();
        SelectedIndices.Clear();
        for (var index = 0; index < _session.Pages.Count; index++)
        {
            var item = new PageThumbnailViewModel(_session.Pages[index], index + 1);
            var old = keepImages && index < previous.Length ? previous[index] : byPage.GetValueOrDefault(item.Page);
            if (old is not null)
                (item.FullImage, item.RenderedPixelWidth, item.RenderedPixelHeight) = (old.FullImage, old.RenderedPixelWidth, old.RenderedPixelHeight);
            Pages.Add(item);
        }
        _selectedIndex = -1;
        SelectedIndex = Pages.Count == 0 ? -1 : Math.Clamp(selectIndex, 0, Pages.Count - 1);
        RenderAround(SelectedIndex);
    }

    /// <summary>
    /// Gives the shown item the session's page at the index and renders it again; the item stays,
    /// so the page list keeps its selection, and its old image shows until the new one is ready.
    /// </summary>
    private void RefreshPage(int index)
    {
        if (index < 0 || index >= Pages.Count) return;
        var item = Pages[index];
        item.Page = _session.Pages[index];
        item.FullImageRenderTask = RenderPageAsync(item);
    }

    private void RenderAround(int index) =>
        _ = RenderPagesAsync(Enumerable.Range(index - 2, 5), CancellationToken.None);

    private async Task RenderPagesAsync(IEnumerable<int> indices, CancellationToken cancellationToken)
    {
        foreach (var index in indices.Distinct().ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (index < 0 || index >= Pages.Count || Pages[index].FullImage is not null) continue;
            var item = Pages[index];
            // A render in progress is shared; a cancelled caller stops waiting but lets it finish.
            item.FullImageRenderTask ??= RenderPageAsync(item);
            await item.FullImageRenderTask.WaitAsync(cancellationToken);
        }
    }

    private async Task RenderPageAsync(PageThumbnailViewModel item)
    {
        var page = item.Page;
        item.IsFullImageLoading = true;
        _diagnostics?.BeginOperation("Render page", $"{Path.GetFileName(page.SourcePath)} page {page.SourcePageIndex + 1}");
        try
        {
            var image = await RenderWithChangesAsync(page, reference => _preview.RenderAsync(reference, PreviewWidth));
            _diagnostics?.CompleteOperation($"Rendered {Path.GetFileName(page.SourcePath)} page {page.SourcePageIndex + 1}");
            // A render of the item's page before a later text edit, undo or redo is stale.
            if (_disposed || item.Page != page) return;
            (item.RenderedPixelWidth, item.RenderedPixelHeight) = (image.PixelWidth, image.PixelHeight);
            item.FullImage = image;
            if (SelectedIndex >= 0 && SelectedIndex < Pages.Count && ReferenceEquals(Pages[SelectedIndex], item)) CurrentImage = image;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to render page {Page} of {Path}", page.SourcePageIndex + 1, page.SourcePath);
            _diagnostics?.CompleteOperation("Page rendering failed");
        }
        finally
        {
            item.IsFullImageLoading = false;
            // A failed render may be tried again on the next request.
            item.FullImageRenderTask = null;
        }
    }

    /// <summary>
    /// Renders the page from its file, or, when it carries a watermark or text edits that its file
    /// does not hold yet, from a one-page snapshot that SavePages draws them into.
    /// </summary>
    private async Task<T> RenderWithChangesAsync<T>(PageReference page, Func<PageReference, Task<T>> render)
    {
        if (page.Watermark is null && page.TextEdits?.All(edit => edit.IsCommitted) != false) return await render(page);
        var snapshot = Path.Combine(Path.GetTempPath(), $"ZalsaRia-page-{Guid.NewGuid():N}.pdf");
        try
        {
            await Task.Run(() => _files.SavePages([page with { Rotation = 0 }], snapshot));
            return await render(new PageReference(snapshot, 0, page.Rotation));
        }
        finally
        {
            if (File.Exists(snapshot)) File.Delete(snapshot);
        }
    }

    private void RefreshRecentFiles()
    {
        RecentFiles.Clear();
        var files = _sortRecentByName
            ? Settings.RecentFiles.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase)
            : Settings.RecentFiles.AsEnumerable();
        foreach (var file in files) RecentFiles.Add(file);
    }

    private void NotifyDocumentChanged()
    {
        Notify(nameof(HasOpenDocument));
        Notify(nameof(FileName));
        Notify(nameof(WindowTitle));
        Notify(nameof(DocumentPages));
        CommandManager.InvalidateRequerySuggested();
    }

    private string? AskPassword(string title, string prompt)
    {
        var dialog = new PasswordDialog(title, prompt) { Owner = Owner };
        return dialog.ShowDialog() == true ? dialog.Password : null;
    }

    private void ShowError(string message) =>
        MessageBox.Show(Owner!, message, "ZalsaRia", MessageBoxButton.OK, MessageBoxImage.Warning);
}

/*
 * Bindable state for one page: its source reference, display number, thumbnail and full-size
 * images, rendered pixel size and search highlights.
 */
using System.Windows.Media;
using ZalsaRia.Core.Models;

namespace ZalsaRia.App.ViewModels;

public sealed class PageThumbnailViewModel : ViewModelBase
{
    private PageReference _page;
    private ImageSource? _thumbnail;
    private ImageSource? _fullImage;
    /// <summary>
    /// Initial size reported before anything assigns the real dimensions.
    /// </summary>
    private int _renderedPixelWidth = 900;
    private int _renderedPixelHeight = 600;
    private IReadOnlyList<PdfHighlight> _searchHighlights = Array.Empty<PdfHighlight>();

    public PageThumbnailViewModel(PageReference page, int number)
    {
        _page = page;
        Number = number;
    }

    public PageReference Page
    {
        get => _page;
        set => Set(ref _page, value);
    }

    /// <summary>
    /// Setting Number raises no change event, so callers must call RefreshLabel afterwards for
    /// Label to update in bindings.
    /// </summary>
    public int Number { get; set; }

    public string Label => $"Page {Number}";

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set => Set(ref _thumbnail, value);
    }

    public ImageSource? FullImage
    {
        get => _fullImage;
        set => Set(ref _fullImage, value);
    }

    public int RenderedPixelWidth
    {
        get => _renderedPixelWidth;
        set => Set(ref _renderedPixelWidth, value);
    }

    public int RenderedPixelHeight
    {
        get => _renderedPixelHeight;
        set => Set(ref _renderedPixelHeight, value);
    }

    public IReadOnlyList<PdfHighlight> SearchHighlights
    {
        get => _searchHighlights;
        set => Set(ref _searchHighlights, value);
    }

    /// <summary>
    /// These three raise no change notifications; they hold a loading flag and in-flight render
    /// tasks without updating the UI.
    /// </summary>
    public bool IsFullImageLoading { get; set; }

    internal Task? FullImageRenderTask { get; set; }

    internal Task? ThumbnailRenderTask { get; set; }

    public void RefreshLabel() => Notify(nameof(Label));
}

/*
 * Runs the main window of a tabbed PDF viewer and editor. Each tab owns a MainWindowViewModel, and
 * the window rebinds its DataContext to the selected tab's view model, so every handler that reads
 * ViewModel works on the active document. Mouse handlers provide hand-mode panning, Ctrl+wheel
 * zoom and a drag-to-select rectangle; the rectangle asks the view model for editable text and
 * then overlays an InlineTextEditor. Scroll events are debounced through replaceable cancellation
 * tokens before visible pages and thumbnails are rendered and the current page is synced.
 * Shortcuts, drag-and-drop, printing and closing all go through the view models, and closing the
 * window prompts each tab in turn.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Markup;
using ZalsaRia.App.Controls;
using ZalsaRia.App.ViewModels;
using ZalsaRia.Core.Models;
using Serilog;

namespace ZalsaRia.App;

public partial class MainWindow
{
    /// <summary>
    /// Set once every tab has confirmed closing. It lets the re-entered Window_Closing pass
    /// straight through instead of cancelling and prompting again.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Stops a second close request from starting another round of prompts while the first is still
    /// awaiting a tab's confirmation.
    /// </summary>
    private bool _closeConfirmationInProgress;
    /// <summary>
    /// True only while scroll tracking writes SelectedIndex. This keeps ViewModel_PropertyChanged
    /// from scrolling the list back to that page and fighting the user's scrolling.
    /// </summary>
    private bool _updatingFromScroll;
    private NavigationSection _navigationSection = NavigationSection.Pages;
    /// <summary>
    /// _navigationVisible hides the whole navigation column, while _navigationOpen only collapses
    /// it to the narrow button strip. Both must be true for a panel to show.
    /// </summary>
    private bool _navigationVisible = true;
    private bool _navigationOpen = true;
    /// <summary>
    /// Panning state: the pointer position and scroll offsets captured at mouse-down. Each move
    /// computes absolute offsets from these rather than adding up deltas.
    /// </summary>
    private bool _isPanning;
    private Point _panStart;
    private double _panHorizontalOffset;
    private double _panVerticalOffset;
    /// <summary>
    /// Scroll offsets captured when the window is minimized and reapplied only when it comes back
    /// from that state.
    /// </summary>
    private double _savedHorizontalOffset;
    private double _savedVerticalOffset;
    private bool _restoreOffsetsAfterMinimize;
    /// <summary>
    /// Each scroll event replaces its token source. This cancels the previous delayed render, so
    /// only the last event in a burst does the work.
    /// </summary>
    private CancellationTokenSource? _scrollRenderCancellation;
    private CancellationTokenSource? _thumbnailRenderCancellation;
    /// <summary>
    /// State of a selection drag on a page's edit canvas. Surface, item, start point and rectangle
    /// are set together on mouse-down and cleared together on release or CancelEditInteraction.
    /// </summary>
    private Canvas? _editSurface;
    private PageThumbnailViewModel? _editItem;
    private Point _editStart;
    private Rectangle? _editSelection;
    /// <summary>
    /// The single inline editor on screen, if any. RemoveInlineEditor detaches it from whichever
    /// canvas holds it.
    /// </summary>
    private InlineTextEditor? _inlineEditor;
    /// <summary>
    /// Kept in the same order as DocumentTabs.Items, since entries are appended in both places and
    /// removed at the same position.
    /// </summary>
    private readonly List<(TabItem Tab, MainWindowViewModel ViewModel)> _documentTabs = [];
    /// <summary>
    /// The one view model whose ViewModel_PropertyChanged subscription is live; only it drives
    /// cursor, fit and scroll reactions.
    /// </summary>
    private MainWindowViewModel? _activeViewModel;
    /// <summary>
    /// Prevents overlapping close operations, such as a close-button click while a Ctrl+W prompt is
    /// still open.
    /// </summary>
    private bool _tabCloseInProgress;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += MainWindow_StateChanged;
        // Losing activation mid-drag would otherwise leave the mouse captured and the panning flag
        // set.
        Deactivated += (_, _) => EndPanning();
        // Saved bounds are clamped to the minimum size, and the position is used only when both
        // saved coordinates are real numbers. The window is then maximized, so the saved bounds
        // act as its restore size.
        Loaded += (_, _) =>
        {
            var settings = ViewModel.Settings;
            Width = Math.Max(MinWidth, settings.WindowWidth);
            Height = Math.Max(MinHeight, settings.WindowHeight);
            if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
            {
                Left = settings.WindowLeft;
                Top = settings.WindowTop;
            }
            WindowState = WindowState.Maximized;
            // The view model supplied as the initial DataContext becomes the first tab.
            RegisterDocumentTab(ViewModel, select: true);
            ThumbnailList.Focus();
        };
    }

    /// <summary>
    /// Always the current DataContext, which ActivateDocumentTab keeps pointed at the selected
    /// tab's view model.
    /// </summary>
    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

    /// <summary>
    /// Builds a tab whose close button, context menu item and TabItem all carry the view model in
    /// Tag, so the handlers can tell which document to close. Registering the same view model twice
    /// is ignored.
    /// </summary>
    private void RegisterDocumentTab(MainWindowViewModel viewModel, bool select)
    {
        if (_documentTabs.Any(item => item.ViewModel == viewModel))
        {
            return;
        }

        var header = new TextBlock
        {
            Text = viewModel.FileName, MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var closeButton = new Button
        {
            Content = "×", Tag = viewModel, ToolTip = "Close tab (Ctrl+W)",
            Width = 24, Height = 24, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"), FontSize = 17,
            Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(82, 91, 105)),
            Cursor = Cursors.Hand, Focusable = false
        };
        closeButton.Click += DocumentTabCloseButton_Click;

        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
        headerPanel.Children.Add(header);
        headerPanel.Children.Add(closeButton);

        var closeMenuItem = new MenuItem
        {
            Header = "Close", InputGestureText = "Ctrl+W", Tag = viewModel
        };
        closeMenuItem.Click += DocumentTabCloseMenuItem_Click;
        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(closeMenuItem);

        var tab = new TabItem
        {
            Header = headerPanel, Tag = viewModel, MinWidth = 145, Padding = new Thickness(10, 4, 8, 4),
            ToolTip = viewModel.FileName, ContextMenu = contextMenu
        };
        _documentTabs.Add((tab, viewModel));
        viewModel.Owner = this;
        // This subscription stays for the tab's lifetime and keeps its header in sync whether or
        // not the tab is active.
        viewModel.PropertyChanged += DocumentViewModel_PropertyChanged;
        DocumentTabs.Items.Add(tab);

        // Selecting the tab raises SelectionChanged, which makes this view model the DataContext.
        if (select)
            DocumentTabs.SelectedItem = tab;
    }

    /// <summary>
    /// Gives each path a fresh view model in its own tab. The tab is registered and selected before
    /// OpenPath runs, so the load starts with this window as Owner and the tab active. Nothing
    /// happens when the running application is not App.
    /// </summary>
    internal void OpenDocumentTabs(IEnumerable<string> paths)
    {
        if (Application.Current is not App app)
            return;

        foreach (var path in paths)
        {
            var viewModel = app.CreateMainWindowViewModel(app.Settings.Current);
            RegisterDocumentTab(viewModel, select: true);
            viewModel.OpenPath(path);
        }
    }

    private void DocumentTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DocumentTabs.SelectedItem is TabItem { Tag: MainWindowViewModel viewModel })
            ActivateDocumentTab(viewModel);
    }

    private async void DocumentTabCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled before the await so the click stops routing while the close prompt runs.
        e.Handled = true;
        if (sender is Button { Tag: MainWindowViewModel viewModel })
            await CloseDocumentTabAsync(viewModel);
    }

    private async void DocumentTabCloseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is MenuItem { Tag: MainWindowViewModel viewModel })
            await CloseDocumentTabAsync(viewModel);
    }

    /// <summary>
    /// Picks the tab to activate before anything is removed: the right-hand neighbour, or the left
    /// one when the last tab closes. For example, closing index 2 of 3 tabs picks index 1, and
    /// closing index 0 picks index 1. When the only tab closes, an empty replacement view model is
    /// registered so the window always has a document tab.
    /// </summary>
    private async Task CloseDocumentTabAsync(MainWindowViewModel viewModel)
    {
        if (_tabCloseInProgress)
            return;

        var tabIndex = _documentTabs.FindIndex(item => item.ViewModel == viewModel);
        if (tabIndex < 0)
            return;

        _tabCloseInProgress = true;
        try
        {
            // A declined confirmation leaves the tab, its subscriptions and the active document
            // untouched.
            if (!await viewModel.ConfirmCloseAsync())
                return;

            var closingTab = _documentTabs[tabIndex].Tab;
            var wasActive = ReferenceEquals(_activeViewModel, viewModel);
            TabItem? activateTab = null;
            if (_documentTabs.Count > 1)
            {
                activateTab = _documentTabs[tabIndex < _documentTabs.Count - 1 ? tabIndex + 1 : tabIndex - 1].Tab;
            }

            // Both subscriptions are dropped before Dispose, so the disposed view model cannot
            // call back into the window.
            viewModel.PropertyChanged -= DocumentViewModel_PropertyChanged;
            if (wasActive)
            {
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _activeViewModel = null;
            }

            _documentTabs.RemoveAt(tabIndex);
            // Removing the selected TabItem can raise SelectionChanged by itself. The explicit
            // selection below decides which tab ends up active, and ActivateDocumentTab ignores a
            // repeat for the same view model.
            DocumentTabs.Items.Remove(closingTab);
            viewModel.Dispose();

            if (activateTab is not null)
            {
                DocumentTabs.SelectedItem = activateTab;
                if (activateTab.Tag is MainWindowViewModel nextViewModel)
                    ActivateDocumentTab(nextViewModel);
            }
            else if (Application.Current is App app)
            {
                var replacement = app.CreateMainWindowViewModel(app.Settings.Current);
                RegisterDocumentTab(replacement, select: true);
            }
        }
        finally
        {
            _tabCloseInProgress = false;
        }
    }

    /// <summary>
    /// Switching documents first discards any inline editor and selection drag, because they sit on
    /// the previous document's canvases. It then moves the ViewModel_PropertyChanged subscription
    /// so only the new document drives the view. A fit request still pending for the new document
    /// is applied now, since its image may have loaded while its tab was in the background.
    /// </summary>
    private void ActivateDocumentTab(MainWindowViewModel viewModel)
    {
        if (ReferenceEquals(_activeViewModel, viewModel))
            return;

        RemoveInlineEditor();
        CancelEditInteraction();
        if (_activeViewModel is not null)
            _activeViewModel.PropertyChanged -= ViewModel_PropertyChanged;

        _activeViewModel = viewModel;
        DataContext = viewModel;
        viewModel.Owner = this;
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        DocumentPageList.Cursor = viewModel.IsHandMode ? Cursors.ScrollAll : Cursors.IBeam;
        TryApplyInitialFit(viewModel);
    }

    /// <summary>
    /// Only FileName and WindowTitle changes matter here. The header text is the first TextBlock in
    /// the panel that RegisterDocumentTab built.
    /// </summary>
    private void DocumentViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if ((e.PropertyName != nameof(MainWindowViewModel.FileName) &&
             e.PropertyName != nameof(MainWindowViewModel.WindowTitle)) ||
            sender is not MainWindowViewModel viewModel)
        {
            return;
        }

        // On this tuple list, FirstOrDefault returns a default tuple with a null Tab when the view
        // model is not registered, hence the null checks.
        var entry = _documentTabs.FirstOrDefault(item => item.ViewModel == viewModel);
        if (entry.Tab?.Header is Panel headerPanel &&
            headerPanel.Children.OfType<TextBlock>().FirstOrDefault() is { } header)
        {
            header.Text = viewModel.FileName;
        }
        if (entry.Tab is not null)
            entry.Tab.ToolTip = viewModel.FileName;
    }

    /// <summary>
    /// Fit commands measure the page list itself, so the fit matches the visible document area
    /// rather than the whole window.
    /// </summary>
    private void FitWidth_Click(object sender, RoutedEventArgs e) => ViewModel.FitWidth(DocumentPageList.ActualWidth);
    private void FitPage_Click(object sender, RoutedEventArgs e) =>
        ViewModel.FitPage(DocumentPageList.ActualWidth, DocumentPageList.ActualHeight);

    private void HomeTab_Click(object sender, RoutedEventArgs e) => ShowRibbonTab(RibbonSection.Home);
    private void ConvertTab_Click(object sender, RoutedEventArgs e) => ShowRibbonTab(RibbonSection.Convert);
    private void PageLayoutTab_Click(object sender, RoutedEventArgs e) => ShowRibbonTab(RibbonSection.PageLayout);
    private void ProtectTab_Click(object sender, RoutedEventArgs e) => ShowRibbonTab(RibbonSection.Protect);
    private void ViewTab_Click(object sender, RoutedEventArgs e) => ShowRibbonTab(RibbonSection.View);

    /// <summary>
    /// Exactly one ribbon panel ends up visible, and each tab's indicator copies its panel's
    /// visibility.
    /// </summary>
    private void ShowRibbonTab(RibbonSection section)
    {
        HomeRibbonPanel.Visibility = section == RibbonSection.Home ? Visibility.Visible : Visibility.Collapsed;
        ConvertRibbonPanel.Visibility = section == RibbonSection.Convert ? Visibility.Visible : Visibility.Collapsed;
        PageLayoutRibbonPanel.Visibility = section == RibbonSection.PageLayout ? Visibility.Visible : Visibility.Collapsed;
        ProtectRibbonPanel.Visibility = section == RibbonSection.Protect ? Visibility.Visible : Visibility.Collapsed;
        ViewRibbonPanel.Visibility = section == RibbonSection.View ? Visibility.Visible : Visibility.Collapsed;
        HomeTabIndicator.Visibility = HomeRibbonPanel.Visibility;
        ConvertTabIndicator.Visibility = ConvertRibbonPanel.Visibility;
        PageLayoutTabIndicator.Visibility = PageLayoutRibbonPanel.Visibility;
        ProtectTabIndicator.Visibility = ProtectRibbonPanel.Visibility;
        ViewTabIndicator.Visibility = ViewRibbonPanel.Visibility;
    }

    private void ToggleThumbnails_Click(object sender, RoutedEventArgs e)
    {
        // Showing the navigation again always reopens it fully rather than to the collapsed strip.
        _navigationVisible = !_navigationVisible;
        if (_navigationVisible) _navigationOpen = true;
        UpdateNavigationPanel();
    }

    private void OpenPagesNavigation_Click(object sender, RoutedEventArgs e)
    {
        _navigationVisible = true;
        _navigationOpen = true;
        _navigationSection = NavigationSection.Pages;
        UpdateNavigationPanel();
    }

    private void OpenSearchNavigation_Click(object sender, RoutedEventArgs e)
    {
        _navigationVisible = true;
        _navigationOpen = true;
        _navigationSection = NavigationSection.Search;
        UpdateNavigationPanel();
    }

    private void CloseNavigation_Click(object sender, RoutedEventArgs e)
    {
        _navigationOpen = false;
        UpdateNavigationPanel();
    }

    private void ThumbnailZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // Thumbnail zoom moves in steps of 0.10 and stays within the slider's own minimum and
        // maximum.
        ThumbnailScaleSlider.Value = Math.Max(ThumbnailScaleSlider.Minimum, ThumbnailScaleSlider.Value - 0.10);
    }

    private void ThumbnailZoomIn_Click(object sender, RoutedEventArgs e)
    {
        ThumbnailScaleSlider.Value = Math.Min(ThumbnailScaleSlider.Maximum, ThumbnailScaleSlider.Value + 0.10);
    }

    /// <summary>
    /// Column width encodes three states: hidden at 0, collapsed to the button strip at 42 and open
    /// at 278. The splitter gets width only when open. Section buttons keep their highlight by
    /// section even while the panel is collapsed.
    /// </summary>
    private void UpdateNavigationPanel()
    {
        ThumbnailColumn.Width = _navigationVisible ? new GridLength(_navigationOpen ? 278 : 42) : new GridLength(0);
        ThumbnailSplitterColumn.Width = _navigationVisible && _navigationOpen ? new GridLength(5) : new GridLength(0);

        var open = _navigationVisible && _navigationOpen;
        PagesNavigationPanel.Visibility = open && _navigationSection == NavigationSection.Pages
            ? Visibility.Visible : Visibility.Collapsed;
        SearchNavigationPanel.Visibility = open && _navigationSection == NavigationSection.Search
            ? Visibility.Visible : Visibility.Collapsed;
        PagesNavigationButton.Background = _navigationSection == NavigationSection.Pages
            ? new SolidColorBrush(Color.FromRgb(221, 235, 255)) : Brushes.Transparent;
        SearchNavigationButton.Background = _navigationSection == NavigationSection.Search
            ? new SolidColorBrush(Color.FromRgb(221, 235, 255)) : Brushes.Transparent;
        PagesNavigationButton.Foreground = _navigationSection == NavigationSection.Pages
            ? new SolidColorBrush(Color.FromRgb(35, 103, 201)) : new SolidColorBrush(Color.FromRgb(77, 89, 106));
        SearchNavigationButton.Foreground = _navigationSection == NavigationSection.Search
            ? new SolidColorBrush(Color.FromRgb(35, 103, 201)) : new SolidColorBrush(Color.FromRgb(77, 89, 106));
        ThumbnailToggleLabel.Text = _navigationVisible ? "Hide Navigation" : "Show Navigation";
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the search only when the command allows it; otherwise the key goes on to the
        // text box.
        if (e.Key != Key.Enter || !ViewModel.SearchCommand.CanExecute(null)) return;
        ViewModel.SearchCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// A cleared selection passes null, because the as-cast yields null for a missing item.
    /// </summary>
    private void SearchResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ViewModel.GoToSearchResult(SearchResultsList.SelectedItem as PdfSearchResult);

    /// <summary>
    /// Reacts to the active view model only. A mode change updates the cursor and, in hand mode,
    /// abandons any edit drag and inline editor. A new CurrentImage triggers the initial fit if a
    /// request is pending. A SelectedIndex change scrolls that page into view unless the change
    /// came from scroll tracking.
    /// </summary>
    private void ViewModel_PropertyChanged(
        object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.IsEditMode)
            or nameof(MainWindowViewModel.IsHandMode))
        {
            DocumentPageList.Cursor = ViewModel.IsHandMode ? Cursors.ScrollAll : Cursors.IBeam;
            if (ViewModel.IsHandMode)
            {
                CancelEditInteraction();
                RemoveInlineEditor();
            }
        }

        if (e.PropertyName == nameof(MainWindowViewModel.CurrentImage)
            && ViewModel.ConsumeInitialFitRequest())
        {
            ApplyInitialFit(ViewModel);
        }

        if (e.PropertyName != nameof(MainWindowViewModel.SelectedIndex) || _updatingFromScroll)
            return;

        var index = ViewModel.SelectedIndex;
        // Guards against an index that no longer matches the page collection, such as -1 with no
        // document.
        if (index < 0 || index >= ViewModel.Pages.Count)
            return;

        // Posted through the dispatcher so the scroll runs after the current property-change
        // notification has finished.
        Dispatcher.BeginInvoke(new Action(() => DocumentPageList.ScrollIntoView(ViewModel.Pages[index])));
    }

    /// <summary>
    /// Applies the fit only when the view model reports a pending request.
    /// </summary>
    private void TryApplyInitialFit(MainWindowViewModel viewModel)
    {
        if (viewModel.ConsumeInitialFitRequest())
            ApplyInitialFit(viewModel);
    }

    /// <summary>
    /// Runs at Loaded priority so the page list has its laid-out size before FitPage reads
    /// ActualWidth and ActualHeight. The identity check drops the fit if another tab became active
    /// before it ran.
    /// </summary>
    private void ApplyInitialFit(MainWindowViewModel viewModel)
    {
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (!ReferenceEquals(ViewModel, viewModel))
                    return;

                viewModel.FitPage(DocumentPageList.ActualWidth, DocumentPageList.ActualHeight);
                if (viewModel.Pages.Count > 0)
                    DocumentPageList.ScrollIntoView(viewModel.Pages[0]);
            }));
    }

    /// <summary>
    /// In hand mode, a left press anywhere on the page list except its scrollbars starts a pan. The
    /// pointer position and both scroll offsets are recorded, and the mouse is captured so moves
    /// keep arriving outside the list. Handling the preview event stops the list from acting on the
    /// press.
    /// </summary>
    private void DocumentPageList_PreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        if (!ViewModel.IsHandMode)
            return;

        // Leave scrollbar dragging to the scrollbar itself.
        if (e.OriginalSource is DependencyObject source &&
            FindVisualAncestor<System.Windows.Controls.Primitives.ScrollBar>(source) is not null)
        {
            return;
        }

        CancelEditInteraction();
        var scrollViewer = FindVisualChild<ScrollViewer>(DocumentPageList);
        if (scrollViewer is null)
            return;

        _isPanning = true;
        _panStart = e.GetPosition(DocumentPageList);
        _panHorizontalOffset = scrollViewer.HorizontalOffset;
        _panVerticalOffset = scrollViewer.VerticalOffset;
        DocumentPageList.Cursor = Cursors.SizeAll;
        DocumentPageList.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl+wheel zooms by a fixed 0.10 per event whatever the size of the wheel delta. Without
    /// Ctrl, or with no document, normal scrolling goes ahead.
    /// </summary>
    private void DocumentPageList_PreviewMouseWheel(
        object sender,
        MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || !ViewModel.HasOpenDocument)
        {
            return;
        }

        ViewModel.Zoom += e.Delta > 0 ? 0.10 : -0.10;
        e.Handled = true;
    }

    /// <summary>
    /// Offsets are recomputed from the start point on every move. Dragging 30 pixels right from a
    /// horizontal offset of 200 scrolls to 170, so the content follows the pointer.
    /// </summary>
    private void DocumentPageList_PreviewMouseMove(
        object sender,
        MouseEventArgs e)
    {
        if (!_isPanning || e.LeftButton != MouseButtonState.Pressed)
            return;

        var scrollViewer = FindVisualChild<ScrollViewer>(DocumentPageList);
        if (scrollViewer is null)
            return;

        var current = e.GetPosition(DocumentPageList);
        scrollViewer.ScrollToHorizontalOffset(_panHorizontalOffset - (current.X - _panStart.X));
        scrollViewer.ScrollToVerticalOffset(_panVerticalOffset - (current.Y - _panStart.Y));
        e.Handled = true;
    }

    private void DocumentPageList_PreviewMouseLeftButtonUp(
        object sender,
        MouseButtonEventArgs e)
    {
        if (!_isPanning)
            return;

        EndPanning();
        e.Handled = true;
    }

    /// <summary>
    /// Also runs on deactivation and minimize. It releases capture only if the list still holds it
    /// and restores the cursor for the current mode.
    /// </summary>
    private void EndPanning()
    {
        _isPanning = false;
        if (DocumentPageList.IsMouseCaptured)
            DocumentPageList.ReleaseMouseCapture();
        DocumentPageList.Cursor = ViewModel.IsHandMode ? Cursors.ScrollAll : Cursors.IBeam;
    }

    /// <summary>
    /// Minimizing saves the scroll offsets and ends any pan. Restoring schedules a relayout and
    /// reapplies the offsets.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        var scrollViewer = FindVisualChild<ScrollViewer>(DocumentPageList);
        if (scrollViewer is null)
            return;

        if (WindowState == WindowState.Minimized)
        {
            _savedHorizontalOffset = scrollViewer.HorizontalOffset;
            _savedVerticalOffset = scrollViewer.VerticalOffset;
            _restoreOffsetsAfterMinimize = true;
            EndPanning();
            return;
        }

        // Switching between normal and maximized keeps the current position; only a window coming
        // back from minimized gets its saved offsets.
        if (!_restoreOffsetsAfterMinimize)
            return;
        _restoreOffsetsAfterMinimize = false;

        // Re-measure the page list after the window is restored, then clamp
        // and restore the scroll position saved when it was minimized.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                DocumentPageList.InvalidateMeasure();
                scrollViewer.InvalidateMeasure();
                DocumentPageList.UpdateLayout();
                // Clamping keeps an offset within a scrollable extent that may have shrunk in the
                // meantime.
                scrollViewer.ScrollToHorizontalOffset(
                    Math.Min(_savedHorizontalOffset, scrollViewer.ScrollableWidth));
                scrollViewer.ScrollToVerticalOffset(
                    Math.Min(_savedVerticalOffset, scrollViewer.ScrollableHeight));
            }));
    }

    /// <summary>
    /// In edit mode, a press on a page's edit canvas starts a selection rectangle anchored at the
    /// press point. The canvas must have a positive size, because the release handler divides by it
    /// to get page fractions.
    /// </summary>
    private void PdfEditSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ViewModel.IsEditMode || sender is not Canvas surface
            || surface.DataContext is not PageThumbnailViewModel item
            || surface.ActualWidth <= 0 || surface.ActualHeight <= 0)
        {
            return;
        }

        // Keep the editor/style-menu interaction separate from opening another editing region.
        if (_inlineEditor?.IsMouseOver == true)
            return;

        // Starting a new selection discards any inline editor that is already open.
        RemoveInlineEditor();
        _editSurface = surface;
        _editItem = item;
        _editStart = e.GetPosition(surface);
        _editSelection = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(238, 91, 42)), StrokeThickness = 1.5,
            Fill = new SolidColorBrush(Color.FromArgb(55, 47, 128, 237))
        };
        surface.Children.Add(_editSelection);
        Canvas.SetLeft(_editSelection, _editStart.X);
        Canvas.SetTop(_editSelection, _editStart.Y);
        // Capture keeps move and release events coming to this canvas even if the pointer leaves
        // it.
        surface.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Normalizes the rectangle on each move, so dragging up or left still gives a positive size
    /// anchored at the smaller corner.
    /// </summary>
    private void PdfEditSurface_MouseMove(object sender, MouseEventArgs e)
    {
        if (_editSurface is null || _editSelection is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var current = e.GetPosition(_editSurface);
        Canvas.SetLeft(_editSelection, Math.Min(_editStart.X, current.X));
        Canvas.SetTop(_editSelection, Math.Min(_editStart.Y, current.Y));
        _editSelection.Width = Math.Abs(current.X - _editStart.X);
        _editSelection.Height = Math.Abs(current.Y - _editStart.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Tears down the drag state before any check or await, so an abandoned or failed lookup cannot
    /// leave a stale rectangle or capture. The rectangle becomes fractions of the canvas, clamped
    /// to 0..1: a drag from x 100 to 300 on an 800-pixel canvas gives X 0.125 and width 0.25. After
    /// the lookup, the editor appears only if edit mode is still on, the page still exists and the
    /// canvas still shows that page.
    /// </summary>
    private async void PdfEditSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_editSurface is null || _editSelection is null || _editItem is null)
        {
            return;
        }

        var surface = _editSurface;
        var item = _editItem;
        var end = e.GetPosition(surface);
        var displayX = Math.Min(_editStart.X, end.X);
        var displayY = Math.Min(_editStart.Y, end.Y);
        var displayWidth = Math.Abs(end.X - _editStart.X);
        var displayHeight = Math.Abs(end.Y - _editStart.Y);
        surface.ReleaseMouseCapture();
        surface.Children.Remove(_editSelection);
        _editSurface = null;
        _editSelection = null;
        _editItem = null;

        if (!ViewModel.IsEditMode || !ViewModel.Pages.Contains(item))
            return;

        // Makes the page being edited the current page before the text lookup starts.
        ViewModel.SelectedIndex = ViewModel.Pages.IndexOf(item);
        e.Handled = true;

        var hit = await ViewModel.FindEditableTextAsync(
            item,
            Math.Clamp(displayX / surface.ActualWidth, 0.0, 1.0),
            Math.Clamp(displayY / surface.ActualHeight, 0.0, 1.0),
            Math.Clamp(displayWidth / surface.ActualWidth, 0.0, 1.0),
            Math.Clamp(displayHeight / surface.ActualHeight, 0.0, 1.0));

        if (hit is not null && ViewModel.IsEditMode && ViewModel.Pages.Contains(item)
            && ReferenceEquals(surface.DataContext, item))
        {
            ShowInlineEditor(surface, item, hit);
        }
    }

    /// <summary>
    /// The hit rectangle arrives as unrotated page fractions. RotateRectangle maps it into the
    /// displayed orientation before it is scaled to canvas pixels, and the width and height are
    /// kept at one pixel or more. The last two editor arguments allow growth up to the canvas's
    /// right and bottom edges, but never below the hit's own size.
    /// </summary>
    private void ShowInlineEditor(Canvas surface, PageThumbnailViewModel item, PdfTextHit hit)
    {
        RemoveInlineEditor();
        var display = RotateRectangle(hit.X, hit.Y, hit.Width, hit.Height, item.Page.Rotation);
        var left = display.X * surface.ActualWidth;
        var top = display.Y * surface.ActualHeight;
        var width = Math.Max(1, display.Width * surface.ActualWidth);
        var height = Math.Max(1, display.Height * surface.ActualHeight);
        // This is the ratio of surface pixels to page units, measured by the height shown, which is
        // the page's width on a page turned a quarter. The editor uses it to preview the font size
        // at the on-screen scale.
        var previewScale = surface.ActualHeight / (item.Page.Rotation % 180 == 0 ? hit.PageHeight : hit.PageWidth);
        var editor = new InlineTextEditor(
            hit.Text,
            hit.FontFamily,
            hit.FontSize,
            hit.Bold,
            hit.Italic,
            hit.TextRed,
            hit.TextGreen,
            hit.TextBlue,
            previewScale,
            width,
            height,
            Math.Max(width, surface.ActualWidth - left),
            Math.Max(height, surface.ActualHeight - top));
        // The background colour is resolved once, when the editor opens, and goes with the applied
        // edit.
        var background = ResolveEditBackground(item, hit, display);
        _inlineEditor = editor;
        Canvas.SetLeft(editor, left);
        Canvas.SetTop(editor, top);
        Panel.SetZIndex(editor, 100);
        // An apply with identical text, the same font ignoring case, a size within 0.05, the same
        // style, left alignment and no offset counts as no change. It only closes the editor with
        // a status message.
        editor.ApplyRequested += (_, options) =>
        {
            if (string.Equals(options.Text, hit.Text, StringComparison.Ordinal) &&
                string.Equals(options.FontFamily, hit.FontFamily, StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(options.FontSize - hit.FontSize) < 0.05 &&
                options.Bold == hit.Bold && options.Italic == hit.Italic &&
                options.Alignment == PdfTextAlignment.Left &&
                Math.Abs(options.OffsetX) < 0.001 && Math.Abs(options.OffsetY) < 0.001)
            {
                ViewModel.StatusMessageForEditor("No text changes to apply");
                RemoveInlineEditor();
                return;
            }

            // The editor's on-screen geometry is in the rotated page view. Convert
            // back to the stored, unrotated PDF rectangle before applying the edit.
            var originalDisplayWidth = Math.Clamp(
                options.DisplayWidth / surface.ActualWidth, 0.001, 1);
            var originalDisplayHeight = Math.Clamp(
                options.DisplayHeight / surface.ActualHeight, 0.001, 1);
            // Normalizes the rotation into 0..359 first, so a value such as -90 still counts as a
            // quarter turn. For quarter turns, the displayed width is the stored height and the
            // displayed height is the stored width.
            var isQuarterTurn = (item.Page.Rotation % 360 + 360) % 360 is 90 or 270;
            var originalWidth = isQuarterTurn ? originalDisplayHeight : originalDisplayWidth;
            var originalHeight = isQuarterTurn ? originalDisplayWidth : originalDisplayHeight;

            ViewModel.ApplyInlineTextEdit(
                item, hit, options.Text, options.FontFamily, options.FontSize,
                options.Bold, options.Italic, options.Alignment,
                options.OffsetX, options.OffsetY,
                originalWidth, originalHeight,
                background.R, background.G, background.B);
            RemoveInlineEditor();
        };
        // Cancelling leaves the page unchanged and only reports the cancellation before closing
        // the editor.
        editor.CancelRequested += (_, _) =>
        {
            ViewModel.StatusMessageForEditor("Inline edit cancelled");
            RemoveInlineEditor();
        };
        // Movement arrives in page units and is turned into canvas pixels by the ratio of canvas
        // size to page size on each axis.
        editor.MoveRequested += (_, movement) =>
        {
            Canvas.SetLeft(editor, Canvas.GetLeft(editor) +
                movement.DeltaX * surface.ActualWidth / hit.PageWidth);
            Canvas.SetTop(editor, Canvas.GetTop(editor) +
                movement.DeltaY * surface.ActualHeight / hit.PageHeight);
        };
        surface.Children.Add(editor);
    }

    /// <summary>
    /// A valid existing-edit index returns that edit's saved background. Otherwise the colour is
    /// estimated from the rendered page: 7 evenly spaced points along each side are sampled 3
    /// pixels outside the rectangle, giving 28 samples. Each channel takes its median, so text
    /// strokes or stray marks do not skew the result. A missing image, or one smaller than 2 by 2
    /// pixels, gives white.
    /// </summary>
    private static Color ResolveEditBackground(
        PageThumbnailViewModel item,
        PdfTextHit hit,
        (double X, double Y, double Width, double Height) display)
    {
        if (hit.ExistingEditIndex is { } editIndex &&
            item.Page.TextEdits is { } edits &&
            editIndex >= 0 && editIndex < edits.Count)
        {
            var existing = edits[editIndex];
            return Color.FromRgb(existing.BackgroundRed, existing.BackgroundGreen, existing.BackgroundBlue);
        }

        if (item.FullImage is not BitmapSource source || source.PixelWidth < 2 || source.PixelHeight < 2)
            return Colors.White;
        // Converting to Bgra32 fixes the byte order that sampling reads: blue, green, red, alpha.
        if (source.Format != PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        var stride = source.PixelWidth * 4;
        var pixels = new byte[stride * source.PixelHeight];
        source.CopyPixels(pixels, stride, 0);

        // Fractions map onto pixel indices 0 to size minus 1; for example, X 0.25 on a
        // 401-pixel-wide image gives column 100.
        var left = (int)Math.Round(display.X * (source.PixelWidth - 1));
        var right = (int)Math.Round((display.X + display.Width) * (source.PixelWidth - 1));
        var top = (int)Math.Round(display.Y * (source.PixelHeight - 1));
        var bottom = (int)Math.Round((display.Y + display.Height) * (source.PixelHeight - 1));

        var samples = new List<(byte Red, byte Green, byte Blue)>();
        for (var step = 0; step <= 6; step++)
        {
            var x = left + (right - left) * step / 6;
            var y = top + (bottom - top) * step / 6;
            AddSample(x, top - 3);
            AddSample(x, bottom + 3);
            AddSample(left - 3, y);
            AddSample(right + 3, y);
        }

        if (samples.Count == 0)
            return Colors.White;

        return Color.FromRgb(
            Median(samples.Select(value => value.Red)),
            Median(samples.Select(value => value.Green)),
            Median(samples.Select(value => value.Blue)));

        void AddSample(int sampleX, int sampleY)
        {
            // Clamping keeps samples that fall outside the image inside the buffer by reading the
            // nearest edge pixel instead.
            sampleX = Math.Clamp(sampleX, 0, source.PixelWidth - 1);
            sampleY = Math.Clamp(sampleY, 0, source.PixelHeight - 1);
            var offset = sampleY * stride + sampleX * 4;
            var alpha = pixels[offset + 3];
            samples.Add((
                CompositeOnWhite(pixels[offset + 2], alpha),
                CompositeOnWhite(pixels[offset + 1], alpha),
                CompositeOnWhite(pixels[offset], alpha)));
        }

        // Blends a channel over white with rounding. A channel of 0 at alpha 128 gives (0 + 255 *
        // 127 + 127) / 255 = 127, while full alpha returns the channel unchanged.
        static byte CompositeOnWhite(byte channel, byte alpha) =>
            (byte)Math.Clamp((channel * alpha + 255 * (255 - alpha) + 127) / 255, 0, 255);

        // For an even count this takes the upper of the two middle values. It is only called after
        // the caller has checked that samples exist.
        static byte Median(IEnumerable<byte> values)
        {
            var ordered = values.Order().ToArray();
            return ordered[ordered.Length / 2];
        }
    }

    /// <summary>
    /// Also clears the field when no editor is open or it has already been detached.
    /// </summary>
    private void RemoveInlineEditor()
    {
        if (_inlineEditor?.Parent is Canvas parent)
            parent.Children.Remove(_inlineEditor);
        _inlineEditor = null;
    }

    /// <summary>
    /// Abandons a selection drag without any text lookup. Used when entering hand mode, switching
    /// tabs or starting a pan.
    /// </summary>
    private void CancelEditInteraction()
    {
        if (_editSurface is not null)
        {
            if (_editSelection is not null)
                _editSurface.Children.Remove(_editSelection);
            if (_editSurface.IsMouseCaptured)
                _editSurface.ReleaseMouseCapture();
        }

        _editSurface = null;
        _editSelection = null;
        _editItem = null;
    }

    /// <summary>
    /// Maps a rectangle in page fractions through the page rotation after normalizing it to 0..359.
    /// At 90 degrees, x 0.1, y 0.2, width 0.3, height 0.1 becomes x 1 - 0.2 - 0.1 = 0.7, y 0.1,
    /// width 0.1, height 0.3. Any rotation that is not a multiple of 90 leaves the rectangle
    /// unchanged.
    /// </summary>
    private static (double X, double Y, double Width, double Height) RotateRectangle(
        double x,
        double y,
        double width,
        double height,
        int rotation)
    {
        return ((rotation % 360 + 360) % 360) switch
        {
            90 => (1 - y - height, x, height, width),
            180 => (1 - x - width, 1 - y - height, width, height),
            270 => (y, 1 - x - width, height, width),
            _ => (x, y, width, height)
        };
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order; this is how the page list's
    /// own ScrollViewer is found.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up the parent chain. For non-visual elements such as text content, which have no
    /// visual parent, it switches to the logical parent.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? child) where T : DependencyObject
    {
        for (var current = child;
             current is not null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    private void DocumentScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Repositions any open inline editor's format popup so it follows the scrolled content.
        _inlineEditor?.RepositionFormatPopup();

        // Use low-quality scaling while scrolling and restore Fant scaling
        // after a short pause, so wheel movement stays smooth without
        // leaving the displayed pages blurred.
        RenderOptions.SetBitmapScalingMode(DocumentPageList, BitmapScalingMode.LowQuality);
        // Cancelling the previous token aborts its pending delay, so a continuous scroll runs the
        // work only 80 ms after the last event.
        _scrollRenderCancellation?.Cancel();
        _scrollRenderCancellation?.Dispose();
        _scrollRenderCancellation = new CancellationTokenSource();
        _ = UpdateVisiblePagesAfterScrollAsync(_scrollRenderCancellation.Token);
    }

    /// <summary>
    /// After the delay, checks every realized page container, keeps those overlapping the viewport
    /// and takes the one whose centre is nearest the viewport middle as the current page. Pages one
    /// before the first visible page and one after the last are rendered too, with the nearest page
    /// listed first. For example, visible pages 4 to 6 of 10 give the nearest page, then 3 through
    /// 7.
    /// </summary>
    private async Task UpdateVisiblePagesAfterScrollAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(80, cancellationToken);
            // Checks the token again in case cancellation arrived after the delay had already
            // completed.
            cancellationToken.ThrowIfCancellationRequested();
            RenderOptions.SetBitmapScalingMode(DocumentPageList, BitmapScalingMode.Fant);
            if (ViewModel.Pages.Count == 0)
                return;

            var visibleIndices = new List<int>();
            var viewportMiddle = DocumentPageList.ActualHeight / 2;
            var nearestIndex = -1;
            var nearestDistance = double.MaxValue;

            for (var index = 0; index < ViewModel.Pages.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Containers not realized by virtualization come back null and are skipped, as are
                // containers no longer inside the list's tree.
                if (DocumentPageList.ItemContainerGenerator.ContainerFromIndex(index) is not ListBoxItem container
                    || !container.IsDescendantOf(DocumentPageList))
                {
                    continue;
                }

                Point origin;
                try
                {
                    origin = container.TransformToAncestor(DocumentPageList)
                        .Transform(new Point());
                }
                catch (InvalidOperationException)
                {
                    // The list may be virtualizing containers while the window is minimised or restored.
                    continue;
                }

                // A container counts as visible when any part of it lies between 0 and the list's
                // height.
                if (origin.Y + container.ActualHeight < 0 || origin.Y > DocumentPageList.ActualHeight)
                    continue;

                visibleIndices.Add(index);
                var distance = Math.Abs(origin.Y + container.ActualHeight / 2 - viewportMiddle);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestIndex = index;
                }
            }

            if (nearestIndex >= 0 && nearestIndex != ViewModel.SelectedIndex)
            {
                // The flag stops the resulting SelectedIndex change from scrolling the list back
                // to this page.
                _updatingFromScroll = true;
                try
                {
                    ViewModel.SelectedIndex = nearestIndex;
                }
                finally
                {
                    _updatingFromScroll = false;
                }
            }

            if (visibleIndices.Count > 0)
            {
                var start = Math.Max(0, visibleIndices[0] - 1);
                var end = Math.Min(ViewModel.Pages.Count - 1, visibleIndices[^1] + 1);
                var indices = new[] { nearestIndex }
                    .Concat(Enumerable.Range(start, end - start + 1))
                    .Where(index => index >= 0);
                await ViewModel.EnsureVisiblePagesRenderedAsync(indices, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Scrolling restarts this task while the pointer is still moving.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to update pages after scrolling");
        }
    }

    private void ThumbnailScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        _thumbnailRenderCancellation?.Cancel();
        _thumbnailRenderCancellation?.Dispose();
        _thumbnailRenderCancellation = new CancellationTokenSource();
        _ = UpdateVisibleThumbnailsAsync(_thumbnailRenderCancellation.Token);
    }

    /// <summary>
    /// Uses the same 80 ms debounce as the page view, but keeps a margin of two thumbnails on each
    /// side and does no current-page tracking. Visible thumbnails 0 to 3 of 10 render 0 to 5.
    /// Exceptions from collection changes during the scan are swallowed, as is cancellation.
    /// </summary>
    private async Task UpdateVisibleThumbnailsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(80, cancellationToken);
            var visibleIndices = new List<int>();
            for (var i = 0; i < ViewModel.Pages.Count; i++)
            {
                if (ThumbnailList.ItemContainerGenerator.ContainerFromIndex(i) is not ListBoxItem item)
                {
                    continue;
                }

                var origin = item.TransformToAncestor(ThumbnailList).Transform(new Point());
                if (origin.Y + item.ActualHeight >= 0 && origin.Y <= ThumbnailList.ActualHeight)
                {
                    visibleIndices.Add(i);
                }
            }

            if (visibleIndices.Count == 0)
            {
                return;
            }

            var firstVisible = Math.Max(0, visibleIndices[0] - 2);
            var lastVisible = Math.Min(ViewModel.Pages.Count - 1, visibleIndices[^1] + 2);
            await ViewModel.EnsureThumbnailsRenderedAsync(
                Enumerable.Range(firstVisible, lastVisible - firstVisible + 1),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A newer scroll event supersedes this visible area.
        }
        catch (InvalidOperationException)
        {
            // The collection changed while virtualized containers were being inspected.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to update visible thumbnails");
        }
    }

    /// <summary>
    /// Accepts only drags made entirely of .pdf files; a mix with any other file shows no drop
    /// effect.
    /// </summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = HasPdfFiles(e.Data) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Dropped files are opened through the active tab's view model.
        if (HasPdfFiles(e.Data))
            ViewModel.OpenPaths((string[])e.Data.GetData(DataFormats.FileDrop));
    }

    private static bool HasPdfFiles(IDataObject data) =>
        data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files &&
        files.All(path => string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Thumbnail numbers are one-based and are stored as zero-based indices;
    /// ResolvePrintPageIndices reads them for selected-page printing.
    /// </summary>
    private void ThumbnailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ViewModel.SelectedIndices.Clear();
        foreach (PageThumbnailViewModel item in ThumbnailList.SelectedItems)
            ViewModel.SelectedIndices.Add(item.Number - 1);
    }

    /// <summary>
    /// Shortcuts are checked in order, and the first match handles the key. Ctrl+W is handled even
    /// with no active view model, so it never reaches other controls.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.W && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (_activeViewModel is not null)
                _ = CloseDocumentTabAsync(_activeViewModel);
            e.Handled = true;
            return;
        }

        // Delete is reserved for deleting pages while the thumbnail panel has focus. Do not
        // let it trigger page deletion when the user is editing text elsewhere.
        if (e.Key == Key.Delete && ThumbnailList.IsKeyboardFocusWithin
            && ViewModel.DeleteCommand.CanExecute(null))
        {
            ViewModel.DeleteCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.PageUp && ViewModel.PreviousCommand.CanExecute(null))
        {
            ViewModel.PreviousCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.PageDown && ViewModel.NextCommand.CanExecute(null))
        {
            ViewModel.NextCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.D0 && Keyboard.Modifiers == ModifierKeys.Control)
        {
            FitPage_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
        {
            _ = PrintAsync();
            e.Handled = true;
            return;
        }

        // Zoom, undo and redo mark the key handled only when their command can run; otherwise the
        // focused control still receives it.
        if ((e.Key == Key.OemPlus || e.Key == Key.Add) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (ViewModel.ZoomInCommand.CanExecute(null))
            {
                ViewModel.ZoomInCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if ((e.Key == Key.OemMinus || e.Key == Key.Subtract) && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (ViewModel.ZoomOutCommand.CanExecute(null))
            {
                ViewModel.ZoomOutCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (ViewModel.UndoEditCommand.CanExecute(null))
            {
                ViewModel.UndoEditCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control &&
                 ViewModel.RedoEditCommand.CanExecute(null))
        {
            ViewModel.RedoEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Closing is always cancelled first and requested again later, because a Closing handler
    /// cannot wait for the awaited confirmations. Each tab is selected before its prompt so the
    /// user sees which document is meant, and any refusal stops the whole close. Once all tabs
    /// agree, the bounds are saved, the view models are unsubscribed and disposed, and Close is
    /// posted again with _closeApproved set.
    /// </summary>
    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeApproved)
            return;

        // Give every unsaved document its own prompt while keeping this window open.
        e.Cancel = true;
        if (_closeConfirmationInProgress)
            return;

        _closeConfirmationInProgress = true;
        try
        {
            foreach (var item in _documentTabs)
            {
                DocumentTabs.SelectedItem = item.Tab;
                if (!await item.ViewModel.ConfirmCloseAsync())
                    return;
            }

            // RestoreBounds gives the normal-window rectangle even when the window is maximized,
            // so the maximized size is not saved.
            ViewModel.Settings.WindowWidth = RestoreBounds.Width;
            ViewModel.Settings.WindowHeight = RestoreBounds.Height;
            ViewModel.Settings.WindowLeft = RestoreBounds.Left;
            ViewModel.Settings.WindowTop = RestoreBounds.Top;
            foreach (var item in _documentTabs)
            {
                item.ViewModel.PropertyChanged -= DocumentViewModel_PropertyChanged;
                item.ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                item.ViewModel.Dispose();
            }
            _closeApproved = true;
            // Posted rather than called directly, because the current Closing event has already
            // been cancelled.
            Dispatcher.BeginInvoke(new Action(Close));
        }
        finally
        {
            // Reset only on refusal or failure. On success the flag stays set until the posted
            // Close ends the window.
            if (!_closeApproved)
                _closeConfirmationInProgress = false;
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e) => await PrintAsync();

    /// <summary>
    /// Prints by rasterizing each chosen page through the view model and placing it, scaled
    /// uniformly, inside a 24-unit margin on a fixed page the size of the printable area. Pages are
    /// rendered one at a time before the document is sent. Any failure is logged and reported in a
    /// message box.
    /// </summary>
    private async Task PrintAsync()
    {
        if (!ViewModel.HasOpenDocument)
            return;

        // The dialog limits choices to 1..pageCount and starts with the whole document as the user
        // range.
        var pageCount = ViewModel.DocumentPages.Count;
        var dialog = new PrintDialog
        {
            CurrentPageEnabled = true,
            SelectedPagesEnabled = true,
            UserPageRangeEnabled = true,
            MinPage = 1,
            MaxPage = (uint)pageCount,
            PageRange = new PageRange(1, pageCount)
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        try
        {
            var indices = ResolvePrintPageIndices(dialog, pageCount);
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize =
                new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            foreach (var index in indices)
            {
                // Each page is rendered and awaited in turn, so a large document is rasterized in
                // full before anything reaches the printer.
                var source = await ViewModel.RenderForPrintAsync(index);
                var fixedPage = new FixedPage
                {
                    Width = dialog.PrintableAreaWidth, Height = dialog.PrintableAreaHeight,
                    Background = Brushes.White
                };
                var image = new Image
                {
                    Source = source, Stretch = Stretch.Uniform,
                    Width = dialog.PrintableAreaWidth - 48, Height = dialog.PrintableAreaHeight - 48
                };
                FixedPage.SetLeft(image, 24);
                FixedPage.SetTop(image, 24);
                fixedPage.Children.Add(image);
                var content = new PageContent();
                ((IAddChild)content).AddChild(fixedPage);
                document.Pages.Add(content);
            }
            dialog.PrintDocument(document.DocumentPaginator, ViewModel.FileName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Printing failed");
            MessageBox.Show(this, "Unable to print this document.", "ZalsaRia", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns zero-based indices. Current page clamps the selected index into range. Selected
    /// pages uses the thumbnail selection in ascending order, drops out-of-range entries, and falls
    /// back to the current page when nothing is selected. Any other choice prints every page.
    /// </summary>
    private IReadOnlyList<int> ResolvePrintPageIndices(PrintDialog dialog, int pageCount)
    {
        if (pageCount <= 0)
            return [];

        return dialog.PageRangeSelection switch
        {
            PageRangeSelection.CurrentPage => [Math.Clamp(ViewModel.SelectedIndex, 0, pageCount - 1)],
            PageRangeSelection.SelectedPages => ViewModel.SelectedIndices.Count > 0
                ? ViewModel.SelectedIndices.Where(index => index >= 0 && index < pageCount)
                    .Order()
                    .ToArray()
                : [Math.Clamp(ViewModel.SelectedIndex, 0, pageCount - 1)],
            PageRangeSelection.UserPages => CreatePrintRange(dialog.PageRange, pageCount),
            _ => Enumerable.Range(0, pageCount).ToArray()
        };
    }

    /// <summary>
    /// Converts the dialog's one-based inclusive range by clamping the start to 1..pageCount and
    /// the end to start..pageCount. For example, 2 to 4 gives indices 1, 2, 3, and a reversed range
    /// such as 5 to 2 prints page 5 alone.
    /// </summary>
    private static IReadOnlyList<int> CreatePrintRange(PageRange range, int pageCount)
    {
        var start = Math.Clamp(range.PageFrom, 1, pageCount);
        var end = Math.Clamp(range.PageTo, start, pageCount);
        return Enumerable.Range(start - 1, end - start + 1).ToArray();
    }

    private void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        // The recent-file menu item's header is the file path itself.
        if (sender is MenuItem { Header: string path })
            ViewModel.OpenPaths([path]);
    }

    private void RecentDocumentList_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        OpenSelectedRecentDocument();

    private void RecentDocumentList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        OpenSelectedRecentDocument();
        e.Handled = true;
    }

    private void OpenSelectedRecentDocument()
    {
        // Opens in the active tab's view model through the same path as a dropped file.
        if (RecentDocumentList.SelectedItem is string path)
            ViewModel.OpenPaths([path]);
    }

    private void RecentOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passes true only when the second ordering option, at index 1, is selected.
        if (DataContext is MainWindowViewModel viewModel)
            viewModel.SortRecentFiles(RecentOrder.SelectedIndex == 1);
    }

    /// <summary>
    /// Starts a separate process of the running executable; nothing happens when the process path
    /// is unavailable.
    /// </summary>
    private void NewWindow_Click(object sender, RoutedEventArgs e)
    {
        var executable = Environment.ProcessPath;
        if (executable is not null)
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shows the version as three components, or Unknown when the assembly carries none.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e) => MessageBox.Show(
        this,
        $"ZalsaRia\nVersion {typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "Unknown"}\n\n" +
        "PDF processing and Tesseract OCR run locally.\n" +
        "Password-protected output uses PDF 2.0 AES-256.\n" +
        "Watermarked pages are flattened to a raster image.\n\n" +
        "OCR and conversion can contain errors; verify important output. " +
        "Encryption and watermarking do not prevent an authorized viewer from reproducing content.\n\n" +
        "Use is subject to LICENSE, THIRD-PARTY-NOTICES.md, and " +
        "SECURITY-PRIVACY-AND-USE.md in the application folder.",
        "About ZalsaRia", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Which panel the navigation column shows when it is open.
    /// </summary>
    private enum NavigationSection
    {
        Pages,
        Search
    }

    /// <summary>
    /// Ribbon panels chosen by the tab buttons; ShowRibbonTab shows one at a time.
    /// </summary>
    private enum RibbonSection
    {
        Home,
        Convert,
        PageLayout,
        Protect,
        View
    }
}

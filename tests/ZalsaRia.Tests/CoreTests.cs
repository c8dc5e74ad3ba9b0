/*
 * Exercises the core PDF layer end to end on small files that TestFiles writes for each test. A
 * PdfDocumentSession over PdfFileService opens, changes and saves them, and PdfPig reads the saved
 * file back for its text, images and rotation. PdfRenderService and PngEncoder turn pages into
 * pixels whose colours are checked. Positions given to search, hit tests and edits are fractions
 * of the page, running from 0 at the top left to 1, and the tests rely on that when they aim at
 * words or pixels. Each test works only on its own files.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;

namespace ZalsaRia.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly TestFiles _files = new();

    /// <summary>
    /// xUnit builds a new instance of this class for every test and disposes it afterwards, so each
    /// test gets its own TestFiles.
    /// </summary>
    public void Dispose() => _files.Dispose();

    [Fact]
    public void Session_page_changes_are_saved_in_order_with_their_turns()
    {
        // Each TestFiles.Lines argument becomes one page, so this file has three pages reading
        // Alpha, Bravo and Charlie.
        var path = _files.Write("three.pdf", TestFiles.Lines("Alpha"), TestFiles.Lines("Bravo"), TestFiles.Lines("Charlie"));
        var other = _files.Write("other.pdf", TestFiles.Lines("Delta"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path);

        // Trace on [Alpha, Bravo, Charlie]: Alpha turns to 90. The first page cannot move up, so
        // Move returns false. Charlie moves up to give [Alpha, Charlie, Bravo], and duplicating
        // index 1 gives [Alpha, Charlie, Charlie, Bravo]. The second Charlie turns to 270,
        // deleting index 3 drops Bravo, and inserting the one Delta page at 1 gives [Alpha, Delta,
        // Charlie, Charlie].
        session.Rotate(0, clockwise: true);
        Assert.False(session.Move(0, -1));
        Assert.True(session.Move(2, -1));
        session.Duplicate(1);
        session.Rotate(2, clockwise: false);
        session.Delete(3);
        Assert.Equal(1, session.Insert(other, 1));
        Assert.True(session.IsModified);

        var saved = _files.PathOf("saved.pdf");
        session.Save(saved);
        // Saving clears the modified flag and writes the turns into the file, so the session's
        // pages report rotation 0 afterwards while PdfPig reads 90 and 270 from the saved pages.
        Assert.False(session.IsModified);
        Assert.Equal(4, session.Pages.Count);
        Assert.All(session.Pages, page => Assert.Equal(0, page.Rotation));
        using var document = PdfDocument.Open(saved);
        Assert.Equal(["Alpha", "Delta", "Charlie", "Charlie"], document.GetPages().Select(page => page.Text));
        Assert.Equal([90, 0, 0, 270], document.GetPages().Select(page => page.Rotation.Value));
    }

    [Fact]
    public void Session_refuses_to_delete_the_last_page_or_turn_a_page_it_does_not_hold()
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("one.pdf", TestFiles.Lines("Only")));
        // A one-page document cannot lose its last page, and index 1 lies past its end.
        Assert.Throws<InvalidOperationException>(() => session.Delete(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Rotate(1, clockwise: true));
    }

    [Fact]
    public void Password_protected_save_opens_only_with_the_right_password()
    {
        var path = _files.Write("secret.pdf", TestFiles.Lines("Hidden words"));
        var session = new PdfDocumentSession(new PdfFileService());
        // The password callback throws if it is ever called, so this Open proves a plain file
        // opens without asking.
        session.Open(path, () => throw new InvalidOperationException("A plain file needs no password."));
        Assert.False(session.HasPasswordSecurity);
        // "too short" has nine characters and is refused, as is a 64-character run of é, while the
        // 21-character phrase below is accepted.
        Assert.Throws<ArgumentException>(() => session.SetPasswordSecurity("too short"));
        Assert.Throws<ArgumentException>(() => session.SetPasswordSecurity(new string('é', 64)));
        session.SetPasswordSecurity("correct horse battery");
        // Saving over the source path replaces the plain file with the protected one.
        session.Save(path);

        var reopened = new PdfDocumentSession(new PdfFileService());
        // With no callback the encrypted file cannot be opened, and a callback returning null
        // cancels the open; neither attempt leaves a file path on the session.
        Assert.Throws<PdfDocumentEncryptedException>(() => reopened.Open(path));
        Assert.Throws<OperationCanceledException>(() => reopened.Open(path, () => null));
        Assert.Null(reopened.FilePath);
        // Open keeps asking until a password works: the wrong one is rejected, the second answer
        // opens the file, and the emptied queue shows both were used.
        var answers = new Queue<string>(["wrong password", "correct horse battery"]);
        reopened.Open(path, answers.Dequeue);
        Assert.Empty(answers);
        // The working password is kept both as the save security and on each page reference, and
        // rendering that page then succeeds.
        Assert.Equal("correct horse battery", reopened.PasswordSecurity?.OpenPassword);
        Assert.Equal("correct horse battery", reopened.Pages[0].SourcePassword);
        var rendered = new PdfRenderService().Render(reopened.Pages[0], 600);
        // Rows 0 to 199 over 2000 cover the top tenth of the page at a fifth of its width; one
        // dark pixel there shows the text was drawn.
        Assert.Contains(Enumerable.Range(0, 200), row => TestFiles.PixelAt(rendered, 0.2, row / 2000.0).Red < 100);
        using var document = PdfDocument.Open(path, new ParsingOptions { Password = "correct horse battery" });
        Assert.Equal("Hidden words", document.GetPage(1).Text);

        // True here because there was security to take off; the next save then writes a file
        // PdfPig opens without a password.
        Assert.True(reopened.RemovePasswordSecurity());
        reopened.Save(_files.PathOf("plain.pdf"));
        using var plain = PdfDocument.Open(_files.PathOf("plain.pdf"));
        Assert.Equal("Hidden words", plain.GetPage(1).Text);
    }

    [Fact]
    public void Rendered_page_encodes_as_png_at_its_size_and_turn()
    {
        // The 100-point square sits at y 742 in PDF points measured up from the bottom, so on an
        // 842-point page it fills the top left corner.
        var path = _files.Write("box.pdf", (page, _) => page.DrawRectangle(new(0, 742), 100, 100, fill: true));
        // A width of 595 pixels for a 595-point A4 page gives one pixel per point, hence 595 by
        // 842.
        var rendered = new PdfRenderService().Render(new PageReference(path, 0), 595);
        Assert.Equal((595, 842), (rendered.Width, rendered.Height));

        var upright = TestFiles.DecodePng(PngEncoder.Encode(rendered));
        Assert.Equal((595, 842), (upright.Width, upright.Height));
        // Encode keeps transparency: the unpainted bottom right corner has alpha 0, while the
        // square is opaque.
        Assert.Equal(0, upright.GetPixel(590, 837).A);
        Assert.Equal(255, upright.GetPixel(10, 10).A);

        // EncodeOpaque drops the alpha channel and shows white behind the page. A 90 turn is
        // clockwise: it swaps width and height and moves the square from the top left to the top
        // right, where (832, 10) falls.
        var turned = TestFiles.DecodePng(PngEncoder.EncodeOpaque(rendered, 90));
        Assert.Equal((842, 595), (turned.Width, turned.Height));
        Assert.False(turned.HasAlphaChannel);
        Assert.True(turned.GetPixel(832, 10).R < 50);
        Assert.Equal(255, turned.GetPixel(10, 10).R);
        // At 270 the square ends at the bottom left, y 584 on a 595-high image, and at 180 at the
        // bottom right, (584, 832) on 595 by 842.
        Assert.True(TestFiles.DecodePng(PngEncoder.Encode(rendered, 270)).GetPixel(10, 584).R < 50);
        Assert.True(TestFiles.DecodePng(PngEncoder.Encode(rendered, 180)).GetPixel(584, 832).R < 50);
    }

    [Fact]
    public void Search_finds_words_with_count_snippet_and_highlight()
    {
        var path = _files.Write("search.pdf", TestFiles.Lines("nothing here"), TestFiles.Lines("find the needle", "another needle"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path);
        var search = new PdfTextSearchService();

        // The query is trimmed and matched without regard to case. Only page index 1 matches, once
        // per needle, and the snippet joins its two lines with a space.
        var result = Assert.Single(search.Search(session.Pages, "  NEEDLE "));
        Assert.Equal((1, 2, 2), (result.PageIndex, result.PageNumber, result.MatchCount));
        Assert.Equal("find the needle another needle", result.Snippet);
        Assert.Equal(2, result.Highlights.Count);
        var first = result.Highlights[0];
        // The first needle starts about a fifth of the way across, near the top of the page.
        Assert.InRange(first.X, 0.19, 0.24);
        Assert.InRange(first.Y, 0.07, 0.09);
        // A query of only spaces finds nothing instead of matching everywhere.
        Assert.Empty(search.Search(session.Pages, "   "));

        // Hitting the centre of a highlight returns that word with its font, while an empty spot
        // at (0.9, 0.9) returns null.
        var hit = search.HitTest(session.Pages[1], first.X + first.Width / 2, first.Y + first.Height / 2);
        Assert.Equal("needle", hit?.Text);
        Assert.Equal("Arial", hit?.FontFamily);
        Assert.Null(search.HitTest(session.Pages[1], 0.9, 0.9));
        // The rectangle from (0.1, 0.07), 0.3 wide and 0.06 high, spans both lines, and the
        // selection joins them in reading order.
        var selected = search.SelectText(session.Pages[1], 0.1, 0.07, 0.3, 0.06);
        Assert.Equal("find the needle another needle", selected?.Text);
    }

    [Fact]
    public void Text_edit_is_drawn_once_and_read_back_after_saving_with_a_password()
    {
        var path = _files.Write("edit.pdf", TestFiles.Lines("Original words"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path);
        var edit = CreateEdit(session.Pages[0], "Original");

        session.ApplyTextEdit(0, edit);
        Assert.True(session.IsModified);
        // Undo reports the page it touched through its out value and removes the page's edit list
        // altogether. IsModified is false again once the only change is undone, and Redo puts back
        // the very same edit object.
        Assert.True(session.UndoTextEdit(out var undone));
        Assert.Equal(0, undone);
        Assert.False(session.IsModified);
        Assert.Null(session.Pages[0].TextEdits);
        Assert.True(session.RedoTextEdit(out _));
        Assert.True(session.IsModified);
        Assert.Same(edit, Assert.Single(session.Pages[0].TextEdits!));

        session.SetPasswordSecurity("correct horse battery");
        var saved = _files.PathOf("edited.pdf");
        // Saving with a password commits the edit: the stored copy is marked committed and keeps
        // the same picture bytes.
        session.Save(saved);
        var stored = Assert.Single(session.Pages[0].TextEdits!);
        Assert.True(stored.IsCommitted);
        Assert.Equal(edit.PngData, stored.PngData);
        // Records compare arrays by reference, so the expected record borrows the stored PngData
        // array. The byte contents were checked just above, and every other field must be
        // unchanged.
        Assert.Equal(edit with { IsCommitted = true, PngData = stored.PngData }, stored);

        var renderer = new PdfRenderService();
        var rendered = renderer.Render(session.Pages[0], 1190);
        // 1190 pixels is two per point. A point 0.004 inside the erase box's left edge lies
        // outside the picture and shows the pure red background.
        var background = TestFiles.PixelAt(rendered, edit.EraseX + 0.004, edit.EraseY + edit.EraseHeight / 2);
        Assert.Equal((255, 0, 0), background);
        // At the picture's centre, blue at alpha 128 covers the red by about half, giving roughly
        // 127 red and 128 blue, hence the 100 to 160 ranges.
        var picture = TestFiles.PixelAt(rendered, edit.X + edit.Width / 2, edit.Y + edit.Height / 2);
        Assert.InRange(picture.Red, 100, 160);
        Assert.InRange(picture.Blue, 100, 160);
        // The saved text layer still reads the original words, so the edit is drawn over them and
        // not written into the text.
        using (var document = PdfDocument.Open(saved, new ParsingOptions { Password = "correct horse battery" }))
            Assert.Equal("Original words", document.GetPage(1).Text);

        var again = _files.PathOf("again.pdf");
        session.Save(again);
        // A second save of the committed edit renders exactly the same pixels, so it is not drawn
        // a second time.
        Assert.Equal(rendered.Pixels, renderer.Render(session.Pages[0], 1190).Pixels);

        // Selecting the edited words gives the edit, and a new edit with its index replaces it.
        var selected = new PdfTextSearchService().SelectText(session.Pages[0], edit.X, edit.Y, edit.Width, edit.Height)!;
        Assert.Equal(("Changed", 0), (selected.Text, selected.ExistingEditIndex ?? -1));
        session.ApplyTextEdit(0, edit with { ReplacementText = "Again" }, selected.ExistingEditIndex);
        Assert.Equal("Again", Assert.Single(session.Pages[0].TextEdits!).ReplacementText);
    }

    [Fact]
    public void Text_edits_keep_their_place_on_turned_pages()
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("turned.pdf", TestFiles.Lines("Original words")));
        var edit = CreateEdit(session.Pages[0], "Original");
        session.ApplyTextEdit(0, edit);
        // The page is turned after the edit was placed on it upright.
        session.Rotate(0, clockwise: true);
        session.Save(_files.PathOf("turned-saved.pdf"));

        var rendered = new PdfRenderService().Render(session.Pages[0], 1190);
        // The same 1190 gives 1684 by 1190 for the turned page: two pixels per point still hold,
        // and the sides swap.
        Assert.Equal((1684, 1190), (rendered.Width, rendered.Height));
        var (centreX, centreY) = (edit.X + edit.Width / 2, edit.Y + edit.Height / 2);
        // A clockwise quarter turn sends a fraction (x, y) on the upright page to (1 - y, x). The
        // point checked lies 0.004 below the erase box's top edge, mid-width.
        Assert.Equal((255, 0, 0), TestFiles.PixelAt(rendered, 1 - (edit.EraseY + 0.004), edit.EraseX + edit.EraseWidth / 2));
        Assert.InRange(TestFiles.PixelAt(rendered, 1 - centreY, centreX).Blue, 100, 160);


        // On a page saved turned by one to three quarters, an edit made on the page as displayed
        // lands on the same words once the page is turned back.
        for (var turns = 1; turns <= 3; turns++)
        {
            session.Open(_files.Write($"plain{turns}.pdf", TestFiles.Lines("Original words")));
            for (var turn = 0; turn < turns; turn++) session.Rotate(0, clockwise: true);
            session.Save(_files.PathOf($"saved{turns}.pdf"));
            // A green background tells this edit's drawing apart from the red of the first edit.
            var turned = edit with { BackgroundRed = 0, BackgroundGreen = 255 };
            // Each pass moves the boxes into the frame one more clockwise quarter on: X becomes 1
            // - Y - Height, Y becomes the old X, and width and height swap. For example, X 0.1, Y
            // 0.2, Width 0.3, Height 0.05 becomes X 0.75, Y 0.1, Width 0.05, Height 0.3.
            for (var turn = 0; turn < turns; turn++)
                turned = turned with
                {
                    X = 1 - turned.Y - turned.Height, Y = turned.X, Width = turned.Height, Height = turned.Width,
                    EraseX = 1 - turned.EraseY - turned.EraseHeight, EraseY = turned.EraseX,
                    EraseWidth = turned.EraseHeight, EraseHeight = turned.EraseWidth
                };
            session.ApplyTextEdit(0, turned);
            // Turning back the same number of quarters and saving must leave the erase box green,
            // with the blue picture over the upright page's original spot.
            for (var turn = 0; turn < turns; turn++) session.Rotate(0, clockwise: false);
            session.Save(_files.PathOf($"back{turns}.pdf"));
            rendered = new PdfRenderService().Render(session.Pages[0], 1190);
            Assert.Equal((0, 255, 0), TestFiles.PixelAt(rendered, edit.EraseX + 0.004, edit.EraseY + edit.EraseHeight / 2));
            Assert.InRange(TestFiles.PixelAt(rendered, centreX, centreY).Blue, 100, 160);
        }
    }

    [Fact]
    public void Watermarked_page_is_flattened_and_removing_watermarks_leaves_the_text()
    {
        var path = _files.Write("two.pdf", TestFiles.Lines("First page"), TestFiles.Lines("Second page"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path);
        var green = TestFiles.SolidPng(400, 200, 0, 160, 0);
        // Page 0 gets a picture watermark and page 1 a text-only one.
        session.ApplyWatermark([0], new TextWatermark("DRAFT", 0.3, 0, green, Position: WatermarkPosition.Center));
        session.ApplyWatermark([1], new TextWatermark("COPY", 1, 0, null, "Arial", 96, WatermarkPosition.BottomRight));
        // RemoveWatermarks reports true when there were watermarks. After saving, neither page has
        // any image, and the text stays.
        Assert.True(session.RemoveWatermarks());
        Assert.False(session.HasWatermark);
        session.Save(_files.PathOf("removed.pdf"));
        using (var document = PdfDocument.Open(session.FilePath!))
        {
            Assert.All(document.GetPages(), page => Assert.Empty(page.GetImages()));
            Assert.Equal("Second page", document.GetPage(2).Text);
        }

        // Page 0 is listed twice here, and the saved page still holds a single image.
        session.ApplyWatermark([0, 0], new TextWatermark("DRAFT", 0.3, 0, green, Position: WatermarkPosition.Center));
        session.Save(_files.PathOf("watermarked.pdf"));
        using (var document = PdfDocument.Open(session.FilePath!))
        {
            // A picture watermark flattens its page into one image with no letters or vector paths
            // left, while page 2 keeps its text.
            var flattened = document.GetPage(1);
            Assert.Single(flattened.GetImages());
            Assert.Empty(flattened.Letters);
            Assert.Empty(flattened.Paths);
            Assert.Empty(document.GetPage(2).GetImages());
            Assert.Equal("Second page", document.GetPage(2).Text);
        }
        var renderer = new PdfRenderService();
        var first = renderer.Render(session.Pages[0], 595);
        // The solid green picture covers the page centre, while at 0.3 of the height the page is
        // white again.
        Assert.Equal((0, 160, 0), TestFiles.PixelAt(first, 0.5, 0.5));
        Assert.Equal((255, 255, 255), TestFiles.PixelAt(first, 0.5, 0.3));

        // A watermark without a picture is drawn from its text, here in the bottom right cell.
        session.ApplyWatermark([1], new TextWatermark("COPY", 1, 0, null, "Arial", 96, WatermarkPosition.BottomRight));
        session.Save(_files.PathOf("text-watermark.pdf"));
        var second = renderer.Render(session.Pages[1], 595);
        // 5/6 is the middle of the bottom third. Dark pixels appear somewhere from 0.7 to 0.9
        // across and none from 0.2 to 0.4, so the text sits in the right-hand cell.
        Assert.Contains(Enumerable.Range(0, 100), step => TestFiles.PixelAt(second, 0.7 + step * 0.002, 5 / 6.0).Red < 100);
        Assert.All(Enumerable.Range(0, 100), step => Assert.Equal(255, TestFiles.PixelAt(second, 0.2 + step * 0.002, 5 / 6.0).Red));
    }

    /// <summary>
    /// An edit of the word, with a red background, a wider erase box and a half-transparent blue
    /// picture, as the program builds it from a hit.
    /// </summary>
    private static PdfTextEdit CreateEdit(PageReference page, string word)
    {
        var search = new PdfTextSearchService();
        // The first highlight of the first result is the word's box, and hitting its centre gives
        // the font and size the edit reuses.
        var box = search.Search([page], word)[0].Highlights[0];
        var hit = search.HitTest(page, box.X + box.Width / 2, box.Y + box.Height / 2)!;
        // The erase box is 0.04 wider and 0.02 taller than the word and shifted by half of each,
        // so it pads the word equally on all sides. For a word at X 0.2 and width 0.1, it runs
        // from 0.18 to 0.32.
        return new PdfTextEdit(hit.Text, "Changed", hit.X, hit.Y, hit.Width, hit.Height, hit.PageWidth, hit.PageHeight,
            hit.FontFamily, hit.FontSize, hit.FontSize, hit.Bold, hit.Italic, PdfTextAlignment.Left, 0, 0,
            TestFiles.SolidPng(40, 10, 0, 0, 255, 128), 255, 0, 0, false,
            hit.Width + 0.04, hit.Height + 0.02, hit.X - 0.02, hit.Y - 0.01);
    }

    [Fact]
    public void Page_ranges_parse_into_groups_and_refuse_pages_outside_the_document()
    {
        // Page numbers in the text start at 1 and come back zero-based, one group per
        // comma-separated part, so "1-3, 5" gives pages 0 to 2 and then page 4.
        Assert.Equal([[0, 1, 2], [4]], PdfPageRangeParser.ParseGroups("1-3, 5", 5));
        // Page 0, a reversed range and a page past the count of 5 are each out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("0", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("3-1", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("6", 5));
        // Assert.Throws matches the exact type, so "-2" must throw a plain ArgumentException and
        // not its out-of-range subclass.
        Assert.Throws<ArgumentException>(() => PdfPageRangeParser.ParseGroups("-2", 5));
    }
}

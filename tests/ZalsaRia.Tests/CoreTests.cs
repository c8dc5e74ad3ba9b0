using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;

namespace ZalsaRia.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Session_page_changes_are_saved_in_order_with_their_turns()
    {
        var path = _files.Write("three.pdf", TestFiles.Lines("Alpha"), TestFiles.Lines("Bravo"), TestFiles.Lines("Charlie"));
        var other = _files.Write("other.pdf", TestFiles.Lines("Delta"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path);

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
        Assert.False(session.IsModified);
        Assert.Equal(4, session.Pages.Count);
        Assert.All(session.Pages, page => Assert.Equal(0, page.Rotation));
        using var document = PdfDocument.Open(saved);
        Assert.Equal(["Alpha", "Delta", "Charlie", "Charlie"], document.GetPages().Select(page => page.Text));
        Assert.Equal([90, 0, 0, 270], document.GetPages().Select(page => page.Rotation.Value));
    }

    [Fact]
    public void Session_refuses_to_delete_the_last_page_and_turns_stay_in_a_circle()
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("one.pdf", TestFiles.Lines("Only")));
        Assert.Throws<InvalidOperationException>(() => session.Delete(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Rotate(1, clockwise: true));
        for (var turn = 0; turn < 4; turn++) session.Rotate(0, clockwise: false);
        Assert.Equal(0, session.Pages[0].Rotation);
        session.Rotate(0, clockwise: false);
        Assert.Equal(270, session.Pages[0].Rotation);
    }

    [Fact]
    public void Password_protected_save_opens_only_with_the_right_password()
    {
        var path = _files.Write("secret.pdf", TestFiles.Lines("Hidden words"));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(path, () => throw new InvalidOperationException("A plain file needs no password."));
        Assert.False(session.HasPasswordSecurity);
        Assert.Throws<ArgumentException>(() => session.SetPasswordSecurity("too short"));
        Assert.Throws<ArgumentException>(() => session.SetPasswordSecurity(new string('é', 64)));
        session.SetPasswordSecurity("correct horse battery");
        session.Save(path);

        var reopened = new PdfDocumentSession(new PdfFileService());
        Assert.Throws<PdfDocumentEncryptedException>(() => reopened.Open(path));
        Assert.Throws<OperationCanceledException>(() => reopened.Open(path, () => null));
        Assert.Null(reopened.FilePath);
        var answers = new Queue<string>(["wrong password", "correct horse battery"]);
        reopened.Open(path, answers.Dequeue);
        Assert.Empty(answers);
        Assert.Equal("correct horse battery", reopened.PasswordSecurity?.OpenPassword);
        Assert.Equal("correct horse battery", reopened.Pages[0].SourcePassword);
        var rendered = new PdfRenderService().Render(reopened.Pages[0], 600);
        Assert.Contains(Enumerable.Range(0, 200), row => TestFiles.PixelAt(rendered, 0.2, row / 2000.0).Red < 100);
        using var document = PdfDocument.Open(path, new ParsingOptions { Password = "correct horse battery" });
        Assert.Equal("Hidden words", document.GetPage(1).Text);
    }

    [Fact]
    public void Rendered_page_encodes_as_png_at_its_size_and_turn()
    {
        var path = _files.Write("box.pdf", (page, _) => page.DrawRectangle(new(0, 742), 100, 100, fill: true));
        var rendered = new PdfRenderService().Render(new PageReference(path, 0), 595);
        Assert.Equal((595, 842), (rendered.Width, rendered.Height));

        var upright = TestFiles.DecodePng(PngEncoder.Encode(rendered));
        Assert.Equal((595, 842), (upright.Width, upright.Height));
        Assert.Equal(0, upright.GetPixel(590, 837).A);
        Assert.Equal(255, upright.GetPixel(10, 10).A);

        var turned = TestFiles.DecodePng(PngEncoder.EncodeOpaque(rendered, 90));
        Assert.Equal((842, 595), (turned.Width, turned.Height));
        Assert.False(turned.HasAlphaChannel);
        Assert.True(turned.GetPixel(832, 10).R < 50);
        Assert.Equal(255, turned.GetPixel(10, 10).R);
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

        var result = Assert.Single(search.Search(session.Pages, "  NEEDLE "));
        Assert.Equal((1, 2, 2), (result.PageIndex, result.PageNumber, result.MatchCount));
        Assert.Equal("find the needle another needle", result.Snippet);
        Assert.Equal(2, result.Highlights.Count);
        var first = result.Highlights[0];
        Assert.InRange(first.X, 0.19, 0.24);
        Assert.InRange(first.Y, 0.07, 0.09);
        Assert.Contains("Page 2", result.ToString());
        Assert.Empty(search.Search(session.Pages, "   "));

        var hit = search.HitTest(session.Pages[1], first.X + first.Width / 2, first.Y + first.Height / 2);
        Assert.Equal("needle", hit?.Text);
        Assert.Equal("Arial", hit?.FontFamily);
        Assert.Null(search.HitTest(session.Pages[1], 0.9, 0.9));
        var selected = search.SelectText(session.Pages[1], 0.1, 0.07, 0.3, 0.06);
        Assert.Equal("find the needle another needle", selected?.Text);
    }

    [Fact]
    public void Page_ranges_parse_into_groups_and_refuse_pages_outside_the_document()
    {
        Assert.Equal([[0, 1, 2], [4]], PdfPageRangeParser.ParseGroups("1-3, 5", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("0", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("3-1", 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPageRangeParser.ParseGroups("6", 5));
        Assert.Throws<ArgumentException>(() => PdfPageRangeParser.ParseGroups("-2", 5));
    }
}

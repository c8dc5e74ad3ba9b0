/*
 * Keeps the open PDF as an in-memory list of page references and lets callers reorder, rotate,
 * delete, duplicate, insert, watermark and password-protect pages, with undo and redo only for
 * text edits. Open reads the page count and stored text edits through the file service and
 * rebuilds the list. Save writes the list and then reopens the written file. Every change other
 * than a text edit clears the text-edit history, because entries hold page indices and whole page
 * snapshots. IsModified marks unsaved changes, and undo restores the value it had before the edit.
 */
using ZalsaRia.Core.Models;

namespace ZalsaRia.Core;

public sealed class PdfDocumentSession
{
    private readonly PdfFileService _files;
    /// <summary>
    /// Each entry holds the page index, the page before and after the edit, and the IsModified
    /// value from before it.
    /// </summary>
    private readonly Stack<TextEditHistory> _undoTextEdits = new();
    private readonly Stack<TextEditHistory> _redoTextEdits = new();

    public PdfDocumentSession(PdfFileService files) => _files = files;

    public string? FilePath { get; private set; }
    public List<PageReference> Pages { get; } = [];
    public PdfPasswordSecurity? PasswordSecurity { get; private set; }
    public bool IsModified { get; private set; }
    public bool CanUndoTextEdit => _undoTextEdits.Count > 0;
    public bool CanRedoTextEdit => _redoTextEdits.Count > 0;
    public bool HasWatermark => Pages.Any(page => page.Watermark is not null);
    public bool HasPasswordSecurity => PasswordSecurity is not null;

    /// <summary>
    /// Both reads run before any field is set, so if either throws, the previously open document
    /// stays intact. Each page starts unrotated and unwatermarked and takes the text edits at its
    /// own position; pages past the end of that list get none.
    /// </summary>
    public void Open(string path, string? password = null)
    {
        var fullPath = Path.GetFullPath(path);
        var count = _files.GetPageCount(fullPath, password);
        var textEdits = _files.ReadTextEdits(fullPath, password);
        FilePath = fullPath;
        PasswordSecurity = string.IsNullOrEmpty(password) ? null : new PdfPasswordSecurity(password);
        Pages.Clear();
        Pages.AddRange(Enumerable.Range(0, count).Select(i => new PageReference(fullPath, i, 0, null, i < textEdits.Count ? textEdits[i] : null, password)));
        ClearTextEditHistory();
        IsModified = false;
    }

    public void Open(string path, Func<string?> passwordProvider)
    {
        var fullPath = Path.GetFullPath(path);
        // The provider overload gets back the password that actually opened the file and uses it
        // for the text-edit read, the page references and PasswordSecurity.
        var opened = _files.GetPageCount(fullPath, passwordProvider);
        var textEdits = _files.ReadTextEdits(fullPath, opened.Password);
        FilePath = fullPath;
        PasswordSecurity = string.IsNullOrEmpty(opened.Password) ? null : new PdfPasswordSecurity(opened.Password);
        Pages.Clear();
        Pages.AddRange(Enumerable.Range(0, opened.PageCount).Select(i => new PageReference(fullPath, i, 0, null, i < textEdits.Count ? textEdits[i] : null, opened.Password)));
        ClearTextEditHistory();
        IsModified = false;
    }

    public void Rotate(int index, bool clockwise)
    {
        EnsureIndex(index);
        ClearTextEditHistory();
        Pages[index] = clockwise ? Pages[index].RotateClockwise() : Pages[index].RotateCounterClockwise();
        IsModified = true;
    }
    public void Delete(int index)
    {
        EnsureIndex(index);
        // Keeps the document at one page or more.
        if (Pages.Count == 1) throw new InvalidOperationException("The last page cannot be deleted.");
        ClearTextEditHistory();
        Pages.RemoveAt(index);
        IsModified = true;
    }
    public bool Move(int index, int offset)
    {
        EnsureIndex(index);
        var target = index + offset;
        // The target is checked against the count before removal, e.g. index 0 with offset -1
        // gives -1 and returns false with nothing changed; index 2 with offset 1 in four pages
        // lands at 3.
        if (target < 0 || target >= Pages.Count) return false;
        ClearTextEditHistory();
        var page = Pages[index];
        Pages.RemoveAt(index);
        Pages.Insert(target, page);
        IsModified = true;
        return true;
    }
    public void Duplicate(int index)
    {
        EnsureIndex(index);
        ClearTextEditHistory();
        var source = Pages[index];
        // The copy goes directly after its source and keeps its source page, rotation, watermark,
        // text edits and password.
        Pages.Insert(index + 1, new PageReference(source.SourcePath, source.SourcePageIndex, source.Rotation, source.Watermark, source.TextEdits, source.SourcePassword));
        IsModified = true;
    }
    public int Insert(string path, int position)
    {
        var fullPath = Path.GetFullPath(path);
        // The inserted file is opened without a password, so its pages carry no password and no
        // text edits. The count is read before the position check, so an unreadable file throws
        // first.
        var count = _files.GetPageCount(fullPath, (string?)null);
        if (position < 0 || position > Pages.Count) throw new ArgumentOutOfRangeException(nameof(position));
        ClearTextEditHistory();
        Pages.InsertRange(position, Enumerable.Range(0, count).Select(i => new PageReference(fullPath, i, 0, null, null, null)));
        IsModified = true;
        return count;
    }
    public void ApplyWatermark(IEnumerable<int> indices, TextWatermark watermark)
    {
        ClearTextEditHistory();
        var changed = false;
        // Duplicates are skipped. An invalid index throws part way through, after earlier pages in
        // the sequence already have the watermark; history is cleared even when no index is given.
        foreach (var index in indices.Distinct()) { EnsureIndex(index); Pages[index] = Pages[index] with { Watermark = watermark }; changed = true; }
        if (changed) IsModified = true;
    }
    public bool RemoveWatermarks()
    {
        ClearTextEditHistory();
        var changed = false;
        for (var i = 0; i < Pages.Count; i++)
        {
            if (Pages[i].Watermark is null) continue;
            Pages[i] = Pages[i] with { Watermark = null };
            changed = true;
        }
        if (changed) IsModified = true;
        return changed;
    }
    public void SetPasswordSecurity(string openPassword)
    {
        if (string.IsNullOrWhiteSpace(openPassword)) throw new ArgumentException("An open password is required.", nameof(openPassword));
        if (openPassword.Length < 12) throw new ArgumentException(
            "The open password must contain at least 12 characters.",
            nameof(openPassword));
        // Length counts UTF-16 characters, while this limit counts bytes, e.g. 50 three-byte
        // characters pass the first check but are 150 bytes and are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(openPassword) > 127)
            throw new ArgumentException(
                "The open password cannot exceed 127 UTF-8 bytes for PDF 2.0 compatibility.",
                nameof(openPassword));
        PasswordSecurity = new PdfPasswordSecurity(openPassword);
        ClearTextEditHistory();
        IsModified = true;
    }
    public bool RemovePasswordSecurity()
    {
        if (PasswordSecurity is null) return false;
        PasswordSecurity = null;
        ClearTextEditHistory();
        IsModified = true;
        return true;
    }
    public void ApplyTextEdit(int index, PdfTextEdit edit, int? replaceEditIndex = null)
    {
        EnsureIndex(index);
        var before = Pages[index];
        var wasModified = IsModified;
        var edits = Pages[index].TextEdits?.ToList() ?? [];
        // A null, negative or too large replace index appends, e.g. with three edits and index 5
        // the edit becomes the fourth.
        if (replaceEditIndex is { } replaceIndex and >= 0 && replaceIndex < edits.Count)
            edits[replaceIndex] = edit;
        else
            edits.Add(edit);
        Pages[index] = Pages[index] with { TextEdits = edits };
        _undoTextEdits.Push(new TextEditHistory(index, before, Pages[index], wasModified));
        // A new edit ends any redo path.
        _redoTextEdits.Clear();
        IsModified = true;
    }
    public bool UndoTextEdit(out int pageIndex)
    {
        pageIndex = -1;
        if (_undoTextEdits.Count == 0) return false;

        var edit = _undoTextEdits.Pop();
        // If the page no longer exists, both stacks are dropped and nothing is restored.
        if (edit.PageIndex >= Pages.Count)
        {
            ClearTextEditHistory();
            return false;
        }

        Pages[edit.PageIndex] = edit.Before;
        _redoTextEdits.Push(edit);
        IsModified = edit.WasModified;
        pageIndex = edit.PageIndex;
        return true;
    }
    public bool RedoTextEdit(out int pageIndex)
    {
        pageIndex = -1;
        if (_redoTextEdits.Count == 0) return false;

        var edit = _redoTextEdits.Pop();
        if (edit.PageIndex >= Pages.Count)
        {
            ClearTextEditHistory();
            return false;
        }

        Pages[edit.PageIndex] = edit.After;
        _undoTextEdits.Push(edit);
        IsModified = true;
        pageIndex = edit.PageIndex;
        return true;
    }
    public void Save(string path)
    {
        var password = PasswordSecurity?.OpenPassword;
        _files.SavePages(Pages, path, password);
        // Reopening points every page at the saved file, clears history and resets IsModified.
        Open(path, password);
    }
    private void EnsureIndex(int index) { if (index < 0 || index >= Pages.Count) throw new ArgumentOutOfRangeException(nameof(index)); }
    private void ClearTextEditHistory()
    {
        _undoTextEdits.Clear();
        _redoTextEdits.Clear();
    }

    private sealed record TextEditHistory(int PageIndex, PageReference Before, PageReference After, bool WasModified);
}

namespace FirstInfoView;

using System;

public class SearchResult
{
    public int Position { get; set; }
    public string FileName { get; set; } = "";
    public string Content { get; set; } = "";
    public string SearchTerm { get; set; } = "";
    public bool IsFromNotes { get; set; } = false;
    public DateTime? ReferenceTimestamp { get; set; } = null;
}

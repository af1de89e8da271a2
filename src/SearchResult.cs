/*
 * Defines SearchResult, a plain data holder for one search hit.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace FirstInfoView
{
    /// <summary>
    /// String properties default to empty rather than null, and ReferenceTimestamp stays null
    /// unless set.
    /// </summary>
    public class SearchResult
    {
        public string FileName { get; set; } = "";
        public string Content { get; set; } = "";
        public int Position { get; set; }
        public string SearchTerm { get; set; } = "";
        public bool IsFromNotes { get; set; }
        public DateTime? ReferenceTimestamp { get; set; }
    }
}

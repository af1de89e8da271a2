/*
 * Converts between comma-separated text and rows of string fields. Parse walks the text once as a
 * small state machine that honours double-quoted fields, doubled quotes and embedded line breaks.
 * Escape and FormatLine produce text that Parse reads back into the same fields.
 */
using System.Text;

namespace FirstInfoView
{
    internal static class CsvParser
    {
        private const char Delimiter = ',';
        private const char Quote = '"';

        public static List<List<string>> Parse(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            // Null or empty text gives zero rows.
            if (string.IsNullOrEmpty(text))
            {
                return rows;
            }

            List<string> currentRow = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;
            bool atFieldStart = true;
            int index = 0;
            // This is the index just past the last line break; if nothing follows it, the end of
            // the text adds no further row, so "a,b\n" parses to one row, not two.
            int flushedEnd = 0;

            while (index < text.Length)
            {
                char c = text[index];
                if (inQuotes)
                {
                    if (c == Quote)
                    {
                        // A doubled quote inside quotes is a literal quote. A single quote ends
                        // the quoted part, and characters after it up to the next comma join the
                        // same field, so "ab"c gives abc.
                        if (index + 1 < text.Length && text[index + 1] == Quote)
                        {
                            field.Append(Quote);
                            index += 2;
                            continue;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }
                    index++;
                    continue;
                }

                // A quote opens quoting only at the start of a field; anywhere else it is kept as
                // an ordinary character.
                if (c == Quote && atFieldStart)
                {
                    inQuotes = true;
                    atFieldStart = false;
                    index++;
                    continue;
                }

                if (c == Delimiter)
                {
                    currentRow.Add(field.ToString());
                    field.Clear();
                    atFieldStart = true;
                    index++;
                    continue;
                }

                // CR, LF and CRLF each end a row, and an empty line gives a row with one empty
                // field.
                if (c == '\r' || c == '\n')
                {
                    currentRow.Add(field.ToString());
                    field.Clear();
                    rows.Add(currentRow);
                    currentRow = new List<string>();
                    atFieldStart = true;
                    if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index += 2;
                    }
                    else
                    {
                        index++;
                    }
                    flushedEnd = index;
                    continue;
                }

                field.Append(c);
                atFieldStart = false;
                index++;
            }

            // Text that does not end in a line break still adds its last row, for example ["c"]
            // for "a,b\nc".
            if (index > flushedEnd)
            {
                currentRow.Add(field.ToString());
                rows.Add(currentRow);
            }

            return rows;
        }

        public static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            // Only commas, quotes and line breaks force quoting, with inner quotes doubled, so He
            // said "hi" becomes "He said ""hi""".
            bool needsQuotes = value.IndexOf(Delimiter) >= 0
                || value.IndexOf(Quote) >= 0
                || value.IndexOf('\n') >= 0
                || value.IndexOf('\r') >= 0;
            if (!needsQuotes)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public static string FormatLine(IEnumerable<string> values)
        {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (string value in values)
            {
                if (!first)
                {
                    builder.Append(Delimiter);
                }
                builder.Append(Escape(value));
                first = false;
            }
            // A row of one empty field is written as "" so that Parse reads it back as a row.
            return builder.Length == 0 && !first ? "\"\"" : builder.ToString();
        }
    }
}

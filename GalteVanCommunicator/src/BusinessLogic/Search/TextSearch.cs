/*
 * Finds the lines of a UTF-8 byte buffer that contain a pattern and returns them concatenated,
 * separators included, in a TextSearchResult marked Ok, Timeout or Error. Search walks the buffer,
 * taking one line at a time from GetLine and handing it to PerformLine, which appends the line to
 * an instance-wide StringBuilder when MemorySearchBM finds the pattern. Matching folds only ASCII
 * Latin capitals to lowercase. Because the builder is shared and cleared at the start of each
 * Search, calls on one instance must not overlap.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Search;

public readonly struct TextSearchResult
{
    /// <summary>
    /// Empty input and a search with no matches both yield Type Ok with empty text.
    /// </summary>
    public static readonly TextSearchResult Empty = new TextSearchResult("");
    /// <summary>
    /// Any lines matched before a failure are dropped.
    /// </summary>
    public static readonly TextSearchResult Error = new TextSearchResult(TextSearchResultType.Error, "");

    public TextSearchResult(string text)
    {
        Type = TextSearchResultType.Ok;
        Text = text;
    }
    
    public TextSearchResult(TextSearchResultType type, string text)
    {
        Type = type;
        Text = text;
    }

    public TextSearchResultType Type { get; }

    public string Text { get; }
}

public class TextSearch
{
    private readonly System.Text.StringBuilder m_resultBuilder;
    private readonly byte[] m_lineSeparator;
    private readonly ILogger m_logger;

    public TextSearch(string lineSeparator, ILogger logger)
    {
        // This is only the initial capacity in characters, and the builder grows past it.
        m_resultBuilder = new System.Text.StringBuilder(40 * 1024); //размер строки по умолчанию
        if (string.IsNullOrEmpty(lineSeparator))
        {
            // A null or empty separator falls back to a single LF byte, while "\r\n" would become
            // two bytes.
            m_lineSeparator = [(byte)'\n'];
        }
        else
        {
            m_lineSeparator = System.Text.Encoding.UTF8.GetBytes(lineSeparator);
        }
        
        m_logger = logger;
    }

    /// <summary>
    ///    Находит в тексте записи, содержащие паттерн
    /// </summary>
    /// <returns>Returns the lines with <c>true</c> if the keyword was contained in line</returns>
    public unsafe TextSearchResult Search(ReadOnlySpan<byte> utf8Text, string pattern)
    {
        if (utf8Text.IsEmpty || string.IsNullOrWhiteSpace(pattern))
        {
            return TextSearchResult.Empty;
        }

        m_resultBuilder.Clear();
        ReadOnlySpan<byte> lastLineChunk = null;
        ReadOnlySpan<byte> line = null;
        
        long lineStartPos = 0;
        
        // The case-insensitive constructor lowercases the needle array in place, which is harmless
        // here because GetBytes returns a fresh array.
        MemorySearchBM bm = new MemorySearchBM(System.Text.Encoding.UTF8.GetBytes(pattern), true);

        // TickCount is in milliseconds, and the int subtraction below still gives the elapsed time
        // when the counter wraps.
        int start = Environment.TickCount;
        
        try
        {
            fixed (byte* begin = &utf8Text.GetPinnableReference())
            {
                byte* pos = begin;
                byte* end = pos + utf8Text.Length;
                while (pos < end)
                {
                    // The time limit is checked once per line, so a very long line can overrun it,
                    // and the lines found so far are returned with Timeout.
                    if (Environment.TickCount - start > 2000)
                    {
                        return new TextSearchResult(TextSearchResultType.Timeout, m_resultBuilder.ToString());
                    }

                    // remove UTF-8 BOM: EF BB BF
                    if (*pos == 239 && *(pos + 1) == 187 && *(pos + 2) == 191)
                    {
                        // The BOM test runs at the start of every line, not only at the start of
                        // the buffer.
                        pos += 3;
                    }
                    
                    (bool isLastLine, int offset) = GetLine(pos, end, lastLineChunk, ref line);
                    // A separator found at the end of the buffer is treated as a partial last
                    // line: it is kept as a chunk, matched, and the loop ends.
                    if (isLastLine)
                    {
                        if (!lastLineChunk.IsEmpty)
                        {
                            lineStartPos = pos - begin;
                        }
                        lastLineChunk = line;
                        // This final line, which either lacks a separator or ends exactly at the
                        // buffer end, is matched and the loop stops.
                        PerformLine(line, bm, lineStartPos);
                        break;
                    }
                    
                    if (!lastLineChunk.IsEmpty)
                    {
                        lastLineChunk = null;
                    }
                    else
                    {
                        lineStartPos = pos - begin;
                    }
                    
                    (_, bool isSearchComplete) = PerformLine(line, bm, lineStartPos);
                    if (isSearchComplete)
                    {
                        return new TextSearchResult(m_resultBuilder.ToString());
                    }

                    // Advances past the line and its separator, so that pos lands on the next
                    // line's first byte.
                    pos += offset;
                }
                
                return new TextSearchResult(m_resultBuilder.ToString());
            }
        }
        catch (Exception ex)
        {
            m_logger.LogError(ex, $"Failed to search \"{pattern}\" in the text with {utf8Text.Length} bytes length");
            return TextSearchResult.Error;
        }
    }
    
    /// <summary>
    /// Scans byte by byte for the separator but stops before end minus its length. For example,
    /// with "ab\ncd" and an LF separator, the first call yields "ab\n" with length 3, and the next
    /// yields "cd" as the last line. The returned length counts only this segment, not the joined
    /// chunk.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe (bool isLastLine, int length) GetLine(byte* pos, byte* end, ReadOnlySpan<byte> startLineChunk, ref ReadOnlySpan<byte> line)
    {
        byte* lineEnd = pos;
        while ((nint)lineEnd < (nint)(end - m_lineSeparator.Length))
        {
            if (new ReadOnlySpan<byte>(lineEnd, m_lineSeparator.Length).SequenceEqual(m_lineSeparator))
                break;
            lineEnd++;
        }

        lineEnd += Math.Min(m_lineSeparator.Length, end - lineEnd);
        int length = (int)(lineEnd - pos);
        line = new ReadOnlySpan<byte>(pos, (int)(lineEnd - pos));
        bool isLastLine = lineEnd == end;
        // The last line is copied so that it no longer points into the pinned buffer.
        if (lineEnd == end)
            line = line.ToArray();

        // Concat the parts
        if (!startLineChunk.IsEmpty)
        {
            byte[] fullLine = new byte[startLineChunk.Length + line.Length];
            startLineChunk.CopyTo(fullLine.AsSpan());
            line.CopyTo(fullLine.AsSpan(startLineChunk.Length));

            line = fullLine;
        }

        return (isLastLine, length);
    }
    
    /// <summary>
    /// Performs the search in the passed string using the search string
    /// </summary>
    private unsafe (bool isFound, bool isSearchComplete) PerformLine(ReadOnlySpan<byte> line, MemorySearchBM? search, long startLinePosition)
    {
        fixed (byte* lineFixedPointer = &line.GetPinnableReference())
        {
            // A null matcher lets every line through, and a null return from Search means no
            // match, so the line is skipped.
            if (search is not null && search.Search(lineFixedPointer, line.Length) == null)
                return (false, false);
        }
        
        // The whole line, including its separator bytes, is decoded and appended, which keeps
        // matched lines apart in the result.
        m_resultBuilder.Append(System.Text.Encoding.UTF8.GetString(line));
        return (true, false);
    }
}

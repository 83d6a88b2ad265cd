/*
 * Collects log lines from any thread in a 1000-slot ring and writes them to daily log files from
 * one background task. AddMessage reserves a run of slots by compare-exchange on m_newLineIndex,
 * fills them, publishes them in reservation order and releases one semaphore permit per slot.
 * WriterAsync, started by Initialize, takes one permit per slot and formats the slot into a 64 KiB
 * byte buffer. That buffer goes to ILogFileWriter when it would overflow, after an idle wait and
 * on a date change. Dispose cancels the writer, waits for it to drain and stop, then closes the
 * file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Maui.ApplicationModel;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Logging;

public class LoggerFileProvider : ILoggerProvider
{
	/// <summary>
	/// Ring size. A reservation does not wait for the writer, so slots are reused once the ring
	/// wraps.
	/// </summary>
	private const int LINES_BUFFER_LENGTH = 1000;
	/// <summary>
	/// Messages longer than this many characters are cut to this length, both in the file and in
	/// GetLastLines; the same value sizes m_messageBuffer.
	/// </summary>
	private const int ONE_LINE_MAX_LENGTH = 1024 * 8;
	private const int WRITE_EVERY_SECONDS = 5;

	/// <summary>
	/// 23 bytes, the width of the yyyy.MM.dd HH:mm:ss.fff text that WriteTime emits.
	/// </summary>
	private static readonly int BINARY_TIME_LENGTH = "0604.01.01 00:00:00.000".Length;
	private static readonly int BINARY_LEVEL_LENGTH = "ERROR".Length;
	/// <summary>
	/// Category column width: longer names are cut and shorter ones are padded with spaces.
	/// </summary>
	private const int BINARY_CATEGORY_LENGTH = 20;
	private const int BINARY_TABS_COUNT = 3;

	private const byte SYMBOLE_LINE_END = (byte)'\n';
	private const byte SYMBOLE_TAB = (byte)'\t';
	private const byte SYMBOLE_DOT = (byte)'.';
	private const byte SYMBOLE_COLON = (byte)':';
	private const byte SYMBOLE_SPACE = (byte)' ';

	/// <summary>
	/// Written whenever OpenToWriteAsync reports a newly opened file, including an existing day
	/// file that is reopened for appending. {0} to {2} take the version, build and build date, and
	/// {3} takes the log date.
	/// </summary>
	private const string HEADER_TEMPLATE = "#Software: GalteVan Communicator\n"
		+ "#Version: {0} Windows (build {1}) {2}\n"
		+ "#Date: {3}\n"
		+ "#Fields: datetime   \tlevel\tmodule              \tcomment\n";

	private readonly LoggerFilterOptions m_commonOptions;
	private readonly CustomLoggerOptions m_customOptions;
	private readonly ILogFileWriter m_logFileWriter;
	private IApplicationInformation m_applicationInformation;
	private readonly IDateTime m_datetimeGetter;

	private readonly Line[] m_lines;
	private readonly SemaphoreSlim m_writingSemaphore;
	private readonly CancellationTokenSource m_cancellationTokenSource;
	private readonly Encoding m_encoding;
	private readonly char[] m_messageBuffer;

	/// <summary>
	/// Next free slot for producers, kept in the range 0 to 999 and advanced only by the
	/// compare-exchange in AddMessage.
	/// </summary>
	private int m_newLineIndex = 0;

	/// <summary>
	/// Next slot the writer formats; only WriterAsync changes it.
	/// </summary>
	private int m_writtenLineIndex = 0;
	private byte[] m_fileBuffer;
	/// <summary>
	/// Count of formatted bytes in m_fileBuffer that have not yet been handed to the file writer.
	/// </summary>
	private int m_fileBufferIndex;
	/// <summary>
	/// Latest line time written to the buffer. StoreBufferAsync picks the file by its date, and
	/// WriteLineToBuffer uses it to keep timestamps from going backwards.
	/// </summary>
	private DateTime m_lastTime;
	private DateTime m_lastWriteTime;
	/// <summary>
	/// Set in the finally block of WriterAsync; Dispose spins on it.
	/// </summary>
	private bool m_isStopped = false;
	private Task? m_writerTask;

	/// <summary>
	/// End of the last reservation whose slots are filled and released, kept in the range 0 to 999.
	/// </summary>
	private int m_publishedLineIndex = 0;

	/// <summary>
	/// Empty marks a reserved slot that received no text. It still consumes a permit, but it writes
	/// nothing and GetLastLines skips it.
	/// </summary>
	private enum LineStatus : byte
	{
		Empty = 0,
		New = 1
	}

	private struct Line
	{
		public DateTime Time { get; set; }
		public string? Level { get; init; }
		public string? Category { get; init; }
		public StringSegment Message { get; init; }
		public LineStatus Status { get; set; }
	}

	public LoggerFileProvider(
		IOptionsMonitor<LoggerFilterOptions> commonOptions,
		CustomLoggerOptions customOptions,
		ILogFileWriter logFIleWriter,
		IDateTime datetimeGetter)
	{
		m_commonOptions = commonOptions.CurrentValue;
		m_customOptions = customOptions;
		m_logFileWriter = logFIleWriter;
		m_datetimeGetter = datetimeGetter;

		m_lines = new Line[LINES_BUFFER_LENGTH];
		// Starts at zero. Each permit stands for one published slot, so CurrentCount is the number
		// of slots the writer has not yet taken.
		m_writingSemaphore = new SemaphoreSlim(0, int.MaxValue);
		m_cancellationTokenSource = new CancellationTokenSource();
		m_encoding = Encoding.UTF8;
		// Pinned scratch space that only the writer uses, to hand message characters to the UTF-8
		// encoder.
		m_messageBuffer = GC.AllocateArray<char>(ONE_LINE_MAX_LENGTH, pinned: true);

		m_fileBuffer = GC.AllocateArray<byte>(65536, true);
		m_fileBufferIndex = 0;
		m_lastTime = DateTime.MinValue;
		m_isStopped = false;
	}

	/// <summary>
	/// Until this runs, no writer exists and lines only accumulate in the ring. It must set
	/// m_applicationInformation first, because StoreBufferAsync reads it for the header.
	/// </summary>
	public void Initialize(IApplicationInformation applicationInformation)
	{
		m_applicationInformation = applicationInformation;

		m_writerTask = Task.Run(WriterAsync);
	}

	public ILogger CreateLogger(string categoryName)
		=> new Logger(this, m_commonOptions, GetCategoryName(categoryName));

	/// <summary>
	/// Cancellation makes WriterAsync drain the ring and exit. The spin waits for m_isStopped so
	/// that the file is closed only after the last flush. Without Initialize no writer runs and
	/// nothing is waited for.
	/// </summary>
	public void Dispose()
	{
		if (!m_cancellationTokenSource.IsCancellationRequested)
			m_cancellationTokenSource.Cancel();

		if (m_writerTask != null)
			SpinWait.SpinUntil(() => m_isStopped);

		m_logFileWriter.Close();
	}

	public void AddMessage(string level, string category, int count, IEnumerable<StringSegment> lines)
	{
		// Once disposal has begun, new messages are dropped.
		if (m_cancellationTokenSource.IsCancellationRequested)
			return;

		// All lines of one message share this time, which is taken before the slots are reserved.
		DateTime time = m_datetimeGetter.Now();
		int index;
		int toIndex;
		// Reserves count consecutive slots. For example, with m_newLineIndex 998 and count 3,
		// toIndex is 1001, the stored index becomes 1, and the filled slots are 998, 999 and 0
		// through the modulo.
		do
		{
			index = m_newLineIndex;
			toIndex = index + count;
		} while (Interlocked.CompareExchange(ref m_newLineIndex, toIndex % LINES_BUFFER_LENGTH, index) != index);

		foreach (StringSegment line in lines)
		{
			// Lines beyond the reserved count are ignored.
			if (index >= toIndex)
				break;

			m_lines[index % LINES_BUFFER_LENGTH] = new Line
			{
				Time = time,
				Level = level,
				Category = category,
				Message = line,
				Status = LineStatus.New
			};
			index++;
		}
		// If the enumeration yields fewer than count lines, the rest of the reservation becomes
		// Empty, so permits and slots stay one to one.
		while (index < toIndex)
		{
			m_lines[index % LINES_BUFFER_LENGTH] = new Line
			{
				Time = time,
				Level = level,
				Category = category,
				Message = null,
				Status = LineStatus.Empty
			};
			index++;
		}

		// Released only after the slots are filled and in reservation order, so the writer never
		// reads a slot before it is stored. The wait is bounded: once the ring wraps, a later
		// reservation can start at the index of a stalled earlier one, and the release is then unordered.
		SpinWait.SpinUntil(() => Volatile.Read(ref m_publishedLineIndex) == toIndex - count, 100);
		// Stored modulo 1000 so it equals the wrapped start index of the next reservation, which
		// that reservation compares against.
		Volatile.Write(ref m_publishedLineIndex, toIndex % LINES_BUFFER_LENGTH);
		m_writingSemaphore.Release(count);
	}

	/// <summary>
	/// Walks backwards from the reservation point over at most one full ring and collects New slots
	/// until count are found. It then reverses them to oldest-first order. For example, a snapshot
	/// of 2 reads slots 1, 0, 999 and onward.
	/// </summary>
	public string[] GetLastLines(int count)
	{
		if (count <= 0)
			return [];

		var items = new List<string>(Math.Min(count, LINES_BUFFER_LENGTH));
		int snapshot = Volatile.Read(ref m_newLineIndex);

		for (int i = 1; i <= LINES_BUFFER_LENGTH && items.Count < count; i++)
		{
			int index = snapshot - i;
			if (index < 0)
				index += LINES_BUFFER_LENGTH;

			Line line = m_lines[index];

			if (line.Status == LineStatus.New)
				items.Add(GetLineText(line));
		}

		items.Reverse();
		return items.ToArray();
	}

	private async Task WriterAsync()
	{
		// On the UI thread, the forced yield moves the rest of the loop onto a thread-pool
		// continuation.
		if (MainThread.IsMainThread)
			await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

		try
		{
			// After cancellation, a new wait throws at once, so leftover work goes to the drain in
			// the catch block.
			while (!m_cancellationTokenSource.IsCancellationRequested || m_writingSemaphore.CurrentCount > 0)
			{
				try
				{
					// A timeout with no new slot flushes the partial buffer, so lines reach disk
					// even while logging is quiet.
					if (!await m_writingSemaphore.WaitAsync(m_customOptions.WriteTimeoutMs, m_cancellationTokenSource.Token))
					{
						await StoreBufferAsync();
						continue;
					}
				}
				catch (OperationCanceledException) // When cancellation is requested.
				{
					// Formats every slot from the writer position up to the reservation point,
					// wrapping past 999. For example, written 995 and new 3 give indexes 995 to
					// 999 and then 0 to 2. The finally block then flushes them.
					var start = m_writtenLineIndex;
					var end = m_newLineIndex;
					if (start > end)
						end += LINES_BUFFER_LENGTH;

					for (int index = start; index < end; index++)
					{
						await WriteLine(index < LINES_BUFFER_LENGTH ? index : index - LINES_BUFFER_LENGTH);
					}

					return;
				}

				// One permit matches one slot, so slots are consumed in reservation order.
				await WriteLine(m_writtenLineIndex++);

				if (m_writtenLineIndex == LINES_BUFFER_LENGTH)
					m_writtenLineIndex = 0;
			}
		}
		catch
		{
			// If logging failed, ignore it.
		}
		finally
		{
			try
			{
				// Flushes whatever is still buffered, on both normal exit and failure.
				await StoreBufferAsync();
			}
			catch
			{
				// If logging failed, ignore it.
			}

			m_isStopped = true;
		}
	}

	/// <summary>
	/// Flushes first when the line would not fit in the remaining buffer.
	/// </summary>
	private async ValueTask WriteLine(int lineIndex)
	{
		int length = GetLineBinaryLength(lineIndex);

		if (m_fileBufferIndex + length > m_fileBuffer.Length)
			await StoreBufferAsync();

		if (DateTime.Now.AddMicroseconds(m_customOptions.WriteTimeoutMs) > m_lastWriteTime)
			await StoreBufferAsync();

		else if (m_lastTime > DateTime.MinValue)
		{
			// A later calendar day forces a flush before the line is added. StoreBufferAsync picks
			// the file from m_lastTime, so one flush never holds two days.
			if (m_lines[lineIndex].Time.Date > m_lastTime.Date)
				await StoreBufferAsync();
		}

		WriteLineToBuffer(lineIndex);
	}

	/// <summary>
	/// Gives the bytes that WriteLineToBuffer adds, and Empty slots need none. For example, a
	/// 10-byte message needs 23 + 5 + 20 + 3 + 10 + 1 = 62 bytes.
	/// </summary>
	private int GetLineBinaryLength(int lineIndex)
	{
		ref Line line = ref m_lines[lineIndex];
		if (line.Status == LineStatus.Empty)
			return 0;

		int messageLength = Encoding.UTF8.GetByteCount(line.Message);

		return
			BINARY_TIME_LENGTH
			+ BINARY_LEVEL_LENGTH
			+ BINARY_CATEGORY_LENGTH
			+ BINARY_TABS_COUNT
			+ messageLength + 1;
	}

	/// <summary>
	/// Builds the same tab-separated columns as the file format, as a string for GetLastLines.
	/// </summary>
	private static string GetLineText(Line line)
	{
		string message = line.Message.HasValue ? line.Message.Value.ToString() : string.Empty;
		if (message.Length > ONE_LINE_MAX_LENGTH)
			message = message[..ONE_LINE_MAX_LENGTH];

		string time = line.Time.ToString("yyyy.MM.dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
		string level = line.Level ?? string.Empty;
		string category = line.Category ?? string.Empty;
		category = category.Length > BINARY_CATEGORY_LENGTH
			? category[..BINARY_CATEGORY_LENGTH]
			: category.PadRight(BINARY_CATEGORY_LENGTH);

		return $"{time}\t{level}\t{category}\t{message}";
	}

	private unsafe void WriteLineToBuffer(int lineIndex)
	{
		ref Line line = ref m_lines[lineIndex];
		if (line.Status == LineStatus.Empty)
			return;

		// A line stamped earlier than one already written takes the later time. For example,
		// 10:00:05 after 10:00:06 is written as 10:00:06.
		DateTime time = line.Time;
		if (time < m_lastTime)
			time = m_lastTime;
		else
			m_lastTime = time;

		fixed (byte* bufferBegin = m_fileBuffer)
		{
			byte* cursor = bufferBegin + m_fileBufferIndex;
			byte* end = bufferBegin + m_fileBuffer.Length;

			// If the time does not fit, the line is dropped and m_fileBufferIndex stays put.
			if (!WriteTime(ref cursor, time, end))
				return;

			if (cursor >= end)
				return;

			*cursor++ = SYMBOLE_TAB;
			WriteAsciiString(ref cursor, line.Level!, end);

			*cursor++ = SYMBOLE_TAB;
			WriteAsciiString(ref cursor, line.Category!, end, BINARY_CATEGORY_LENGTH);

			*cursor++ = SYMBOLE_TAB;
			// Encodes through m_messageBuffer straight into m_fileBuffer at the cursor offset and
			// returns the number of bytes written.
			cursor += WriteUtf8String(line.Message, m_fileBuffer, (int)(cursor - bufferBegin));

			*cursor++ = SYMBOLE_LINE_END;

			// The fill index advances only here, so a line that returned early adds no counted
			// bytes.
			m_fileBufferIndex = (int)(cursor - bufferBegin);
		}
	}

	/// <summary>
	/// With an empty buffer no file is opened. The fill index resets after the write whether or not
	/// it succeeded, because LogFileWriter swallows write errors.
	/// </summary>
	private async Task StoreBufferAsync()
	{
		if (m_fileBufferIndex == 0)
			return;

		DateTime date = m_lastTime.Date;

		if (await m_logFileWriter.OpenToWriteAsync(date))
		{
			// The build date is formatted as a two-digit day, a short month name from
			// CalendarHelper, and the year.
			string header = string.Format(HEADER_TEMPLATE,
				m_applicationInformation.Version,
				m_applicationInformation.Build,
				$"{m_applicationInformation.BuildDate.Day:D2} {CalendarHelper.GetShortMonth(m_applicationInformation.BuildDate.Month)} {m_applicationInformation.BuildDate.Year}",
				date.ToString("yyyy.MM.dd"));
			byte[] headerBytes = m_encoding.GetBytes(header);
			await m_logFileWriter.WriteAsync(headerBytes, 0, headerBytes.Length);
		}

		await m_logFileWriter.WriteAsync(m_fileBuffer, 0, m_fileBufferIndex);
		m_fileBufferIndex = 0;
		m_lastWriteTime = DateTime.Now;
	}

	/// <summary>
	/// Keeps the text after the last dot, maps known names to fixed labels, and otherwise strips a
	/// common suffix; the earlier checks win. For example, Foo.OrdersPageViewModel becomes Orders,
	/// not the OrdersPage that the later ViewModel rule would give.
	/// </summary>
	private string GetCategoryName(string categoryName)
	{
		int lastDotIndex = categoryName.LastIndexOf('.');
		string shortName = categoryName;
		if (lastDotIndex >= 0)
			shortName = categoryName[(lastDotIndex + 1)..];

		if (shortName == "UpdateService")
			return "Updates";

		if (shortName == "GalteVanHttpClient")
			return "Http";

		if (shortName.StartsWith("Application"))
			return "Application";

		if (shortName.StartsWith("Telephony"))
			return "Telephony";

		if (shortName.StartsWith("UsbPhone"))
			return "UsbPhone";

		if (shortName.StartsWith("GaltevanCollection"))
			return "UI";

		if (shortName.StartsWith("UnhandledException"))
			return "UnhandledException";

		if (shortName.Contains("Svg"))
			return "SVG";

		if (shortName.EndsWith("PageViewModel"))
			return shortName[..^"PageViewModel".Length];

		if (shortName.EndsWith("ListViewModel"))
			return shortName[..^"ListViewModel".Length];

		if (shortName.EndsWith("ViewModel"))
			return shortName[..^"ViewModel".Length];

		if (shortName.EndsWith("View"))
			return shortName[..^"View".Length];

		if (shortName.EndsWith("Service"))
			return shortName[..^"Service".Length];

		return shortName;
	}

	/// <summary>
	/// Writes ASCII digits by repeated DivRem with leading zeros; for example, millisecond 45 gives
	/// 0, 4, 5. Without room for all 23 bytes it writes nothing and returns false.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private unsafe bool WriteTime(ref byte* cursor, DateTime time, byte* end)
	{
		if (cursor + BINARY_TIME_LENGTH > end)
			return false;

		int value = Math.DivRem(time.Year, 1000, out int remainder);
		*cursor++ = (byte)('0' + value);
		value = Math.DivRem(remainder, 100, out remainder);
		*cursor++ = (byte)('0' + value);
		value = Math.DivRem(remainder, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_DOT;

		value = Math.DivRem(time.Month, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_DOT;

		value = Math.DivRem(time.Day, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_SPACE;

		value = Math.DivRem(time.Hour, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_COLON;

		value = Math.DivRem(time.Minute, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_COLON;

		value = Math.DivRem(time.Second, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);
		*cursor++ = SYMBOLE_DOT;

		value = Math.DivRem(time.Millisecond, 100, out remainder);
		*cursor++ = (byte)('0' + value);
		value = Math.DivRem(remainder, 10, out remainder);
		*cursor++ = (byte)('0' + value);
		*cursor++ = (byte)('0' + remainder);

		return true;
	}

	/// <summary>
	/// Each char is cast to a single byte. When valueLength is given, exactly that many bytes are
	/// written: the text is cut to that width or padded with spaces, for example Http plus 16
	/// spaces for a width of 20.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private unsafe bool WriteAsciiString(ref byte* cursor, string value, byte* end, int? valueLength = null)
	{
		if (cursor + value.Length > end)
			return false;

		int length = valueLength ?? value.Length;
		for (int i = 0; i < length; i++)
		{
			if (i < value.Length)
				*(cursor + i) = (byte)value[i];
			else
				*(cursor + i) = SYMBOLE_SPACE;
		}

		cursor += length;
		return true;
	}

	/// <summary>
	/// Caps the segment at 8192 characters, copies it into the pinned buffer and encodes it into
	/// the file buffer. An empty or null segment, or any encoding failure, returns 0 and leaves an
	/// empty message column.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private int WriteUtf8String(StringSegment value, byte[] buffer, int bufferIndex)
	{
		try
		{
			if (value.Length == 0)
				return 0;

			if (value.Length > ONE_LINE_MAX_LENGTH)
				value = value.Subsegment(0, ONE_LINE_MAX_LENGTH);

			value.AsSpan().CopyTo(m_messageBuffer);

			return m_encoding.GetBytes(m_messageBuffer, 0, value.Length, buffer, bufferIndex);
		}
		catch
		{
			return 0;
		}
	}
}

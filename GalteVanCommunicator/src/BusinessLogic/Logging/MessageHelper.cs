/*
 * Splits a log message into segments over the original string without copying, and returns how
 * many segments the lazy sequence will yield. A one-line message is trimmed at both ends;
 * otherwise lines are cut at each CR or LF, empty lines are dropped, and only whitespace before
 * the first visible character of the whole message is skipped. Count and sequence come from
 * separate passes with the same rules, so linesCount equals the number of yielded segments.
 */
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;


namespace GalteVan.Communicator.BusinessLogic.Logging
{
    public static class MessageHelper
    {
        /// <summary>
        /// For example, "a", CR, LF, "b" counts 2 and yields "a" and "b"; the segments are produced
        /// only when the sequence is enumerated.
        /// </summary>
        public static (int linesCount, IEnumerable<StringSegment> lines) EnumerateLines(string message)
        {
            var linesCount = GetLinesCount(message);
            var lines = linesCount == 1
                ? EnumerateSingleLine(message)
                : EnumerateLinesInternal(message);

            return (linesCount, lines);
        }

        private static int GetLinesCount(string message)
        {
            // A null or blank message counts as one line, which sends it to EnumerateSingleLine
            // and yields one empty segment.
            if (string.IsNullOrWhiteSpace(message))
                return 1;

            int result = 0;
            int start = 0;
            // isFirstChar is never reset, so indentation on later lines is kept, while leading
            // whitespace of the whole message, line breaks included, is skipped.
            bool isFirstChar = true;

            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];

                // Пропускаем пробелы в начале строки
                if (isFirstChar && char.IsWhiteSpace(c))
                {
                    start = i + 1;
                    continue;
                }

                isFirstChar = false;

                if (c == '\r' || c == '\n')
                {
                    // Строка заканчивается здесь
                    // Проверяем, была ли строка не пустой
                    if (i > start)
                        result++;

                    start = i + 1;
                    continue;
                }
            }

            // Обработка последней строки
            char lastChar = message[message.Length - 1];
            if (lastChar != '\r' && lastChar != '\n')
                result++;

            return result;
        }

        private static IEnumerable<StringSegment> EnumerateLinesInternal(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                yield return StringSegment.Empty;
                yield break;
            }

            int start = 0;
            bool isFirstChar = true;

            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];

                // Пропускаем пробелы в начале строки
                if (isFirstChar && char.IsWhiteSpace(c))
                {
                    start = i + 1;
                    continue;
                }

                isFirstChar = false;

                if (c == '\r' || c == '\n')
                {
                    // Строка заканчивается здесь
                    if (i > start)
                        yield return new(message, start, i - start);

                    start = i + 1;
                    continue;
                }
            }

            // Обработка последней строки
            char lastChar = message[message.Length - 1];
            // Mirrors the last-line rule of GetLinesCount so the number of yielded segments
            // matches linesCount.
            if (lastChar == '\r' || lastChar == '\n')
                yield break;
            
            if(start >= message.Length)
                yield return StringSegment.Empty;
            else
                yield return new(message, start, message.Length - start);
        }
        /// <summary>
        /// Trims whitespace, line breaks included, at both ends and yields exactly one segment; for
        /// "  hi " start is 2 and end 3, giving length 2, and all-whitespace input yields an empty
        /// segment.
        /// </summary>
        public static IEnumerable<StringSegment> EnumerateSingleLine(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                yield return StringSegment.Empty;
                yield break;
            }

            int start = 0;
            int end = 0;

            // Ищем первый символ, не являющийся пробелом
            start = 0;
            while (start < message.Length && char.IsWhiteSpace(message[start]))
            {
                start++;
            }

            // Ищем последний символ, не являющийся пробелом
            end = message.Length - 1;
            while (end >= 0 && char.IsWhiteSpace(message[end]))
            {
                end--;
            }

            // Проверяем, что строка не стала пустой после удаления пробелов
            if (start > end)
            {
                yield return StringSegment.Empty;
                yield break;
            }
            else
            {
                yield return new(message, start, end - start + 1);
                yield break;
            }
        }
    }
}

using System.Runtime.CompilerServices;
using System.Security;

namespace GalteVan.Communicator.BusinessLogic.Search;

/// <summary>
/// Класс поиска Бойера–Мура в буфере байтов
/// </summary>
public class MemorySearchBM
{
    #region Private Constants

    private const int OCC_SIZE = 256;

    #endregion

    #region Private Fields

    /// <summary>
    /// The needle.
    /// </summary>
    private readonly byte[] m_Needle;

    /// <summary>
    /// The case insensitive flag.
    /// </summary>
    private readonly bool m_CaseInsensitive;

    /// <summary>
    /// The skip table.
    /// </summary>
    private readonly int[] m_Skip;

    /// <summary>
    /// The occurrences.
    /// </summary>
    private readonly int[] m_Occ = new int[OCC_SIZE];

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MemorySearchBM"/> class.
    /// </summary>
    /// <param name="needle">The pattern to search for.</param>
    /// <param name="caseInsensitive">case-insensitive setting</param>
    public unsafe MemorySearchBM(byte[] needle, bool caseInsensitive = false)
    {
        // The needle array is kept, not copied; with case-insensitive search it is lowercased in
        // place, so the caller's array changes too.
        m_Needle = needle;
        m_CaseInsensitive = caseInsensitive;

        // Null or empty needle leaves the skip table null; Search returns null before using it.
        if (m_Needle == null || m_Needle.Length == 0)
        {
            return;
        }

        int needleLength = needle.Length;

        fixed (int* pOcc = m_Occ)
        {
            // Filling every byte with 0xFF makes each int -1, so bytes absent from the needle
            // shift by offset + 1.
            System.Runtime.CompilerServices.Unsafe.InitBlock(pOcc, 0xFF, sizeof(int) * OCC_SIZE);

            if (caseInsensitive)
            {
                for (int index = 0; index < needleLength; index++)
                {
                    byte b = needle[index];
                    // Bytes of 128 and above are left unchanged, and the byte after one is skipped
                    // without lowercasing.
                    if (b >= 128)  //не переводим в нижний регистр юникод-символы вне кодировки windows-1252
                    {
                        index++;  //потому что у всех знаков вне кодировки двухбайтовое представление                                                                                                    
                        continue;
                    }
                    
                    // Only 'A'..'Z' (0x41..0x5A) become lowercase by adding 0x20, matching what
                    // Element does to the haystack.
                    if (b > 0x40 && b < 0x5B) //если буква латинского алфавита
                    {
                        b = (byte)(b + 0x20);
                    }
                    needle[index] = b;
                }
            }
            // The last needle byte is excluded so a mismatch there still shifts by at least one.
            for (int index = 0; index < needleLength - 1; index++)
                m_Occ[needle[index]] = index;
        }

        m_Skip = new int[needleLength];
        fixed (byte* pNeedle = m_Needle)
        {
            // Good-suffix table: for each suffix length i, the smallest shift m that lines the
            // suffix up with another copy in the needle; m = needleLength means none was found.
            for (int i = 0; i < needleLength; i++)
            {
                int m = 0;
                for (; m < needleLength; m++)
                {
                    if (NeedleMatch(pNeedle, needleLength, portion: i, offset: m))
                        break;
                }
                m_Skip[needleLength - i - 1] = m;
            }
        }
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets needle.
    /// </summary>
    public byte[] Needle => m_Needle;

    #endregion

    /// <summary>
    /// Evaluate a needle/portion partial match.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe bool NeedleMatch(byte* needle, int nlen, int portion, int offset)
    {
        // Compares the last portion bytes with the needle shifted left by offset; bytes that slide
        // off the left edge are dropped from the comparison.
        int portionIdx = nlen - offset - portion;
        int needleIdx = 0;

        if (portionIdx < 0)
        {
            needleIdx = -portionIdx;
            portionIdx = 0;
        }

        // A matching byte just before the suffix would fail again at the same place, so that shift
        // is rejected.
        if (portionIdx > 0 && needle[portionIdx - 1] == needle[nlen - portion - 1])
            return false;

        return CompareEqual(needle + nlen - portion + needleIdx, needle + portionIdx, portion - needleIdx);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private unsafe bool CompareEqual(byte* data1, byte* data2, int len)
    {
        // Compares eight bytes, then four, then one at a time; the wide reads do not require
        // alignment.
        if (len > 8)
        {
            for (int i = 0; i < (len >> 3); i++)
            {
                if (*(long*)data1 != *(long*)data2)
                    return false;

                data1 += 8;
                data2 += 8;
            }

            // Keeps only the remainder; for len = 21 that is two long compares and then 5 bytes.
            len &= 7;
        }

        // Only when more than four bytes remain; exactly four are left to the byte loop.
        if (len > 4)
        {
            if (*(int*)data1 != *(int*)data2)
                return false;

            data1 += 4;
            data2 += 4;
            len -= 4;
        }

        for (int i = 0; i < len; i++)
        {
            if (data1[i] != data2[i])
                return false;
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Max(int a, int b) => a > b ? a : b;

    #region Public Methods

    /// <summary>
    /// Search for a needle in a haystack.
    /// </summary>
    /// <param name="haystack">The haystack to search in.</param>
    /// <param name="length">Haystack length.</param>
    /// <returns>A pointer to the first match in the haystack or a null pointer when no match was found.</returns>
    [SecurityCritical]
    public unsafe byte* Search(byte* haystack, long length)
    {
        if (m_Needle == null)
            return null;

        int needleLength = m_Needle.Length;
        if (length <= 0L || needleLength == 0)
            return null;

        fixed (byte* pNeedle = m_Needle)
        fixed (int* pOcc = m_Occ)
        fixed (int* pSkip = m_Skip)
        {
            if (!m_CaseInsensitive)
            {
                long j = 0;
                while (j <= (length - needleLength))
                {
                    int offset;
                    for (offset = needleLength - 1; pNeedle[offset] == haystack[offset + j]; offset--)
                    {
                        if (offset == 0)
                            return haystack + j;
                    }
                    // Shifts by the larger of the good-suffix and bad-character rules; the
                    // good-suffix value is always at least 1, so j always advances.
                    j += Max(pSkip[offset], offset - pOcc[haystack[offset + j]]);
                }
            }
            else
            {
                long j = 0;
                while (j <= (length - needleLength))
                {
                    long offset;
                    // The needle is already lowercased, so only the haystack byte is folded here.
                    for (offset = needleLength - 1; pNeedle[offset] == ElementAt(haystack, offset + j); offset--)
                    {
                        if (offset == 0)
                            return haystack + j;
                    }
                    j += Max(pSkip[offset], (int)offset - pOcc[ElementAt(haystack, offset + j)]);
                }
            }
        }

        return null;
    }

    #endregion

    /// <summary>
    /// Convert <paramref name="pos"/> symbol to lower case 
    /// when it is a Latin letter preceded by an ASCII byte
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SecurityCritical]
    private unsafe byte Element(byte* pos)
    {
        byte sym = *pos;

        // Reads the byte before pos, so pos must not be the first byte of a buffer the caller may
        // read; uppercase is folded only after a byte below 128, which skips continuation bytes of
        // multibyte characters.
        if (sym > 64 && sym < 91 && *(pos-1) < 128)
        {
            sym += 32;
        }

        return sym;
    }

    /// <summary>
    /// Element at <paramref name="index"/> of <paramref name="haystack"/>; the first byte has no
    /// preceding byte and is folded as if preceded by an ASCII byte.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [SecurityCritical]
    private unsafe byte ElementAt(byte* haystack, long index)
    {
        if (index == 0)
        {
            byte sym = *haystack;
            return sym > 64 && sym < 91 ? (byte)(sym + 32) : sym;
        }

        return Element(haystack + index);
    }
}

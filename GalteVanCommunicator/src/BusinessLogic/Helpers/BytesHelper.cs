/*
 * Converts a byte count into a short size string, stepping by powers of 1024 and showing two
 * decimals for Kb, Mb and Gb.
 */
namespace GalteVan.Communicator.BusinessLogic.Helpers
{
    public static class BytesHelper
    {
        // Method to format size in bytes with two decimal places
        public static string FormatSize(long bytesLength)
        {
            // Negative counts also take this branch and print as plain Bytes.
            if (bytesLength < 1024)
            {
                return $"{bytesLength} Bytes";
            }
            else if (bytesLength >= 1024 && bytesLength < 1048576)
            {
                // For example, 1536 bytes gives 1.5 and prints as "1.50 Kb".
                return $"{bytesLength / 1024.0:F2} Kb";
            }
            else if (bytesLength >= 1048576 && bytesLength < 1073741824)
            {
                return $"{bytesLength / 1048576.0:F2} Mb";
            }
            else
            {
                return $"{bytesLength / 1073741824.0:F2} Gb";
            }
        }
    }
}

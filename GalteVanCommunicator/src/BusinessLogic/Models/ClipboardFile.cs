/*
 * Holds one clipboard file: its full path, file name, content type and raw bytes.
 */
namespace GalteVan.Communicator.BusinessLogic.Models
{
    public class ClipboardFile
    {
        public string FullPath { get; init; }
        public string ContentType { get; init; }
        public string FileName { get; init; }
        public byte[] Content { get; init; }
    }
}

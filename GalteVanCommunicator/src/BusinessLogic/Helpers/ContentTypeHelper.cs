/*
 * Maps a file path's extension to a MIME content type from a fixed table, returning
 * application/octet-stream for anything not listed.
 */
using System.IO;


namespace GalteVan.Communicator.BusinessLogic.Helpers
{
    /// <summary>
    /// Алгоритмы определения content-type
    /// </summary>
    public static class ContentTypeHelper
    {
        // Определите константу для "application/octet-stream"
        public const string DEFAULT_CONTENT_TYPE = "application/octet-stream";

        public static string GetContentTypeByExtension(string filePath)
        {
            // The extension is stripped of its dot and lowercased, so "photo.JPG" becomes "jpg"
            // and maps to image/jpeg; a path with no extension gives an empty string and the
            // default type.
            var extension = (Path.GetExtension(filePath) ?? string.Empty)
                .TrimStart('.')
                .ToLowerInvariant();

            // Matching is exact on the normalized text, and "7z" is mapped to the same type as
            // "zip".
            return extension switch
            {
                "jpg" => "image/jpeg",
                "jpeg" => "image/jpeg",
                "png" => "image/png",
                "gif" => "image/gif",
                "html" => "text/html",
                "css" => "text/css",
                "js" => "application/javascript",
                "json" => "application/json",
                "xml" => "application/xml",
                "pdf" => "application/pdf",
                "zip" => "application/zip",
                "7z" => "application/zip",
                "txt" => "text/plain",
                "mp3" => "audio/mpeg",
                "mp4" => "video/mp4",
                _ => DEFAULT_CONTENT_TYPE,
            };
        }
    }
}

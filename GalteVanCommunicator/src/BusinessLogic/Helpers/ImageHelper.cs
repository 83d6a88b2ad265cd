#if WINDOWS
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
#endif
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics;
using SkiaSharp;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

public static class ImageHelper
{
   private static readonly IReadOnlyCollection<string> m_imageExtensions = 
   [
      ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".ico", ".tiff", ".wmf", ".emf"
   ];

   /// <summary>
   /// Decodes any bitmap format WinRT recognises and re-encodes it as PNG into pngStream, keeping
   /// pixel format, alpha mode and DPI. Errors are logged and swallowed, so pngStream may be left
   /// partly written or empty.
   /// </summary>
   public static async Task ConvertBitmapToPngAsync(byte[] bitmapBytes, int index, int count, Stream pngStream, ILogger? logger)
   {
      try
      {
#if WINDOWS
         using var bmpStream = new InMemoryRandomAccessStream();
         await bmpStream.WriteAsync(bitmapBytes.AsBuffer(index, count)).AsTask().ConfigureAwait(false);
         // The stream must be rewound after writing or the decoder would start reading at its end.
         bmpStream.Seek(0);
         BitmapDecoder decoder = await BitmapDecoder.CreateAsync(bmpStream).AsTask().ConfigureAwait(false);
         var pixelData = await decoder.GetPixelDataAsync().AsTask().ConfigureAwait(false);

         using var outputStream = new InMemoryRandomAccessStream();
         BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outputStream).AsTask().ConfigureAwait(false);
         encoder.SetPixelData(decoder.BitmapPixelFormat, decoder.BitmapAlphaMode, decoder.PixelWidth, decoder.PixelHeight, decoder.DpiX, decoder.DpiY, pixelData.DetachPixelData());
         await encoder.FlushAsync().AsTask().ConfigureAwait(false);
         outputStream.Seek(0);
         await outputStream.AsStream().CopyToAsync(pngStream).ConfigureAwait(false);
#else
         // Off Windows SkiaSharp decodes the bitmap (BMP, PNG, JPEG...) and encodes it as PNG.
         using SKBitmap bitmap = SKBitmap.Decode(bitmapBytes.AsSpan(index, count)) ?? throw new InvalidDataException("Unknown bitmap format");
         using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
         await pngStream.WriteAsync(data.ToArray()).ConfigureAwait(false);
#endif
      }
      catch (Exception ex)
      {
         logger?.LogError(ex, "Error converting bitmap to png");
      }
   }

   /// <summary>
   /// Returns the displayed size, swapping width and height for EXIF orientations that rotate by 90
   /// degrees; returns a default Size on failure, unreadable data or files over int.MaxValue bytes.
   /// </summary>
   public static Size GetImageSize(string imagePath, ILogger? logger)
   {
      try
      {
         const int SKCODEC_MAX_ALLOCATOR_SIZE = int.MaxValue;
         using FileStream stream = File.OpenRead(imagePath);
         if (stream.Length > SKCODEC_MAX_ALLOCATOR_SIZE)
         {
            return default;
         }

         using SKCodec? codec = SKCodec.Create(stream);
         if (codec != null)
         {
            SKEncodedOrigin exifOrientation = codec.EncodedOrigin;
            switch (exifOrientation)
            {
               case SKEncodedOrigin.LeftTop:
               case SKEncodedOrigin.RightTop:
               case SKEncodedOrigin.LeftBottom:
               case SKEncodedOrigin.RightBottom:
                  // call context is transposed so invert width and height
                  return new Size(codec.Info.Height, codec.Info.Width);
               default:
                  return new Size(codec.Info.Width, codec.Info.Height);
            }
         }
      }
      catch (Exception ex)
      {
         logger?.LogError(ex, "Error getting image size");
      }
      return default;
   }

   /// <summary>
   /// Reads width and height from fixed offsets 18 and 22 of a BMP header as
   /// little-endian-on-this-machine int32; height may be negative for top-down bitmaps and is
   /// returned as is.
   /// </summary>
   public static Size GetBitmapSize(Span<byte> imageBytes, ILogger? logger)
   {
      const uint WIDTH_MARKER = 18;
      const uint HEIGHT_MARKER = 22;
      const uint MIN_HEADER_SIZE = 26;

      if (imageBytes.Length < MIN_HEADER_SIZE)
      {
         logger?.LogError($"Bitmap header is too short, bitmap buffer length {imageBytes.Length}");
         return default;
      }

      var width = BitConverter.ToInt32(imageBytes.Slice((int)WIDTH_MARKER, sizeof(int)));
      var height = BitConverter.ToInt32(imageBytes.Slice((int)HEIGHT_MARKER, sizeof(int)));

      return new Size(width, height);
   }

   /// <summary>
   /// Matches on extension only, ignoring case; a path without an extension is never an image.
   /// </summary>
   public static bool IsImage(string imagePath)
   {
      string extension = Path.GetExtension(imagePath);
      return m_imageExtensions.Any(s => extension.Equals(s, StringComparison.OrdinalIgnoreCase));
   }
}

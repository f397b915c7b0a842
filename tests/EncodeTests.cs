/*
 * Round-trips bitmaps through ConvertJP2.ToStream and FromStream in memory; exact pixel equality
 * shows the encoding loses nothing for these images. Cases cover 24-bit colour, 8-bit indexed
 * input and an image too small to encode.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace jp2lib.Tests
{
    public class EncodeTests
    {
        private static Bitmap RoundTrip(Bitmap image)
        {
            var stream = new MemoryStream();
            ConvertJP2.ToStream(image, stream);
            // Writing leaves the position at the end; without the rewind, decoding would start
            // there.
            stream.Position = 0;
            return GDIBitmapCreationStrategy.CastToImage(ConvertJP2.FromStream(stream, new GDIBitmapCreationStrategy()));
        }

        [Fact]
        public void ToStreamWritesAColourBitmapThatDecodesToTheSamePixels()
        {
            var image = new Bitmap(40, 33, PixelFormat.Format24bppRgb);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // x * 6 tops out at 234 and y * 7 at 224, so every channel stays within 0 to
                    // 255.
                    image.SetPixel(x, y, Color.FromArgb(x * 6, y * 7, (x * y) % 256));
                }
            }

            Bitmap decoded = RoundTrip(image);

            Assert.Equal(image.Size, decoded.Size);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Assert.Equal(image.GetPixel(x, y).ToArgb(), decoded.GetPixel(x, y).ToArgb());
                }
            }
        }

        [Fact]
        public unsafe void ToStreamWritesAnIndexedBitmapAsGrayOfItsIndices()
        {
            var image = new Bitmap(35, 32, PixelFormat.Format8bppIndexed);
            // Indices are written through LockBits because GDI+ SetPixel rejects indexed formats.
            BitmapData bits = image.LockBits(new Rectangle(0, 0, 35, 32), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 35; x++)
                {
                    ((byte*)bits.Scan0)[y * bits.Stride + x] = (byte)(x * 7 + y);
                }
            }
            image.UnlockBits(bits);

            Bitmap decoded = RoundTrip(image);

            Assert.Equal(PixelFormat.Format8bppIndexed, decoded.PixelFormat);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 35; x++)
                {
                    // The (byte) cast here matches the one used when writing, so wrapped values
                    // still compare equal: x = 34, y = 31 gives 269, stored as 13.
                    Assert.Equal((byte)(x * 7 + y), decoded.GetPixel(x, y).R);
                }
            }
        }

        [Fact]
        public void AnImageTooSmallForTheDefaultResolutionsThrowsTheCodecsMessage()
        {
            // The codec's message must arrive in a plain Exception; 8x8 fails where 40x33 and
            // 35x32 encode.
            var error = Assert.Throws<Exception>(() => ConvertJP2.ToStream(new Bitmap(8, 8), new MemoryStream()));
            Assert.Contains("Number of resolutions is too high", error.Message);
        }
    }
}

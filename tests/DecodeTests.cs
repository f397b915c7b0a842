/*
 * Exercises decoding through ConvertJP2: each test decodes a file from the data folder with
 * FromFile or FromStream and a GDIBitmapCreationStrategy, unwraps it with CastToImage, and checks
 * size, pixel format and pixels. Cases cover gray, RGB, subsampled YCC, scaling of deep and signed
 * samples, and the exceptions raised by codec errors and unusable inputs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace jp2lib.Tests
{
    // The inputs in data/ were made with opj_compress -n 2 from small images: gray.jp2 (5x3 PGM),
    // rgb.j2k (3x2 PPM), gray12.jp2 (4x2 PGM, maxval 4095), signed.jp2 (raw -F 4,2,1,16,s) and
    // ycc.jp2 / ycc.j2k (raw -F 4,4,3,8,u@1x1:2x2:2x2).
    public class DecodeTests
    {
        internal static string Data(string name)
        {
            // Resolves files beside the built test assembly, so the data folder has to be copied
            // to the output directory.
            return Path.Combine(Path.GetDirectoryName(typeof(DecodeTests).Assembly.Location), "data", name);
        }

        internal static Bitmap Decode(string name)
        {
            // The stream is disposed when FromStream returns and the tests read pixels later, so
            // the bitmap must not depend on the stream.
            using (var stream = File.OpenRead(Data(name)))
            {
                return GDIBitmapCreationStrategy.CastToImage(ConvertJP2.FromStream(stream, new GDIBitmapCreationStrategy()));
            }
        }

        internal static int[] GrayRow(Bitmap bitmap, int y)
        {
            return Enumerable.Range(0, bitmap.Width).Select(x => (int)bitmap.GetPixel(x, y).R).ToArray();
        }

        [Fact]
        public void FromFileDecodesAGrayJp2FileToAnIndexedGrayBitmap()
        {
            Bitmap bitmap = GDIBitmapCreationStrategy.CastToImage(ConvertJP2.FromFile(Data("gray.jp2"), new GDIBitmapCreationStrategy()));

            Assert.Equal(PixelFormat.Format8bppIndexed, bitmap.PixelFormat);
            Assert.Equal(new Size(5, 3), bitmap.Size);
            Assert.Equal(new[] { 0, 10, 20, 30, 40 }, GrayRow(bitmap, 0));
            Assert.Equal(new[] { 100, 110, 120, 130, 140 }, GrayRow(bitmap, 1));
            Assert.Equal(new[] { 200, 210, 220, 230, 255 }, GrayRow(bitmap, 2));
            // GetPixel on an indexed bitmap returns the palette colour, here opaque gray with all
            // channels at 130.
            Assert.Equal(Color.FromArgb(255, 130, 130, 130), bitmap.GetPixel(3, 1));
        }

        [Fact]
        public void FromStreamDecodesAnRgbJ2kCodestreamToItsColours()
        {
            Bitmap bitmap = Decode("rgb.j2k");

            Assert.Equal(new Size(3, 2), bitmap.Size);
            Assert.Equal(PixelFormat.Format32bppRgb, bitmap.PixelFormat);
            Color[] expected =
            {
                Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 0, 255),
                Color.FromArgb(10, 20, 30), Color.FromArgb(200, 150, 100), Color.FromArgb(255, 255, 255)
            };
            for (int i = 0; i < expected.Length; i++)
            {
                // i % 3 is the column and i / 3 the row: i = 4 checks pixel (1, 1) against (200,
                // 150, 100).
                Assert.Equal(expected[i].ToArgb(), bitmap.GetPixel(i % 3, i / 3).ToArgb());
            }
        }

        [Fact]
        public void SubsampledYccIsTurnedIntoRgbWhetherMarkedSyccOrUnmarked()
        {
            // Y is 100 everywhere; each 2x2 block has its own Cb and Cr: (128, 228), (228, 128),
            // (128, 128) and (128, 28).
            Color[] blocks =
            {
                Color.FromArgb(240, 29, 100), Color.FromArgb(100, 66, 255),
                Color.FromArgb(100, 100, 100), Color.FromArgb(0, 171, 100)
            };
            foreach (string name in new[] { "ycc.jp2", "ycc.j2k" })
            {
                Bitmap bitmap = Decode(name);
                Assert.Equal(new Size(4, 4), bitmap.Size);
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        // The block index is y / 2 * 2 + x / 2: x = 3, y = 1 gives 0 + 1 = 1, the
                        // Cb 228, Cr 128 block, expected as (100, 66, 255).
                        Assert.Equal(blocks[y / 2 * 2 + x / 2].ToArgb(), bitmap.GetPixel(x, y).ToArgb());
                    }
                }
            }
        }

        /// <summary>
        /// Worked: a 12-bit 2048 would give 2048 * 256 &gt;&gt; 12 = 128 and 4095 gives 255; signed
        /// -1 gives 32767 * 256 &gt;&gt; 16 = 127.
        /// </summary>
        [Fact]
        public void SamplesAreScaledToEightBitsByPrecisionAndSign()
        {
            // 12-bit unsigned: value * 256 >> 12.
            Assert.Equal(new[] { 0, 1, 128, 255 }, GrayRow(Decode("gray12.jp2"), 0));
            // 16-bit signed, -32768, -1, 0 and 32767: (value + 32768) * 256 >> 16.
            Assert.Equal(new[] { 0, 127, 128, 255 }, GrayRow(Decode("signed.jp2"), 0));
        }

        [Fact]
        public void CodecFailuresThrowTheCodecsMessages()
        {
            byte[] jp2 = File.ReadAllBytes(Data("gray.jp2"));

            // Assert.Throws matches the exact type, so a lone codec message must arrive as a plain
            // Exception.
            var one = Assert.Throws<Exception>(() => ConvertJP2.FromStream(new MemoryStream(jp2, 0, 60), new GDIBitmapCreationStrategy()));
            Assert.Contains("Invalid box size 45 for box 'jp2h'", one.Message);

            var several = Assert.Throws<AggregateException>(() => ConvertJP2.FromStream(new MemoryStream(jp2, 0, 200), new GDIBitmapCreationStrategy()));
            // Several messages arrive as an AggregateException whose inner exceptions keep the
            // codec's order and trailing newlines.
            Assert.Equal(new[] { "Stream too short\n", "Failed to decode the codestream in the JP2 file\n" }, several.InnerExceptions.Select(e => e.Message));
        }

        [Fact]
        public void UnusableInputsAndTheBaseStrategyThrow()
        {
            Assert.Throws<ArgumentException>(() => ConvertJP2.FromStream(new MemoryStream(new byte[] { 1, 2, 3, 4 }), new GDIBitmapCreationStrategy()));
            // Because of the exact-type match, a missing file must throw IOException itself, not a
            // subclass such as FileNotFoundException.
            Assert.Throws<IOException>(() => ConvertJP2.FromFile(Data("missing.jp2"), new GDIBitmapCreationStrategy()));
            Assert.Throws<ArgumentException>(() => ConvertJP2.FromFile(Data("gray.jp2"), new BitmapCreationStrategy()));
        }
    }
}

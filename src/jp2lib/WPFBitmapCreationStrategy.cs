/*
 * Builds a WPF BitmapSource from the decoded pixels, as Bgra32 for colour or Gray8 otherwise. The
 * stride is the row size rounded up to 4 bytes, and CreateImage hands the filled buffer to
 * BitmapSource.Create before the caller frees it.
 */
using System;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Media;
using System.Runtime.InteropServices;
using msclr.interop;

namespace jp2lib
{
    public class WPFBitmapCreationStrategy : BitmapCreationStrategy
    {
        private System.Windows.Media.PixelFormat _imagePixelFormat;
        private BitmapSource _finalBitmap;

        public WPFBitmapCreationStrategy()
        {
            // PixelFormats.Default stands for "not set yet", which IsIllegalFormat rejects.
            this._imagePixelFormat = PixelFormats.Default;
            this._finalBitmap = null;
        }

        public override void SetPixelFormat([MarshalAs(UnmanagedType.U1)] bool is32bitARGB)
        {
            if (is32bitARGB)
            {
                this._imagePixelFormat = PixelFormats.Bgra32;
            }
            else
            {
                this._imagePixelFormat = PixelFormats.Gray8;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool IsIllegalFormat()
        {
            bool result;
            if (this._img != (opj_image*)0 && !(this._imagePixelFormat == PixelFormats.Default))
            {
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }

        public override unsafe void CalculateImageParameters()
        {
            if (this._img != (opj_image*)0)
            {
                int bytesPerPixel = (this._imagePixelFormat.BitsPerPixel + 7) / 8;
                // Bgra32 at width 5 gives 20 bytes, already a multiple of 4; Gray8 at width 5
                // gives 5, rounded to 8.
                this._stride = checked((int)((((long)this._w * bytesPerPixel + 3) >> 2) << 2));
            }
        }

        public override object GetImage()
        {
            return _finalBitmap;
        }

        public override unsafe void CreateImage()
        {
            IntPtr scan0;
            int stride;
            uint height;
            scan0 = new IntPtr((void*)this._dataOfImage);
            stride = this._stride;
            height = this._h;
            // Created at 96 dpi with no palette; the buffer size is height times stride, checked
            // against int overflow.
            _finalBitmap = BitmapSource.Create((int)this._w, (int)height, 96.0, 96.0, this._imagePixelFormat, null, scan0, checked((int)height * stride), stride);
        }

        public static BitmapSource CastToImage(object obj)
        {
            return (BitmapSource)obj;
        }
    }
}

/*
 * Builds a System.Drawing Bitmap from the decoded pixels: 32-bit ARGB for colour, 8-bit indexed
 * with a gray palette otherwise. The stride is the row size rounded up to 4 bytes, and CreateImage
 * copies the native buffer into a BMP-backed bitmap so the result outlives DestroyBuffer.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Media;
using System.Runtime.InteropServices;
using msclr.interop;
using std;

namespace jp2lib
{
    public class GDIBitmapCreationStrategy : BitmapCreationStrategy
    {
        /// <summary>
        /// Undefined until SetPixelFormat runs, and IsIllegalFormat rejects it while it is still
        /// Undefined.
        /// </summary>
        private System.Drawing.Imaging.PixelFormat _imagePixelFormat;
        private Bitmap _finalBitmap;
        private unsafe ushort* _graydataOfImage;
        private unsafe ushort* _graycurrentLine;
        private unsafe ushort* _graycurrentPixel;
        

        public unsafe GDIBitmapCreationStrategy()
        {
            _graydataOfImage = (ushort*)0;
            _graycurrentLine = (ushort*)0;
            _graycurrentPixel = (ushort*)0;
            _imagePixelFormat = System.Drawing.Imaging.PixelFormat.Undefined;
            _finalBitmap = null;
        }

        public override void SetPixelFormat([MarshalAs(UnmanagedType.U1)] bool is32bitARGB)
        {
            if (is32bitARGB)
            {
                _imagePixelFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            }
            else
            {
                _imagePixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool IsIllegalFormat()
        {
            bool _result;
            if (_img != (opj_image*)0 && _imagePixelFormat != System.Drawing.Imaging.PixelFormat.Undefined)
            {
                _result = false;
            }
            else
            {
                _result = true;
            }
            return _result;
        }

        public override unsafe void CalculateImageParameters()
        {
            if (_img != (opj_image*)0)
            {
                // GDI+ PixelFormat values keep the bits per pixel in bits 8 to 15, so 8bpp at
                // width 3 gives 3 bytes, rounded here to a stride of 4; 32bpp at width 3 gives 12.
                long _lineBytes = (long)((((int)_imagePixelFormat >> 8 & 255) + 7) / 8) * _w;
                _stride = checked((int)(((_lineBytes + 3) >> 2) << 2));
            }
        }
        
        public override object GetImage()
        {
            return _finalBitmap;
        }

        public override unsafe void CreateImage()
        {
            System.IntPtr scan0 = new System.IntPtr((void*)this._dataOfImage);
            // The temporary bitmap only wraps the native buffer; saving it and reloading from the
            // stream gives a bitmap that no longer points into memory DestroyBuffer frees.
            using (Bitmap tmpBitmap = new System.Drawing.Bitmap((int)this._w, (int)this._h, this._stride, this._imagePixelFormat, scan0))
            {
                // GDI+ reads from the stream of _finalBitmap for the bitmap's whole lifetime, so
                // the stream stays open.
                System.IO.MemoryStream currentMStrm = new System.IO.MemoryStream();
                tmpBitmap.Save(currentMStrm, System.Drawing.Imaging.ImageFormat.Bmp);
                currentMStrm.Seek(0L, System.IO.SeekOrigin.Begin);
                this._finalBitmap = new System.Drawing.Bitmap(currentMStrm);
            }
            if (this._imagePixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                // Palette returns a copy, so the edited entries take effect only when it is
                // assigned back; entry i becomes the gray level i.
                System.Drawing.Imaging.ColorPalette colorPalette = this._finalBitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    colorPalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
                }
                this._finalBitmap.Palette = colorPalette;
            }
        }
    
        /// <summary>
        /// Casts the object returned by GetImage; any other type throws InvalidCastException.
        /// </summary>
        public static Bitmap CastToImage(object obj)
        {
            return (Bitmap)obj;
        }
    }
}

/*
 * Base class for turning a decoded OpenJPEG image into a managed bitmap, driven in a fixed order
 * by ConvertJP2.CreateImage. The caller runs SetImage, SetPixelFormat, IsIllegalFormat,
 * CalculateImageParameters (which sets _stride) and PrepareBuffer. It then calls
 * UpdateCurrentLineAndCurrentPixel once per row and an Increment method once per output byte, then
 * CreateImage, DestroyBuffer and GetImage. The base rejects every format; subclasses supply the
 * pixel format, stride and final image.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using msclr.interop;

namespace jp2lib
{
    public class BitmapCreationStrategy
    {
        protected unsafe opj_image* _img;
        protected uint _w;
        protected uint _h;
        protected int _stride;
        protected unsafe byte* _dataOfImage;
        protected unsafe byte* _currentLine;
        protected unsafe byte* _currentPixel;

        public unsafe BitmapCreationStrategy()
        {
            _img = (opj_image*)0;
            _w = 0;
            _h = 0;
            _stride = 0;
            _dataOfImage = (byte*)0;
            _currentLine = (byte*)0;
            _currentPixel = (byte*)0;
        }

        /// <summary>
        /// Hands the strategy the decoded image; its size is that of component 0.
        /// </summary>
        internal unsafe void SetImage(opj_image* img)
        {
            _img = img;
            _w = img->comps[0].w;
            _h = img->comps[0].h;
        }

        public virtual void SetPixelFormat([MarshalAs(UnmanagedType.U1)] bool is32bitARGB) { }

        /// <summary>
        /// Returns true if the image is in a format which is not supported by the type of BitmapCreationStrategy
        /// being used.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsIllegalFormat()
        {
            return true;
        }

        public virtual void CalculateImageParameters() { }
        public virtual object GetImage()
        {
            return null;
        }

        public virtual void CreateImage() { }

        public uint GetWidth()
        {
            return _w;
        }
        public uint GetHeight()
        {
            return _h;
        }
        public int GetStride()
        {
            return _stride;
        }

        public virtual unsafe void PrepareBuffer()
        {
            void* _ptr;
            int _line_size = _stride;
            // Fails with an OverflowException rather than wrapping when height times stride
            // exceeds uint; a zero stride yields a zero-size buffer.
            uint _total_size = checked(_h * (uint)_line_size);
            _ptr = Module1.NewArray(_total_size);

            _dataOfImage = (byte*)_ptr;
            _currentLine = (byte*)_ptr;
            _currentPixel = (byte*)_ptr;
        }

        public virtual unsafe void DestroyBuffer()
        {
            Module1.DeleteArray(_dataOfImage);
            _dataOfImage = (byte*)0;
            _currentLine = (byte*)0;
            _currentPixel = (byte*)0;
        }

        public virtual unsafe void UpdateCurrentLineAndCurrentPixel(uint line)
        {
            byte* _data = (byte*)(_dataOfImage + (long)_stride * line);
            _currentLine = _data;
            _currentPixel = _data;
        }

        /// <summary>
        /// Scales one sample to a byte. Up to 8 bits, a signed sample is shifted by 128 (for
        /// example -5 becomes 123). For 9 to 16 bits, the sample is scaled by 256 and shifted right
        /// by prec: an unsigned 12-bit 4095 gives 1048320 &gt;&gt; 12 = 255, and a signed 16-bit 0
        /// gives 32768 * 256 &gt;&gt; 16 = 128. Above 16 bits the value goes on unchanged.
        /// </summary>
        public virtual void IncrementCurrentPixelWithValue(int originalValue, int prec, int sgnd)
        {
            int _finalValue = originalValue;
            if (prec <= 8)
            {
                if (sgnd == 1)
                {
                    _finalValue = (byte)(originalValue + 128);
                }
                else
                {
                    _finalValue = (byte)originalValue;
                }
            }
            else if (prec <= 16)
            {
                if (sgnd == 1)
                {
                    _finalValue = (byte)(((ushort)(originalValue + 32768) * 256) >> prec);
                }
                else
                {
                    _finalValue = (byte)((originalValue * 256) >> prec);
                }
            }
            IncrementCurrentPixelWithFinalValue(_finalValue);
        }
        /// <summary>
        /// Stores only the low byte of the value and moves the write position forward by one byte.
        /// </summary>
        public virtual unsafe void IncrementCurrentPixelWithFinalValue(int originalValue)
        {
            *(sbyte*)_currentPixel = (sbyte)originalValue;
            _currentPixel += 1;
        }
    }
}

using System.Drawing.Imaging;
using System.Drawing.Printing;
using msclr.interop;

namespace jp2lib
{
    public class ConvertJP2
    {
        /// <summary>
        /// YCbCr to RGB after subtracting offset from both chroma values: R = Y + 1.402 Cr, G = Y -
        /// 0.714 Cr - 0.344 Cb, B = Y + 1.772 Cb, each clamped to 0..upb.
        /// </summary>
        private static unsafe void sycc_to_rgb(int offset, int upb, int y, int cb, int cr, int* out_r, int* out_g, int* out_b)
        {
            int r;
            int g;
            int b;
            cb = cb - offset;
            cr = cr - offset;
            {
                // The int cast truncates toward zero; e.g. offset 128, y 100, cr 228 gives 100 +
                // 140 = 240.
                var value = y - (int)(cr * -1.402);
                if (value < 0)
                {
                    value = 0;
                }
                else
                {
                    int other;
                    if (value <= upb)
                    {
                        other = value;
                    }
                    else
                    {
                        other = upb;
                    }
                    value = other;
                }
                r = value;
            }
            {
                // With cb 128 and the same y and cr, this gives 100 - 71 = 29.
                var value_1 = y - (int)(cr * 0.714 + (float)cb * 0.344);
                if (value_1 < 0)
                {
                    value_1 = 0;
                }
                else
                {
                    int other_1;
                    if (value_1 <= upb)
                    {
                        other_1 = value_1;
                    }
                    else
                    {
                        other_1 = upb;
                    }
                    value_1 = other_1;
                }
                g = value_1;
            }
            {
                var value_2 = y - (int)((float)cb * -1.772);
                if (value_2 < 0)
                {
                    value_2 = 0;
                }
                else
                {
                    int other_2;
                    if (value_2 <= upb)
                    {
                        other_2 = value_2;
                    }
                    else
                    {
                        other_2 = upb;
                    }
                    value_2 = other_2;
                }
                b = value_2;
            }
            *out_r = r;
            *out_g = g;
            *out_b = b;
        }
    }
}

/*
 * Converts between JPEG 2000 data and bitmaps through the OpenJPEG C API. FromFile and FromStream
 * check the first 12 bytes to pick the JP2 or J2K codec, then set up an OpenJPEG stream and hand
 * it to Decode. Decode reads the header and pixels, turns YCC into RGB where needed, and has a
 * BitmapCreationStrategy build the returned image byte by byte. ToStream copies a locked bitmap
 * into an OpenJPEG image and encodes it losslessly through write callbacks. Native objects and
 * GCHandles are released in finally blocks, and codec messages are collected so a failed step
 * throws the codec's own text.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using msclr.interop;

namespace jp2lib
{
    public class ConvertJP2
    {
        /// <summary>
        /// Decodes a JP2 or J2K file, told apart by its first bytes, into the strategy's image.
        /// </summary>
        public static unsafe object FromFile(string fileName, BitmapCreationStrategy strategy)
        {
            using (marshal_context context = new marshal_context())
            {
                sbyte* nativeFileName = context.marshal_as(fileName);
                _iobuf* file;
                // The "rb" mode and the file name are both marshalled through the same context, so
                // both native strings stay valid until the using block ends.
                if (Module1.fopen_s(&file, nativeFileName, context.marshal_as("rb")) != 0)
                {
                    throw new IOException("Cannot open " + fileName);
                }
                byte* header = stackalloc byte[12];
                // Reads up to 12 bytes, and the file is closed at once; OpenJPEG reopens the file
                // by name for decoding, so the header read does not move its position.
                nuint headerLength = Module1.fread(header, 1u, 12u, file);
                Module1.fclose(file);
                CODEC_FORMAT format = GetCodecFormat(header, (int)headerLength);

                std.stream_holder streamHolder;
                // The final argument 1 makes this an input stream; the holder owns it, and the
                // finally block destroys it even when decoding throws.
                Module1.SetStream(&streamHolder, Module1.opj_stream_create_default_file_stream(nativeFileName, 1));
                try
                {
                    return Decode(Module1.GetStream(&streamHolder), format, strategy);
                }
                finally
                {
                    Module1.DestroyStreamHolder(&streamHolder);
                }
            }
        }

        /// <summary>
        /// Decodes a JP2 or J2K stream, told apart by its first bytes, into the strategy's image.
        /// </summary>
        public static unsafe object FromStream(Stream stream, BitmapCreationStrategy strategy)
        {
            byte[] header = new byte[12];
            // The header is read and the position restored, so the codec sees the stream from the
            // same start point.
            long start = stream.Position;
            int headerLength = stream.Read(header, 0, header.Length);
            stream.Position = start;
            CODEC_FORMAT format;
            fixed (byte* headerBytes = header)
            {
                format = GetCodecFormat(headerBytes, headerLength);
            }

            // The GCHandle lets the native read and seek callbacks reach the managed stream
            // through a plain pointer; it is freed only after the codec stream is destroyed.
            GCHandle streamHandle = GCHandle.Alloc(stream);
            IntPtr streamPointer = GCHandle.ToIntPtr(streamHandle);
            std.stream_holder streamHolder;
            Module1.SetStream(&streamHolder, Module1.opj_stream_default_create(1));
            try
            {
                void** codecStream = Module1.GetStream(&streamHolder);
                Module1.opj_stream_set_read_function(codecStream, Marshal.GetFunctionPointerForDelegate(Module1.ReadFromStreamCallback));
                Module1.opj_stream_set_seek_function(codecStream, Marshal.GetFunctionPointerForDelegate(Module1.SeekStreamCallback));
                // The user data is the address of the local streamPointer, which stays valid
                // because Decode finishes before this method returns.
                Module1.opj_stream_set_user_data(codecStream, &streamPointer, IntPtr.Zero);
                // Tells OpenJPEG how many bytes the stream holds in total, taken from the whole
                // stream's Length.
                Module1.opj_stream_set_user_data_length(codecStream, (ulong)stream.Length);
                return Decode(codecStream, format, strategy);
            }
            finally
            {
                Module1.DestroyStreamHolder(&streamHolder);
                streamHandle.Free();
            }
        }

        /// <summary>
        /// Writes the image to the stream as a lossless JP2 file: a Format8bppIndexed image as one gray
        /// component of its palette indices, any other image as three 8-bit sRGB components.
        /// </summary>
        public static unsafe void ToStream(Bitmap image, Stream stream)
        {
            // Only Format8bppIndexed counts as gray, and its palette is not consulted: index
            // values are written as gray levels.
            bool isGray = image.PixelFormat == PixelFormat.Format8bppIndexed;
            uint numcomps = isGray ? 1u : 3u;
            uint width = (uint)image.Width;
            uint height = (uint)image.Height;
            c.ExceptionMessagesHolder messages = new c.ExceptionMessagesHolder();
            GCHandle messagesHandle = GCHandle.Alloc(messages);
            IntPtr messagesPointer = GCHandle.ToIntPtr(messagesHandle);
            GCHandle streamHandle = GCHandle.Alloc(stream);
            IntPtr streamPointer = GCHandle.ToIntPtr(streamHandle);
            std.component_parameters_holder parametersHolder;
            std.image_holder imageHolder;
            std.codec_holder codecHolder;
            std.stream_holder streamHolder;
            // One parameter entry per component, in native memory owned by the holder and released
            // in the finally block.
            Module1.InitializeComponentParameters(&parametersHolder, (opj_image_comptparm*)Module1.NewArray(numcomps * (uint)sizeof(opj_image_comptparm)));
            Module1.InitializeImageHolder(&imageHolder);
            Module1.InitializeCodecHolder(&codecHolder, Module1.opj_create_compress(CODEC_FORMAT.OPJ_CODEC_JP2));
            // The argument 0 makes this an output stream, used by the write, skip and seek
            // callbacks set below.
            Module1.SetStream(&streamHolder, Module1.opj_stream_default_create(0));
            try
            {
                for (uint c = 0; c < numcomps; c++)
                {
                    *Module1.GetComponentParametersAt(&parametersHolder, c) = new opj_image_comptparm { dx = 1u, dy = 1u, w = width, h = height, prec = 8u };
                }
                Module1.ResetImage(&imageHolder, Module1.opj_image_create(numcomps, Module1.GetComponentParameters(&parametersHolder), isGray ? COLOR_SPACE.OPJ_CLRSPC_GRAY : COLOR_SPACE.OPJ_CLRSPC_SRGB));
                opj_image* img = Module1.GetImage(&imageHolder);
                // The image area is set to the bitmap size, matching the components' 1:1 sampling.
                img->x1 = width;
                img->y1 = height;
                // Locking as Format32bppArgb has GDI+ convert any other format into 4-byte B, G,
                // R, A pixels, so the index arithmetic below holds for every non-gray input.
                BitmapData bits = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, isGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb);
                try
                {
                    for (uint y = 0; y < height; y++)
                    {
                        byte* row = (byte*)bits.Scan0 + (long)y * bits.Stride;
                        for (uint x = 0; x < width; x++)
                        {
                            // Gray takes the index; BGRA bytes give R, G and B as components 0 to 2.
                            for (uint c = 0; c < numcomps; c++)
                            {
                                // For example, pixel x = 2 starts at byte 8, so component 0 reads
                                // byte 10 (R), component 1 byte 9 (G) and component 2 byte 8 (B);
                                // alpha at byte 11 is dropped.
                                img->comps[c].data[y * width + x] = isGray ? row[x] : row[4u * x + 2u - c];
                            }
                        }
                    }
                }
                finally
                {
                    image.UnlockBits(bits);
                }

                void** codec = Module1.GetCodec(&codecHolder);
                // Handlers go on before setup so setup errors are already collected.
                SetMessageHandlers(codec, &messagesPointer);
                opj_cparameters parameters;
                Module1.opj_set_default_encoder_parameters(&parameters);
                // One quality layer at rate 0, with distortion allocation on, which OpenJPEG
                // treats as lossless coding.
                parameters.tcp_numlayers = 1;
                parameters.tcp_rates[0] = 0f;
                parameters.cp_disto_alloc = 1;
                if (Module1.opj_setup_encoder(codec, &parameters, img) == 0)
                {
                    ThrowFailure(messages, "opj_setup_encoder");
                }
                void** codecStream = Module1.GetStream(&streamHolder);
                Module1.opj_stream_set_write_function(codecStream, Marshal.GetFunctionPointerForDelegate(Module1.WriteToStreamCallback));
                Module1.opj_stream_set_skip_function(codecStream, Marshal.GetFunctionPointerForDelegate(Module1.SkipStreamCallback));
                Module1.opj_stream_set_seek_function(codecStream, Marshal.GetFunctionPointerForDelegate(Module1.SeekStreamCallback));
                Module1.opj_stream_set_user_data(codecStream, &streamPointer, IntPtr.Zero);
                // The codec needs start, encode and end in this order; each failure throws before
                // later steps run.
                if (Module1.opj_start_compress(codec, img, codecStream) == 0)
                {
                    ThrowFailure(messages, "opj_start_compress");
                }
                if (Module1.opj_encode(codec, codecStream) == 0)
                {
                    ThrowFailure(messages, "opj_encode");
                }
                if (Module1.opj_end_compress(codec, codecStream) == 0)
                {
                    ThrowFailure(messages, "opj_end_compress");
                }
            }
            finally
            {
                // Release goes in reverse order of creation, and the GCHandles are freed last,
                // after every native object that could call back through them is gone.
                Module1.DestroyStreamHolder(&streamHolder);
                Module1.DestroyCodecHolder(&codecHolder);
                Module1.DestroyImageHolder(&imageHolder);
                Module1.DestroyComponentParameters(&parametersHolder);
                streamHandle.Free();
                messagesHandle.Free();
            }
        }

        /// <summary>
        /// JP2 starts with its signature box, J2K with the SOC and SIZ markers; anything else throws.
        /// </summary>
        private static unsafe CODEC_FORMAT GetCodecFormat(byte* header, int length)
        {
            byte[] jp2Signature = { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A };
            byte[] j2kSignature = { 0xFF, 0x4F, 0xFF, 0x51 };
            // The JP2 test needs all 12 bytes and the J2K test the first 4; input shorter than
            // either matches neither and throws.
            if (StartsWith(header, length, jp2Signature))
            {
                return CODEC_FORMAT.OPJ_CODEC_JP2;
            }
            if (StartsWith(header, length, j2kSignature))
            {
                return CODEC_FORMAT.OPJ_CODEC_J2K;
            }
            throw new ArgumentException("The data is neither a JP2 file nor a J2K codestream.");
        }

        private static unsafe bool StartsWith(byte* header, int length, byte[] signature)
        {
            // A short header fails the match instead of being read beyond its length.
            if (length < signature.Length)
            {
                return false;
            }
            for (int i = 0; i < signature.Length; i++)
            {
                if (header[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Errors and warnings go to the holder behind the GCHandle that messagesPointer points at;
        /// information is dropped.
        /// </summary>
        private static unsafe void SetMessageHandlers(void** codec, IntPtr* messagesPointer)
        {
            IntPtr collect = Marshal.GetFunctionPointerForDelegate(Module1.CollectMessageCallback);
            // messagesPointer is the address of a local GCHandle pointer, so the caller must keep
            // that local alive for as long as the codec can call back.
            Module1.opj_set_error_handler(codec, collect, messagesPointer);
            Module1.opj_set_warning_handler(codec, collect, messagesPointer);
            Module1.opj_set_info_handler(codec, Marshal.GetFunctionPointerForDelegate(Module1.IgnoreMessageCallback), null);
        }

        /// <summary>
        /// Throws the codec's messages for a step that failed, or the step's name if it said nothing.
        /// </summary>
        private static void ThrowFailure(c.ExceptionMessagesHolder messages, string step)
        {
            // Throws the collected messages if there are any, so the generic line below runs only
            // when the codec reported nothing.
            messages.ThrowExceptionIfExists();
            throw new Exception(step + " failed.");
        }

        private static unsafe object Decode(void** codecStream, CODEC_FORMAT format, BitmapCreationStrategy strategy)
        {
            c.ExceptionMessagesHolder messages = new c.ExceptionMessagesHolder();
            GCHandle messagesHandle = GCHandle.Alloc(messages);
            IntPtr messagesPointer = GCHandle.ToIntPtr(messagesHandle);
            std.codec_holder codecHolder;
            std.image_holder imageHolder;
            Module1.InitializeCodecHolder(&codecHolder, Module1.opj_create_decompress(format));
            Module1.InitializeImageHolder(&imageHolder);
            try
            {
                void** codec = Module1.GetCodec(&codecHolder);
                SetMessageHandlers(codec, &messagesPointer);
                opj_dparameters parameters;
                Module1.opj_set_default_decoder_parameters(&parameters);
                if (Module1.opj_setup_decoder(codec, &parameters) == 0)
                {
                    ThrowFailure(messages, "opj_setup_decoder");
                }
                opj_image* header = null;
                // The header is given to the image holder before the result is checked, so a
                // partly built header is still freed by the finally block.
                int headerRead = Module1.opj_read_header(codecStream, codec, &header);
                Module1.ResetImage(&imageHolder, header);
                if (headerRead == 0)
                {
                    ThrowFailure(messages, "opj_read_header");
                }
                opj_image* image = Module1.GetImage(&imageHolder);
                if (Module1.opj_decode(codec, codecStream, image) == 0)
                {
                    ThrowFailure(messages, "opj_decode");
                }
                if (Module1.opj_end_decompress(codec, codecStream) == 0)
                {
                    ThrowFailure(messages, "opj_end_decompress");
                }
                opj_image_comp* comps = image->comps;
                // Treated as YCC either when declared sYCC, or when three components have no
                // declared color space, component 0 has equal x and y sampling, and component 1 is
                // horizontally subsampled.
                if (image->color_space == COLOR_SPACE.OPJ_CLRSPC_SYCC
                    || (image->numcomps == 3 && image->color_space == COLOR_SPACE.OPJ_CLRSPC_UNSPECIFIED
                        && comps[0].dx == comps[0].dy && comps[1].dx != 1u))
                {
                    color_sycc_to_rgb(image);
                }
                // The strategy builds its image here, before the finally block frees the native
                // image, so the image it returns holds no pointer into OpenJPEG data.
                return CreateImage(image, strategy);
            }
            finally
            {
                Module1.DestroyImageHolder(&imageHolder);
                Module1.DestroyCodecHolder(&codecHolder);
                messagesHandle.Free();
            }
        }

        /// <summary>
        /// One or two components make an 8-bit gray image of component 0; three or more make BGRA
        /// from components 0 to 2, with alpha from component 3, or 255 without one.
        /// </summary>
        private static unsafe object CreateImage(opj_image* image, BitmapCreationStrategy strategy)
        {
            opj_image_comp* comps = image->comps;
            // Three or more components give 32-bit BGRA; one or two give gray from component 0
            // only, and the second component is ignored.
            bool is32bitARGB = image->numcomps >= 3u;
            strategy.SetImage(image);
            strategy.SetPixelFormat(is32bitARGB);
            if (strategy.IsIllegalFormat())
            {
                throw new ArgumentException("The strategy cannot create this image.", nameof(strategy));
            }
            strategy.CalculateImageParameters();
            strategy.PrepareBuffer();
            try
            {
                uint width = strategy.GetWidth();
                for (uint line = 0; line < strategy.GetHeight(); line++)
                {
                    strategy.UpdateCurrentLineAndCurrentPixel(line);
                    // i runs over component 0's samples one row at a time using the strategy's
                    // width, which SetImage took from component 0. Components 1 to 3 are read with
                    // the same indices, so they must share that size; color_sycc_to_rgb brings
                    // chroma to it.
                    for (uint i = line * width; i < (line + 1u) * width; i++)
                    {
                        if (!is32bitARGB)
                        {
                            strategy.IncrementCurrentPixelWithValue(comps[0].data[i], (int)comps[0].prec, (int)comps[0].sgnd);
                            continue;
                        }
                        // Components 2, 1 and 0 are written in that order so the bytes come out as
                        // B, G, R, as both BGRA-based strategy formats expect.
                        for (int c = 2; c >= 0; c--)
                        {
                            strategy.IncrementCurrentPixelWithValue(comps[c].data[i], (int)comps[c].prec, (int)comps[c].sgnd);
                        }
                        if (image->numcomps > 3u)
                        {
                            strategy.IncrementCurrentPixelWithValue(comps[3].data[i], (int)comps[3].prec, (int)comps[3].sgnd);
                        }
                        else
                        {
                            // Without a fourth component every pixel is fully opaque.
                            strategy.IncrementCurrentPixelWithFinalValue(255);
                        }
                    }
                }
                strategy.CreateImage();
            }
            finally
            {
                // The buffer is freed even if CreateImage throws, so the strategy's final image
                // must not depend on it.
                strategy.DestroyBuffer();
            }
            return strategy.GetImage();
        }

        /// <summary>
        /// Replaces the Y, Cb and Cr components by R, G and B at the size of component 0. Each pixel
        /// takes the chroma samples that cover it, so 4:4:4, 4:2:2 and 4:2:0 are all handled.
        /// </summary>
        private static unsafe void color_sycc_to_rgb(opj_image* img)
        {
            opj_image_comp* comps = img->comps;
            uint w = comps[0].w;
            uint h = comps[0].h;
            // For 8-bit samples offset is 128 and upb is 255; the chroma values are centred on
            // offset and results are clamped to 0 to upb.
            int offset = 1 << (int)(comps[0].prec - 1u);
            int upb = (1 << (int)comps[0].prec) - 1;
            nuint size = (nuint)w * h * sizeof(int);
            // Allocated with OpenJPEG's own allocator because these arrays replace component data
            // that OpenJPEG later frees with opj_image_data_free.
            int* r = (int*)Module1.opj_image_data_alloc(size);
            int* g = (int*)Module1.opj_image_data_alloc(size);
            int* b = (int*)Module1.opj_image_data_alloc(size);
            for (uint y = 0; y < h; y++)
            {
                for (uint x = 0; x < w; x++)
                {
                    nuint i = (nuint)y * w + x;
                    sycc_to_rgb(offset, upb, comps[0].data[i], CoveringSample(comps, 1, x, y), CoveringSample(comps, 2, x, y), r + i, g + i, b + i);
                }
            }
            int*[] rgb = { r, g, b };
            for (int c = 0; c < 3; c++)
            {
                // Each old array is freed and replaced, and the geometry of component 0 is copied
                // to all three, so later code can index every component the same way.
                Module1.opj_image_data_free(comps[c].data);
                comps[c].data = rgb[c];
                comps[c].w = w;
                comps[c].h = h;
                comps[c].dx = comps[0].dx;
                comps[c].dy = comps[0].dy;
                comps[c].x0 = comps[0].x0;
                comps[c].y0 = comps[0].y0;
            }
            // Marks the image as RGB so nothing treats these samples as YCC again.
            img->color_space = COLOR_SPACE.OPJ_CLRSPC_SRGB;
        }

        /// <summary>
        /// The sample of component c that covers pixel (x, y) of component 0: the pixel's place on the
        /// reference grid over the component's subsampling, less the component's offset.
        /// </summary>
        private static unsafe int CoveringSample(opj_image_comp* comps, int c, uint x, uint y)
        {
            // With no offsets, 4:2:0 chroma (dx = dy = 2) and pixel (5, 3), the covering sample is
            // at (5 / 2, 3 / 2) = (2, 1) in the chroma plane; negative positions are clamped to 0.
            long cx = Math.Max(0L, (comps[0].x0 + x) * comps[0].dx / comps[c].dx - (long)comps[c].x0);
            long cy = Math.Max(0L, (comps[0].y0 + y) * comps[0].dy / comps[c].dy - (long)comps[c].y0);
            return comps[c].data[cy * comps[c].w + cx];
        }

        /// <summary>
        /// For example, with 8-bit samples y = 100, cb = 128 and cr = 200, the centred values are 0
        /// and 72. R becomes 100 - (int)(-100.944) = 200, G becomes 100 - 51 = 49, and B stays at
        /// 100.
        /// </summary>
        private static unsafe void sycc_to_rgb(int offset, int upb, int y, int cb, int cr, int* out_r, int* out_g, int* out_b)
        {
            int r;
            int g;
            int b;
            cb = cb - offset;
            cr = cr - offset;
            {
                // The cast truncates toward zero before the subtraction, so the red term is y plus
                // 1.402 times centred cr.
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
                // Green subtracts both chroma terms, which are summed before the single
                // truncation.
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
                // Blue is y plus 1.772 times centred cb, then clamped like the others.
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

/*
 * Mirrors OpenJPEG's public enums and structs so native pointers to them can be read and filled
 * from C#. Sequential layout means field order, field types and fixed-buffer lengths set every
 * offset, so all three must match the native declarations exactly. Adding, reordering or resizing
 * a field shifts every later field. Enum values cross to native code as ints and must keep their
 * numbers.
 */
using System.Runtime.InteropServices;

// OpenJPEG's public types, field for field as in openjpeg.h of libopenjp2 2.5.0.

public enum CODEC_FORMAT
{
    /// <summary>
    /// -1 marks a format that was not recognised; the other numbers select a native codec.
    /// </summary>
    OPJ_CODEC_UNKNOWN = -1,
    OPJ_CODEC_J2K = 0,
    OPJ_CODEC_JPT = 1,
    OPJ_CODEC_JP2 = 2,
    OPJ_CODEC_JPP = 3,
    OPJ_CODEC_JPX = 4
}

public enum COLOR_SPACE
{
    /// <summary>
    /// -1 and 0 both leave the colour space unstated; the other values name one.
    /// </summary>
    OPJ_CLRSPC_UNKNOWN = -1,
    OPJ_CLRSPC_UNSPECIFIED = 0,
    OPJ_CLRSPC_SRGB = 1,
    OPJ_CLRSPC_GRAY = 2,
    OPJ_CLRSPC_SYCC = 3,
    OPJ_CLRSPC_EYCC = 4,
    OPJ_CLRSPC_CMYK = 5
}

/// <summary>
/// One image component: dx and dy are its subsampling factors on the image grid, w by h is its size
/// in samples, prec is its bit depth and sgnd is nonzero for signed samples. In OpenJPEG, data
/// holds w * h ints row by row.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct opj_image_comp
{
    public uint dx;
    public uint dy;
    public uint w;
    public uint h;
    public uint x0;
    public uint y0;
    public uint prec;
    public uint bpp;
    public uint sgnd;
    public uint resno_decoded;
    public uint factor;
    public int* data;
    public ushort alpha;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct opj_image
{
    public uint x0;
    public uint y0;
    public uint x1;
    public uint y1;
    public uint numcomps;
    public COLOR_SPACE color_space;
    /// <summary>
    /// Points to numcomps consecutive opj_image_comp entries, e.g. three for RGB; indexing past
    /// numcomps goes beyond the array.
    /// </summary>
    public opj_image_comp* comps;
    public byte* icc_profile_buf;
    public uint icc_profile_len;
}

[StructLayout(LayoutKind.Sequential)]
public struct opj_image_comptparm
{
    public uint dx;
    public uint dy;
    public uint w;
    public uint h;
    public uint x0;
    public uint y0;
    public uint prec;
    public uint bpp;
    public uint sgnd;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct opj_poc
{
    public uint resno0, compno0;
    public uint layno1, resno1, compno1;
    public uint layno0, precno0, precno1;
    public int prg1, prg;
    public fixed sbyte progorder[5];
    public uint tile;
    public int tx0, tx1, ty0, ty1;
    public uint layS, resS, compS, prcS;
    public uint layE, resE, compE, prcE;
    public uint txS, txE, tyS, tyE, dx, dy;
    public uint lay_t, res_t, comp_t, prc_t, tx0_t, ty0_t;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct opj_cparameters
{
    public int tile_size_on;
    public int cp_tx0;
    public int cp_ty0;
    public int cp_tdx;
    public int cp_tdy;
    public int cp_disto_alloc;
    public int cp_fixed_alloc;
    public int cp_fixed_quality;
    public int* cp_matrice;
    public sbyte* cp_comment;
    public int csty;
    public int prog_order;
    /// <summary>
    /// Thirty-two inline opj_poc fields take the place of a native array, since C# fixed buffers
    /// hold only primitive types; their count and order must stay as they are.
    /// </summary>
    public opj_poc POC0, POC1, POC2, POC3, POC4, POC5, POC6, POC7, POC8, POC9, POC10, POC11, POC12, POC13, POC14, POC15,
        POC16, POC17, POC18, POC19, POC20, POC21, POC22, POC23, POC24, POC25, POC26, POC27, POC28, POC29, POC30, POC31;
    public uint numpocs;
    public int tcp_numlayers;
    /// <summary>
    /// Fixed buffers keep these arrays inline, so each length fixes the offset of every field after
    /// it.
    /// </summary>
    public fixed float tcp_rates[100];
    public fixed float tcp_distoratio[100];
    public int numresolution;
    public int cblockw_init;
    public int cblockh_init;
    public int mode;
    public int irreversible;
    public int roi_compno;
    public int roi_shift;
    public int res_spec;
    public fixed int prcw_init[33];
    public fixed int prch_init[33];
    public fixed sbyte infile[4096];
    public fixed sbyte outfile[4096];
    public int index_on;
    public fixed sbyte index[4096];
    public int image_offset_x0;
    public int image_offset_y0;
    public int subsampling_dx;
    public int subsampling_dy;
    public int decod_format;
    public int cod_format;
    public int jpwl_epc_on;
    public int jpwl_hprot_MH;
    public fixed int jpwl_hprot_TPH_tileno[16];
    public fixed int jpwl_hprot_TPH[16];
    public fixed int jpwl_pprot_tileno[16];
    public fixed int jpwl_pprot_packno[16];
    public fixed int jpwl_pprot[16];
    public int jpwl_sens_size;
    public int jpwl_sens_addr;
    public int jpwl_sens_range;
    public int jpwl_sens_MH;
    public fixed int jpwl_sens_TPH_tileno[16];
    public fixed int jpwl_sens_TPH[16];
    public int cp_cinema;
    public int max_comp_size;
    public int cp_rsiz;
    /// <summary>
    /// These are one byte each, like C char; a wider type would move every later field.
    /// </summary>
    public sbyte tp_on;
    public sbyte tp_flag;
    public sbyte tcp_mct;
    public int jpip_on;
    public void* mct_data;
    public int max_cs_size;
    public ushort rsiz;
}

/// <summary>
/// Decoder settings; the two 4096-byte path buffers are inline, so each copy of this struct moves
/// over 8 KB.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct opj_dparameters
{
    public uint cp_reduce;
    public uint cp_layer;
    public fixed sbyte infile[4096];
    public fixed sbyte outfile[4096];
    public int decod_format;
    public int cod_format;
    public uint DA_x0;
    public uint DA_x1;
    public uint DA_y0;
    public uint DA_y1;
    public int m_verbose;
    public uint tile_index;
    public uint nb_tile_to_decode;
    public int jpwl_correct;
    public int jpwl_exp_comps;
    public int jpwl_max_tiles;
    public uint flags;
}

/* Stands in for EvnoTro's native media library libfmmedia: the fmjpeg_*, fmopus_* and fmvpx_*
 * functions that FMJPEGCorePlatformCommon, FMOPUSCorePlatformCommon and FMVPXCorePlatformCommon
 * import, handing the work on to libturbojpeg, libopus and libvpx. Frames are I420 planar
 * (Y w*h, then U and V at (w+1)/2 x (h+1)/2 each, rows unpadded). */
#include <stdlib.h>
#include <string.h>
#include <turbojpeg.h>
#include <opus/opus.h>
#include <vpx/vpx_encoder.h>
#include <vpx/vpx_decoder.h>
#include <vpx/vp8cx.h>
#include <vpx/vp8dx.h>

#define I420_SIZE(w, h) ((size_t)(w) * (h) + 2 * (size_t)(((w) + 1) / 2) * (((h) + 1) / 2))

/* JPEG: the handle is a tjhandle, also keeping the size of the last header read. */
typedef struct { tjhandle tj; int width, height; } fmjpeg;

static fmjpeg *fmjpeg_create(void) { return calloc(1, sizeof(fmjpeg)); }
static void fmjpeg_close(fmjpeg *h) { if (h) { if (h->tj) tjDestroy(h->tj); free(h); } }

void *fmjpeg_encoder_create(void) { return fmjpeg_create(); }
int fmjpeg_encoder_open(fmjpeg *h) { return h && (h->tj = tjInitCompress()) ? 0 : -1; }
void fmjpeg_encoder_close(fmjpeg *h) { fmjpeg_close(h); }

/* Writes the JPEG into jpegBuffer, which holds a frame's I420 size; returns its size, 0 on failure
 * or when it would not fit. Optimizing for size makes a progressive JPEG (optimized Huffman
 * tables). */
size_t fmjpeg_encoder_encode(fmjpeg *h, const unsigned char *yuv, int width, int height, int quality, int enableOptimize, unsigned char *jpegBuffer)
{
    unsigned char *jpeg = NULL;
    unsigned long size = 0;
    if (tjCompressFromYUV(h->tj, yuv, width, 1, height, TJSAMP_420, &jpeg, &size, quality, enableOptimize ? TJFLAG_PROGRESSIVE : 0) != 0 || size > I420_SIZE(width, height))
        size = 0;
    else
        memcpy(jpegBuffer, jpeg, size);
    tjFree(jpeg);
    return size;
}

void *fmjpeg_decoder_create(void) { return fmjpeg_create(); }
int fmjpeg_decoder_open(fmjpeg *h) { return h && (h->tj = tjInitDecompress()) ? 0 : -1; }
void fmjpeg_decoder_close(fmjpeg *h) { fmjpeg_close(h); }

/* Reads the header: the planar YUV size of the picture (in the JPEG's own subsampling), 0 on failure. */
size_t fmjpeg_decoder_getYUVSize(fmjpeg *h, const unsigned char *jpeg, int jpegSize)
{
    int subsamp, colorspace;
    if (tjDecompressHeader3(h->tj, jpeg, jpegSize, &h->width, &h->height, &subsamp, &colorspace) != 0) return 0;
    return tjBufSizeYUV2(h->width, 1, h->height, subsamp);
}

/* Returns the bytes written, or -1. */
int fmjpeg_decoder_decode(fmjpeg *h, const unsigned char *jpeg, int jpegSize, unsigned char *yuv, int yuvSize)
{
    size_t size = fmjpeg_decoder_getYUVSize(h, jpeg, jpegSize);
    if (size == 0 || size > (size_t)yuvSize || tjDecompressToYUV2(h->tj, jpeg, jpegSize, yuv, h->width, 1, h->height, 0) != 0) return -1;
    return (int)size;
}

int fmjpeg_decoder_getWidth(fmjpeg *h) { return h->width; }
int fmjpeg_decoder_getHeight(fmjpeg *h) { return h->height; }

/* Opus: PCM of 16-bit integers, or 32-bit floats when pcmBitDepth is 32, interleaved. */
typedef struct { OpusEncoder *enc; OpusDecoder *dec; int maxPacketSize; } fmopus;

void *fmopus_encoder_create(void) { return calloc(1, sizeof(fmopus)); }
int fmopus_encoder_open(fmopus *h, int fs, int channels, int mode, int maxPacketSize)
{
    int err;
    h->maxPacketSize = maxPacketSize;
    h->enc = opus_encoder_create(fs, channels, mode, &err);
    return err;
}
void fmopus_encoder_close(fmopus *h) { if (h) { if (h->enc) opus_encoder_destroy(h->enc); free(h); } }

/* Encodes one frame of frameSize samples a channel into data; returns the packet size or an error. */
int fmopus_encoder_encode(fmopus *h, const void *pcm, int pcmSize, unsigned char *data, int frameSize, int pcmBitDepth)
{
    return pcmBitDepth == 32 ? opus_encode_float(h->enc, pcm, frameSize, data, h->maxPacketSize)
                             : opus_encode(h->enc, pcm, frameSize, data, h->maxPacketSize);
}

void *fmopus_decoder_create(void) { return calloc(1, sizeof(fmopus)); }
int fmopus_decoder_open(fmopus *h, int fs, int channels)
{
    int err;
    h->dec = opus_decoder_create(fs, channels, &err);
    return err;
}
void fmopus_decoder_close(fmopus *h) { if (h) { if (h->dec) opus_decoder_destroy(h->dec); free(h); } }

/* Decodes one packet into at most frameSize samples a channel; returns the samples a channel or an error. */
int fmopus_decoder_decode(fmopus *h, const unsigned char *opus, int opusSize, void *pcm, int frameSize, int pcmBitDepth)
{
    return pcmBitDepth == 32 ? opus_decode_float(h->dec, opus, opusSize, pcm, frameSize, 0)
                             : opus_decode(h->dec, opus, opusSize, pcm, frameSize, 0);
}

/* VP8: one-pass real-time encoding without lag, so every frame gives its packet at once. */
typedef struct { vpx_codec_ctx_t ctx; vpx_codec_enc_cfg_t cfg; int open, cpuUsed, width, height; vpx_codec_pts_t pts; } fmvpx;

void fmvpx_free_memory(void *ptr) { free(ptr); }

/* The bitrate is in kbps; the pass count is not used, as two passes need the whole clip first. */
void *fmvpx_encoder_create(int width, int height, int fps, int bitrate, int maxKeyframeInterval, int motionEstimationLevel, int encodingPassCount, int threadCount)
{
    fmvpx *h = calloc(1, sizeof(fmvpx));
    if (!h || vpx_codec_enc_config_default(vpx_codec_vp8_cx(), &h->cfg, 0) != VPX_CODEC_OK) { free(h); return NULL; }
    h->cfg.g_w = width;
    h->cfg.g_h = height;
    h->cfg.g_timebase.num = 1;
    h->cfg.g_timebase.den = fps > 0 ? fps : 30;
    h->cfg.rc_target_bitrate = bitrate;
    h->cfg.kf_max_dist = maxKeyframeInterval;
    h->cfg.g_threads = threadCount;
    h->cfg.g_lag_in_frames = 0;
    h->cfg.g_pass = VPX_RC_ONE_PASS;
    h->cfg.rc_end_usage = VPX_CBR;
    h->cpuUsed = motionEstimationLevel;
    return h;
}

int fmvpx_encoder_open(fmvpx *h)
{
    if (!h || vpx_codec_enc_init(&h->ctx, vpx_codec_vp8_cx(), &h->cfg, 0) != VPX_CODEC_OK) return -1;
    h->open = 1;
    vpx_codec_control(&h->ctx, VP8E_SET_CPUUSED, h->cpuUsed);
    return 0;
}

void fmvpx_encoder_close(fmvpx *h) { if (h) { if (h->open) vpx_codec_destroy(&h->ctx); free(h); } }

/* Encodes one I420 frame into vp8Frame (which holds the frame's I420 size); returns the bytes written. */
size_t fmvpx_encoder_encode(fmvpx *h, unsigned char *yuv, int width, int height, unsigned char *vp8Frame)
{
    vpx_image_t img;
    const vpx_codec_cx_pkt_t *pkt;
    vpx_codec_iter_t iter = NULL;
    size_t size = 0;
    if (!vpx_img_wrap(&img, VPX_IMG_FMT_I420, width, height, 1, yuv) || vpx_codec_encode(&h->ctx, &img, h->pts++, 1, 0, VPX_DL_REALTIME) != VPX_CODEC_OK) return 0;
    while ((pkt = vpx_codec_get_cx_data(&h->ctx, &iter)))
        if (pkt->kind == VPX_CODEC_CX_FRAME_PKT && size + pkt->data.frame.sz <= I420_SIZE(width, height))
        {
            memcpy(vp8Frame + size, pkt->data.frame.buf, pkt->data.frame.sz);
            size += pkt->data.frame.sz;
        }
    return size;
}

void *fmvpx_decoder_create(int width, int height, int threadCount)
{
    fmvpx *h = calloc(1, sizeof(fmvpx));
    if (h) { h->width = width; h->height = height; h->cfg.g_threads = threadCount; }
    return h;
}

int fmvpx_decoder_open(fmvpx *h)
{
    vpx_codec_dec_cfg_t cfg = { 0 };
    if (!h) return -1;
    cfg.threads = h->cfg.g_threads; cfg.w = h->width; cfg.h = h->height;
    if (vpx_codec_dec_init(&h->ctx, vpx_codec_vp8_dx(), &cfg, 0) != VPX_CODEC_OK) return -1;
    h->open = 1;
    return 0;
}

void fmvpx_decoder_close(fmvpx *h) { fmvpx_encoder_close(h); }

/* Decodes a packet and writes the frame as unpadded I420; returns its size, 0 without a frame, -1 on failure. */
int fmvpx_decoder_decode(fmvpx *h, const unsigned char *data, int size, unsigned char *yuv, int yuvSize)
{
    vpx_codec_iter_t iter = NULL;
    vpx_image_t *img;
    unsigned char *out = yuv;
    if (vpx_codec_decode(&h->ctx, data, size, NULL, 0) != VPX_CODEC_OK) return -1;
    if (!(img = vpx_codec_get_frame(&h->ctx, &iter))) return 0;
    h->width = img->d_w;
    h->height = img->d_h;
    if (I420_SIZE(img->d_w, img->d_h) > (size_t)yuvSize) return -1;
    for (int plane = 0; plane < 3; plane++)
    {
        int w = plane ? (img->d_w + 1) / 2 : img->d_w, rows = plane ? (img->d_h + 1) / 2 : img->d_h;
        for (int y = 0; y < rows; y++, out += w) memcpy(out, img->planes[plane] + (size_t)y * img->stride[plane], w);
    }
    return (int)(out - yuv);
}

int fmvpx_decoder_getWidth(fmvpx *h) { return h->width; }
int fmvpx_decoder_getHeight(fmvpx *h) { return h->height; }

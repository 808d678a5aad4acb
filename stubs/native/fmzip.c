/* Stands in for EvnoTro's native gzip library libfmzip: the fmzip_gzip_* functions that FMZipCore
 * imports, writing and reading the gzip format (header 1f 8b 08, trailer CRC32 and ISIZE) with zlib. */
#include <stddef.h>
#include <zlib.h>

/* The most a gzip member of inputSize bytes can take: zlib's bound plus gzip's larger wrapper. */
size_t fmzip_gzip_compressBound(int inputSize) { return compressBound(inputSize) + 18; }

/* Compresses into compressedData (compressBound bytes); returns the gzip size, 0 on failure. */
size_t fmzip_gzip_compress(unsigned char *input, int inputSize, unsigned char *compressedData, int compressionLevel)
{
    z_stream zs = { 0 };
    size_t size = 0;
    if (deflateInit2(&zs, compressionLevel, Z_DEFLATED, 15 + 16, 8, Z_DEFAULT_STRATEGY) != Z_OK) return 0;
    zs.next_in = input; zs.avail_in = inputSize;
    zs.next_out = compressedData; zs.avail_out = fmzip_gzip_compressBound(inputSize);
    if (deflate(&zs, Z_FINISH) == Z_STREAM_END) size = zs.total_out;
    deflateEnd(&zs);
    return size;
}

/* Decompresses into outputData (outputSize bytes); returns the bytes written, 0 on failure. */
size_t fmzip_gzip_decompress(unsigned char *compressedData, int compressedSize, unsigned char *outputData, int outputSize)
{
    z_stream zs = { 0 };
    size_t size = 0;
    if (inflateInit2(&zs, 15 + 16) != Z_OK) return 0;
    zs.next_in = compressedData; zs.avail_in = compressedSize;
    zs.next_out = outputData; zs.avail_out = outputSize;
    if (inflate(&zs, Z_FINISH) == Z_STREAM_END) size = zs.total_out;
    inflateEnd(&zs);
    return size;
}

/* The trailer's ISIZE: the uncompressed size modulo 2^32, little-endian in the last four bytes. */
unsigned int fmzip_gzip_get_uncompressed_size(unsigned char *compressedData, int compressedSize)
{
    unsigned char *p = compressedData + compressedSize - 4;
    return compressedSize < 18 ? 0 : p[0] | p[1] << 8 | p[2] << 16 | (unsigned int)p[3] << 24;
}

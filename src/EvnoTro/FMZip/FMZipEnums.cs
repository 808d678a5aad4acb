/*
 * Enums for the compression wrapper: result codes, processing mode and compression level. The
 * first three results are implicitly 0 to 2, the remaining ones are explicit negatives, and the
 * default level is -1.
 */
namespace EvnoTro.FMZip
{
    public enum FMZipCompressionResult
    {
        Z_OK,
        Z_STREAM_END,
        Z_NEED_DICT,
        Z_ERRNO = (-1),
        Z_STREAM_ERROR = (-2),
        Z_DATA_ERROR = (-3),
        Z_MEM_ERROR = (-4),
        Z_BUF_ERROR = (-5),
        Z_VERSION_ERROR = (-6)
    }

    [System.Serializable]
    public enum FMZipProcessMode
    {
        None,
        LowLatency,
        HighPerformance,
    }

    public enum FMZipCompressionLevel {
        Z_NO_COMPRESSION = 0,
        Z_BEST_SPEED = 1,
        Z_BEST_COMPRESSION = 9,
        Z_DEFAULT_COMPRESSION = (-1)
    }
}

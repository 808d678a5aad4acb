/*
 * Option enums for media capture and encoding: the capture source, sync or async work, GPU
 * readback, preview, frame and audio formats, and codec tuning. Many members carry explicit values
 * that are their numeric meaning. Casting one to int therefore gives the setting directly, such as
 * a sample rate in hertz, a channel count, a thread count, a cubemap size or a frame length in
 * milliseconds.
 */
namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Member order fixes the int values, from RenderCam 0 to Desktop 3. FMYUVEncoder sends this
    /// int to its shader, and Desktop is the only mode that also sets the limited-range YUV flag.
    /// </summary>
    public enum FMMediaCaptureMode {
        RenderCam,
        MainCam,
        FullScreen,
        Desktop,
    }
    
    public enum FMMediaAsyncMode {
        Synchronous,
        Asynchronous,
    }
    public enum FMMediaAsyncGPUReadybackMode {
        Disabled,
        Enabled,
    }

    public enum FMMediaFramePreviewType {
        None,
        RawImage,
        MeshRenderer,
    }
    public enum FMMediaFramePreviewSource {
        RawFrame,
        Buffered,
    }

    public enum FMMediaFrameFormat {
        YUV420,
        MJPEG,
        FMMJPEG,
        FMVP8,
    }
    
    public enum FMMediaCompressionMode {
        OptimizeForLatency,
        OptimizeForSize,
    }

    public enum FMMediaThreadCount {
        Single = 1,
        Dual = 2,
        Quad = 4,
        Max = 8,
    }
    
    public enum FMMediaMotionEstimationLevel {
        MaxQuality = 0,
        HighQuality = 4,
        Balanced = 8,
        HighSpeed = 12,
        MaxSpeed = 16,
    }
    
    public enum FMMediaEncodingPassCount {
        SinglePass = 1,
        DoublePass = 2,
        TriplePass = 3,
    }
    
    public enum FMChromaSubsamplingOption {
        Subsampling420 = 2,
        Gray = 3,
    }
    
    public enum FMMediaCubemapSampleRate {
        VeryHigh = 4096,
        High = 2048,
        Medium = 1024,
        Low = 512,
        Minimum = 256,
    }
    
    public enum FMMediaAudioSampleRate {
        SampleRate8000Hz = 8000,
        SampleRate16000Hz = 16000,
        SampleRate24000Hz = 24000,
        SampleRate48000Hz = 48000,
    }
    
    public enum FMMediaAudioChannels {
        MonoChannel = 1,
        StereoChannel = 2,
    }
    
    public enum FMAudioReadMethod {
        OnAudioFilterRead,
        AudioListenerGetOutputData,
        DSPTimeGetOutputData,
    }
    
    public enum FMMediaAudioFrameDuration {
        /// <summary>
        /// Enum values must be integers, so the 2.5 ms frame is stored as 2 and casting it does not
        /// give its exact length.
        /// </summary>
        Frame2_5ms = 2,
        Frame5ms = 5,
        Frame10ms = 10,
        Frame20ms = 20,
        Frame40ms = 40,
        Frame60ms = 60,
    }
    
    public enum FMMediaAudioFormat {
        FMPCM16,
        PCM16,
        FMOPUS16,
        OPUS16,
    }
}

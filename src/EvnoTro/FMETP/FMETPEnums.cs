/*
 * Small option enums for the audio decoder source, the frame texture kind and microphone
 * selection. Two of them are marked serializable.
 */
namespace EvnoTro.FMETP
{
    public enum AudioDecoderSourceFormat
    {
        Auto,
        Manual,
    }

    [System.Serializable]
    public enum FMTextureType
    {
        Texture2D,
        RenderTexture,
        WebcamTexture
    }

    [System.Serializable]
    public enum MicDeviceMode
    {
        Default,
        TargetDevice
    }
}

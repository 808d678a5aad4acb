// Stands in for the native macOS audio-output switcher: there is no output device to switch
// here, so each call only logs a line.
using UnityEngine;

namespace AudioDeviceManager
{
    public static class AudioDeviceManagerWrapper
    {
        public static void Initialize()
        {
            Debug.Log("AudioDeviceManager: initialized");
        }

        public static void SetAudioOutputDeviceToBuiltInSpeakers()
        {
            Debug.Log("AudioDeviceManager: audio output set to the built-in speakers");
        }
    }
}

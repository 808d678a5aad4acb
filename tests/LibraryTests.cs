/*
 * Exercises the application's Firebase, Agora and UI components and the EvnoTro media,
 * compression, desktop-capture and networking calls in-process, calling them as the application
 * does. Each test begins with Env.Init and gets services from Env.Get. Env.Run returns the result
 * of an asynchronous call, and Env.Until waits until a condition holds. Unity objects are built
 * fresh, get their private fields through Builder.Set, and are destroyed in finally blocks. The
 * xUnit "loop" collection keeps these tests from running in parallel. Codec tests encode a
 * synthetic frame or tone, decode it back and compare the result within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Agora.Rtc;
using EvnoTro;
using EvnoTro.FMDesktop;
using EvnoTro.FMMedia;
using EvnoTro.FMNetwork;
using EvnoTro.FMZip;
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.AvatarCreator;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Utils;
using UnityEngine;
using UnityEngine.UI;
using Prirarix.Host;
using Xunit;
using Object = UnityEngine.Object;

namespace Prirarix.Tests
{
    /// <summary>
    /// Empty component that gives the coroutine tests a MonoBehaviour to call StartCoroutine on.
    /// </summary>
    public class Runner : MonoBehaviour { }

    /// <summary>The public calls and the EvnoTro library, called as their callers would.</summary>
    [Collection("loop")]
    public class LibraryTests
    {
        /// <summary>
        /// Target type for DownloadAndParseFileForUser; its public field names match the keys of
        /// the uploaded JSON, so parsing fills both.
        /// </summary>
        public class Prefs
        {
            public int volume;
            public string name;
        }

        [Fact]
        public void PerUserCloudFiles_UploadDownloadParse_AndDownloadUserData()
        {
            Env.Init();
            var storage = Env.Get<FirebaseStorageService>();
            var firestore = Env.Get<FirebaseFirestoreService>();
            // The JSON written below is 27 bytes. A 1024-byte limit admits it and a 10-byte limit
            // does not.
            string dir = H.TempDir(), file = Path.Combine(dir, "prefs.json");
            File.WriteAllText(file, "{\"volume\": 7, \"name\": \"pc\"}");

            Assert.True(Env.Run(storage.UploadFileForUser(file)).IsSuccess);
            // The upload lands under Release/UserFiles/<uid>/ in the storage folder under
            // Env.Fire, so the stored bytes are compared there directly.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Env.Fire, "storage/your-project-id.appspot.com/Release/UserFiles", Env.Uid, "prefs.json")));
            string down = H.TempDir();
            Assert.True(Env.Run(storage.DownloadFileForUser("prefs.json", down)).IsSuccess);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(down, "prefs.json")));
            // Asking for a name with no stored object reports failure through IsSuccess rather
            // than throwing.
            Assert.False(Env.Run(storage.DownloadFileForUser("missing.json", down)).IsSuccess);

            var parsed = Env.Run(storage.DownloadAndParseFileForUser<Prefs>("prefs.json", 1024, Encoding.UTF8));
            Assert.True(parsed.IsSuccess);
            Assert.Equal((7, "pc"), (parsed.Output.volume, parsed.Output.name));
            // With a 10-byte limit the 27-byte file is too big, so the result fails and Output is
            // null rather than a partly parsed object.
            var tooBig = Env.Run(storage.DownloadAndParseFileForUser<Prefs>("prefs.json", 10, Encoding.UTF8));
            Assert.False(tooBig.IsSuccess);
            Assert.Null(tooBig.Output);

            // Firestore user data is a named per-user field. Uploading writes "avatars" and
            // downloading reads it back typed. An unknown field fails with a message naming it.
            Assert.True(Env.Run(firestore.UploadUserData("avatars", "a,b")).IsSuccess);
            var field = Env.Run(firestore.DownloadUserData<string>("avatars"));
            Assert.True(field.IsSuccess);
            Assert.Equal("a,b", field.Output);
            var none = Env.Run(firestore.DownloadUserData<string>("noSuchField"));
            Assert.False(none.IsSuccess);
            Assert.Equal("Field 'noSuchField' does not exist.", none.Message);
        }

        [Fact]
        public void RoomNameAndOptionalPassword_Validation()
        {
            Env.Init();
            // A name passes when it is not in the taken list; on success the out error is the
            // empty string, not null.
            Assert.True(UserInputValidator.IsValidRoomName("Lab_1", new[] { "Taken" }, out string error));
            Assert.Equal("", error);
            Assert.False(UserInputValidator.IsValidRoomName("Taken", new[] { "Taken" }, out error));
            Assert.Equal("This room name is already taken. Please try a different name", error);
            // The password is optional: empty passes, but any entered value must still meet the
            // rules, so one containing a space is refused.
            Assert.True(UserInputValidator.IsValidPasswordOptional("", out error));
            Assert.False(UserInputValidator.IsValidPasswordOptional("with space", out error));
            Assert.StartsWith("Your password doesn't meet requirements", error);
        }

        [Fact]
        public void AgoraManager_InputDevices_BigScreenState_RemoteMuting()
        {
            Env.Init();
            // Both objects stay inactive while components are added, so Unity runs no Awake before
            // Builder.Set has filled the private config, Firebase and connection fields.
            // Activating and running one frame then lets start-up see them.
            var go = new GameObject("Agora");
            go.SetActive(false);
            var connection = new GameObject("Connection");
            connection.SetActive(false);
            var agora = Builder.Set(go.AddComponent<AgoraManager>(), "_agoraAppConfig", ScriptableObject.CreateInstance<AgoraAppConfig>(c => Builder.Set(c, "_appId", "app-id")),
                "_firebaseDatabaseService", new FirebaseDatabaseService(), "_firebaseFirestoreService", Env.Get<FirebaseFirestoreService>(),
                "_multiplayerConnection", connection.AddComponent<MultiplayerConnection>());
            try
            {
                go.SetActive(true);
                PlayerLoop.RunFrame();
                // The input list is expected to hold exactly the built-in microphone and the
                // PrirarixAudio device, in that order.
                Assert.Equal(new[] { "Built-in Microphone", "PrirarixAudio" }, agora.GetInputAudioDevices().Select(d => d.deviceName));

                var bigScreen = new List<bool>();
                agora.OnBigScreenStateChangeCalledEvent += bigScreen.Add;
                // The event fires only when the state changes: true, true, false gives two events,
                // true and then false.
                agora.SetIsOnBigScreenState(true);
                agora.SetIsOnBigScreenState(true);
                agora.SetIsOnBigScreenState(false);
                Assert.Equal(new[] { true, false }, bigScreen);
                Assert.False(agora.IsOnBigScreen);

                Assert.True(agora.Connect("Channel").Ok);
                // Muting is tried only after the engine reports the connected state.
                Env.Until(() => agora.ConnectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED);
                // Expected muted set afterwards: all remote video, all remote audio, and video of
                // uid 5. Muting then unmuting audio of uid 6 leaves no entry, and muting uid 0
                // adds none.
                agora.MuteAllRemoteVideoStreams(true);
                agora.MuteAllRemoteAudioStreams(true);
                agora.MuteRemoteVideoStream(5, true);
                agora.MuteRemoteAudioStream(6, true);
                agora.MuteRemoteAudioStream(6, false);
                agora.MuteRemoteVideoStream(0, true);
                // The engine is a private field, read by reflection to inspect which remote
                // streams it was told to mute.
                var engine = (RtcEngine)typeof(AgoraManager).GetField("_agoraEngine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(agora);
                Assert.True(engine.MutedRemoteStreams.SetEquals(new[] { "video", "audio", "video 5" }), string.Join(",", engine.MutedRemoteStreams));
                Assert.True(agora.IsConnectedOrConnecting);
                // Disconnect clears IsConnectedOrConnecting at once, without a frame in between.
                agora.Disconnect();
                Assert.False(agora.IsConnectedOrConnecting);
            }
            finally
            {
                // Destroyed even when an assertion fails, so no live AgoraManager stays in the
                // scene for later tests.
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(connection);
            }
        }

        /// <summary>
        /// Creates a uGUI object with a RectTransform, which layout needs, plus each given
        /// component type in order.
        /// </summary>
        private static GameObject Ui(string name, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        [Fact]
        public void AssetButton_ColourIconSelectionAndClick()
        {
            Env.Init();
            var go = Ui("AssetButton", typeof(Button), typeof(AssetButton));
            GameObject icon = Ui("Icon", typeof(RawImage)), selected = Ui("Selected"), loading = Ui("Loading");
            ((RectTransform)icon.transform).sizeDelta = new Vector2(64, 32);
            // The icon starts disabled at 64x32, so the test can see SetIcon enable it and leave
            // its size unchanged.
            icon.GetComponent<RawImage>().enabled = false;
            selected.SetActive(false);
            var button = Builder.Set(go.GetComponent<AssetButton>(), "icon", icon.GetComponent<RawImage>(), "selected", selected, "button", go.GetComponent<Button>(),
                "mask", Ui("Mask", typeof(Mask), typeof(UnityEngine.UI.Image)), "loading", loading);
            try
            {
                // #336699 has channels 0x33, 0x66 and 0x99, that is 51, 102 and 153 out of 255,
                // giving 0.2, 0.4 and 0.6 with alpha 1. Values are rounded to three places before
                // comparing.
                button.SetColor("#336699");
                Color c = icon.GetComponent<RawImage>().color;
                Assert.Equal(new[] { 0.2f, 0.4f, 0.6f, 1f }, new[] { c.r, c.g, c.b, c.a }.Select(v => (float)Math.Round(v, 3)));
                var texture = new Texture2D(8, 8);
                // Setting a texture shows it, enables the image, hides the loading object and
                // keeps the icon's RectTransform size.
                button.SetIcon(texture);
                Assert.Same(texture, icon.GetComponent<RawImage>().texture);
                Assert.True(icon.GetComponent<RawImage>().enabled);
                Assert.False(loading.activeSelf);
                Assert.Equal(new Vector2(64, 32), ((RectTransform)icon.transform).sizeDelta);
                button.SetSelect(true);
                Assert.True(selected.activeSelf);
                button.SetSelect(false);
                Assert.False(selected.activeSelf);
                int clicks = 0;
                // AddListener ties the callback to the Button's onClick, so invoking onClick
                // directly counts one click.
                button.AddListener(() => clicks++);
                go.GetComponent<Button>().onClick.Invoke();
                Assert.Equal(1, clicks);
            }
            finally
            {
                foreach (var o in new[] { go, icon, selected, loading }) Object.DestroyImmediate(o);
            }
        }

        [Fact]
        public void AvatarCollectionConfig_LookUps()
        {
            Env.Init();
            // Env.Avatars builds a collection config holding one avatar per given key, in the
            // given order.
            var config = Env.Avatars("a", "b", "c");
            Assert.Equal(3, config.AvatarConfigsCount);
            Assert.True(config.TryGetAvatarConfig("b", out AvatarConfig found));
            Assert.Equal("b", found.Key);
            Assert.True(config.TryGetAvatarConfig("zz", out found));
            Assert.Null(found);
            Assert.True(config.TryGetAvatarConfigs(out AvatarConfig[] all));
            Assert.Equal(new[] { "a", "b", "c" }, all.Select(x => x.Key));
            // Overwriting an element of the returned array does not change the config: the next
            // call still yields avatar "a", so each caller gets its own array.
            all[0] = null;
            config.TryGetAvatarConfigs(out all);
            Assert.Equal("a", all[0].Key);
            var drawn = new HashSet<string>();
            // Ninety random draws from three keys are expected to reach every key at least once.
            for (int i = 0; i < 90; i++)
            {
                Assert.True(config.TryGetRandomAvatarConfig(out AvatarConfig random));
                drawn.Add(random.Key);
            }
            Assert.Equal(new[] { "a", "b", "c" }, drawn.OrderBy(x => x));
            // An empty collection and one holding only a blank key both return false and leave
            // found null.
            Assert.False(Env.Avatars().TryGetRandomAvatarConfig(out found));
            Assert.False(Env.Avatars(" ").TryGetRandomAvatarConfig(out found));
            Assert.Null(found);
        }

        /// <summary>A planar YUV 4:2:0 frame: a horizontal gradient, grey chroma.</summary>
        public static byte[] Yuv(int w, int h)
        {
            // Size is w*h luma bytes plus two quarter-size chroma planes; for 64x48 that is 3072 +
            // 1536 = 4608 bytes.
            var yuv = new byte[w * h * 3 / 2];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                yuv[y * w + x] = (byte)(16 + x * 200 / w);
            // Every chroma byte is 128, the neutral value, so the frame carries no colour.
            for (int i = w * h; i < yuv.Length; i++) yuv[i] = 128;
            return yuv;
        }

        /// <summary>
        /// Mean absolute difference over the first count bytes; with count = w*h that is the luma
        /// plane only.
        /// </summary>
        private static double LumaError(byte[] a, byte[] b, int count) => Enumerable.Range(0, count).Average(i => Math.Abs(a[i] - b[i]));

        [Fact]
        public void Jpeg_Yuv420FrameToJpegAndBack()
        {
            Env.Init();
            const int w = 64, h = 48;
            byte[] yuv = Yuv(w, h), jpeg = null;
            FMFrameData frame = null;
            var encoder = FMJPEGCore.CreateEncoder();
            var decoder = FMJPEGCore.CreateDecoder();
            // Codecs deliver their output through the callback passed to Open; here the encoder's
            // callback sets jpeg.
            Assert.True(encoder.Open(b => jpeg = b, 1));
            Assert.True(decoder.Open(f => frame = f, 1));
            // Quality 95 is expected to keep decoded luma within an average of 3 levels of the
            // source.
            encoder.Encode(yuv, w, h, 95, FMMediaCompressionMode.OptimizeForSize, false);
            // JPEG data starts with the FF D8 start-of-image marker and ends with the FF D9
            // end-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpeg.Skip(jpeg.Length - 2));
            decoder.Decode(jpeg, true);
            // Decoding completes asynchronously, so the test waits until the callback has set
            // frame.
            Env.Until(() => frame != null);
            Assert.Equal((w, h, w * h * 3 / 2), (frame.Width, frame.Height, frame.YUVPtrLength));
            // The decoded YUV is copied out of its pointer and only the luma plane is compared.
            Assert.InRange(LumaError(yuv, FMCoreTools.ConvertToByteArray(frame.YUVPtr, frame.YUVPtrLength), w * h), 0, 3);
            // The frame holds unmanaged YUV memory and is disposed together with both codecs.
            frame.Dispose();
            encoder.Dispose();
            decoder.Dispose();
        }

        [Fact]
        public void Opus_PcmToOpusAndBack()
        {
            Env.Init();
            // At 16 kHz, 320 samples are 20 ms. Five frames make 100 ms, which is 1600 samples or
            // 3200 bytes of 16-bit mono PCM.
            const int rate = 16000, frameSize = 320, frames = 5;
            var pcm = new byte[frameSize * frames * 2];
            for (int i = 0; i < frameSize * frames; i++)
                BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate))).CopyTo(pcm, i * 2);
            byte[] bundle = null, decoded = null;
            var encoder = FMOPUSCore.CreateEncoder();
            var decoder = FMOPUSCore.CreateDecoder();
            Assert.True(encoder.Open(rate, 1, FMOPUSCore.StreamMode.Audio, FMOPUSCore.GetMaxPacketSize(), b => bundle = b, 1));
            Assert.True(decoder.Open(rate, 1, b => decoded = b, 1));
            // All five encoded packets come back in one bundle, which DecodeMultipleByteArrays
            // splits into five again.
            encoder.Encode(pcm, frames, 16, true, false);
            Assert.Equal(frames, FMOPUSCore.DecodeMultipleByteArrays(bundle).Count);
            // Must be under a quarter of 3200 bytes, so fewer than 800.
            Assert.True(bundle.Length < pcm.Length / 4, "not compressed: " + bundle.Length);
            decoder.Decode(bundle, frameSize, 16, true, false);
            Assert.Equal(pcm.Length, decoded.Length);
            // The tail is frames 2 to 4: samples 640 to 1599, which is 960 samples or 60 ms.
            var tail = Enumerable.Range(frameSize * 2, frameSize * 3).Select(i => (double)BitConverter.ToInt16(decoded, i * 2)).ToArray();
            double rms = Math.Sqrt(tail.Average(s => s * s));
            // A sine's RMS is its peak over sqrt(2), about 5657 for a peak of 8000. The ±30% band
            // allows roughly 3960 to 7354.
            Assert.InRange(rms, 8000 / Math.Sqrt(2) * 0.7, 8000 / Math.Sqrt(2) * 1.3);
            int crossings = Enumerable.Range(1, tail.Length - 1).Count(i => tail[i - 1] < 0 != tail[i] < 0);
            // A 440 Hz tone crosses zero twice per cycle, so 60 ms gives about 52.8 crossings; ±6
            // allows 46.8 to 58.8.
            Assert.InRange(crossings, 2 * 440 * 0.06 - 6, 2 * 440 * 0.06 + 6);
            encoder.Dispose();
            decoder.Dispose();
        }

        [Fact]
        public void Vp8_YuvFrameToVp8AndBack()
        {
            Env.Init();
            const int w = 64, h = 48;
            byte[] yuv = Yuv(w, h), vp8 = null;
            FMFrameData frame = null;
            var encoder = FMVPXCore.CreateFMVP8Encoder();
            var decoder = FMVPXCore.CreateFMVP8Decoder();
            Assert.True(encoder.Open(w, h, 30, 2000000, 30, (int)FMMediaMotionEstimationLevel.Balanced, 1, 1, b => vp8 = b, 1));
            Assert.True(decoder.Open(w, h, 1, f => frame = f, 1));
            encoder.Encode(yuv, false);
            // The first encoded frame must be a keyframe whose header carries the source 64x48
            // size.
            Assert.True(FMVPXCore.IsVp8Keyframe(vp8, out int kw, out int kh));
            Assert.Equal((w, h), (kw, kh));
            decoder.Decode(vp8, false);
            Env.Until(() => frame != null);
            Assert.Equal((w, h, w * h * 3 / 2), (frame.Width, frame.Height, frame.YUVPtrLength));
            // VP8 is allowed an average luma error of 4, one more than JPEG.
            Assert.InRange(LumaError(yuv, FMCoreTools.ConvertToByteArray(frame.YUVPtr, frame.YUVPtrLength), w * h), 0, 4);
            frame.Dispose();
            encoder.Dispose();
            decoder.Dispose();
        }

        [Fact]
        public void GZip_PlainAsyncAndCoroutine()
        {
            Env.Init();
            // Eight hundred "frame N;" entries make highly repetitive text that compresses well.
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 800).Select(i => "frame " + i + ";")));
            byte[] zipped = data.FMZipBytes(FMZipCompressionLevel.Z_BEST_COMPRESSION);
            // The output is standard gzip (magic 1F 8B, method 08 deflate), so
            // System.IO.Compression can read it back unchanged.
            Assert.Equal(new byte[] { 0x1f, 0x8b, 0x08 }, zipped.Take(3));
            // Best compression must bring the repetitive text under a third of its size.
            Assert.True(zipped.Length < data.Length / 3);
            using (var gz = new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress))
            using (var plain = new MemoryStream())
            {
                gz.CopyTo(plain);
                Assert.Equal(data, plain.ToArray());
            }
            Assert.Equal(data, zipped.FMUnzipBytes());

            // The async variants, with the fastest level and HighPerformance mode, must round-trip
            // as well.
            byte[] asyncZipped = Env.Run(FMZipHelper.FMZippedByteAsync(data, FMZipCompressionLevel.Z_BEST_SPEED, FMZipProcessMode.HighPerformance, CancellationToken.None));
            Assert.Equal(data, Env.Run(FMZipHelper.FMUnzippedByteAsync(asyncZipped, CancellationToken.None, FMZipProcessMode.HighPerformance)));

            var runner = new GameObject("Zip").AddComponent<Runner>();
            byte[] corZipped = null, corUnzipped = null;
            // Coroutine variants run on the Runner. RunCOR passes the final result to the
            // callback, and the test waits for each result before starting the next.
            runner.StartCoroutine(FMZipHelper.RunCOR<byte[]>(FMZipHelper.FMZippedByteCOR(data, FMZipCompressionLevel.Z_DEFAULT_COMPRESSION, FMZipProcessMode.HighPerformance), r => corZipped = r));
            Env.Until(() => corZipped != null);
            // Data zipped in HighPerformance mode is unzipped in LowLatency mode, so the two modes
            // read each other's output.
            runner.StartCoroutine(FMZipHelper.RunCOR<byte[]>(FMZipHelper.FMUnzippedByteCOR(corZipped, FMZipProcessMode.LowLatency), r => corUnzipped = r));
            Env.Until(() => corUnzipped != null);
            Assert.Equal(data, corUnzipped);
            Object.DestroyImmediate(runner.gameObject);
        }

        [Fact]
        public void DesktopCapture_MonitorFramesAndCursorAsTextures()
        {
            Env.Init();
            // The manager starts capturing on its own once added; the test waits until two
            // monitors are known.
            var manager = new GameObject("Desktop").AddComponent<FMDesktopManager>();
            try
            {
                Env.Until(() => manager.MonitorCount == 2 && manager.FMMonitors?.Length == 2);
                // Fetches a monitor's next new frame. It notes the ready texture, then keeps
                // requesting updates until a different texture object is ready. It checks for
                // 320x200 BGRA32 and returns the raw bytes.
                Func<int, byte[]> next = index =>
                {
                    Texture2D before = manager.FMMonitors[index].IsFrameTextureReady() ? manager.FMMonitors[index].GetTextureFrameReady() : null;
                    Env.Until(() =>
                    {
                        manager.FMMonitors[index].RequestUpdate();
                        return manager.FMMonitors[index].IsFrameTextureReady() && manager.FMMonitors[index].GetTextureFrameReady() != before;
                    });
                    Texture2D t = manager.FMMonitors[index].GetTextureFrameReady();
                    Assert.Equal((320, 200, TextureFormat.BGRA32), (t.width, t.height, t.format));
                    return t.GetRawTextureData();
                };
                byte[] first = next(1), second = next(1);
                Assert.Equal(320 * 200 * 4, first.Length);
                // More than 8 distinct byte values rule out a blank frame.
                Assert.True(first.Distinct().Count() > 8, "a blank frame");
                // Two consecutive frames differ, so capture keeps producing new images rather than
                // repeating one.
                Assert.NotEqual(first, second);
                next(0);
                // Monitor 1 starts at x = 320, just right of the 320-pixel-wide monitor 0.
                Assert.Equal(320, manager.FMMonitors[1].MonitorOffsetX);
                Env.Until(() => manager.GetCursorTextureReady());
                Texture2D cursor = manager.GetTextureCursorReady();
                Assert.True(cursor.width > 1 && cursor.height > 1);
                // The cursor texture also holds 4 bytes per pixel.
                Assert.Equal(cursor.width * cursor.height * 4, cursor.GetRawTextureData().Length);
                Assert.True(manager.IsCapturing());

                // A second manager leaves the instance to the first and, destroyed during its start delay, never captures.
                var another = new GameObject("Another").AddComponent<FMDesktopManager>();
                Assert.Same(manager, FMDesktopManager.instance);
                Env.Frames(0.5);
                Assert.False(another.IsCapturing());
            }
            finally
            {
                Object.DestroyImmediate(manager.gameObject);
            }
        }

        [Fact]
        public void YuvConversion_EncoderAndDecoder()
        {
            Env.Init();
            const int w = 64, h = 48;
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Pixel bytes count 0, 1, 2 and so on, wrapping at 256, to give a varied RGBA image.
            texture.LoadRawTextureData(Enumerable.Range(0, w * h * 4).Select(i => (byte)i).ToArray());
            texture.Apply();
            var encoder = new FMYUVCore.FMYUVEncoder();
            encoder.SetFMMediaCaptureMode(FMMediaCaptureMode.Desktop);
            byte[] now = null, later = null;
            // With the async flag true the result arrives through the callback later, so the test
            // waits. I420 for 64x48 is w*h*3/2 = 4608 bytes.
            encoder.Encode(texture, w, h, FMYUVCore.FMYUVMode.I420, FMYUVCore.FMCOLORMode.RGB, true, b => later = b?.ToArray());
            Env.Until(() => later != null);
            Assert.Equal(w * h * 3 / 2, later.Length);
            // With the flag false the callback has already run when Encode returns, so now is
            // checked at once.
            encoder.Encode(texture, w, h, FMYUVCore.FMYUVMode.I420, FMYUVCore.FMCOLORMode.RGB, false, b => now = b?.ToArray());
            Assert.Equal(w * h * 3 / 2, now.Length);

            var decoder = new FMYUVCore.FMYUVDecoder();
            RenderTexture rgb = null;
            var frame = new FMFrameData { Width = w, Height = h, YUVPtr = FMCoreTools.ConvertToIntPtr(Yuv(w, h)), YUVPtrLength = w * h * 3 / 2 };
            // Decoding yields an RGB RenderTexture of the frame's size and releases the frame's
            // buffer, leaving YUVPtr zero.
            decoder.Decode(frame, FMYUVCore.FMYUVMode.I420, rt => rgb = rt, true);
            Assert.Equal((w, h), (rgb.width, rgb.height));
            Assert.Equal(IntPtr.Zero, frame.YUVPtr);
            encoder.Dispose();
        }

        [Fact]
        public void Helpers_PadSizeByteJoiningPacketsAndFunctions()
        {
            Env.Init();
            var size = new Vector2(1366, 770);
            // Each side rounds down to a multiple of 8: 1366 becomes 1360 and 770 becomes 768.
            FMMediaCore.MatchPadSize(ref size, 8);
            Assert.Equal(new Vector2(1360, 768), size);
            // 44100 Hz maps to the 48000 Hz setting.
            Assert.Equal(FMMediaAudioSampleRate.SampleRate48000Hz, FMMediaCore.GetClosestFMMediaAudioSampleRate(44100));
            Assert.InRange(FMMediaCore.GetVP8TargetBitrate(640, 480, 30, 0.5f), 842194, 842195);
            Assert.Equal(new byte[] { 1, 2, 3 }, FMNetworkCore.CombineByteArrays(new byte[] { 1 }, new byte[] { 2, 3 }));
            var queue = new System.Collections.Concurrent.ConcurrentQueue<FMPacket>();
            // The queue is passed by ref and receives one packet carrying the given bytes, IP,
            // send type and reliability flag.
            FMNetworkCore.EnqueuePacaket(new byte[] { 9 }, "127.0.0.1", FMSendType.All, true, ref queue);
            Assert.True(queue.TryDequeue(out FMPacket packet));
            Assert.Equal((9, "127.0.0.1", FMSendType.All, true), (packet.SendByte[0], packet.TargetIP, packet.SendType, packet.Reliable));
            // A tick count of 1150 taken after 1000 gives a delta of 150.
            Assert.Equal(150, FMNetworkCore.EnvironmentTickCountDelta(1150, 1000));
            var function = new FMNetworkFunction("Move", new object[] { 1.5, null, "x" });
            Assert.Equal("Move", function.FunctionName);
            // Arguments become strings: 1.5 becomes "1.5" and null becomes "". With no arguments,
            // Variables is empty.
            Assert.Equal(new[] { "1.5", "", "x" }, function.Variables);
            Assert.Empty(new FMNetworkFunction("Ping").Variables);
        }
    }
}

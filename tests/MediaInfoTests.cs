/*
 * Builds synthetic MP3 byte arrays in memory and checks what MediaInfo parses from them, through
 * both the byte-array constructor and a temporary file. Frames lays down repeated frame headers,
 * XingFrames stamps an Xing or Info block and a LAME string into the first frame, and Tagged wraps
 * an Info frame and audio in ID3v2, APE and TAG blocks. Expected durations come from frame count
 * times samples per frame over the sampling rate, or from a byte span times 8 over the bit rate.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ID3.Tests
{
    public class MediaInfoTests
    {
        // MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, joint stereo: 417-byte frames of 1152 samples.
        private static readonly byte[] Joint = { 0xFF, 0xFB, 0x90, 0x64 };

        // The same with the padding bit set: 418-byte frames.
        private static readonly byte[] Padded = { 0xFF, 0xFB, 0x92, 0x64 };

        /// <summary>
        /// The result is all zeros except the header copied at the start of each frame, so the
        /// header must not be longer than length. For example, Frames(5, 418, Padded) gives 2090
        /// bytes with headers at 0, 418, 836, 1254 and 1672.
        /// </summary>
        private static byte[] Frames(int count, int length, byte[] header)
        {
            byte[] data = new byte[count * length];
            for (int i = 0; i < data.Length; i += length)
            {
                header.CopyTo(data, i);
            }
            return data;
        }

        /// <summary>
        /// Writes raw ASCII bytes with no terminator or length prefix, overwriting what is there.
        /// </summary>
        private static void Put(byte[] data, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text).CopyTo(data, offset);
        }

        /// <summary>
        /// On a little-endian host, reversing the bytes gives big-endian order, so 300 becomes 00
        /// 00 01 2C.
        /// </summary>
        private static void PutBigEndian(byte[] data, int offset, int value)
        {
            BitConverter.GetBytes(value).Reverse().ToArray().CopyTo(data, offset);
        }

        // A first frame carrying tag ("Xing" or "Info") at offset with flags 1, the frame count
        // and a LAME tag 120 bytes on, followed by count - 1 plain frames.
        private static byte[] XingFrames(int count, int length, byte[] header, int offset, string tag, int frames)
        {
            byte[] data = Frames(count, length, header);
            Put(data, offset, tag);
            // Flags value 1 declares only the frame-count field, which is why the count sits
            // straight after it at offset + 8.
            PutBigEndian(data, offset + 4, 1);
            PutBigEndian(data, offset + 8, frames);
            Put(data, offset + 120, "LAME3.100");
            return data;
        }

        // A 30-byte ID3v2 tag, an Info frame counting 20 frames, the 20 audio frames, a 100-byte
        // APE tag and a 128-byte TAG block.
        private static byte[] Tagged(out byte[] audio)
        {
            byte[] id3 = new byte[30];
            Put(id3, 0, "ID3");
            id3[3] = 3;
            // The size byte 20 plus the 10-byte ID3v2 header gives the 30-byte tag.
            id3[9] = 20;
            audio = Frames(20, 417, Joint);
            byte[] ape = new byte[100];
            Put(ape, 0, "APETAGEX");
            Put(ape, 68, "APETAGEX");
            // The size 68 is stored in both header and footer at offset 12, and together with the
            // 32-byte header it spans the 100-byte APE tag.
            ape[12] = 68;
            ape[80] = 68;
            byte[] tag = new byte[128];
            Put(tag, 0, "TAG");
            // The total is 30 + 417 + 8340 + 100 + 128 = 9015 bytes.
            return id3.Concat(XingFrames(1, 417, Joint, 36, "Info", 20)).Concat(audio).Concat(ape).Concat(tag).ToArray();
        }

        private static MediaInfo FromFile(byte[] data, bool loadPlayTime)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, data);
                // The file is deleted before the caller reads any property, so every asserted
                // value must already have been read by the constructor.
                return new MediaInfo(path, loadPlayTime);
            }
            finally
            {
                // Runs even if the constructor throws, so no temporary file is left behind.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Produces the same Base64 MD5 form as Hash and DNA, over only the first count bytes.
        /// </summary>
        private static string Md5(byte[] data, int count)
        {
            return Convert.ToBase64String(MD5.HashData(data.AsSpan(0, count)));
        }

        [Fact]
        public void FileReadsFrameFormat()
        {
            MediaInfo info = FromFile(Frames(5, 418, Padded), true);

            Assert.Equal("MPEG-1", info.MpegVersion);
            Assert.Equal("Layer 3", info.LayerVersion);
            Assert.Equal(128000, info.BitRate);
            Assert.Equal(44100, info.Sampling);
            Assert.Equal(1, info.Padding);
            Assert.Equal(("不合法", "原版", 418L), (info.CopyRight, info.Original, info.FrameLength));

            // Uses the byte-array constructor with a different fourth header byte, and expects the
            // other strings for the two flags.
            MediaInfo copyrighted = new MediaInfo(Frames(5, 417, new byte[] { 0xFF, 0xFB, 0x90, 0x48 }));
            Assert.Equal(("合法", "非原版", 417L), (copyrighted.CopyRight, copyrighted.Original, copyrighted.FrameLength));

            // MPEG-2 Layer II, 64 kbit/s, 24 kHz: 1152 samples, so 384-byte frames.
            Assert.Equal(384, new MediaInfo(Frames(5, 384, new byte[] { 0xFF, 0xF5, 0x84, 0xC4 })).FrameLength);
        }

        [Fact]
        public void PlayTimeFollowsFramesXingVbriOrByteSpan()
        {
            // Ten frames give 11520 samples, about 0.2612 s.
            Assert.Equal(10 * 1152 / 44100.0, new MediaInfo(Frames(10, 417, Joint)).Duration, 6);
            // The Xing count of 300 wins over the 10 frames actually present.
            Assert.Equal(300 * 1152 / 44100.0, new MediaInfo(XingFrames(10, 417, Joint, 36, "Xing", 300)).Duration, 6);

            byte[] vbri = Frames(10, 417, Joint);
            Put(vbri, 4, "VBRI");
            PutBigEndian(vbri, 18, 100);
            Assert.Equal(100 * 1152 / 44100.0, new MediaInfo(vbri).Duration, 6);

            // The 100 zero bytes break the frame chain, so the expected duration is the byte span:
            // (8440 - 1) * 8 / 128000 ≈ 0.52744 s.
            byte[] broken = Frames(10, 417, Joint).Concat(new byte[100]).Concat(Frames(10, 417, Joint)).ToArray();
            Assert.Equal((broken.Length - 1) * 8 / 128000.0, new MediaInfo(broken).Duration, 4);

            // Marks after each FF FD and at the scan end (12) are 4 apart; a final FF is not read past.
            byte[] spacing = new byte[14];
            spacing[3] = spacing[7] = spacing[13] = 0xFF;
            spacing[4] = spacing[8] = 0xFD;
            // This instance exists only to call IsConstantFrameSpacing.
            MediaInfo preset = new MediaInfo(0, 0, 0);
            Assert.True(preset.IsConstantFrameSpacing(spacing));
            spacing[7] = 0;
            // Moving the second FF FD pair one byte later makes the gaps unequal.
            spacing[8] = 0xFF;
            spacing[9] = 0xFD;
            Assert.False(preset.IsConstantFrameSpacing(spacing));

            // When play time isn't loaded, Duration, BitRate and Sampling stay 0.
            MediaInfo unloaded = FromFile(Frames(10, 417, Joint), false);
            Assert.Equal(0, unloaded.Duration);
            Assert.Equal(0, unloaded.BitRate);
            Assert.Equal(0, unloaded.Sampling);
        }

        [Fact]
        public void AudioBoundsSkipTagsAndInfoFrame()
        {
            byte[] audio;
            byte[] buffer = Tagged(out audio);
            MediaInfo info = new MediaInfo(buffer);

            Assert.Equal(30, info.Head);
            Assert.Equal(30 + 417, info.Mp3Begin);
            // Tail is 8786, the last audio byte before the APE tag.
            Assert.Equal(30 + 417 + audio.Length - 1, info.Tail);
            // DNA matches that of the bare audio, so the tags and the Info frame are left out of
            // it.
            Assert.Equal(new MediaInfo(audio).DNA, info.DNA);
            // Hash, by contrast, covers the whole buffer, tags included.
            Assert.Equal(Md5(buffer, buffer.Length), info.Hash);
            // The Info frame's count of 20 sets the duration.
            Assert.Equal(20 * 1152 / 44100.0, info.Duration, 6);

            MediaInfo file = FromFile(buffer, true);
            Assert.Equal((info.Head, info.Mp3Begin, info.Tail, info.DNA, info.Hash, info.Duration), (file.Head, file.Mp3Begin, file.Tail, file.DNA, file.Hash, file.Duration));

            // A 4618-byte ID3v2 tag (size 00 00 24 00, 4608 bytes of padding) before 20 padded frames.
            byte[] id3 = new byte[4618];
            Put(id3, 0, "ID3");
            id3[8] = 36;
            MediaInfo padded = new MediaInfo(id3.Concat(Frames(20, 418, Padded)).ToArray());
            // With no Info frame, the audio starts right after the 4618-byte tag.
            Assert.Equal(4618, padded.Mp3Begin);
            Assert.Equal(20 * 1152 / 44100.0, padded.Duration, 6);

            // The same 100-byte APE tag in front of the audio.
            byte[] leading = buffer.Skip(buffer.Length - 228).Take(100).Concat(audio).ToArray();
            MediaInfo ape = new MediaInfo(leading);
            Assert.Equal((100, new MediaInfo(audio).DNA), (ape.Mp3Begin, ape.DNA));
        }

        [Fact]
        public void HashesCoverOnlyTheCountedAudio()
        {
            byte[] audio;
            byte[] buffer = Tagged(out audio);
            MediaInfo info = new MediaInfo(buffer);

            // A byte count past the audio is capped, giving the DNA.
            Assert.Equal(info.DNA, info.GetHashByByteCount(buffer, 100000));
            // Two frames means the first 834 audio bytes, counted after the Info frame.
            Assert.Equal(Md5(audio, 2 * 417), info.GetHashByFrameCount(buffer, 2));
            // A frame count past the end is capped, the same as with a byte count.
            Assert.Equal(info.DNA, info.GetHashByFrameCount(buffer, 1000));
            Assert.Equal(info.DNA, new MediaInfo(audio).GetHashByFrameCount(audio, 1000));
        }

        [Fact]
        public void ReadsLameTagXingFramesAndApeLength()
        {
            byte[] audio;
            byte[] buffer = Tagged(out audio);
            MediaInfo info = new MediaInfo(buffer);

            // The expected value is the first 8 characters of the written "LAME3.100".
            Assert.Equal("LAME3.10", info.LameTag);
            Assert.Equal(20, info.GetXingFrames(buffer, info.XingHead));
            Assert.Equal(100, info.GetAPELength(buffer));
        }

        [Fact]
        public void DurationByBitRateIsNotCutToWholeSteps()
        {
            byte[] audio;
            byte[] buffer = Tagged(out audio);

            // (9015 - 228) * 8 / 128000 = 0.5491875 s, checked to 9 places. The ID3v2 tag and the
            // Info frame stay in the span, while the TAG and APE blocks are taken out.
            Assert.Equal((buffer.Length - 128 - 100) * 8 / 128000.0, new MediaInfo(buffer).GetDurationByBitRate(buffer, 0), 9);
        }

        [Fact]
        public void PresetCarriesDurationBitRateAndSampling()
        {
            MediaInfo info = new MediaInfo(12.5, 128000, 44100);

            // The preset constructor sets the three values and leaves MpegVersion empty.
            Assert.Equal((12.5, 128000, 44100, string.Empty), (info.Duration, info.BitRate, info.Sampling, info.MpegVersion));
        }

        [Fact]
        public void MissingFileLeavesEmptyDefaults()
        {
            // A fresh GUID name makes sure the file doesn't exist.
            MediaInfo info = new MediaInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp3"));

            Assert.Equal((-1, string.Empty, string.Empty), (info.Head, info.DNA, info.Hash));
        }

        [Fact]
        public void ChannelModeAndMpeg2MonoInfoFrame()
        {
            // These two headers differ only in the last byte, and each expects its own
            // channel-mode string.
            Assert.Equal("立体声", new MediaInfo(Frames(5, 417, new byte[] { 0xFF, 0xFB, 0x90, 0x04 })).SoundTrack);
            Assert.Equal("单声道", new MediaInfo(Frames(5, 417, new byte[] { 0xFF, 0xFB, 0x90, 0xC4 })).SoundTrack);

            // An MPEG-2 mono Info block sits at offset 13 in 208-byte frames. Mp3Begin skips that
            // first frame, and the duration is 50 * 576 / 22050 ≈ 1.3061 s.
            MediaInfo info = new MediaInfo(XingFrames(5, 208, new byte[] { 0xFF, 0xF3, 0x80, 0xC4 }, 13, "Info", 50));
            Assert.Equal(13, info.XingHead);
            Assert.Equal("LAME3.10", info.LameTag);
            Assert.Equal(208, info.Mp3Begin);
            Assert.Equal(50 * 576 / 22050.0, info.Duration, 6);
        }
    }
}

/*
 * Reads an MPEG audio byte buffer, finds where the audio frames start and end, and derives header
 * fields, MD5 hashes and a play time from them. Load runs the steps in a fixed order: skip a
 * leading ID3v2 and APE tag, find the first header that starts three chained frames, trim a
 * trailing TAG block and APE tag, hash the audio range and the whole buffer, then estimate the
 * duration. The header fields are kept as strings of '0' and '1' characters by ReadFrameHeader.
 * GetXingOffset, the duration code, GetBitRate, GetSamplingRate and the label properties all read
 * these shared strings, so a header must be read before any of them give real values. Most steps
 * run inside catch-all blocks, so a failure leaves the defaults or whatever was already set.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ID3
{
    public class MediaInfo : IDisposable
    {
        /// <summary>
        /// Each entry's position is its row in BitRateTable; "0000" and "1111" are absent, so
        /// GetBitRate returns -1 for them.
        /// </summary>
        private static readonly string[] BitRateIndexes = new string[]
        {
            "0001", "0010", "0011", "0100", "0101", "0110", "0111",
            "1000", "1001", "1010", "1011", "1100", "1101", "1110"
        };

        // Columns: MPEG-1 layer 1, layer 2, layer 3, MPEG-2/2.5 layer 1, layer 2 and 3 (kbit/s).
        private static readonly int[,] BitRateTable = new int[,]
        {
            { 32, 32, 32, 32, 8 },
            { 64, 48, 40, 48, 16 },
            { 96, 56, 48, 56, 24 },
            { 128, 64, 56, 64, 32 },
            { 160, 80, 64, 80, 40 },
            { 192, 96, 80, 96, 48 },
            { 224, 112, 96, 112, 56 },
            { 256, 128, 112, 128, 64 },
            { 288, 160, 128, 144, 80 },
            { 320, 192, 160, 160, 96 },
            { 352, 224, 192, 176, 112 },
            { 384, 256, 224, 192, 128 },
            { 416, 320, 256, 224, 144 },
            { 448, 384, 320, 256, 160 }
        };

        /// <summary>
        /// Set by CheckXingHead when the tag was found by its forward scan instead of at the
        /// side-info offset; nothing in the class clears it, so LocateFrameHeader rereads the
        /// header from mp3Begin on every later success.
        /// </summary>
        private bool xingAfterHeader;
        private bool loadPlayTime;
        /// <summary>
        /// Set by GetMp3Duration's frame walk when an invalid header is followed later by a valid
        /// three-frame chain; once set, every later GetMp3Duration call returns the bit-rate
        /// estimate.
        /// </summary>
        private bool frameChainBroken;
        /// <summary>
        /// Seconds, or -1 when GetMp3Duration fails.
        /// </summary>
        private double duration;
        /// <summary>
        /// Offset of the first frame header that starts a three-frame chain, or -1 until
        /// LocateFrameHeader succeeds.
        /// </summary>
        private int head;
        /// <summary>
        /// First byte of the audio used for DNA and the frame walks; starts at 0 and is moved past
        /// leading tags and, when a Xing or Info tag is present, past that first frame.
        /// </summary>
        private int mp3Begin;
        /// <summary>
        /// Index of the last audio byte, inclusive, so a range length is tail - mp3Begin + 1.
        /// </summary>
        private int tail;
        /// <summary>
        /// Absolute offset of the "Xing" or "Info" text, or -1 when none was found.
        /// </summary>
        private int xingHead;
        /// <summary>
        /// Bit/s from GetBitRate and Hz from GetSamplingRate; either is -1 when the header values
        /// are unknown.
        /// </summary>
        private int bitRate;
        private int sampling;
        private string versionBits;
        private string lameTag;
        /// <summary>
        /// Base64 MD5 of mp3Begin through tail; hash below covers the whole buffer.
        /// </summary>
        private string dna;
        private string hash;
        private string fileName;
        private string layerBits;
        private string protectionBit;
        private string bitRateBits;
        private string samplingBits;
        private string paddingBit;
        private string channelModeBits;
        private string copyrightBit;
        private string originalBit;

        /// <summary>
        /// Parses an in-memory buffer with duration loading on; since Load catches every exception,
        /// a buffer that fails to parse keeps the defaults set here.
        /// </summary>
        public MediaInfo(byte[] buffer)
        {
            this.versionBits = string.Empty;
            this.layerBits = string.Empty;
            this.protectionBit = string.Empty;
            this.bitRateBits = string.Empty;
            this.samplingBits = string.Empty;
            this.paddingBit = string.Empty;
            this.channelModeBits = string.Empty;
            this.lameTag = string.Empty;
            // -1 means no frame header or Xing tag has been found; Head and XingHead report it
            // unchanged.
            this.head = -1;
            this.xingHead = -1;
            this.loadPlayTime = true;
            this.dna = string.Empty;
            this.hash = string.Empty;
            this.fileName = string.Empty;
            this.Load(buffer);
        }

        /// <summary>
        /// Same as the two-argument constructor with duration loading on.
        /// </summary>
        public MediaInfo(string file) : this(file, true)
        {
        }

        /// <summary>
        /// Reads the whole file with one Read call and parses it. Any exception, such as a missing
        /// file, is caught, leaving fileName set and the other fields at the defaults assigned
        /// here.
        /// </summary>
        public MediaInfo(string file, bool loadPlayTime)
        {
            this.versionBits = string.Empty;
            this.layerBits = string.Empty;
            this.protectionBit = string.Empty;
            this.bitRateBits = string.Empty;
            this.samplingBits = string.Empty;
            this.paddingBit = string.Empty;
            this.channelModeBits = string.Empty;
            this.lameTag = string.Empty;
            this.head = -1;
            this.xingHead = -1;
            this.loadPlayTime = true;
            this.dna = string.Empty;
            this.hash = string.Empty;
            this.fileName = string.Empty;
            try
            {
                this.fileName = file;
                // With false, Load skips duration, sampling and bitRate, and they stay 0.
                this.loadPlayTime = loadPlayTime;
                byte[] buffer = null;
                using (System.IO.FileStream stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                }
                this.Load(buffer);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds an instance from known values without parsing. The header strings stay empty, so
        /// the label properties return empty text and FrameLength uses coefficient 72: 72 × 128000
        /// / 44100 = 208.
        /// </summary>
        public MediaInfo(double duration, int bitrate, int sampling)
        {
            this.versionBits = string.Empty;
            this.layerBits = string.Empty;
            this.protectionBit = string.Empty;
            this.bitRateBits = string.Empty;
            this.samplingBits = string.Empty;
            this.paddingBit = string.Empty;
            this.channelModeBits = string.Empty;
            this.lameTag = string.Empty;
            this.head = -1;
            this.xingHead = -1;
            this.loadPlayTime = true;
            this.dna = string.Empty;
            this.hash = string.Empty;
            this.fileName = string.Empty;
            this.duration = duration;
            this.bitRate = bitrate;
            this.sampling = sampling;
        }

        /// <summary>
        /// Looks for "Xing" or "Info" first at frameHead plus GetXingOffset, which depends on
        /// header fields already read, then at each of 250 positions starting four bytes further
        /// on. For an unprotected MPEG-1 stereo frame the first check is at frameHead + 36 and the
        /// scan covers frameHead + 40 to frameHead + 289. Reading past the buffer end throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool CheckXingHead(byte[] info, int frameHead)
        {
            int offset = this.GetXingOffset();
            int position = frameHead + offset;
            if ((((info[position] == 'X') && (info[position + 1] == 'i')) && ((info[position + 2] == 'n') && (info[position + 3] == 'g'))) || (((info[position] == 'I') && (info[position + 1] == 'n')) && ((info[position + 2] == 'f') && (info[position + 3] == 'o'))))
            {
                this.xingHead = frameHead + offset;
                return true;
            }
            position += 4;
            for (int i = 0; i < 250; i++)
            {
                if ((((info[position] == 'X') && (info[position + 1] == 'i')) && ((info[position + 2] == 'n') && (info[position + 3] == 'g'))) || (((info[position] == 'I') && (info[position + 1] == 'n')) && ((info[position + 2] == 'f') && (info[position + 3] == 'o'))))
                {
                    this.xingHead = position;
                    this.xingAfterHeader = true;
                    return true;
                }
                position++;
            }
            return false;
        }

        /// <summary>
        /// Only suppresses finalization; the finalizer below calls it.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        ~MediaInfo()
        {
            this.Dispose();
        }

        /// <summary>
        /// Searches backwards for "APETAG" twice, with the second search starting just before the
        /// first match. skipped counts every byte stepped over in both searches, and 121 is taken
        /// off when any match was found.
        /// </summary>
        public int GetAPELength(byte[] Info)
        {
            int searches = 0;
            int index = Info.Length - 1;
            int skipped = 0;
            bool anyFound = false;
            while (searches != 2)
            {
                bool found = true;
                // Compares the six bytes ending at index with "APETAG" read backwards;
                // short-circuiting reads earlier bytes only once the later ones match.
                while ((Info[index] != 'G') || ((((Info[index - 1] != 'A') || (Info[index - 2] != 'T')) || (Info[index - 3] != 'E')) || ((Info[index - 4] != 'P') || (Info[index - 5] != 'A'))))
                {
                    skipped++;
                    index--;
                    // Stopping below 5 keeps index - 5 from going negative in the comparison
                    // above.
                    if (index < 5)
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    // The next search starts one byte before the matched 'G', so it can't match
                    // the same tag again.
                    index--;
                    anyFound = true;
                }
                searches++;
            }
            if (anyFound)
            {
                return (skipped - 121);
            }
            return 0;
        }

        /// <summary>
        /// Hashes up to byteCount bytes from mp3Begin, clamped so the range ends at tail: with
        /// mp3Begin 100, tail 999 and byteCount 2000, the count becomes 900. A count of zero or
        /// less returns an empty string.
        /// </summary>
        public string GetHashByByteCount(byte[] buffer, int byteCount)
        {
            int count = byteCount;
            if ((this.mp3Begin + count) > this.tail)
            {
                count = (this.tail - this.mp3Begin) + 1;
            }
            if (count <= 0)
            {
                return string.Empty;
            }
            return this.ComputeHash(buffer, this.mp3Begin, count);
        }

        /// <summary>
        /// Walks frames from mp3Begin using each header's computed length and stops after
        /// frameCount frames, on reaching Tail, or at the first invalid header.
        /// </summary>
        public string GetHashByFrameCount(byte[] buffer, int frameCount)
        {
            int length = (this.Tail - this.mp3Begin) + 1;
            int frames = 0;
            int index = this.mp3Begin;
            while (frames < frameCount)
            {
                if (index >= this.Tail)
                {
                    break;
                }
                int frameLength = this.GetFrameLength(buffer, index);
                if (frameLength <= 0)
                {
                    break;
                }
                index += frameLength;
                frames++;
            }
            // Once the walk has moved forward, this holds. index is the first byte after the last
            // counted frame, so the hash covers mp3Begin up to index, exclusive.
            if ((this.tail - index) < length)
            {
                length = index - this.mp3Begin;
            }
            // Three 417-byte frames from mp3Begin 100 leave index at 1351, so 1251 bytes are
            // hashed; when no frame is counted, the length is 0 and the digest is of zero bytes.
            return this.ComputeHash(buffer, this.mp3Begin, length);
        }

        /// <summary>
        /// Returns seconds, or -1 if any step throws. The estimate comes from the Xing or Info
        /// frame count, else a VBRI frame count, else a count of the frames themselves; a broken
        /// frame chain replaces any of these with a bit-rate estimate.
        /// </summary>
        public double GetMp3Duration(byte[] info)
        {
            double seconds = -1.0;
            try
            {
                int frames = 0;
                if (this.xingHead >= 0)
                {
                    int samplePerFrame = this.GetSamplePerFrame(this.versionBits, this.layerBits);
                    double samplingRate = this.GetSamplingRate(this.versionBits, this.samplingBits);
                    frames = this.GetXingFrames(info, this.xingHead);
                    if (frames > 0)
                    {
                        // frames × samplePerFrame is int arithmetic before the double division:
                        // 10000 × 1152 / 44100 Hz gives 261.22 s.
                        seconds = (frames * samplePerFrame) / samplingRate;
                    }
                    else
                    {
                        // Without a frame count, the whole buffer length, tags included, is
                        // divided by the bit rate: 4,000,000 bytes at 128000 bit/s gives 250 s.
                        float bitRate = this.GetBitRate(this.bitRateBits, this.versionBits, this.layerBits);
                        seconds = (info.Length / bitRate) * 8f;
                    }
                }
                else if (this.IsVbriHeader(info, this.mp3Begin))
                {
                    int samplePerFrame = this.GetSamplePerFrame(this.versionBits, this.layerBits);
                    double samplingRate = this.GetSamplingRate(this.versionBits, this.samplingBits);
                    seconds = (this.GetVBRiFrames(info, this.mp3Begin) * samplePerFrame) / samplingRate;
                }
                else
                {
                    int position = this.mp3Begin;
                    while (position < this.Tail)
                    {
                        // A negative length ends the walk; if a valid three-frame chain starts
                        // anywhere later before tail, the counted frames are replaced by the
                        // bit-rate estimate below.
                        int frameLength = this.GetFrameLength(info, position);
                        if (frameLength < 0)
                        {
                            if (this.FindFrameChain(info, position))
                            {
                                this.frameChainBroken = true;
                            }
                            break;
                        }
                        position += frameLength;
                        frames++;
                    }
                    int samplePerFrame = this.GetSamplePerFrame(this.versionBits, this.layerBits);
                    double samplingRate = this.GetSamplingRate(this.versionBits, this.samplingBits);
                    seconds = (frames * samplePerFrame) / samplingRate;
                }
                // frameChainBroken is an instance field, so once set it overrides the result of
                // any branch on this and later calls.
                if (this.frameChainBroken)
                {
                    float bitRate = this.GetBitRate(this.bitRateBits, this.versionBits, this.layerBits);
                    // This uses only mp3Begin to tail: 3,000,000 bytes at 128000 bit/s gives 187.5
                    // s.
                    seconds = ((this.tail - this.mp3Begin) / bitRate) * 8f;
                }
            }
            catch
            {
            }
            return seconds;
        }

        /// <summary>
        /// Layer "11" gives 384, "10" gives 1152, and "01" gives 1152 for MPEG-1 or 576 for other
        /// versions; "00" or an unread layer gives -1.
        /// </summary>
        public int GetSamplePerFrame(string version, string layer)
        {
            int samples = -1;
            if (layer == "11")
            {
                return 384;
            }
            if (layer == "10")
            {
                return 1152;
            }
            if (layer == "01")
            {
                samples = (version == "11") ? 1152 : 576;
            }
            return samples;
        }

        /// <summary>
        /// Reads a big-endian 32-bit count from bytes 18 to 21 after frameHead; a value with the
        /// top bit set comes back negative.
        /// </summary>
        public int GetVBRiFrames(byte[] info, int frameHead)
        {
            return ((((((info[frameHead + 18] & 0xff) << 24) | ((info[frameHead + 19] & 0xff) << 16)) | ((info[frameHead + 20] & 0xff) << 8)) | (info[frameHead + 21] & 0xff)));
        }

        /// <summary>
        /// Returns -1 unless bit 0 of the flags word at xingHead + 4 is set; otherwise it returns
        /// the big-endian count at xingHead + 8 to 11.
        /// </summary>
        public int GetXingFrames(byte[] info, int xingHead)
        {
            int frames = -1;
            try
            {
                // BitConverter reads in machine byte order; reversing the four bytes and reading
                // again gives the big-endian value on a little-endian machine.
                byte[] flags = BitConverter.GetBytes(BitConverter.ToInt32(info, xingHead + 4));
                Array.Reverse(flags);
                if ((BitConverter.ToInt32(flags, 0) & 1) != 1)
                {
                    return frames;
                }
                frames = ((((info[xingHead + 8] & 0xff) << 24) | ((info[xingHead + 9] & 0xff) << 16)) | ((info[xingHead + 10] & 0xff) << 8)) | (info[xingHead + 11] & 0xff);
                // Needs 250 bytes from xingHead; with fewer, GetString throws and the catch
                // returns the count already read.
                int lameIndex = Encoding.ASCII.GetString(info, xingHead, 250).ToUpper().IndexOf("LAME");
                if (lameIndex > 0)
                {
                    // lameTag is set only when the four characters after "LAME" convert to a
                    // number. Otherwise the exception skips the assignment, and frames keeps the
                    // frame count already read.
                    Convert.ToSingle(Encoding.ASCII.GetString(info, (xingHead + lameIndex) + 4, 4).ToUpper());
                    this.lameTag = Encoding.ASCII.GetString(info, xingHead + lameIndex, 8).ToUpper();
                }
            }
            catch
            {
            }
            return frames;
        }

        /// <summary>
        /// The frame header must be located before the duration step, which needs the header
        /// strings filled by ReadFrameHeader, and FindTail must run before hashing or walking
        /// frames, since both use tail. Any exception stops the sequence and keeps what was set so
        /// far.
        /// </summary>
        private void Load(byte[] data)
        {
            try
            {
                this.SkipId3v2Tag(data, ref this.mp3Begin);
                this.SkipApeTag(data, ref this.mp3Begin);
                // When the tags leave fewer than two bytes, or that position doesn't start a
                // three-frame chain, the whole buffer is scanned from 0. If that also fails,
                // mp3Begin stays at the tag-skipped position and the header strings stay empty.
                if (((this.mp3Begin + 2) > data.Length) || !this.LocateFrameHeader(data, this.mp3Begin))
                {
                    this.SearchMp3FrameHeader(data, 0);
                }
                this.FindTail(data, ref this.tail);
                this.TrimApeTag(data, ref this.tail);
                // A trailing-tag trim can put tail before mp3Begin; then length is zero or less
                // and dna stays empty.
                int length = (this.tail - this.mp3Begin) + 1;
                if (length > 0)
                {
                    this.dna = this.ComputeHash(data, this.mp3Begin, length);
                }
                this.hash = this.ComputeHash(data, 0, data.Length);
                if (this.loadPlayTime)
                {
                    this.duration = this.GetMp3Duration(data);
                    // Both come from the header strings and are -1 when those are empty or
                    // unknown.
                    this.sampling = this.GetSamplingRate(this.versionBits, this.samplingBits);
                    this.bitRate = this.GetBitRate(this.bitRateBits, this.versionBits, this.layerBits);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rereads the file named in the constructor and checks each position from 0 up to mp3Begin
        /// for a valid frame. A frame with a Xing or Info tag returns at once; otherwise the first
        /// frame that starts a three-frame chain is kept. Returns 0 when nothing matches or reading
        /// fails.
        /// </summary>
        private int FindMp3Begin()
        {
            int begin = 0;
            try
            {
                byte[] buffer = null;
                using (System.IO.FileStream stream = new System.IO.FileStream(this.fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                }
                if (buffer != null)
                {
                    int position = 0;
                    while (position <= this.mp3Begin)
                    {
                        int headLength = this.GetFrameLength(buffer, position);
                        if (headLength > 0)
                        {
                            if (this.CheckXingHead(buffer, position))
                            {
                                return position;
                            }
                            int nextLength = this.GetFrameLength(buffer, position + headLength);
                            if ((nextLength > 0) && (this.GetFrameLength(buffer, position + headLength + nextLength) > 0))
                            {
                                begin = position;
                                break;
                            }
                        }
                        position++;
                    }
                }
            }
            catch
            {
            }
            return begin;
        }

        /// <summary>
        /// Writes every header field from the four bytes at offset; GetXingOffset, the duration
        /// code and the label properties read them.
        /// </summary>
        private void ReadFrameHeader(byte[] data, int offset)
        {
            // Builds a 32-character string of the four header bytes, most significant bit first,
            // so index 0 is the top bit of the first byte. For FF FB 90 64 this gives version
            // "11", layer "01", protection "1", bit rate index "1001", sampling "00", padding "0",
            // channel mode "01", copyright "0" and original "1".
            char[] array = (Convert.ToString(data[offset], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 1], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 2], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 3], 2).PadLeft(8, '0')).ToCharArray();
            this.versionBits = this.GetBits(array, 11, 2);
            this.layerBits = this.GetBits(array, 13, 2);
            this.protectionBit = this.GetBits(array, 15, 1);
            this.bitRateBits = this.GetBits(array, 16, 4);
            this.samplingBits = this.GetBits(array, 20, 2);
            this.paddingBit = this.GetBits(array, 22, 1);
            this.channelModeBits = this.GetBits(array, 24, 2);
            this.copyrightBit = this.GetBits(array, 28, 1);
            this.originalBit = this.GetBits(array, 29, 1);
        }

        /// <summary>
        /// Copies count characters from start; a range running past the end is cut short, giving a
        /// shorter string instead of an exception.
        /// </summary>
        private string GetBits(char[] bits, int start, int count)
        {
            string result = string.Empty;
            for (int i = 0; i < count; i++)
            {
                if ((bits.Length - start) <= i)
                {
                    return result;
                }
                result = result + bits[i + start].ToString();
            }
            return result;
        }

        /// <summary>
        /// Maps version and 2-bit index to Hz. Version "11" uses the MPEG-1 rates, "10" the MPEG-2
        /// rates, and any other value, including "00", "01" and the empty string, the third set.
        /// Index "11" or an unknown index returns -1; version "10" with index "00" gives 22050.
        /// </summary>
        private int GetSamplingRate(string version, string samplingIndex)
        {
            float kiloHertz = -1f;
            if (version == "11")
            {
                if (samplingIndex == "00")
                {
                    kiloHertz = 44.1f;
                }
                else if (samplingIndex == "01")
                {
                    kiloHertz = 48f;
                }
                else if (samplingIndex == "10")
                {
                    kiloHertz = 32f;
                }
            }
            else if (version == "10")
            {
                if (samplingIndex == "00")
                {
                    kiloHertz = 22.05f;
                }
                else if (samplingIndex == "01")
                {
                    kiloHertz = 24f;
                }
                else if (samplingIndex == "10")
                {
                    kiloHertz = 16f;
                }
            }
            else
            {
                if (samplingIndex == "00")
                {
                    kiloHertz = 11.025f;
                }
                else if (samplingIndex == "01")
                {
                    kiloHertz = 12f;
                }
                else if (samplingIndex == "10")
                {
                    kiloHertz = 8f;
                }
            }
            // Convert.ToInt32 rounds the float product to the nearest integer, which absorbs float
            // error in values such as 11.025 × 1000.
            return Convert.ToInt32((kiloHertz > 0f) ? (kiloHertz * 1000f) : kiloHertz);
        }

        /// <summary>
        /// Returns bit/s from the 4-bit index, version and layer, or -1 when no row or column
        /// applies. Index "1001" with MPEG-1 and layer "01" gives row 8, column 2, 128 kbit/s, so
        /// 128000.
        /// </summary>
        private int GetBitRate(string bitRateIndex, string version, string layer)
        {
            int kiloBitRate = -1;
            int row = Array.IndexOf(BitRateIndexes, bitRateIndex);
            if (row >= 0)
            {
                int column = -1;
                if (version == "11")
                {
                    if (layer == "11")
                    {
                        column = 0;
                    }
                    else if (layer == "10")
                    {
                        column = 1;
                    }
                    else if (layer == "01")
                    {
                        column = 2;
                    }
                }
                else if ((version == "10") || (version == "00"))
                {
                    if (layer == "11")
                    {
                        column = 3;
                    }
                    else if ((layer == "10") || (layer == "01"))
                    {
                        column = 4;
                    }
                }
                // Version "01", layer "00" and empty strings leave column at -1, so GetFrameLength
                // rejects such headers.
                if (column >= 0)
                {
                    kiloBitRate = BitRateTable[row, column];
                }
            }
            if (kiloBitRate > 0)
            {
                return kiloBitRate * 1000;
            }
            return kiloBitRate;
        }

        /// <summary>
        /// Returns -1 when offset + 3 is past the end, the first byte isn't 0xFF, the next byte's
        /// top three bits aren't all set, the bit-rate index is 1111, or any derived value is
        /// unknown. It decodes the same bit positions as ReadFrameHeader but writes no fields.
        /// </summary>
        private int GetFrameLength(byte[] data, int offset)
        {
            int length = -1;
            if (((data.Length > (offset + 3)) && (data[offset] == 0xff)) && (((data[offset + 1] & 0xe0) == 0xe0) && ((data[offset + 2] & 0xf0) != 0xf0)))
            {
                char[] array = (Convert.ToString(data[offset], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 1], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 2], 2).PadLeft(8, '0') + Convert.ToString(data[offset + 3], 2).PadLeft(8, '0')).ToCharArray();
                string version = this.GetBits(array, 11, 2);
                string layer = this.GetBits(array, 13, 2);
                string bitRateIndex = this.GetBits(array, 16, 4);
                string samplingIndex = this.GetBits(array, 20, 2);
                string padding = this.GetBits(array, 22, 1);
                int bitRate = this.GetBitRate(bitRateIndex, version, layer);
                float samplingRate = this.GetSamplingRate(version, samplingIndex);
                int samples = this.GetSamplePerFrame(version, layer);
                if (((bitRate > 0) && (samplingRate > 0f)) && (samples > 0))
                {
                    // The frame length is samples/8 × bit rate / sample rate, plus one byte when
                    // padded. samples/8 is integer division, but samplingRate is a float, so the rest
                    // is float division before Math.Floor. For MPEG-1 Layer III at 128000 bit/s and
                    // 44100 Hz: floor(144 × 128000 / 44100) = floor(417.96) = 417, or 418 with
                    // padding.
                    length = (int)Math.Floor((samples / 8) * bitRate / samplingRate) + ((padding == "1") ? 1 : 0);
                }
            }
            return length;
        }

        /// <summary>
        /// Size bytes 00 00 02 01 give 10 + 256 + 1 = 267. A buffer shorter than 3 bytes makes
        /// GetString throw, which Load catches.
        /// </summary>
        private void SkipId3v2Tag(byte[] data, ref int position)
        {
            if (Encoding.ASCII.GetString(data, 0, 3).ToUpper() == "ID3")
            {
                // mp3Begin becomes the 10-byte header plus the tag size, which bytes 6 to 9 hold as
                // four 7-bit groups, most significant first.
                position = 10 + ((data[6] & 0x7f) << 21) + ((data[7] & 0x7f) << 14) + ((data[8] & 0x7f) << 7) + (data[9] & 0x7f);
            }
        }

        private void SkipApeTag(byte[] data, ref int position)
        {
            if (data.Length > (position + 0x20))
            {
                int size;
                // Skips a leading APE tag only when another "APETAGEX" lies 32 bytes before its
                // stated end. More than 32 bytes must follow position. The size at byte 12 is
                // little-endian and leaves out the 32-byte header.
                if (Encoding.ASCII.GetString(data, position, 8).ToUpper() == "APETAGEX")
                {
                    // A stated size of 2,000 becomes 2,032, so position moves 2,032 bytes when the
                    // second "APETAGEX" is at position + 2,000.
                    size = BitConverter.ToInt32(data, position + 12) + 0x20;
                    if (Encoding.ASCII.GetString(data, (position + size) - 0x20, 8).ToUpper() == "APETAGEX")
                    {
                        position += size;
                    }
                }
            }
        }

        /// <summary>
        /// Starts from tail, the inclusive last audio byte, so a 32-byte footer begins at tail -
        /// 31. It needs another "APETAGEX" size bytes before that footer and then moves tail to the
        /// byte before it: tail 9999 and size 1000 check offsets 9968 and 8968 and give tail 8967.
        /// </summary>
        private void TrimApeTag(byte[] data, ref int position)
        {
            if (Encoding.ASCII.GetString(data, position - 0x1f, 8).ToUpper() == "APETAGEX")
            {
                int size = BitConverter.ToInt32(data, (position - 0x1f) + 12);
                if (Encoding.ASCII.GetString(data, (position - size) - 0x1f, 8).ToUpper() == "APETAGEX")
                {
                    position -= size + 0x20;
                }
            }
        }

        /// <summary>
        /// When the 128 bytes at the end start with "TAG", tail is the byte before them: a
        /// 5,000,000-byte buffer gives 4,999,871. Otherwise tail is the last byte.
        /// </summary>
        private void FindTail(byte[] data, ref int position)
        {
            if ((data.Length >= 0x80) && (Encoding.ASCII.GetString(data, data.Length - 0x80, 3).ToUpper() == "TAG"))
            {
                position = (data.Length - 0x80) - 1;
            }
            else
            {
                position = data.Length - 1;
            }
        }

        /// <summary>
        /// A header counts only when it and the next two headers, each at the previous offset plus
        /// its computed length, are valid. On success it sets the header fields, mp3Begin and head;
        /// on failure it changes nothing.
        /// </summary>
        private bool LocateFrameHeader(byte[] data, int offset)
        {
            int headLength = this.GetFrameLength(data, offset);
            if (headLength > 0)
            {
                int nextLength = this.GetFrameLength(data, offset + headLength);
                if ((nextLength > 0) && (this.GetFrameLength(data, (offset + headLength) + nextLength) > 0))
                {
                    // The header at offset is read first, so GetXingOffset works from this frame's
                    // fields. When a Xing or Info tag is found, that first frame is left out of the
                    // audio, so mp3Begin and DNA start at the next frame.
                    this.ReadFrameHeader(data, offset);
                    if (this.CheckXingHead(data, offset))
                    {
                        this.mp3Begin = offset + headLength;
                    }
                    else
                    {
                        this.mp3Begin = offset;
                    }
                    this.head = offset;
                    // When the tag was found by the forward scan and not at the side-info
                    // position, the header fields are read again from mp3Begin rather than from
                    // offset.
                    if (this.xingAfterHeader)
                    {
                        this.ReadFrameHeader(data, this.mp3Begin);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same three-frame test as LocateFrameHeader, with no fields changed.
        /// </summary>
        private bool IsFrameChain(byte[] data, int offset)
        {
            int headLength = this.GetFrameLength(data, offset);
            if (headLength > 0)
            {
                int nextLength = this.GetFrameLength(data, offset + headLength);
                if ((nextLength > 0) && (this.GetFrameLength(data, (offset + headLength) + nextLength) > 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans byte by byte from offset up to tail for the first place a three-frame chain
        /// starts.
        /// </summary>
        private bool FindFrameChain(byte[] data, int offset)
        {
            while (offset < this.tail)
            {
                if (this.IsFrameChain(data, offset))
                {
                    return true;
                }
                offset++;
            }
            return false;
        }

        /// <summary>
        /// Returns the distance from the frame start to where a Xing or Info tag is checked. This
        /// is 4 header bytes plus side info of 17 or 32 bytes for MPEG-1, or 9 or 17 for other
        /// versions, the smaller size for channel mode "11". An unprotected MPEG-1 stereo header
        /// gives 36; a protection bit of "0" returns 6 whatever the side-info size.
        /// </summary>
        private int GetXingOffset()
        {
            int sideInfoSize;
            if (this.versionBits == "11")
            {
                if (this.channelModeBits == "11")
                {
                    sideInfoSize = 17;
                }
                else
                {
                    sideInfoSize = 32;
                }
            }
            else if (this.channelModeBits == "11")
            {
                sideInfoSize = 9;
            }
            else
            {
                sideInfoSize = 17;
            }
            if (this.protectionBit == "0")
            {
                return 6;
            }
            return (4 + sideInfoSize);
        }

        /// <summary>
        /// Compares the four bytes at frameHead + 4 to 7 with "vbri", ignoring case and surrounding
        /// whitespace; returns false when those bytes aren't all in the buffer.
        /// </summary>
        public bool IsVbriHeader(byte[] info, int frameHead)
        {
            byte[] bytes = new byte[4];
            if ((frameHead + 7) < info.Length)
            {
                bytes[0] = info[frameHead + 4];
                bytes[1] = info[frameHead + 5];
                bytes[2] = info[frameHead + 6];
                bytes[3] = info[frameHead + 7];
                return (Encoding.Default.GetString(bytes).Trim().ToLower() == "vbri");
            }
            return false;
        }

        /// <summary>
        /// A BitRate of 0 gives infinity, not an exception, since the division is double.
        /// </summary>
        public double GetDurationByBitRate(byte[] info, int frameHead)
        {
            int apeLength = this.GetAPELength(info);
            int audioLength = (info.Length - 0x80) - apeLength;
            // 128 bytes are always subtracted, whether or not a TAG block exists. The division is
            // floating point: 3,999,872 bytes at 128000 bit/s gives 249.992 s.
            return (audioLength / (double)this.BitRate) * 8;
        }

        /// <summary>
        /// Marks each position just after 0xFF followed by a byte above 0xFB, plus the scan end two
        /// bytes before the buffer end, and stores the distances between marks. It returns true only
        /// if every distance equals the next one. It allocates two int arrays as long as the buffer.
        /// </summary>
        public bool IsConstantFrameSpacing(byte[] Info)
        {
            int index = 0;
            bool searching = true;
            int[] marks = new int[Info.Length];
            int[] distances = new int[Info.Length];
            int count = 0;
            while (true)
            {
                if ((Info[index] == 0xff) && (Info[index + 1] > 0xfb))
                {
                    searching = false;
                }
                index++;
                if ((index < (Info.Length - 2)) && searching)
                {
                    continue;
                }
                marks[count] = index;
                if (count > 0)
                {
                    distances[count] = index - marks[count - 1];
                }
                else
                {
                    distances[count] = index;
                }
                searching = true;
                count++;
                if (index >= (Info.Length - 2))
                {
                    break;
                }
            }
            // Bytes 0xFF, 0xFC at 9, 19 and 29 in a 41-byte buffer give marks 10, 20 and 30 and
            // the end mark 39. The distances are 10, 10, 10 and 9, so the result is false.
            bool constant = true;
            for (int i = 0; i < (count - 1); i++)
            {
                if (distances[i] != distances[i + 1])
                {
                    constant = false;
                }
            }
            return constant;
        }

        /// <summary>
        /// Returns the Base64 text of the 16-byte MD5 digest, 24 characters, of count bytes from
        /// offset. Null or empty data gives an empty string; a count of 0 on other data still
        /// returns a digest.
        /// </summary>
        private string ComputeHash(byte[] data, int offset, int count)
        {
            if ((data == null) || (data.Length == 0))
            {
                return string.Empty;
            }
            using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
            {
                return Convert.ToBase64String(provider.ComputeHash(data, offset, count));
            }
        }

        /// <summary>
        /// Tries LocateFrameHeader at each offset from index and stops at the first success; when
        /// none succeeds, the fields stay as they were.
        /// </summary>
        public void SearchMp3FrameHeader(byte[] Info, int index)
        {
            for (int i = index; i < Info.Length; i++)
            {
                if (this.LocateFrameHeader(Info, i))
                {
                    break;
                }
            }
        }

        public int BitRate
        {
            get
            {
                return this.bitRate;
            }
        }

        /// <summary>
        /// Returns one fixed label for bit "1", another for "0", and empty text when no header has
        /// been read.
        /// </summary>
        public string CopyRight
        {
            get
            {
                string str = string.Empty;
                if (this.copyrightBit == null)
                {
                    return str;
                }
                if (this.copyrightBit != "0")
                {
                    if (this.copyrightBit == "1")
                    {
                        str = "合法";
                    }
                    return str;
                }
                return "不合法";
            }
        }

        public string DNA
        {
            get
            {
                return this.dna;
            }
        }

        public double Duration
        {
            get
            {
                return this.duration;
            }
        }

        public long FrameLength
        {
            get
            {
                long coefficient;
                long length = -1L;
                try
                {
                    if (this.versionBits == "11")
                    {
                        if (this.layerBits == "11")
                        {
                            coefficient = 48L;
                        }
                        else
                        {
                            coefficient = 144L;
                        }
                    }
                    else if (this.layerBits == "11")
                    {
                        coefficient = 48L;
                    }
                    else
                    {
                        coefficient = (this.layerBits == "10") ? 144L : 72L;
                    }
                    // The coefficients are samples per frame / 8 for the header read, and the
                    // division is integer. 144 × 128000 / 44100 = 417, plus 1 when padded. A zero
                    // Sampling throws into the catch and returns -1.
                    length = (coefficient * this.BitRate) / this.Sampling + this.Padding;
                }
                catch
                {
                }
                return length;
            }
        }

        public string Hash
        {
            get
            {
                return this.hash;
            }
        }

        public int Head
        {
            get
            {
                return this.head;
            }
        }

        public int XingHead
        {
            get
            {
                return this.xingHead;
            }
        }

        public string LameTag
        {
            get
            {
                return this.lameTag;
            }
        }

        /// <summary>
        /// Layer "00" or an unread header gives empty text.
        /// </summary>
        public string LayerVersion
        {
            get
            {
                string str = string.Empty;
                if (this.layerBits == "11")
                {
                    return "Layer 1";
                }
                if (this.layerBits == "10")
                {
                    return "Layer 2";
                }
                if (this.layerBits == "01")
                {
                    str = "Layer 3";
                }
                return str;
            }
        }

        /// <summary>
        /// Calls FindMp3Begin only when mp3Begin is negative, and stores the result.
        /// </summary>
        public int Mp3Begin
        {
            get
            {
                if (this.mp3Begin < 0)
                {
                    this.mp3Begin = this.FindMp3Begin();
                }
                return this.mp3Begin;
            }
        }

        /// <summary>
        /// Version "01" or an unread header gives empty text.
        /// </summary>
        public string MpegVersion
        {
            get
            {
                string str = string.Empty;
                if (this.versionBits == "11")
                {
                    return "MPEG-1";
                }
                if (this.versionBits == "10")
                {
                    return "MPEG-2";
                }
                if (this.versionBits == "00")
                {
                    str = "MPEG-2.5";
                }
                return str;
            }
        }

        public string Original
        {
            get
            {
                string str = string.Empty;
                if (this.originalBit == null)
                {
                    return str;
                }
                if (this.originalBit != "0")
                {
                    if (this.originalBit == "1")
                    {
                        str = "原版";
                    }
                    return str;
                }
                return "非原版";
            }
        }

        /// <summary>
        /// 1 only for padding bit "1"; an unread header gives 0.
        /// </summary>
        public int Padding
        {
            get
            {
                int padding = 0;
                if (this.paddingBit == "1")
                {
                    padding = 1;
                }
                return padding;
            }
        }

        public int Sampling
        {
            get
            {
                return this.sampling;
            }
        }

        /// <summary>
        /// Returns one of four fixed labels for channel modes "00" to "11", or empty text before a
        /// header is read.
        /// </summary>
        public string SoundTrack
        {
            get
            {
                string str = string.Empty;
                if (this.channelModeBits != null)
                {
                    if (this.channelModeBits == "00")
                    {
                        return "立体声";
                    }
                    if (this.channelModeBits == "01")
                    {
                        return "联合立体声";
                    }
                    if (this.channelModeBits == "10")
                    {
                        return "双声道";
                    }
                    if (this.channelModeBits == "11")
                    {
                        str = "单声道";
                    }
                }
                return str;
            }
        }

        /// <summary>
        /// Inclusive index of the last audio byte; it stays 0 when Load never set it.
        /// </summary>
        public int Tail
        {
            get
            {
                return this.tail;
            }
        }
    }
}

/*
 * Finds and decodes audio files for the radio. Scan lists the top-level .wav and .mp3 files of a
 * folder in a repeatable order, skips files that are out of range in size or unreadable, and drops
 * duplicate content by SHA-256. Decode reads one path into a PcmWave of interleaved floats in [-1,
 * 1]. It parses 16-bit PCM WAV itself and MP3 through NLayer, enforcing byte and decoded-sample
 * limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NLayer;

namespace LanleVo.CustomMenu
{
    public sealed class PcmWave
    {
        /// <summary>
        /// Samples are interleaved, so a stereo frame is two consecutive entries and the frame
        /// count is samples.Length / channels.
        /// </summary>
        public float[] samples; public int channels; public int rate;

        /// <summary>
        /// Walks the RIFF chunks up to the declared length and ignores any bytes after it; a later
        /// fmt or data chunk replaces an earlier one.
        /// </summary>
        public static PcmWave Decode(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream))
            {
                if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("Expected RIFF WAV");
                uint chunkSize = reader.ReadUInt32();
                // The sum is taken in unsigned 64-bit, so a size near uint.MaxValue cannot wrap
                // before the comparison.
                if ((long)(chunkSize + 8UL) > bytes.Length) throw new InvalidDataException("Truncated WAV");
                long logicalEnd = chunkSize + 8L;
                if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Expected WAV header");
                int channels = 0, rate = 0, block = 0; byte[] data = null;
                while (stream.Position + 8 <= logicalEnd)
                {
                    // Chunks are padded to even length, so a size of 5 puts the next chunk 6 bytes
                    // on.
                    string id = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)); uint size = reader.ReadUInt32(); long next = stream.Position + size + (size & 1);
                    if (next > logicalEnd || size > int.MaxValue) throw new InvalidDataException("Truncated WAV chunk");
                    if (id == "fmt ")
                    {
                        // Format code 1 is integer PCM; any other code, or a fmt chunk too short
                        // for the standard fields, is refused.
                        if (size < 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Use PCM 16-bit WAV");
                        // The skipped uint is the byte rate; block align must equal 2 bytes per
                        // channel.
                        channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadUInt32(); block = reader.ReadUInt16(); int bits = reader.ReadUInt16();
                        if ((channels != 1 && channels != 2) || rate < 8000 || rate > 192000 || bits != 16 || block != channels * 2) throw new InvalidDataException("Use mono/stereo PCM 16-bit WAV");
                    }
                    else if (id == "data") data = reader.ReadBytes((int)size);
                    // Seeking to next skips unread chunk bytes, including any fmt extension.
                    stream.Position = next;
                }
                // Data must hold whole frames, so 10 bytes of stereo data (block 4) is refused.
                if (channels == 0 || data == null || data.Length == 0 || data.Length % block != 0) throw new InvalidDataException("Missing or incomplete WAV samples");
                var wave = new PcmWave { channels = channels, rate = rate, samples = new float[data.Length / 2] };
                // Little-endian signed 16-bit to float: bytes 00 80 give -32768 → -1, and FF 7F
                // give 32767 → about 0.99997.
                for (int i = 0; i < wave.samples.Length; i++) wave.samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
                return wave;
            }
        }
    }

    internal sealed class RadioAudioFile { internal string file, path, hash; }

    internal static class RadioAudioFiles
    {
        /// <summary>
        /// 33,554,432 bytes; Scan and Decode both apply it together with a 4-byte minimum.
        /// </summary>
        internal const long MaxFileBytes = 32L * 1024 * 1024;
        /// <summary>
        /// Counts floats across all channels: 33,554,432 floats, or 128 MiB of decoded data.
        /// </summary>
        internal const int MaxDecodedSamples = 32 * 1024 * 1024;
        internal static bool Supported(string path)
        {
            var extension = Path.GetExtension(path); return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) || string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase);
        }
        internal static List<RadioAudioFile> Scan(string folder, Action<string> warn = null)
        {
            var result = new List<RadioAudioFile>(); var hashes = new HashSet<string>(StringComparer.Ordinal);
            // Only the folder's top level is searched. The ordinal tiebreak orders names that
            // differ only by case, so the copy that survives deduplication is repeatable.
            foreach (var path in Directory.EnumerateFiles(folder).Where(Supported).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ThenBy(p => p, StringComparer.Ordinal))
            {
                // Only I/O and permission errors skip a file with a warning; other exceptions
                // escape Scan.
                try
                {
                    var info = new FileInfo(path);
                    if (info.Length < 4 || info.Length > MaxFileBytes) { if (warn != null) warn("Audio file skipped (empty or larger than 32 MiB): " + info.Name); continue; }
                    // Uppercase hex of the whole file's hash; the first file in sort order wins,
                    // and later copies are dropped without a warning.
                    string hash; using (var sha = SHA256.Create()) using (var input = File.OpenRead(path)) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (hashes.Add(hash)) result.Add(new RadioAudioFile { file = info.Name, path = path, hash = hash });
                }
                catch (IOException e) { if (warn != null) warn("Audio file skipped: " + Path.GetFileName(path) + " — " + e.Message); }
                catch (UnauthorizedAccessException e) { if (warn != null) warn("Audio file skipped: " + Path.GetFileName(path) + " — " + e.Message); }
            }
            return result;
        }
        internal static PcmWave Decode(string path, int maxSamples = MaxDecodedSamples)
        {
            // Callers can lower the sample limit but not raise it.
            if (maxSamples <= 0 || maxSamples > MaxDecodedSamples) throw new ArgumentOutOfRangeException("maxSamples");
            if (!Supported(path)) throw new InvalidDataException("Use MP3 or PCM 16-bit WAV audio.");
            // Decode repeats Scan's size checks, so they also hold for paths that never went
            // through Scan.
            long length = new FileInfo(path).Length;
            if (length < 4 || length > MaxFileBytes) throw new InvalidDataException("Audio files must be non-empty and no larger than 32 MiB.");
            if (string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
            {
                var wav = PcmWave.Decode(File.ReadAllBytes(path));
                // For WAV the sample limit is checked only after the whole file is decoded.
                if (wav.samples.Length > maxSamples) throw new InvalidDataException("Audio exceeds the decoded sample limit.");
                return wav;
            }
            using (var input = File.OpenRead(path))
            using (var mpeg = new MpegFile(input))
            {
                if ((mpeg.Channels != 1 && mpeg.Channels != 2) || mpeg.SampleRate < 8000 || mpeg.SampleRate > 192000) throw new InvalidDataException("Use a mono or stereo MP3 with a supported sample rate.");
                var chunks = new List<float[]>(); int total = 0;
                while (true)
                {
                    // Decodes in blocks of 16384 floats and keeps each block, so no array grows
                    // repeatedly.
                    var chunk = new float[16384]; int read = mpeg.ReadSamples(chunk, 0, chunk.Length);
                    if (read == 0) break;
                    // Writing the test as total > maxSamples - read keeps the int sum from
                    // overflowing before the comparison.
                    if (read < 0 || read > chunk.Length || total > maxSamples - read) throw new InvalidDataException("Audio exceeds the decoded sample limit (128 MiB maximum).");
                    for (int i = 0; i < read; i++)
                    {
                        if (float.IsNaN(chunk[i]) || float.IsInfinity(chunk[i])) throw new InvalidDataException("MP3 contains invalid decoded samples.");
                        // Clamped to [-1, 1], the same range the WAV path produces.
                        chunk[i] = Math.Max(-1f, Math.Min(1f, chunk[i]));
                    }
                    // The last partial block is trimmed, so the copy below can rely on each
                    // block's length.
                    if (read != chunk.Length) Array.Resize(ref chunk, read);
                    chunks.Add(chunk); total += read;
                }
                // Rejects a partial last frame, such as 5 floats in stereo.
                if (total == 0 || total % mpeg.Channels != 0) throw new InvalidDataException("MP3 contains no complete audio samples.");
                var samples = new float[total]; int offset = 0; foreach (var chunk in chunks) { Array.Copy(chunk, 0, samples, offset, chunk.Length); offset += chunk.Length; }
                return new PcmWave { samples = samples, channels = mpeg.Channels, rate = mpeg.SampleRate };
            }
        }
    }
}

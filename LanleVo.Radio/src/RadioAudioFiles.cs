/*
 * Finds WAV and MP3 files in a folder and decodes one into float PCM, with size and sample caps
 * checked before any decoding work. Scan sorts the folder listing, skips files outside the 4-byte
 * to 32 MiB range, and hashes each with SHA-256. It keeps only the first file for each hash, so
 * the hash serves as the file's content identity. Decode re-checks the extension and size. It then
 * either hands WAV bytes to PcmWave.Decode or streams MP3 frames through NLayer into chunks that
 * are joined into one sample array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace LanleVo.Radio;

internal sealed class RadioAudioFile
{
    internal string file;
    internal string path;
    internal string hash;
}

internal static class RadioAudioFiles
{
    internal const long MaxFileBytes = 32L * 1024 * 1024;
    /// <summary>
    /// The cap counts float values across all channels together, not frames.
    /// </summary>
    internal const int MaxDecodedSamples = 32 * 1024 * 1024; // 128 MiB of float samples per local decode.

    internal static bool Supported(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".wav", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".mp3", StringComparison.OrdinalIgnoreCase);
    }

    internal static List<RadioAudioFile> Scan(string folder, Action<string> warn = null)
    {
        var files = new List<RadioAudioFile>();
        var hashes = new HashSet<string>(StringComparer.Ordinal);
        // Sorting case-insensitively and then ordinally gives a fixed order even when names differ
        // only in case. When two files share a hash, the same one is kept on every scan.
        foreach (var path in Directory.EnumerateFiles(folder).Where(Supported).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ThenBy(p => p, StringComparer.Ordinal))
        {
            try {
                var info = new FileInfo(path);
                // Files under 4 bytes count as empty. A file of exactly 32 MiB (33554432 bytes) is
                // still accepted.
                if (info.Length < 4 || info.Length > MaxFileBytes) {
                    warn?.Invoke("Audio file skipped (empty or larger than 32 MiB): " + info.Name);
                    continue;
                }
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                // A repeated hash is dropped without a warning, so the earlier path in sort order
                // wins.
                if (hashes.Add(hash)) files.Add(new RadioAudioFile { file = info.Name, path = path, hash = hash });
            }
            catch (IOException exception) { warn?.Invoke("Audio file skipped: " + Path.GetFileName(path) + " — " + exception.Message); }
            catch (UnauthorizedAccessException exception) { warn?.Invoke("Audio file skipped: " + Path.GetFileName(path) + " — " + exception.Message); }
        }
        return files;
    }

    internal static PcmWave Decode(string path, int maxSamples = MaxDecodedSamples)
    {
        // Callers can ask for a tighter cap than MaxDecodedSamples, but never a looser one.
        if (maxSamples <= 0 || maxSamples > MaxDecodedSamples) throw new ArgumentOutOfRangeException(nameof(maxSamples));
        if (!Supported(path)) throw new InvalidDataException("Use MP3 or PCM 16-bit WAV audio.");
        // Reject before handing bytes to a decoder, WAV parser, or allocation buffers.
        var fileInfo = new FileInfo(path);
        if (fileInfo.Length < 4 || fileInfo.Length > MaxFileBytes) throw new InvalidDataException("Audio files must be non-empty and no larger than 32 MiB.");
        if (string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase)) {
            var wave = PcmWave.Decode(File.ReadAllBytes(path));
            // A WAV file is fully parsed before this check, so the check only rejects the result.
            // The 32 MiB file cap is what bounds the parsing work.
            if (wave.samples.Length > maxSamples) throw new InvalidDataException("Audio exceeds the decoded sample limit.");
            return wave;
        }
        using var stream = File.OpenRead(path);
        using var mpeg = new NLayer.MpegFile(stream);
        // Radio's Network AudioPlayer layout is fixed at mono/stereo by the game.
        if ((mpeg.Channels != 1 && mpeg.Channels != 2) || mpeg.SampleRate < 8000 || mpeg.SampleRate > 192000) throw new InvalidDataException("Use a mono or stereo MP3 with a supported sample rate.");
        var chunks = new List<float[]>();
        int total = 0;
        while (true) {
            // A fresh buffer is allocated on each pass because the buffer itself is kept in
            // chunks.
            var chunk = new float[16384];
            int read = mpeg.ReadSamples(chunk, 0, chunk.Length);
            if (read == 0) break;
            // total > maxSamples - read is the overflow-free form of total + read > maxSamples.
            // With the default cap of 33554432, total 33554000 and read 500 give 33554000 >
            // 33553932, which rejects the file.
            if (read < 0 || read > chunk.Length || total > maxSamples - read) throw new InvalidDataException("Audio exceeds the decoded sample limit (128 MiB maximum).");
            // Decoders should emit finite PCM; sanitize defensively before clips.
            for (int i = 0; i < read; i++) {
                if (float.IsNaN(chunk[i]) || float.IsInfinity(chunk[i])) throw new InvalidDataException("MP3 contains invalid decoded samples.");
                // Values outside -1 to 1 are clamped, so later stages only see full-scale range.
                chunk[i] = Math.Max(-1f, Math.Min(1f, chunk[i]));
            }
            // Trimming the short final chunk lets the join loop use chunk.Length as the count of
            // valid samples.
            if (read != chunk.Length) Array.Resize(ref chunk, read);
            chunks.Add(chunk);
            total += read;
        }
        // A count not divisible by the channel count leaves a partial frame and is rejected. For
        // example, 16385 floats with 2 channels fails this check.
        if (total == 0 || total % mpeg.Channels != 0) throw new InvalidDataException("MP3 contains no complete audio samples.");
        var samples = new float[total];
        int offset = 0;
        foreach (var chunk in chunks) { Array.Copy(chunk, 0, samples, offset, chunk.Length); offset += chunk.Length; }
        return new PcmWave { samples = samples, channels = mpeg.Channels, rate = mpeg.SampleRate };
    }
}

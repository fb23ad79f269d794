/*
 * Plays short scan beeps from two WAV sounds generated in memory when the class is first used.
 * Both calls stay silent in visual-check mode and swallow playback errors, so a sound problem
 * never interrupts a scan.
 */
using System;
using System.IO;
using System.Media;

namespace SELVOBEX.POS.Desktop;

internal static class ScanFeedback
{
    /// <summary>
    /// Writes a 16 kHz, mono, 16-bit PCM WAV, which gives byte rate 32000 and block align 2. Each
    /// tone gets (Int32)(16000 × seconds) samples, so Failure has 2560 per tone, 5120 in all and
    /// 10240 data bytes.
    /// </summary>
    private static Byte[] Wave(Int32[] tones, Double seconds)
    {
        var frames = (Int32)(16_000 * seconds) * tones.Length; using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + frames * 2); writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((Int16)1); writer.Write((Int16)1); writer.Write(16_000); writer.Write(32_000); writer.Write((Int16)2); writer.Write((Int16)16); writer.Write("data"u8); writer.Write(frames * 2);
        // Each tone ramps in and out over 160 samples (10 ms) to avoid clicks, at amplitude 8000.
        foreach (var tone in tones) for (Int32 i = 0; i < frames / tones.Length; i++) { var t = i / 16_000d; var fade = Math.Min(1, i / 160d) * Math.Min(1, (frames / tones.Length - i) / 160d); writer.Write((Int16)(Math.Sin(2 * Math.PI * tone * t) * 8_000 * fade)); }
        return stream.ToArray();
    }
    private static readonly SoundPlayer Success = new(new MemoryStream(Wave([1_100], .09)));
    private static readonly SoundPlayer Failure = new(new MemoryStream(Wave([440, 260], .16)));
    internal static void Added() { if (!App.IsVisualCheck) try { Success.Play(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
    internal static void Missing() { if (!App.IsVisualCheck) try { Failure.Play(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
}

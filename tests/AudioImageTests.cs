/*
 * Checks AudioImage against real files: sine WAVs made by starting sox, and .tone files written as
 * raw bytes, all in one fresh temp folder. The tests read each finished image back and decode its
 * header as one pair of 32-bit offset and length per entry. They then check where entries land,
 * the 0xFF padding to whole blocks, the size limit, the required entry count and the summed
 * playing time. sox has to start by name for Sine to work.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PELVELIX;
using Xunit;

public class AudioImageTests
{
    /// <summary>
    /// Created once when the class is first used; the GUID keeps separate runs from sharing files.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "audioimage-" + Guid.NewGuid().ToString("N"))).FullName;

    // a sine made by sox: seconds at rate, channels
    static FileInfo Sine(string name, double seconds, int rate, int channels)
    {
        string path = Path.Combine(Dir, name);
        // "-n" means no input file, so sox synthesizes a 440 Hz sine; InvariantCulture keeps
        // seconds like 0.5 written with a dot.
        Process p = Process.Start(new ProcessStartInfo("sox", string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "-n -r {0} -c {1} \"{2}\" synth {3} sine 440", rate, channels, path, seconds)) { UseShellExecute = false });
        p.WaitForExit();
        // A failed sox run stops the test here, not later in AudioImage.
        Assert.Equal(0, p.ExitCode);
        return new FileInfo(path);
    }

    static FileInfo Tone(byte[] bytes)
    {
        // Every call writes the same beep.tone path, so a second call would overwrite the first.
        string path = Path.Combine(Dir, "beep.tone");
        File.WriteAllBytes(path, bytes);
        return new FileInfo(path);
    }

    [Fact]
    public void InternalImageHoldsEachEntryBehindItsHeader()
    {
        byte[] tone = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
        // Six slots; null marks an empty slot.
        FileInfo[] files = { Sine("a.wav", 0.5, 16000, 1), null, Tone(tone), Sine("b.wav", 0.25, 44100, 2), null, null };
        string image = Path.Combine(Dir, "internal.bin");

        Assert.Equal(AudioImage.Result.OK, AudioImage.MakeInternalImage(image, files, AudioImage.InternalSize.I220K));

        byte[] data = File.ReadAllBytes(image);
        Func<int, int> offset = i => BitConverter.ToInt32(data, 8 * i), length = i => BitConverter.ToInt32(data, 8 * i + 4);
        // Six pairs of 8 bytes make a 48-byte header, so the first entry starts at 48; empty slots
        // give offset 0 and length 0, and filled ones follow back to back: 48 + 4001 for the tone,
        // then + 13 for b.wav.
        Assert.Equal(new[] { 48, 0, 48 + 4001, 48 + 4001 + 13, 0, 0 }, Enumerable.Range(0, 6).Select(offset));
        Assert.Equal(new[] { 4001, 0, 13, 4001, 0, 0 }, Enumerable.Range(0, 6).Select(length));
        Assert.Equal((byte)'w', data[offset(0)]);
        Assert.Equal((byte)'w', data[offset(3)]);
        // The .tone entry is copied byte for byte.
        Assert.Equal(tone, data.Skip(offset(2)).Take(13));
        // The image is padded to whole 256-byte blocks, and every byte after the last entry is
        // 0xFF.
        Assert.Equal(0, data.Length % 256);
        Assert.All(data.Skip(offset(3) + 4001), b => Assert.Equal(0xFF, b));

        // Five slots give Error: the internal image takes exactly six.
        Assert.Equal(AudioImage.Result.Error, AudioImage.MakeInternalImage(image, files.Take(5).ToArray(), AudioImage.InternalSize.I220K));
    }

    [Fact]
    public void ImageOverItsSizeIsToLargeAndLeavesNoFile()
    {
        // 28 seconds of sound exceeds the I220K size.
        FileInfo[] files = { Sine("long.wav", 28, 8000, 1), null, null, null, null, null };
        string image = Path.Combine(Dir, "big.bin");

        Assert.Equal(AudioImage.Result.ToLarge, AudioImage.MakeInternalImage(image, files, AudioImage.InternalSize.I220K));
        // An image that is too large leaves no file behind.
        Assert.False(File.Exists(image));
    }

    [Fact]
    public void ExternalImageTakesSixtyOneEntries()
    {
        var files = new FileInfo[61];
        files[60] = Tone(new byte[] { 9 });
        string image = Path.Combine(Dir, "external.bin");

        Assert.Equal(AudioImage.Result.OK, AudioImage.MakeExternalImage(image, files, AudioImage.ExternalSize.E786K));
        byte[] data = File.ReadAllBytes(image);
        // 61 pairs of 8 bytes make a 488-byte header; with every other slot empty, the only entry
        // starts right after it.
        Assert.Equal(488, BitConverter.ToInt32(data, 8 * 60));
        Assert.Equal(9, data[488]);

        // Sixty slots give Error: the external image takes exactly 61.
        Assert.Equal(AudioImage.Result.Error, AudioImage.MakeExternalImage(image, new FileInfo[60], AudioImage.ExternalSize.E786K));
    }

    [Fact]
    public void TotalLengthSumsTheEntriesAndFailsOnWhatSoxCannotRead()
    {
        FileInfo[] files = { Sine("c.wav", 0.5, 16000, 1), null, Tone(new byte[] { 1 }), Sine("d.wav", 0.25, 32000, 2) };
        // The sines give 0.5 s and 0.25 s, so the expected total leaves 0.001625 s for the
        // one-byte .tone entry; the comparison uses 6 decimal places.
        Assert.Equal(0.751625, AudioImage.GetTotalLength(files), 6);
        // soxi prints "0.500000" whatever the user's locale, also where the decimal separator is a comma
        var culture = Thread.CurrentThread.CurrentCulture;
        // de-DE writes decimals with a comma, so this checks that the length is parsed without the
        // thread's culture.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(0.751625, AudioImage.GetTotalLength(files), 6);
        }
        finally
        {
            // Restoring in finally keeps a failed assertion from leaving de-DE on this thread for
            // later tests.
            Thread.CurrentThread.CurrentCulture = culture;
        }

        string bad = Path.Combine(Dir, "bad.wav");
        File.WriteAllText(bad, "not audio");
        // A file sox cannot read makes GetTotalLength throw, not return a partial sum.
        Assert.Throws<InvalidOperationException>(() => AudioImage.GetTotalLength(new[] { new FileInfo(bad) }));
    }
}

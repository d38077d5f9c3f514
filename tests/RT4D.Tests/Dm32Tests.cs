/*
 * Tests for the DM-32UV block codeplug, kept as a map from block number to a BlockSize byte array.
 * Plan builds the image to write from a codeplug file and the radio's memory, keeping the radio's
 * calibration and setting the Radio ID. Changed lists the blocks to write, and CPS files must
 * round-trip and refuse truncated data. An emulated radio checks that writes skip calibration
 * blocks and report blocks the radio refuses.
 */
using RadioCore;
using RadioStubs;

namespace RT4D.Tests;

public class Dm32Tests
{
    static byte[] Fill(byte v) => Enumerable.Repeat(v, Dm32.BlockSize).ToArray();

    // рация: настройки с Radio ID, пустые каналы, калибровка
    static Dictionary<byte, byte[]> Radio(int id)
    {
        var s = new byte[Dm32.BlockSize];
        // The Radio ID sits in the first four bytes of block 0, in the host byte order of
        // BitConverter.
        BitConverter.GetBytes(id).CopyTo(s, 0);
        return new() { [0] = s, [0x10] = Fill(0xFF), [0xC0] = Fill(0x5A) };
    }

    [Theory]
    [InlineData(0, 1234567)]        // без Radio ID с сервера остаётся прежний рации
    [InlineData(2501234, 2501234)]
    public void Plan_puts_codeplug_in_keeps_calibration_and_sets_radio_id(int given, int expect)
    {
        var radio = Radio(1234567);
        // The codeplug goes through a file round trip, so Plan gets blocks exactly as parsed from
        // a file.
        var cps = Dm32.FromCpsFile(Dm32.ToCpsFile(new() { [0] = Fill(2), [0x10] = Fill(7), [0xC0] = Fill(1) }));
        var want = Dm32.Plan(cps, radio, given);
        Assert.Equal(expect, Dm32.RadioIdOf(want));
        Assert.Equal(Fill(7), want[0x10]);
        Assert.Equal(Fill(0x5A), want[0xC0]);
        Assert.Equal(1234567, Dm32.RadioIdOf(radio));   // прочитанная память не меняется
        // Block 0 differs from the radio's in its contents and 0x10 differs in channels, but 0xC0
        // does not count because Plan kept the radio's calibration.
        Assert.Equal(new byte[] { 0, 0x10 }, Dm32.Changed(want, radio));
    }

    [Fact]
    public void Changed_lists_new_and_different_blocks_never_calibration()
    {
        var radio = Radio(5);
        var want = Radio(5);
        want[0x10][3] = 1;
        want[0xC0][0] = 0;
        // A block the radio lacks counts as changed, and the result is in ascending block order.
        want[0x20] = Fill(0);
        Assert.Equal(new byte[] { 0x10, 0x20 }, Dm32.Changed(want, radio));
        Assert.Empty(Dm32.Changed(Radio(5), radio));
        // Radios 5 and 6 differ only in the Radio ID, so block 0 is the only change.
        Assert.Equal(new byte[] { 0 }, Dm32.Changed(Radio(6), radio));
    }

    [Fact]
    public void Damaged_codeplug_file_is_refused()
    {
        // The file holds only the header and one block's worth of bytes, which is expected to be
        // rejected as damaged.
        var f = System.Text.Encoding.ASCII.GetBytes("DM32CPS1").Concat(new byte[Dm32.BlockSize]).ToArray();   // блок оборван
        Assert.Contains("повреждён", Assert.Throws<FlashException>(() => Dm32.FromCpsFile(f)).Message);
    }

    [Fact]
    public void Write_skips_calibration_and_reports_a_refused_block()
    {
        using var box = new Sandbox();
        using var r = new Dm32Radio(box.State);
        string port = r.Start();
        var before = Dm32.ReadRadio(port, new NoUi(), () => false).blocks;
        Dm32.WriteAndVerify(port, new() { [0x10] = Fill(3), [0xC0] = Fill(0), [0xC1] = Fill(0) }, new NoUi());
        var after = Dm32.ReadRadio(port, new NoUi(), () => false).blocks;
        Assert.Equal(Fill(3), after[0x10]);
        Assert.Equal(before[0xC0], after[0xC0]);
        Assert.Equal(before[0xC1], after[0xC1]);
        // The emulator's calibration log must not exist, which shows that no write reached 0xC0 or
        // 0xC1.
        Assert.False(File.Exists(r.CalibrationLog));
        var e = Assert.Throws<FlashException>(() => Dm32.WriteAndVerify(port, new() { [0x77] = Fill(3) }, new NoUi()));
        // The error names the refused block in hex.
        Assert.Contains("отказалась записать блок памяти 0x77", e.Message);
    }
}

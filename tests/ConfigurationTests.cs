/*
 * Checks Configuration's 512-byte block form: ToByte writes each field at a fixed offset and
 * FromByte reads it back. Changed gives a configuration that differs from the defaults in the
 * header fields and in plan 1. AssertSame compares two configurations field by field over plans 0
 * and 1. BoardTests reuses both helpers to check a round trip through the board.
 */
using System;
using System.Text;
using PELVELIX;
using Xunit;

public class ConfigurationTests
{
    internal static Configuration Changed()
    {
        var config = new Configuration { Location = "Main St", Intersection = "Main St / 5th Ave", OrderNumber = "Q-1042", NightModeEnabled = 1, NightModeStart = 1320, NightModeEnd = 360 };
        config.Plans[1].Mode = 3;
        config.Plans[1].WalkDelay = 250;
        config.Plans[1].agc.A = 50;
        config.Plans[1].lagc.max = 90;
        return config;
    }

    internal static void AssertSame(Configuration expected, Configuration actual)
    {
        Assert.Equal(expected.Location, actual.Location);
        Assert.Equal(expected.Intersection, actual.Intersection);
        Assert.Equal(expected.OrderNumber, actual.OrderNumber);
        Assert.Equal(expected.NightModeEnabled, actual.NightModeEnabled);
        Assert.Equal(expected.NightModeStart, actual.NightModeStart);
        Assert.Equal(expected.NightModeEnd, actual.NightModeEnd);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(expected.Plans[i].Mode, actual.Plans[i].Mode);
            Assert.Equal(expected.Plans[i].WalkDelay, actual.Plans[i].WalkDelay);
            Assert.Equal(expected.Plans[i].LongPressTime, actual.Plans[i].LongPressTime);
            // The AGC fields are compared through their byte form instead of one by one.
            Assert.Equal(expected.Plans[i].agc.ToByte(), actual.Plans[i].agc.ToByte());
            Assert.Equal(expected.Plans[i].lagc.ToByte(), actual.Plans[i].lagc.ToByte());
        }
    }

    [Fact]
    public void ToByteWritesTheBlockLayoutAndFromByteReadsItBack()
    {
        Configuration config = Changed();
        byte[] data = config.ToByte();

        Assert.Equal(512, data.Length);
        // The block begins with a fixed 32-bit value.
        Assert.Equal(0xDEADBEF5u, BitConverter.ToUInt32(data, 0));
        Assert.Equal("Main St\0", Encoding.ASCII.GetString(data, 4, 8));
        // Location fills bytes 4 to 35, and its last byte here is 0, so Intersection starts at 36.
        Assert.Equal(0, data[4 + 31]);
        Assert.Equal("Main St / 5th Ave", Encoding.ASCII.GetString(data, 36, 17));
        // Intersection runs 64 bytes, from 36 to 99, so OrderNumber starts at 100.
        Assert.Equal("Q-1042", Encoding.ASCII.GetString(data, 100, 6));
        Assert.Equal(1320, BitConverter.ToInt32(data, 136));
        // Plans start at 144 and take 88 bytes each, so plan 1 starts at 232.
        int plan1 = 144 + 88;
        Assert.Equal(3, BitConverter.ToInt32(data, plan1 + 28));
        // Within a plan, Mode is at +28, the agc block at +40 with A at +4, and the lagc block at
        // +64 with max at +20.
        Assert.Equal(50, BitConverter.ToInt32(data, plan1 + 40 + 4));
        Assert.Equal(90, BitConverter.ToInt32(data, plan1 + 64 + 20));
        // Two 88-byte plans end at 320; the remaining 192 bytes are 0xFF.
        Assert.All(new ArraySegment<byte>(data, 320, 192), b => Assert.Equal(0xFF, b));

        AssertSame(config, Configuration.FromByte(data));

        // a string longer than its field is cut to it, and the fields behind it keep their places
        config.Location = new string('L', 40);
        Configuration back = Configuration.FromByte(config.ToByte());
        // 40 characters are cut to the 32-byte field, which the string then fills completely.
        Assert.Equal(new string('L', 32), back.Location);
        Assert.Equal(config.Intersection, back.Intersection);
        Assert.Equal(config.NightModeEnd, back.NightModeEnd);
    }
}

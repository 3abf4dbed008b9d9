/*
 * Runs the PELVELIX board classes against the FTD2XX_NET board, whose settings, memories, clock
 * offset and restart log are static and so outlive each test. A shared fixture sets up the USB
 * chip once, before the first test. The tests then flash firmware, query identity, clock and
 * settings, write and read back configuration and audio memory, and count restarts in the log.
 * Each test opens and disposes its own SerialComm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Ports;
using FlashMagicARMCortexNET;
using FTD2XX_NET;
using PELVELIX;
using Xunit;

// A new board as a caller meets it: the USB chip set up once, then used one call after another.
public class NewBoard
{
    /// <summary>
    /// xUnit creates this fixture once for the whole collection, so ClearSerialNumber runs once and
    /// every test uses the port it returned.
    /// </summary>
    public readonly string Port = FTDIInitializer.ClearSerialNumber();
}

/// <summary>
/// Parallel runs are off because every test drives the same static board state.
/// </summary>
[CollectionDefinition("Board", DisableParallelization = true)]
public class BoardCollection : ICollectionFixture<NewBoard> { }

[Collection("Board")]
public class BoardTests
{
    // a data record at 0x0000, one behind extended linear address 0x0007 (0x70000), the end
    const string Hex = ":0400000001020304F2\n:020000040007F3\n:03001000AABBCCBC\n:00000001FF\n";

    readonly NewBoard _board;

    public BoardTests(NewBoard board)
    {
        _board = board;
    }

    static string HexFile(string text)
    {
        // GetTempFileName creates the file, which WriteAllText then fills.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ClearSerialNumberSetsUpTheChipAndReturnsItsPort()
    {
        // The port returned is expected to be the first serial port name on the machine.
        Assert.Equal(SerialPort.GetPortNames()[0], _board.Port);

        var ftdi = new FTDI();
        var list = new FTDI.FT_DEVICE_INFO_NODE[1];
        ftdi.GetDeviceList(list);
        // After setup the chip is found by the description "Advisor" with an empty serial number.
        Assert.Equal("Advisor", list[0].Description);
        Assert.Equal("", list[0].SerialNumber);
        Assert.Equal(FTDI.FT_STATUS.FT_OK, ftdi.OpenByDescription("Advisor"));
        var eeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
        ftdi.ReadFT232REEPROM(eeprom);
        ftdi.Close();
        Assert.Equal("Quatelor", eeprom.Manufacturer);
        // The EEPROM is expected to hold that manufacturer string with the serial number disabled.
        Assert.False(eeprom.SerNumEnable);
        // FindAGPSCOMPort locates the same port ClearSerialNumber returned.
        Assert.Equal(_board.Port, SerialComm.FindAGPSCOMPort());
    }

    [Fact]
    public void FlashProgramsTheHexFileReportingEachPhase()
    {
        var seen = new List<string>();
        object sender = new object();
        // The handler checks that the sender given to Flash reaches every progress event
        // unchanged.
        ProgressChangedEvent progress = (s, e) => { Assert.Same(sender, s); seen.Add(e.Message); };
        Firmware.ProgressChanged += progress;
        try
        {
            Firmware.Flash(HexFile(Hex), _board.Port, sender);
        }
        finally
        {
            // Removing the handler in finally keeps this static event from collecting messages
            // during later tests.
            Firmware.ProgressChanged -= progress;
        }
        // Erasing is reported once, at 0x0; programming and verifying are each reported per data
        // record, at 0x0 and at 0x0007 << 16 + 0x0010 = 0x70010; the address and end records give
        // no message.
        Assert.Equal(new[] { "FM_STATUS_ERASING 0x0", "FM_STATUS_PROGRAMMING 0x0", "FM_STATUS_PROGRAMMING 0x70010", "FM_STATUS_VERIFYING 0x0", "FM_STATUS_VERIFYING 0x70010" }, seen);
    }

    [Fact]
    public void FlashFailsOnABadChecksumAndOnAnUnknownPort()
    {
        // Same record as the first line of Hex with its checksum byte raised by one.
        var e = Assert.Throws<FMException>(() => Firmware.Flash(HexFile(":0400000001020304F3\n:00000001FF\n"), _board.Port, null));
        Assert.Equal(Errors.ERROR_CHECKSUM, e.Error);
        // This ToString form is what Example prints for flash failures.
        Assert.Equal(e.Message + " (ERROR_CHECKSUM)", e.ToString());

        // An unknown port gives IOException rather than FMException.
        var io = Assert.Throws<IOException>(() => Firmware.Flash(HexFile(Hex), "COM-NONE", null));
        Assert.Equal("Unable to find COM port.", io.Message);
    }

    [Fact]
    public void OpenedBoardAnswersIdentityClockAndSettings()
    {
        using (var comm = new SerialComm())
        {
            comm.Open();
            Assert.Equal("ADV-0001", comm.GetHWSerial());
            Assert.Equal("Advisor 1.0", comm.GetVersion());

            comm.SendTime(new DateTime(2031, 3, 4, 5, 6, 7));
            // Only the start of the seconds field is checked, so up to ten seconds may pass
            // between setting and reading.
            Assert.StartsWith("3/4/2031 5:06:0", comm.GetTime());
            comm.SendTime();
            // Compared only up to the hour because the clock keeps running after SendTime.
            Assert.StartsWith(DateTime.Now.ToString("M/d/yyyy H:", System.Globalization.CultureInfo.InvariantCulture), comm.GetTime());

            comm.SendSetting("volume", 42);
            Assert.Equal(42, comm.GetSetting("volume"));
            // A setting that was never written gives IOException rather than a default value.
            var e = Assert.Throws<IOException>(() => comm.GetSetting("neverset"));
            Assert.Equal("Invalid value.", e.Message);
        }
    }

    [Fact]
    public void ConfigurationWrittenIsReadBack()
    {
        using (var comm = new SerialComm())
        {
            comm.Open();
            Configuration config = ConfigurationTests.Changed();
            comm.WriteData(config);
            ConfigurationTests.AssertSame(config, comm.ReadConfig());
            // ReadData returns exactly the bytes ToByte produced, both 256-byte blocks.
            Assert.Equal(config.ToByte(), comm.ReadData(SerialComm.Memory.InternalConfig));

            // a last block shorter than 256 bytes is sent too, padded with 0xFF
            byte[] odd = new byte[300];
            odd[299] = 7;
            comm.WriteData(SerialComm.Memory.InternalConfig, odd);
            byte[] back = comm.ReadData(SerialComm.Memory.InternalConfig);
            Assert.Equal(odd, back.Take(300));
            Assert.All(back.Skip(300), b => Assert.Equal(0xFF, b));
            // 300 bytes take two blocks: 256 + 44, and the second block is padded with 212 bytes
            // of 0xFF to 512.
            Assert.Equal(512, back.Length);

            // The two memories fail differently: audio cannot be read back at all, and the
            // external log is rejected with another exception.
            Assert.Throws<NotSupportedException>(() => comm.ReadData(SerialComm.Memory.InternalAudio));
            Assert.Throws<InvalidOperationException>(() => comm.ReadData(SerialComm.Memory.ExternalLog));
        }
    }

    [Fact]
    public void AudioImageGoesBlockByBlockToOneHundredPercent()
    {
        using (var comm = new SerialComm())
        {
            comm.Open();
            var percents = new List<int>();
            comm.ProgressChanged += (s, e) => percents.Add(e.Percent);
            comm.WriteData(SerialComm.Memory.InternalAudio, new byte[4 * 256]);
            // Four blocks give one event each, 25 percent apart.
            Assert.Equal(new[] { 25, 50, 75, 100 }, percents);
            // the board answered each block: commands are read again after them
            Assert.Equal("ADV-0001", comm.GetHWSerial());

            // The external log memory cannot be written either.
            Assert.Throws<InvalidOperationException>(() => comm.WriteData(SerialComm.Memory.ExternalLog, new byte[256]));
        }
    }

    [Fact]
    public void LogCountsRestartsAndClearLogEmptiesIt()
    {
        const string header = "Date,Hour,Boots,Conflicts,Minvol,Maxvol,Shortpress,Extendedpress,SyncCall";
        using (var comm = new SerialComm())
        {
            comm.Open();
            // Clearing first drops the restarts other tests caused, because the log lives in
            // static board state.
            comm.ClearLog();
            comm.SendTime(new DateTime(2030, 12, 24, 18, 30, 0));
            comm.ResetDevice();
            comm.ResetDevice();
            string[] lines = comm.GetLog().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Both restarts fall in the same hour of the clock set above, so the log has one line
            // counting 2 boots under date 12/24/2030 and hour 18.
            Assert.Equal(new[] { header, "12/24/2030,18,2,0,0,0,0,0,0" }, lines);

            comm.ClearLog();
            // An empty log still returns its header line.
            Assert.Equal(header + "\n", comm.GetLog());
        }
    }
}

/*
 * Runs the whole setup of a new board from the command line. It sets up the USB chip, flashes the
 * firmware through the COM port that call returns, then in one SerialComm session sets the board
 * clock, writes a configuration and reads it back. It then builds an internal audio image from the
 * six entries, uploads it, and prints the board's version, serial number, time and log. The steps
 * run in this order and each has to succeed before the next. A wrong argument count exits with 2,
 * and any exception exits with 1.
 */
using System;
using System.IO;
using System.Linq;
using PELVELIX;

namespace Example
{
    // A new Advisor board from start to end: Example.exe FIRMWARE.hex ENTRY1 ... ENTRY6 (audio or .tone files),
    // run where a sox folder holds sox.exe and soxi.exe.
    static class Program
    {
        static int Main(string[] args)
        {
            // The firmware path plus exactly six entries; MakeInternalImage gives Error for any
            // other entry count (five fails in the tests).
            if (args.Length != 7)
            {
                Console.Error.WriteLine("usage: Example.exe FIRMWARE.hex ENTRY1 ENTRY2 ENTRY3 ENTRY4 ENTRY5 ENTRY6");
                return 2;
            }
            try
            {
                string port = FTDIInitializer.ClearSerialNumber();
                Console.WriteLine("USB chip set up, COM port " + port);

                // Firmware.ProgressChanged is a static event and this handler is never removed, so
                // it stays attached for the rest of the process.
                Firmware.ProgressChanged += (sender, e) => Console.WriteLine("flash: " + e.Message);
                // The null third argument is passed through to progress handlers as their sender.
                Firmware.Flash(args[0], port, null);

                using (SerialComm comm = new SerialComm())
                {
                    comm.Open();
                    // With no argument the board clock is set to the PC's current time.
                    comm.SendTime();

                    // Only the three text fields are set; night mode and the plans keep their
                    // defaults, which the next line prints back.
                    comm.WriteData(new Configuration { Location = "Example", Intersection = "First / Main", OrderNumber = "0001" });
                    Configuration config = comm.ReadConfig();
                    Console.WriteLine("configuration read back: {0}, {1}, {2}, night mode {3} {4}-{5}, AGC A {6} B {7}",
                        config.Location, config.Intersection, config.OrderNumber, config.NightModeEnabled, config.NightModeStart,
                        config.NightModeEnd, config.Plans[0].agc.A, config.Plans[0].agc.B);

                    // Skipping the firmware path leaves six FileInfo entries, in argument order.
                    FileInfo[] files = args.Skip(1).Select(f => new FileInfo(f)).ToArray();
                    string image = Path.GetTempFileName();
                    AudioImage.Result result = AudioImage.MakeInternalImage(image, files, AudioImage.InternalSize.I476K);
                    // GetTotalLength throws InvalidOperationException on an entry sox cannot read,
                    // which ends the run with exit code 1 through the catch below.
                    Console.WriteLine("internal image: {0}, {1:0.000} s playing time", result, AudioImage.GetTotalLength(files));
                    if (result != AudioImage.Result.OK)
                        return 1;

                    // "\r" rewrites the same console line for each block; the WriteLine after the
                    // upload ends that line.
                    comm.ProgressChanged += (sender, e) => Console.Write("\rupload: {0} %", e.Percent);
                    comm.WriteData(SerialComm.Memory.InternalAudio, File.ReadAllBytes(image));
                    Console.WriteLine();
                    File.Delete(image);

                    Console.WriteLine("version: " + comm.GetVersion());
                    Console.WriteLine("serial number: " + comm.GetHWSerial());
                    Console.WriteLine("time: " + comm.GetTime());
                    // The log text already ends its lines with "\n", so Write is used here.
                    Console.Write("log:\n" + comm.GetLog());
                }
                return 0;
            }
            catch (Exception e)
            {
                // FMException.ToString adds the error name in parentheses to the message, so flash
                // failures show their error code.
                Console.Error.WriteLine("error: " + (e is FlashMagicARMCortexNET.FMException ? e.ToString() : e.Message));
                return 1;
            }
        }
    }
}

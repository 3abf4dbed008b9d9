/*
 * Flashes a hex file to a microcontroller over a serial port using the FlashMagic library. It
 * waits for the port to appear, connects, erases the whole chip, programs and verifies, and always
 * disconnects afterwards. Each library progress callback is forwarded to the static
 * ProgressChanged event with the caller's sender.
 */
using System;
using FlashMagicARMCortexNET;
using System.IO.Ports;
using System.Threading;
using System.IO;

namespace PELVELIX
{
    public class Firmware
    {
        public static event ProgressChangedEvent ProgressChanged;

        public static void Flash(string hexfile, string comportname, object sender)
        {
            // Polls every 500 ms; because of the post-decrement the check runs 22 times, about 11
            // seconds, before giving up.
            int maxtrys = 20;
            while (Array.IndexOf(SerialPort.GetPortNames(), comportname) == -1)
            {
                Thread.Sleep(500);
                if (maxtrys-- < 0)
                {
                    throw new IOException("Unable to find COM port.");
                }
            }
            FlashMagicARMCortexNET.COMOptions opts = new COMOptions
            {
                baudrate = 230400,
                clocks = 0,
                halfduplex = 0,
                hwconfig = FlashMagicARMCortexNET.HardwareConfigurations.FM_HW_ENABLE_HCLP_DTR,
                hwt1 = 100,
                hwt2 = 100,
                interfacetype = FlashMagicARMCortexNET.Interfaces.FM_INTERFACE_RS232,
                port = comportname,
                selecteddevice = Devices.LPC2368
            };



            FlashMagic fm = new FlashMagic();
            fm.SetAutobaudConfiguration(200, 200, 50);
            // Any exception from connect, erase, program or verify propagates after the
            // disconnect.
            try
            {
                fm.Connect(opts);
                fm.SetTimeouts(4, 60);
                fm.Erase(EraseTypes.FM_ERASE_TYPE_FULL_CHIP, 0, 1, new FlashMagic.PROGRESSFUNC(_fmProgress), sender, hexfile);
                fm.Program(hexfile, 0, 0, 0, 1, null, null, 0, 0, 0, _fmProgress, sender);
                fm.Verify(hexfile, 1, new FlashMagic.PROGRESSFUNC(_fmProgress), sender);
            }
            finally
            {
                fm.Disconnect();
            }

        }

        /// <summary>
        /// The message is the status name followed by Value in hex, such as " 0x1F"; Percent is
        /// always 0, Value2 is unused, and every callback returns 1.
        /// </summary>
        static int _fmProgress(FlashMagicARMCortexNET.OperationStatus Status, UInt32 Value, UInt32 Value2, object CallbackParam)
        {
            if (ProgressChanged != null)
                ProgressChanged(CallbackParam, new ProgressChangedDetails(Status.ToString() + string.Format(" 0x{0:X}", Value), 0));

            return 1;
        }
    }
}

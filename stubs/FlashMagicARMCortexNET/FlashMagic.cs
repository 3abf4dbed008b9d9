// Stand-in for Flash Magic's .NET API (FlashMagicARMCortexNET), written from its caller Firmware.cs; not
// Flash Magic's code. It plays the programmer and the LPC2368: the chip's 512 KB flash is kept in memory,
// Intel HEX files are really read, written and verified. FMException comes from FlashMagicARMCortexNET/FMException.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FlashMagicARMCortexNET
{
    public enum HardwareConfigurations { FM_HW_ENABLE_HCLP_DTR }
    public enum Interfaces { FM_INTERFACE_RS232 }
    public enum Devices { LPC2368 }
    public enum EraseTypes { FM_ERASE_TYPE_FULL_CHIP }
    public enum OperationStatus { FM_STATUS_ERASING, FM_STATUS_PROGRAMMING, FM_STATUS_VERIFYING }
    public enum Errors { ERROR_GENERIC, ERROR_NOT_CONNECTED, ERROR_FILE, ERROR_CHECKSUM, ERROR_ADDRESS, ERROR_VERIFY }

    public class COMOptions
    {
        public int baudrate, clocks, halfduplex, hwt1, hwt2;
        public HardwareConfigurations hwconfig;
        public Interfaces interfacetype;
        public string port;
        public Devices selecteddevice;
    }

    public class FlashMagic
    {
        public delegate int PROGRESSFUNC(OperationStatus Status, uint Value, uint Value2, object CallbackParam);

        private const int FLASHSIZE = 512 * 1024;
        private static readonly byte[] _flash = new byte[FLASHSIZE];
        private bool _connected;

        public void SetAutobaudConfiguration(int attempts, int delay, int interval) { }

        /// <summary>
        /// No step here waits on the chip, so nothing can time out as it can in the library.
        /// </summary>
        public void SetTimeouts(int shortTimeout, int longTimeout) { }

        /// <summary>
        /// Only checks that a port name is given and sets a flag; unlike the library, it opens no
        /// serial port, ignores baud rate, hardware configuration and autobaud settings, and never
        /// fails to reach the chip.
        /// </summary>
        public void Connect(COMOptions options)
        {
            if (string.IsNullOrEmpty(options.port))
                throw new FMException(Errors.ERROR_NOT_CONNECTED, "No port given.");
            _connected = true;
        }

        public void Disconnect()
        {
            _connected = false;
        }

        public void Erase(EraseTypes type, int first, int last, PROGRESSFUNC progress, object callbackParam, string hexFile)
        {
            checkConnected();
            for (int i = 0; i < FLASHSIZE; i++)
                _flash[i] = 0xFF;
            progress(OperationStatus.FM_STATUS_ERASING, 0, FLASHSIZE, callbackParam);
        }

        public void Program(string hexFile, int fill, int checksums, int protect, int option, string param1, string param2,
            int param3, int param4, int param5, PROGRESSFUNC progress, object callbackParam)
        {
            checkConnected();
            foreach (KeyValuePair<uint, byte[]> record in readHex(hexFile))
            {
                Array.Copy(record.Value, 0, _flash, record.Key, record.Value.Length);
                progress(OperationStatus.FM_STATUS_PROGRAMMING, record.Key, (uint)record.Value.Length, callbackParam);
            }
        }

        public void Verify(string hexFile, int option, PROGRESSFUNC progress, object callbackParam)
        {
            checkConnected();
            foreach (KeyValuePair<uint, byte[]> record in readHex(hexFile))
            {
                for (int i = 0; i < record.Value.Length; i++)
                {
                    if (_flash[record.Key + i] != record.Value[i])
                        throw new FMException(Errors.ERROR_VERIFY, string.Format("Verify failed at 0x{0:X}.", record.Key + i));
                }
                progress(OperationStatus.FM_STATUS_VERIFYING, record.Key, (uint)record.Value.Length, callbackParam);
            }
        }

        private void checkConnected()
        {
            if (!_connected)
                throw new FMException(Errors.ERROR_NOT_CONNECTED, "Not connected.");
        }

        // The data records of an Intel HEX file, as (flash address, bytes).
        private static List<KeyValuePair<uint, byte[]>> readHex(string hexFile)
        {
            if (!File.Exists(hexFile))
                throw new FMException(Errors.ERROR_FILE, "File not found: " + hexFile);

            var records = new List<KeyValuePair<uint, byte[]>>();
            uint baseAddress = 0;
            foreach (string text in File.ReadAllLines(hexFile))
            {
                string line = text.Trim();
                if (line.Length == 0)
                    continue;
                byte[] bytes = parseRecord(line);
                byte sum = 0;
                foreach (byte b in bytes)
                    sum += b;
                if (sum != 0)
                    throw new FMException(Errors.ERROR_CHECKSUM, "Bad checksum: " + line);

                byte[] data = new byte[bytes[0]];
                Array.Copy(bytes, 4, data, 0, data.Length);
                uint offset = (uint)(bytes[1] << 8 | bytes[2]);
                switch (bytes[3])
                {
                    case 0:
                        if (baseAddress + offset + data.Length > FLASHSIZE)
                            throw new FMException(Errors.ERROR_ADDRESS, string.Format("Address 0x{0:X} is outside the flash.", baseAddress + offset));
                        records.Add(new KeyValuePair<uint, byte[]>(baseAddress + offset, data));
                        break;
                    case 1:
                        return records;
                    case 2:
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 4;
                        break;
                    case 4:
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 16;
                        break;
                }
            }
            return records;
        }

        private static byte[] parseRecord(string line)
        {
            try
            {
                if (line[0] != ':' || line.Length % 2 != 1)
                    throw new FormatException();
                byte[] bytes = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = byte.Parse(line.Substring(1 + 2 * i, 2), NumberStyles.HexNumber);
                if (bytes.Length < 5 || bytes.Length != bytes[0] + 5 || ((bytes[3] == 2 || bytes[3] == 4) && bytes[0] != 2))
                    throw new FormatException();
                return bytes;
            }
            catch (FormatException)
            {
                throw new FMException(Errors.ERROR_FILE, "Malformed record: " + line);
            }
        }
    }
}

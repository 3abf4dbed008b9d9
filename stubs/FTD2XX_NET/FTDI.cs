// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET), written from its callers SerialComm.cs and
// FTDIInitializer.cs; not FTDI's code. One FT232R chip is attached, process-wide, as it leaves the factory,
// with the Advisor board (Board.cs) behind it.
using System.IO.Ports;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_OTHER_ERROR }

        public enum FT_DEVICE { FT_DEVICE_232R }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer;
            public string Description;
            public bool SerNumEnable;
        }

        private const string CHIPSERIAL = "A9K4X2QL";
        private const uint CHIPLOCATION = 0x2131;

        // what the EEPROM holds, and what the chip enumerated with at its last start
        private static readonly FT232R_EEPROM_STRUCTURE _eeprom = new FT232R_EEPROM_STRUCTURE { Manufacturer = "FTDI", Description = "FT232R USB UART", SerNumEnable = true };
        private static FT232R_EEPROM_STRUCTURE _enumerated = copy(_eeprom, new FT232R_EEPROM_STRUCTURE());

        private bool _open, _dtr;
        private uint _baudRate = 9600;
        private byte _wordLength = 8, _stopBits, _parity;

        private static FT232R_EEPROM_STRUCTURE copy(FT232R_EEPROM_STRUCTURE from, FT232R_EEPROM_STRUCTURE to)
        {
            to.Manufacturer = from.Manufacturer;
            to.Description = from.Description;
            to.SerNumEnable = from.SerNumEnable;
            return to;
        }

        private static string serialNumber
        {
            get { return _enumerated.SerNumEnable ? CHIPSERIAL : string.Empty; }
        }

        private FT_STATUS open(bool match)
        {
            _open = match;
            return match ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        private FT_STATUS opened()
        {
            return _open ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Always reports one device without asking any driver, whereas the library counts the FTDI
        /// devices actually attached.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = 1;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist.Length > 0)
                devicelist[0] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_232R, LocId = CHIPLOCATION, SerialNumber = serialNumber, Description = _enumerated.Description };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return open(serialnumber == serialNumber);
        }

        public FT_STATUS OpenByDescription(string description)
        {
            return open(description == _enumerated.Description);
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            return open(location == CHIPLOCATION);
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = opened();
            _open = false;
            return status;
        }

        public FT_STATUS CyclePort()
        {
            FT_STATUS status = opened();
            if (status == FT_STATUS.FT_OK)
            {
                _enumerated = copy(_eeprom, new FT232R_EEPROM_STRUCTURE());
                _open = false;
            }
            return status;
        }

        /// <summary>
        /// Takes the first port name the system lists, whatever device it belongs to, while the
        /// library gives the COM port its driver assigned to this chip.
        /// </summary>
        public FT_STATUS GetCOMPort(out string comportname)
        {
            string[] ports = SerialPort.GetPortNames();
            comportname = ports.Length > 0 ? ports[0] : string.Empty;
            if (!_open)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            return ports.Length > 0 ? FT_STATUS.FT_OK : FT_STATUS.FT_OTHER_ERROR;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (_open)
                copy(_eeprom, ee232r);
            return opened();
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (_open)
                copy(ee232r, _eeprom);
            return opened();
        }

        public FT_STATUS SetBaudRate(uint baudrate)
        {
            if (_open)
                _baudRate = baudrate;
            return opened();
        }

        /// <summary>
        /// The arguments are ignored, while the library applies the flow control setting to the
        /// open device.
        /// </summary>
        public FT_STATUS SetFlowControl(ushort flowcontrol, byte xon, byte xoff)
        {
            return opened();
        }

        /// <summary>
        /// The timeouts are dropped, so Read below returns at once with whatever the board holds,
        /// instead of waiting up to the read timeout for the requested bytes as the library does.
        /// </summary>
        public FT_STATUS SetTimeouts(uint readtimeout, uint writetimeout)
        {
            return opened();
        }

        public FT_STATUS SetDataCharacteristics(byte databits, byte stopbits, byte parity)
        {
            if (_open)
            {
                _wordLength = databits;
                _stopBits = stopbits;
                _parity = parity;
            }
            return opened();
        }

        /// <summary>
        /// RTS is only checked against the open state here, while the library drives the line on
        /// the chip.
        /// </summary>
        public FT_STATUS SetRTS(bool enable)
        {
            return opened();
        }

        // a DTR pulse, high then low, restarts the board
        public FT_STATUS SetDTR(bool enable)
        {
            if (_open)
            {
                if (_dtr && !enable)
                    Board.Restart();
                _dtr = enable;
            }
            return opened();
        }

        public FT_STATUS Purge(uint purgemask)
        {
            if (_open && (purgemask & 1) != 0)
                Board.DropAnswer();
            return opened();
        }

        // the board reads only what comes at 115200 8N1
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (!_open)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (_baudRate == 115200 && _wordLength == 8 && _stopBits == 0 && _parity == 0)
                Board.Receive(dataBuffer, numBytesToWrite);
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (!_open)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            numBytesRead = (uint)Board.Send(dataBuffer, (int)numBytesToRead);
            return FT_STATUS.FT_OK;
        }
    }
}

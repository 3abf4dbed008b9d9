/*
 * Talks to a device over an FTDI USB serial link using a line-based ASCII protocol: commands are
 * lines joined by '\n', and each reply is one line read up to '\n', with "OK" as the
 * acknowledgement. Every method uses the shared _FTDIDevice handle, so Open must run first. Bulk
 * writes first send a filesystem-init command chosen by the target memory, then stream 256-byte
 * blocks that are each acknowledged, raising ProgressChanged as they go. Configuration reads ask
 * for a block count and then pull that many raw 256-byte blocks. GetLog turns the device's packed
 * log entries into CSV text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using FTD2XX_NET;

using System.IO;

namespace PELVELIX
{
    public class SerialComm : IDisposable
    {
        private const string C_INITCONFIG = "fsinit\n0"; //initialize the flash (filesystem)
        private const string C_INITFS = "fsinit\n1"; //initialize the flash (filesystem)
        /// <summary>
        /// WriteData sends one of these three before streaming blocks: suffix 0 for InternalConfig,
        /// 1 for InternalAudio, 2 for ExternalAudio.
        /// </summary>
        private const string C_INITFSEX = "fsinit\n2"; 

        private const string C_WRITEBLOCK = "wblock"; //write a data block

        /// <summary>
        /// The set, clearlog, fsinit and block-write paths compare the reply line exactly against
        /// this and throw IOException on any other text.
        /// </summary>
        private const string OKRESPONSE = "OK"; //response text

        private const string C_CLEARLOG = "clearlog";
        private const string C_SHOWLOG = "log";

        /// <summary>
        /// ExternalLog is rejected by both WriteData and ReadData, which fall into their default
        /// branches and throw.
        /// </summary>
        public enum Memory
        {
            InternalConfig,
            InternalAudio,
            ExternalAudio,
            ExternalLog
        }

        /// <summary>
        /// Null until Open runs; Close checks for that, but the other members assume it is set.
        /// </summary>
        private FTDI _FTDIDevice;

        public event ProgressChangedEvent ProgressChanged;

        /// <summary>
        /// Uses its own FTDI instance, opens the device whose description is "Advisor", returns its
        /// COM port name and closes it again.
        /// </summary>
        public static string FindAGPSCOMPort()
        {
            FTDI fTDIDevice = new FTDI();

            uint numDevices = 0;
            fTDIDevice.GetNumberOfDevices(ref numDevices);

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            fTDIDevice.GetDeviceList(ftdiDeviceList);



            fTDIDevice.OpenByDescription("Advisor");
            string portname = string.Empty;
            fTDIDevice.GetCOMPort(out portname);
            fTDIDevice.Close();

            return portname;
        }

        public void Open(bool reset = true)
        {
            Open(FindAGPSCOMPort(), reset);
        }

        
        /// <summary>
        /// Throws IOException when no FTDI device is attached; otherwise opens the device described
        /// as "Advisor" and configures it for the text protocol.
        /// </summary>
        public void Open(string port, bool reset=true)
        {
            _FTDIDevice = new FTDI();

            uint numDevices = 0;
            _FTDIDevice.GetNumberOfDevices(ref numDevices);

            if (numDevices < 1)
            {
                throw new IOException("No FTDI devices connected.");
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDevices];
            _FTDIDevice.GetDeviceList(ftdiDeviceList);
            _FTDIDevice.OpenByDescription("Advisor");
            string portname = string.Empty;
            _FTDIDevice.GetCOMPort(out portname);
            

            //init serial
            _FTDIDevice.SetBaudRate(115200);
            // The line settings have to match the device's side: 115200 baud, flow-control code 0,
            // and 8 data bits with zero codes for stop bits and parity.
            _FTDIDevice.SetFlowControl(0, 0x00, 0x00);

            // Read and write timeouts in milliseconds; a read that gets no byte within 10 s makes
            // _readLine throw TimeoutException.
            _FTDIDevice.SetTimeouts(10000, 10000);

            _FTDIDevice.SetDataCharacteristics(8, 0, 0);

            if (reset)
            {
                ResetDevice();
            }
        }

        public void Close()
        {
            if (_FTDIDevice != null)
            {
                _FTDIDevice.Close();
            }
        }

        /// <summary>
        /// Returns the device's reply line unparsed.
        /// </summary>
        public string GetTime()
        {
            _writeLine("get\ntime");
            return _readLine();
            
        }

        public string GetHWSerial()
        {
            _writeLine("get\nserialno");
            return _readLine();

        }

        public string GetVersion()
        {
            _writeLine("get\nversion");
            return _readLine();
        }

        

        /// <summary>
        /// Sends "get" and the name on separate lines and expects a plain integer reply; anything
        /// int.TryParse rejects gives IOException.
        /// </summary>
        public int GetSetting(string name)
        {
            _writeLine(string.Format("get\n{0}", name));
            string line = _readLine();
            int i;
            if (!int.TryParse(line, out i))
            {
                throw new IOException("Invalid value.");
            }
            return i;
        }

        public void SendSetting(string name, int value)
        {
            _writeLine(string.Format("set\n{0}\n{1}", name, value));
            if (_readLine() != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        /// <summary>
        /// Sends the fields in the order month, day, year, hour, minute, second, each on its own
        /// line, and requires "OK" back.
        /// </summary>
        public void SendTime(DateTime time)
        {
            _writeLine(string.Format("set\ntime\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}", time.Month, time.Day, time.Year, time.Hour, time.Minute, time.Second));
            if (_readLine() != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        /// <summary>
        /// Uses local time, not UTC.
        /// </summary>
        public void SendTime()
        {
            SendTime(DateTime.Now);
        }


        /// <summary>
        /// Drops RTS, then holds DTR high for 100 ms and brings it low again; the calling thread
        /// blocks for about 300 ms in total.
        /// </summary>
        public void ResetDevice()
        {
            _FTDIDevice.SetRTS(false);

            System.Threading.Thread.Sleep(100);
            _FTDIDevice.SetDTR(true);
            System.Threading.Thread.Sleep(100);
            _FTDIDevice.SetDTR(false);
            System.Threading.Thread.Sleep(100);
        }

         /// <summary>
         /// Throws IOException unless the driver reports every byte written.
         /// </summary>
         private void _write(byte[] data)
        {
            uint result = 0;

            _FTDIDevice.Write(data, data.Length, ref result);

            if (result != data.Length)
            {
                throw new IOException("Unable to write.");
            }
        }

        /// <summary>
        /// Appends the '\n' terminator the device uses to end a command line.
        /// </summary>
        private void _writeLine(string str)
        {
            byte[] data = Encoding.ASCII.GetBytes(str + "\n");

            uint result = 0;

            // Discards received bytes still pending, so the next _readLine sees only the reply to
            // this command.
            _FTDIDevice.Purge(1);
            _FTDIDevice.Write(data, data.Length, ref result);
        }


        private byte[] _read(uint toread)
        {

            byte[] datain = new byte[toread];
            uint result = 0;

            
            _FTDIDevice.Read(datain, toread, ref result);

            if (result != toread)
            {
                throw new IOException("Unable to read.");
            }

            return datain;
        }

        /// <summary>
        /// Reads one byte at a time until '\n'; the terminator is dropped, so an "OK\n" reply
        /// returns "OK".
        /// </summary>
        private string _readLine()
        {
            List<byte> lineData = new List<byte>();

            byte[] charData = new byte[1];

            //read character by character, it's pretty slow, but ehh can't trust the buffer counter either
            while (true)
            {
                uint result = 0;
                _FTDIDevice.Read(charData, 1, ref result);
                if (charData[0] == Encoding.ASCII.GetBytes("\n")[0])
                    break;

                if (result == 0)
                {
                    // A read that returns zero bytes means the read timeout set in Open expired.
                    throw new TimeoutException();
                }

                lineData.Add(charData[0]);
            }

            return Encoding.ASCII.GetString(lineData.ToArray());
        }

        private void _initFilesystem()
        {
            _writeLine(C_INITFS);
            string resp = _readLine();
            if (resp != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        private void _initConfigFilesystem()
        {
            _writeLine(C_INITCONFIG);
            string resp = _readLine();
            if (resp != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        private void _initEXFilesystem()
        {
            _writeLine(C_INITFSEX);
            string resp = _readLine();
            if (resp != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        public void ClearLog()
        {
            _writeLine(C_CLEARLOG);
            string resp = _readLine();
            if (resp != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }
        /// <summary>
        /// Builds CSV with a header row; each log entry becomes "month/day/year,hour" followed by
        /// the entry's remaining fields in their original order.
        /// </summary>
        public string GetLog()
        {
            StringWriter sw = new StringWriter();

            _writeLine(C_SHOWLOG);
            // The whole log arrives as one reply line, so the read timeout is raised to 120 s
            // while it is read and then restored to 10 s.
            _FTDIDevice.SetTimeouts(120000, 10000);
            string result = _readLine();
            _FTDIDevice.SetTimeouts(10000, 10000);

            // Entries come separated by '|' and are split into separate lines here.
            result = result.Replace('|','\n');

            StringReader sr = new StringReader(result);

            sw.Write("Date,Hour,Boots,Conflicts,Minvol,Maxvol,Shortpress,Extendedpress,SyncCall\n");
            while (true)
            {
                string line = sr.ReadLine();
                if (line == null)
                    break;


                // Fields are separated by single spaces; the first one is a packed timestamp.
                string[] items = line.Split(' ');
                // The top byte holds years since 2000, and the lower three bytes hold month, day
                // and hour; a non-numeric stamp makes uint.Parse throw FormatException.
                uint stamp = uint.Parse(items[0]);
                int year = (int)((stamp >> 24) & 0xFF) + 2000;
                int month = (int)((stamp >> 16) & 0xFF);
                int day = (int)((stamp >> 8) & 0xFF);
                int hour = (int)((stamp) & 0xFF);
                

                sw.Write("{0}/{1}/{2},{3}",month,day,year,hour);
                for (int i = 1; i < items.Length; i++)
                    sw.Write("," + items[i]);

                sw.WriteLine();
            }

            return sw.ToString();
        }

        
        /// <summary>
        /// Selects the init command for the destination, then sends the stream in 256-byte blocks
        /// until its end; an empty stream sends only the init command.
        /// </summary>
        public void WriteData(Memory destination, BinaryReader br)
        {
            switch (destination)
            {
                case Memory.InternalConfig:
                    _initConfigFilesystem();
                    break;
                case Memory.InternalAudio:
                    _initFilesystem();
                    break;
                case Memory.ExternalAudio:
                    // Waits 5 s before initializing external memory.
                    System.Threading.Thread.Sleep(5000);
                    _initEXFilesystem();
                    break;
                default:
                    throw new InvalidOperationException("Bad destination for write.");
            }


            while (br.BaseStream.Position != br.BaseStream.Length)
            {
                byte[] blockdata = br.ReadBytes(256);
                //pad the last block to 256
                if (blockdata.Length < 256)
                {
                    // The short last block is padded with 0xFF; for example 600 bytes go out as
                    // 256, 256, then 88 data bytes plus 168 padding bytes.
                    blockdata = blockdata.Concat(Enumerable.Repeat((byte)0xFF, 256 - blockdata.Length)).ToArray();
                }
                if (blockdata.Length == 256)
                {
                    _sendBlock(blockdata);
                }


                if (ProgressChanged != null)
                {
                    // Percent of the stream consumed so far, truncated; for 600 bytes it reports
                    // 42, 85, then 100.
                    ProgressChanged(this, new ProgressChangedDetails("", (int)((br.BaseStream.Position * 100.0) / br.BaseStream.Length)));
                }
            }


        }

        public void WriteData(Memory destination, byte[] outdata)
        {
            WriteData(destination, new BinaryReader(new MemoryStream(outdata)));
        }

        /// <summary>
        /// Serializes the configuration with its ToByte method and writes it to InternalConfig.
        /// </summary>
        public void WriteData(Configuration config)
        {
            WriteData(Memory.InternalConfig, new BinaryReader(new MemoryStream(config.ToByte())));
        }

        /// <summary>
        /// Sends "rconfig"; the reply is the number of 256-byte blocks that follow.
        /// </summary>
        private int _startReadInternalConfig()
        {
            _writeLine("rconfig");
            string line = _readLine();
            int l;
            if (!int.TryParse(line, out l))
            {
                throw new IOException("Invalid value.");
            }
            return l;
        }

        /// <summary>
        /// Only InternalConfig can be read; both audio memories throw NotSupportedException.
        /// </summary>
        public byte[] ReadData(Memory source)
        {
            int length=0;

            switch (source)
            {
                case Memory.InternalConfig:
                    length = _startReadInternalConfig();
                    break;
                case Memory.InternalAudio:
                    throw new NotSupportedException();
                case Memory.ExternalAudio:
                    throw new NotSupportedException();
                default:
                    throw new InvalidOperationException("Bad destination for write.");
            }



            byte[] buffer = new byte[256];
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            
            // Each loop reads one full 256-byte block, so a reply of 3 yields 768 bytes; a count
            // of 0 or less yields an empty array.
            while (length > 0)
            {
                uint temp = 0;
                _FTDIDevice.Read(buffer, (uint)buffer.Length, ref temp);

                // A short read means the device sent fewer bytes than its count announced, so the
                // read is aborted rather than returning partial data.
                if (temp < 256)
                {
                    throw new IOException("Expected more data from PELVELIX.");
                }
                bw.Write(buffer, 0, (int)temp);

                length--;
            }

            // Rewinds and copies the whole stream into a new array.
            ms.Seek(0, SeekOrigin.Begin);
            BinaryReader br = new BinaryReader(ms);

            return br.ReadBytes((int)ms.Length);
            

        }

        /// <summary>
        /// Reads the raw InternalConfig bytes and parses them with Configuration.FromByte.
        /// </summary>
        public Configuration ReadConfig()
        {
            return PELVELIX.Configuration.FromByte(ReadData(Memory.InternalConfig));
        }
        //Blocks until block accepted
        private void _sendBlock(byte[] data)
        {
            // Sends the raw block with no '\n', and the device answers with one line.
            _write(data);

            if (_readLine() != OKRESPONSE)
            {
                throw new IOException("Bad response.");
            }
        }

        /// <summary>
        /// Closes the device handle through Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
        
    }

    

    
}

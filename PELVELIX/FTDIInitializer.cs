/*
 * Prepares the single attached FT232R USB-serial chip through the FTD2XX_NET wrapper and returns
 * its COM port name. It checks that exactly one FTDI device is connected and that it is an FT232R.
 * It then rewrites the chip's EEPROM with the serial number disabled and fixed manufacturer and
 * description strings. The port is cycled so the device re-enumerates, then reopened and asked for
 * its COM port. Any failed status raises an exception.
 */
using System;
using System.Threading;

namespace PELVELIX
{
    public class FTDIInitializer
    {
        /// <summary>
        /// Throws when there are zero or several devices or the chip type is wrong, and blocks
        /// until the reopen succeeds.
        /// </summary>
        public static String ClearSerialNumber()
        {
            FTD2XX_NET.FTDI myFtdi = new FTD2XX_NET.FTDI();

            FTD2XX_NET.FTDI.FT_STATUS ftStatus;
            UInt32 deviceCount = 0;
            ftStatus = myFtdi.GetNumberOfDevices(ref deviceCount);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception("Unable to find number of devices:" + ftStatus.ToString());

            if (deviceCount == 0)
                throw new Exception("No FTDI devices found.");

            if (deviceCount > 1)
                throw new Exception("More than one FTDI device connected.");

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[deviceCount];

            ftStatus = myFtdi.GetDeviceList(ftdiDeviceList);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception("Unable to get device list:" + ftStatus.ToString());

            // Exactly one device exists at this point, so index 0 is that device.
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE device = ftdiDeviceList[0];
            if (device.Type != FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
            {
                throw new Exception("Wrong FTDI device.");
            }

            //open device
            ftStatus = myFtdi.OpenBySerialNumber(device.SerialNumber);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to open device:" + ftStatus.ToString());
            }

            FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE eeprom = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();

            ftStatus = myFtdi.ReadFT232REEPROM(eeprom);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to read eeprom:" + ftStatus.ToString());
            }

            // Read-modify-write keeps every other EEPROM setting as it was read.
            eeprom.SerNumEnable = false;
            eeprom.Manufacturer = "Quatelor";
            eeprom.Description = "Advisor";

            ftStatus = myFtdi.WriteFT232REEPROM(eeprom);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to write eeprom:" + ftStatus.ToString());
            }

            // Makes the device disconnect and re-enumerate on the USB bus, so the new EEPROM
            // values take effect.
            myFtdi.CyclePort();

            do
            {
                // Reopens by location because the serial-number setting was just changed; retries
                // once per second with no upper limit.
                ftStatus = myFtdi.OpenByLocation(device.LocId);
                Thread.Sleep(1000);
            } while (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK);


          
            String com = string.Empty;
            ftStatus = myFtdi.GetCOMPort(out com);
            if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to get COM port:" + ftStatus.ToString());
            }

            myFtdi.Close();
            return com;
        }
    }
}

using System;
using System.Threading;

namespace PELVELIX
{
    public class FTDIInitializer
    {
        public static String ClearSerialNumber()
        {
            FTD2XX_NET.FTDI myFtdi = new FTD2XX_NET.FTDI();

            FTD2XX_NET.FTDI.FT_STATUS gNDRes;
            UInt32 lDCount = 0;
            gNDRes = myFtdi.GetNumberOfDevices(ref lDCount);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception("Unable to find number of devices:" + gNDRes.ToString());

            if (lDCount == 0)
                throw new Exception("No FTDI devices found.");

            if (lDCount > 1)
                throw new Exception("More than one FTDI device connected.");

            // Allocate storage for device info list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[lDCount];

            gNDRes = myFtdi.GetDeviceList(ftdiDeviceList);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                throw new Exception("Unable to get device list:" + gNDRes.ToString());

            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE Dn = ftdiDeviceList[0];
            if (Dn.Type != FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
            {
                throw new Exception("Wrong FTDI device.");
            }

            //open device
            gNDRes = myFtdi.OpenBySerialNumber(Dn.SerialNumber);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to open device:" + gNDRes.ToString());
            }

            FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE eeprom = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();

            gNDRes = myFtdi.ReadFT232REEPROM(eeprom);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to read eeprom:" + gNDRes.ToString());
            }

            eeprom.SerNumEnable = false;
            eeprom.Manufacturer = "Quatelor";
            eeprom.Description = "Advisor";

            gNDRes = myFtdi.WriteFT232REEPROM(eeprom);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to write eeprom:" + gNDRes.ToString());
            }

            myFtdi.CyclePort();

            do
            {
                gNDRes = myFtdi.OpenByLocation(Dn.LocId);
                Thread.Sleep(1000);
            } while (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK);


          
            String com = string.Empty;
            gNDRes = myFtdi.GetCOMPort(out com);
            if (gNDRes != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                throw new Exception("Unable to get COM port:" + gNDRes.ToString());
            }

            myFtdi.Close();
            return com;
        }
    }
}

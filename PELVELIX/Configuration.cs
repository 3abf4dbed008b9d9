/*
 * Converts the device configuration to and from a fixed binary layout. ToByte writes a marker
 * word, three fixed-width ASCII string fields, three night-mode integers and two Plan records,
 * then pads the result with 0xFF to a 256-byte multiple. Each Plan is ten integers plus two
 * AGCParams blocks of six integers. FromByte reads the same fields in the same order through a
 * BinaryReader, so any field that is added or reordered must change on both sides together. The
 * nested types follow the same write/read pairing and are used only inside the outer record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace PELVELIX
{
    public class Configuration
    {
        /// <summary>
        /// This marker is written first; the constructor sets it, and FromByte replaces it with
        /// whatever value was stored.
        /// </summary>
        private const UInt32 ADVISOR_CONFIGLOADED = 0xDEADBEF5;

        /// <summary>
        /// DefaultValue attributes only describe defaults, while the values actually used come from
        /// the field initializers, so the two must be kept in step.
        /// </summary>
        [DefaultValue(0)]
        private UInt32 ConfigLoaded;
        [DefaultValue("")]
        public String Location = String.Empty;
        [DefaultValue("")]
        public String Intersection = String.Empty;
        [DefaultValue("")]
        public String OrderNumber = String.Empty;
        [DefaultValue(0)]
        public Int32 NightModeEnabled;
        [DefaultValue(1200)]
        public Int32 NightModeStart = 1200;
        [DefaultValue(480)]
        public Int32 NightModeEnd = 480;
        [DefaultValue(typeof(Plan[]))]
        public Plan[] Plans;

        /// <summary>
        /// Always creates two default plans; ToByte and FromByte touch exactly indices 0 and 1, so
        /// Plans must keep at least two non-null entries.
        /// </summary>
        public Configuration()
        {
            Plans = new Plan[2];
            Plans[0] = new Plan();
            Plans[1] = new Plan();
            ConfigLoaded = ADVISOR_CONFIGLOADED;
        }

        public byte[] ToByte()
        {
            List<byte> data = new List<byte>();
            // BitConverter uses host byte order, which is little-endian on common platforms and
            // matches what BinaryReader reads back.
            data.AddRange(BitConverter.GetBytes(ConfigLoaded));
            // ASCII encoding turns non-ASCII characters into '?', and each string is then cut or
            // zero-filled to its field width.
            var location = new List<byte>(Encoding.ASCII.GetBytes(Location));
            paddCString(location, 32);
            data.AddRange(location.ToArray());
            var intersection = new List<byte>(Encoding.ASCII.GetBytes(Intersection));
            paddCString(intersection, 64);
            data.AddRange(intersection.ToArray());
            var ordernumber = new List<byte>(Encoding.ASCII.GetBytes(OrderNumber));
            paddCString(ordernumber, 32);
            data.AddRange(ordernumber.ToArray());
            data.AddRange(BitConverter.GetBytes(NightModeEnabled));
            data.AddRange(BitConverter.GetBytes(NightModeStart));
            data.AddRange(BitConverter.GetBytes(NightModeEnd));
            // Each plan adds 88 bytes: ten ints (40) plus two AGC blocks of 24.
            data.AddRange(Plans[0].ToByte());
            data.AddRange(Plans[1].ToByte());


            //pad to 512 with blocksize 256
            while (data.Count % 256 != 0)
            {
                // The unpadded record is 4 + 32 + 64 + 32 + 12 + 176 = 320 bytes, so this adds 192
                // bytes of 0xFF.
                data.Add(0xFF);
            }
            return data.ToArray();
        }

        public static Configuration FromByte(byte[] data)
        {

            // Reading stops after 320 bytes, so any trailing padding is ignored.
            BinaryReader br = new BinaryReader(new MemoryStream(data));
            return FromByte(br);
        }

        /// <summary>
        /// Reads from the reader's current position and leaves it just after the second plan. A
        /// short stream throws EndOfStreamException on the integer reads, while the fixed-width
        /// string reads return fewer bytes without throwing.
        /// </summary>
        public static Configuration FromByte(BinaryReader br)
        {
            var config = new Configuration();
            // The marker is taken as read, without being compared to ADVISOR_CONFIGLOADED.
            config.ConfigLoaded = br.ReadUInt32();
            // Only trailing zero bytes are removed; a value that fills all 32 bytes has none, and
            // zero bytes in the middle stay in the string.
            config.Location = Encoding.ASCII.GetString(br.ReadBytes(32)).TrimEnd('\0');
            config.Intersection = Encoding.ASCII.GetString(br.ReadBytes(64)).TrimEnd('\0');
            config.OrderNumber = Encoding.ASCII.GetString(br.ReadBytes(32)).TrimEnd('\0');
            config.NightModeEnabled = br.ReadInt32();
            config.NightModeStart = br.ReadInt32();
            config.NightModeEnd = br.ReadInt32();
            config.Plans[0] = Plan.FromByte(br);
            config.Plans[1] = Plan.FromByte(br);

            return config;
        }

        /// <summary>
        /// Changes the list in place: "Main St" (7 bytes) at width 32 gets 25 zeros, and a 40-byte
        /// value loses its last 8 bytes.
        /// </summary>
        private void paddCString(List<byte> cstring, int length)
        {
            if (cstring.Count > length)
            {
                cstring.RemoveRange(length, cstring.Count - length);
            }
            while (cstring.Count < length)
            {
                cstring.Add(0x00);
            }
        }

        /// <summary>
        /// Six 4-byte integers, 24 bytes in all, written and read in declaration order.
        /// </summary>
        public class AGCParams
        {
            [DefaultValue(0)]
            public Int32 type;
            [DefaultValue(65)]
            public Int32 A = 65;
            [DefaultValue(105)]
            public Int32 B = 105;
            [DefaultValue(100)]
            public int speed = 100;
            [DefaultValue(65)]
            public int min = 65;
            [DefaultValue(105)]
            public int max = 105;

            /// <summary>
            /// The field order here must match FromByte below.
            /// </summary>
            public byte[] ToByte()
            {
                List<byte> data = new List<byte>();
                data.AddRange(BitConverter.GetBytes(type));
                data.AddRange(BitConverter.GetBytes(A));
                data.AddRange(BitConverter.GetBytes(B));
                data.AddRange(BitConverter.GetBytes(speed));
                data.AddRange(BitConverter.GetBytes(min));
                data.AddRange(BitConverter.GetBytes(max));
                return data.ToArray();
            }

            public static AGCParams FromByte(BinaryReader br)
            {
                AGCParams a = new AGCParams();
                a.type = br.ReadInt32();
                a.A = br.ReadInt32();
                a.B = br.ReadInt32();
                a.speed = br.ReadInt32();
                a.min = br.ReadInt32();
                a.max = br.ReadInt32();

                return a;
            }

        }

        /// <summary>
        /// Serialized as ten integers followed by agc and then lagc, 88 bytes in total.
        /// </summary>
        public class Plan
        {
            [DefaultValue(0)]
            public Int32 Flags;
            [DefaultValue(2000)]
            public Int32 LongPressTime = 2000;
            [DefaultValue(10)]
            public Int32 VibPulseTime = 10;
            [DefaultValue(100)]
            public Int32 LocatorPeriod = 100;
            [DefaultValue(7000)]
            public Int32 WalkTimeout = 7000;
            [DefaultValue(100)]
            public Int32 VIBIntensity = 100;
            [DefaultValue(0)]
            public Int32 SyncCallType;
            [DefaultValue(1)]
            public Int32 Mode = 1;
            [DefaultValue(0)]
            public Int32 RepeatedAckPeriod;
            [DefaultValue(0)]
            public Int32 WalkDelay;
            [DefaultValue(typeof(AGCParams))]
            public AGCParams agc = new AGCParams();
            [DefaultValue(typeof(AGCParams))]
            public AGCParams lagc = new AGCParams();

            public byte[] ToByte()
            {
                List<byte> data = new List<byte>();
                data.AddRange(BitConverter.GetBytes(Flags));
                data.AddRange(BitConverter.GetBytes(LongPressTime));
                data.AddRange(BitConverter.GetBytes(VibPulseTime));
                data.AddRange(BitConverter.GetBytes(LocatorPeriod));
                data.AddRange(BitConverter.GetBytes(WalkTimeout));
                data.AddRange(BitConverter.GetBytes(VIBIntensity));
                data.AddRange(BitConverter.GetBytes(SyncCallType));
                data.AddRange(BitConverter.GetBytes(Mode));
                data.AddRange(BitConverter.GetBytes(RepeatedAckPeriod));
                data.AddRange(BitConverter.GetBytes(WalkDelay));
                data.AddRange(agc.ToByte());
                data.AddRange(lagc.ToByte());

                return data.ToArray();
            }

            /// <summary>
            /// Reads the fields in exactly ToByte's order, with agc before lagc.
            /// </summary>
            public static Plan FromByte(BinaryReader br)
            {
                Plan p = new Plan();
                p.Flags = br.ReadInt32();
                p.LongPressTime = br.ReadInt32();
                p.VibPulseTime = br.ReadInt32();
                p.LocatorPeriod = br.ReadInt32();
                p.WalkTimeout = br.ReadInt32();
                p.VIBIntensity = br.ReadInt32();
                p.SyncCallType = br.ReadInt32();
                p.Mode = br.ReadInt32();
                p.RepeatedAckPeriod = br.ReadInt32();
                p.WalkDelay = br.ReadInt32();
                p.agc = AGCParams.FromByte(br);
                p.lagc = AGCParams.FromByte(br);

                return p;
            }



        }
    }


}

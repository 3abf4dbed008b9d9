// Stand-in for the Advisor board's firmware behind the FT232R of FTDI.cs; not the board's code. It reads the
// lines that PELVELIX.SerialComm writes and answers in the forms SerialComm reads back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FTD2XX_NET
{
    internal static class Board
    {
        private const int BLOCKSIZE = 256;
        private const string SERIALNO = "ADV-0001", VERSION = "Advisor 1.0";

        private static readonly Queue<byte> _answer = new Queue<byte>();
        private static readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        private static readonly List<byte>[] _memories = { new List<byte>(), new List<byte>(), new List<byte>() };
        private static readonly SortedDictionary<uint, int> _boots = new SortedDictionary<uint, int>();
        private static int _selected = -1;
        private static TimeSpan _clockOffset = TimeSpan.Zero;

        private static DateTime clock
        {
            get { return DateTime.Now + _clockOffset; }
        }

        public static void Restart()
        {
            _answer.Clear();
            _selected = -1;
            DateTime now = clock;
            uint stamp = (uint)((now.Year - 2000) << 24 | now.Month << 16 | now.Day << 8 | now.Hour);
            int boots;
            _boots.TryGetValue(stamp, out boots);
            _boots[stamp] = boots + 1;
        }

        public static void DropAnswer()
        {
            _answer.Clear();
        }

        public static int Send(byte[] buffer, int count)
        {
            int n = Math.Min(count, _answer.Count);
            for (int i = 0; i < n; i++)
                buffer[i] = _answer.Dequeue();
            return n;
        }

        public static void Receive(byte[] data, int count)
        {
            if (_selected >= 0 && count == BLOCKSIZE)
            {
                _memories[_selected].AddRange(data.Take(BLOCKSIZE));
                answer("OK");
                return;
            }
            string[] words = Encoding.ASCII.GetString(data, 0, count).TrimEnd('\n').Split('\n');
            answer(command(words));
        }

        private static string command(string[] words)
        {
            int memory;
            switch (words[0])
            {
                case "get":
                    if (words.Length != 2)
                        return "ERR";
                    if (words[1] == "time")
                        return clock.ToString("M/d/yyyy H:mm:ss", CultureInfo.InvariantCulture);
                    if (words[1] == "serialno")
                        return SERIALNO;
                    if (words[1] == "version")
                        return VERSION;
                    string value;
                    return _settings.TryGetValue(words[1], out value) ? value : "ERR";
                case "set":
                    if (words.Length == 8 && words[1] == "time")
                        return setTime(words);
                    if (words.Length != 3)
                        return "ERR";
                    _settings[words[1]] = words[2];
                    return "OK";
                case "fsinit":
                    if (words.Length != 2 || !int.TryParse(words[1], out memory) || memory < 0 || memory >= _memories.Length)
                        return "ERR";
                    _selected = memory;
                    _memories[memory].Clear();
                    return "OK";
                case "rconfig":
                    answer((_memories[0].Count / BLOCKSIZE).ToString());
                    foreach (byte b in _memories[0])
                        _answer.Enqueue(b);
                    return null;
                case "log":
                    return string.Join("|", _boots.Select(e => string.Format("{0} {1} 0 0 0 0 0 0", e.Key, e.Value)));
                case "clearlog":
                    _boots.Clear();
                    return "OK";
                default:
                    return "ERR";
            }
        }

        private static string setTime(string[] words)
        {
            int[] t = new int[6];
            for (int i = 0; i < 6; i++)
            {
                if (!int.TryParse(words[i + 2], out t[i]))
                    return "ERR";
            }
            try
            {
                _clockOffset = new DateTime(t[2], t[0], t[1], t[3], t[4], t[5]) - DateTime.Now;
            }
            catch (ArgumentOutOfRangeException)
            {
                return "ERR";
            }
            return "OK";
        }

        private static void answer(string line)
        {
            if (line == null)
                return;
            foreach (byte b in Encoding.ASCII.GetBytes(line + "\n"))
                _answer.Enqueue(b);
        }
    }
}

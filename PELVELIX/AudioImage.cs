/*
 * Builds a binary audio image from a fixed number of input files, and sums the playback durations
 * of those files. makeImage reserves a header of 8 bytes per entry and then appends each file's
 * bytes. Audio files are first converted by the external sox tool to raw 8-bit 8000 Hz samples,
 * while tone files are copied as they are. The stream is then padded to a 256-byte boundary, after
 * which makeImage seeks back and fills the header with each entry's offset and length. The
 * finished file is checked against the byte limit of the chosen variant and deleted if it is
 * larger; durations come from soxi, except tone files, which count as a fixed small value.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace PELVELIX
{
	public class AudioImage
	{
		/// <summary>
		/// Each header entry is a 4-byte offset followed by a 4-byte length, so entry i starts at
		/// byte i * 8.
		/// </summary>
		private const int HEADERENTRYSIZE = 8;
		/// <summary>
		/// The total image length is rounded up to a multiple of this block size.
		/// </summary>
		private const int FSBLOCKSIZE = 256;
		private const byte PADBYTE = 0xFF;

		public enum InternalSize { I220K, I476K }
        public enum ExternalSize { E786K }
        public enum Result { OK, Error, ToLarge, BadFile}

		/// <summary>
		/// Internal images need exactly six entries, which gives a 48-byte header; null entries are
		/// allowed and get a zero offset and length. The enum only selects the byte limit: 220000
		/// or 476000.
		/// </summary>
		public static Result MakeInternalImage(string outfilename, FileInfo[] files, InternalSize size)
		{
			Result res = Result.Error;
			if(files.Length != 6)
			{
				return Result.Error;
			}

			switch(size)
			{
				case InternalSize.I220K:
					res = makeImage(outfilename, files, 220000);
				break;
				case InternalSize.I476K:
					res = makeImage(outfilename, files, 476000);
				break;
				default:
					res = Result.Error;
				break;
			}

			return res;
		}

        /// <summary>
        /// External images need exactly 61 entries, giving a 488-byte header, and are limited to
        /// 786432 bytes.
        /// </summary>
        public static Result MakeExternalImage(string outfilename, FileInfo[] files, ExternalSize size)
        {
            Result res = Result.Error;
            if (files.Length != 61)
            {
                return Result.Error;
            }

            switch (size)
            {
                case ExternalSize.E786K:
                    res = makeImage(outfilename, files, 786432);
                    break;
                default:
                    res = Result.Error;
                    break;
            }

            return res;
        }




		/// <summary>
		/// Null entries are skipped, and an entry whose soxi output cannot be parsed adds -1.0 to
		/// the sum.
		/// </summary>
		public static double GetTotalLength(FileInfo[] files)
		{
			double total = 0.0;
			foreach (FileInfo f in files)
			{
				if (f != null)
				{
					total += getAudioLength(f.FullName);
				}
			}
			return total;
		}

		private static double getAudioLength(string src)
		{
			// Any path containing ".tone" gets a fixed duration and is never passed to soxi.
			if (src.Contains(".tone"))
			{
				return 0.001625;
			}


			// soxi -D prints the duration in seconds; the quotes keep a path with spaces as one
			// argument, and the tool is looked up in a "sox" folder relative to the working
			// directory.
			ProcessStartInfo psi = new ProcessStartInfo(Path.Combine("sox", "soxi.exe"), "-D \"" + src + "\"");
			psi.RedirectStandardError = true;
			psi.RedirectStandardOutput = true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			Process p;
			p = Process.Start(psi);
			p.WaitForExit();
			// A nonzero exit code becomes an exception carrying sox's error output.
			if (p.ExitCode != 0)
			{
				string serr = p.StandardError.ReadToEnd();
				throw new InvalidOperationException("sox returned with status code: " + p.ExitCode + "\n\n" + serr);
			}
			string l = p.StandardOutput.ReadToEnd();

			double d;
			// Invariant culture makes "12.5" parse the same on any locale, and NumberStyles.Float
			// tolerates the trailing newline.
			if (double.TryParse(l, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
			{
				return d;
			}

			return -1.0;
		}

		private static Result makeImage(string outfilename, FileInfo[] files, int maxsize)
		{
			// FileMode.Create overwrites any existing file of the same name.
			FileStream fs = new FileStream(outfilename, FileMode.Create);
			BinaryWriter bw = new BinaryWriter(fs);

			int headerentries = files.Length;

			int headersize = headerentries * HEADERENTRYSIZE;
			// write 'placeholders' know it's bogus, but it allows us to write to the file with the header, 
			//without deleting and creating a new one in the end
			for (int i = 0; i < headersize; i++)
			{
				bw.Write((byte)0x5A);
			}
			int[] offsets = new int[files.Length];
			int[] lengths = new int[files.Length];

			// Files are written after the placeholder so their offsets already include the header
			// size, and padding comes before the seek back so that the pad bytes land at the end
			// and not over the header.
			writeFiles(files, offsets, lengths, bw);
			padToSize(bw);
			writeHeader(offsets, lengths, bw);
			bw.Close();
			// The size is only checked once the full image is on disk; an oversized image is
			// deleted and ToLarge is returned.
			return checkFile(outfilename, maxsize);
		}


		private static Result checkFile(string outfilename, int maxsize)
		{
			FileInfo fi = new FileInfo(outfilename);
			// For example, an I220K image padded to 220160 bytes exceeds 220000 and is rejected.
			if (fi.Length > maxsize)
			{
				File.Delete(outfilename);
				return Result.ToLarge;
			}
			else
			{
				return Result.OK;
			}
		}

		private static void writeHeaderInfo(int offset, long length, BinaryWriter bw)
		{
				bw.Write(BitConverter.GetBytes(offset));
				// The length is narrowed to a 4-byte int to match the fixed entry size.
				bw.Write(BitConverter.GetBytes((int)length));
		}

		private static void writeFile(FileInfo finfo, BinaryWriter bw)
		{

			string tempfilename = string.Empty;
			string psrcfilename;

			// Only an extension of exactly ".tone" (the comparison is ordinal and case-sensitive)
			// is copied without conversion.
			if (finfo.Extension == ".tone")
			{
				psrcfilename = finfo.FullName;
			}
			else
			{
				// GetTempFileName creates an empty file, which sox then overwrites with the raw
				// output.
				tempfilename = Path.GetTempFileName();
				FileInfo tfi = new FileInfo(tempfilename);
				tfi.Attributes = FileAttributes.Temporary;
				invokeSox(finfo.FullName, tempfilename);
				psrcfilename = tempfilename;
				
				//add header for quatelor
				bw.Write(Encoding.ASCII.GetBytes("w")[0]);
			}

			FileStream tfs = new FileStream(psrcfilename, FileMode.Open);
			BinaryReader tbr = new BinaryReader(tfs);

			// Copies one byte at a time until the end of the source.
			while (tbr.BaseStream.Position != tbr.BaseStream.Length)
			{
				bw.Write(tbr.ReadByte());
			}
			tbr.Close();
			// Tone files have no temporary copy to delete.
			if (finfo.Extension == ".tone")
			{
				return;
			}
			File.Delete(tempfilename);

		}

		private static void padToSize(BinaryWriter bw)
		{
			// A 1000-byte stream gets 24 pad bytes to reach 1024; a stream that is already aligned
			// gets none.
			while (bw.BaseStream.Length % FSBLOCKSIZE != 0)
			{
				bw.Write(PADBYTE);
			}
		}

		private static void writeHeader(int[] offsets, int[] lengths, BinaryWriter bw)
		{
			int entries = offsets.Length;
			// Overwrites the placeholder bytes in place, writing entries in file order.
			bw.Seek(0, SeekOrigin.Begin);
			for (int i = 0; i < entries; i++)
			{
				writeHeaderInfo(offsets[i], lengths[i], bw);
			}
		}

		private static void writeFiles(FileInfo[] files, int[] offsets, int[] lengths, BinaryWriter bw)
		{
			int entries = files.Length;
			for (int i = 0; i < entries; i++)
			{
				// The length is taken before writing, so the difference also counts the one-byte
				// marker written ahead of converted audio.
				long old = bw.BaseStream.Length;

				if (files[i] == null)
				{
					// A zero offset and length mark an absent entry.
					offsets[i] = 0;
					lengths[i] = 0;
					continue;
				}

				// Position equals Length here because writes only append; the first entry of a
				// six-entry image, for example, starts at 48.
				offsets[i] = (int)bw.BaseStream.Position;

				writeFile(files[i], bw);

				lengths[i] = (int)(bw.BaseStream.Length - old);

			}
		}



		private static void invokeSox(string src, string dest)
		{
			string path2sox = Path.Combine("sox", "sox.exe");
			// Produces headerless raw output of signed 8-bit integer samples at 8000 Hz.
			string options =
				"-e signed-integer -b 8 -r 8000 -t raw \"" + dest + "\"";
			ProcessStartInfo psi = new ProcessStartInfo(path2sox, "\"" + src + "\" " + options);
			psi.RedirectStandardError = true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			Process p;
			p = Process.Start(psi);
			p.WaitForExit();
			if (p.ExitCode != 0)
			{
				string serr = p.StandardError.ReadToEnd();
				throw new InvalidOperationException("sox returned with status code: " + p.ExitCode + "\n\n" + serr);
			}
		}
	}
}

/*
 * Runs ZmodemSender against rz and ZmodemReceiver against sz, the lrzsz programs, over a Line, and
 * compares the received files byte for byte. ReceiveFromSz is shared with ReceiverOptionsTests.
 */
using System;
using System.IO;
using System.IO.Ports;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
	public class TransferTests
	{
		internal static byte[] EveryByte(int length)
		{
			byte[] data = new byte[length];
			// Byte i holds i modulo 256, so 5120 bytes are twenty runs of every value from 0 to
			// 255, control characters included.
			for (int i = 0; i < length; i++)
				data[i] = (byte)i;
			return data;
		}

		private static void SendToRz(string rz, byte[] data)
		{
			using (Line line = new Line())
			{
				string file = line.Path("f.bin");
				File.WriteAllBytes(file, data);
				ZmodemSender sender = new ZmodemSender(line.Exec(rz, line.Path("rx")), file);
				line.Drive(sender.doTasks, 60);
				// rz ends once the session is over; waiting for the far end keeps the comparison
				// from reading a file still being written.
				line.WaitFarEnd(10);
				Assert.Equal(data, File.ReadAllBytes(line.Path("rx/f.bin")));
			}
		}

		/// <summary>
		/// Sends the files with sz (its options first) from the folder "out" and receives them
		/// into "in/" with a receiver set up by configure.
		/// </summary>
		internal static void ReceiveFromSz(Line line, string sz, bool tryResume, Action<ZmodemReceiver> configure)
		{
			// sz runs inside out, so the names on its command line are relative to that folder.
			SerialPort port = line.Exec("sz " + sz, line.Path("out"));
			ZmodemReceiver receiver = new ZmodemReceiver(port, tryResume);
			receiver.filePrefix = line.Path("in") + "/";
			if (configure != null)
				configure(receiver);
			line.Drive(receiver.doTasks, 60);
		}

		[Fact]
		public void SenderDeliversEmptyAndBinaryFilesToRz()
		{
			SendToRz("rz", new byte[0]);
			SendToRz("rz", EveryByte(5120));
		}

		[Fact]
		public void SenderEscapesControlCharactersForRzE()
		{
			SendToRz("rz -e", EveryByte(5120));
		}

		[Fact]
		public void ReceiverTakesBatchOfSixFromSz()
		{
			using (Line line = new Line())
			{
				Directory.CreateDirectory(line.Path("out"));
				Random random = new Random(6);
				byte[][] files = new byte[6][];
				for (int i = 0; i < files.Length; i++)
				{
					// Sizes run 0, 2500, … 12500 bytes, so the batch starts with an empty file.
					files[i] = new byte[i * 2500];
					random.NextBytes(files[i]);
					File.WriteAllBytes(line.Path("out/f" + i), files[i]);
				}
				ReceiveFromSz(line, "f0 f1 f2 f3 f4 f5", false, null);
				for (int i = 0; i < files.Length; i++)
					Assert.Equal(files[i], File.ReadAllBytes(line.Path("in/f" + i)));
			}
		}

		[Fact]
		public void ReceiverReadsCrc16AndEscapedDataFromSz()
		{
			using (Line line = new Line())
			{
				Directory.CreateDirectory(line.Path("out"));
				File.WriteAllBytes(line.Path("out/a.bin"), EveryByte(5120));
				File.WriteAllText(line.Path("out/b.txt"), "text\r\n");
				// sz -o sends 16-bit CRC frames and -e escapes control characters, which exercise
				// the receiver's other decoding paths.
				ReceiveFromSz(line, "-o -e a.bin b.txt", false, null);
				Assert.Equal(EveryByte(5120), File.ReadAllBytes(line.Path("in/a.bin")));
				Assert.Equal("text\r\n", File.ReadAllText(line.Path("in/b.txt")));
			}
		}
	}
}

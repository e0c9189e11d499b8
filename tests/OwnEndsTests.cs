/*
 * Runs one end of each transfer in this process and the example program as the other end over a
 * Line, then checks what lands on disk. SendToExample covers the sending side; the other tests
 * drive a ZmodemReceiver here against the example as sender, or read the console lines that
 * ZmodemSender prints when its file is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
	/// <summary>
	/// ZmodemSender and ZmodemReceiver on the two ends of one line: one end in this process,
	/// the other the example in its own.
	/// </summary>
	public class OwnEndsTests
	{
		private static void SendToExample(byte[] data)
		{
			using (Line line = new Line())
			{
				string file = line.Path("f.bin");
				File.WriteAllBytes(file, data);
				SerialPort port;
				// The trailing slash is part of the prefix the example gives its receiver, so the
				// file comes out as in/f.bin.
				Process receiver = line.Example("receive", line.Path("in") + "/", out port);
				line.Drive(new ZmodemSender(port, file).doTasks, 60);
				// Drive returns once the sender is done; the receiving process gets its own time
				// to finish writing and exit before the file is compared.
				Assert.True(receiver.WaitForExit(40000), "the receiver did not end");
				Assert.Equal(data, File.ReadAllBytes(line.Path("in/f.bin")));
			}
		}

		[Fact]
		public void SenderDeliversTextAndBinaryFilesToReceiver()
		{
			SendToExample(Encoding.ASCII.GetBytes("one\r\ntwo\r\n"));
			SendToExample(TransferTests.EveryByte(5120));
		}

		[Fact]
		public void ReceiverInTextModeDropsCrAndStopsAtCpmEof()
		{
			using (Line line = new Line())
			{
				// The 0x1A byte is the CP/M end-of-file mark, so the text after it must not
				// arrive, and each CR is dropped.
				File.WriteAllText(line.Path("t.txt"), "one\r\ntwo\r\n\u001Aafter");
				SerialPort port;
				line.Example("send", line.Path("t.txt"), out port);
				ZmodemReceiver receiver = new ZmodemReceiver(port, false);
				receiver.filePrefix = line.Path("in") + "/";
				receiver.RxASCII = true;
				line.Drive(receiver.doTasks, 60);
				Assert.Equal("one\ntwo\n", File.ReadAllText(line.Path("in/t.txt")));
			}
		}

		[Fact]
		public void CrcCheckOfLocalCopySkipsFileWhenSenderDoesNotAnswer()
		{
			using (Line line = new Line())
			{
				File.WriteAllBytes(line.Path("f.bin"), TransferTests.EveryByte(3000));
				Directory.CreateDirectory(line.Path("in"));
				// An empty copy matches the size that ZmodemSender leaves unsaid, so the CRC is asked for.
				File.WriteAllBytes(line.Path("in/f.bin"), new byte[0]);
				SerialPort port;
				line.Example("send", line.Path("f.bin"), out port);
				ZmodemReceiver receiver = new ZmodemReceiver(port, false);
				receiver.filePrefix = line.Path("in") + "/";
				receiver.LocalManagement = ZmodemReceiver.ManageOpts.CRC;
				line.Drive(receiver.doTasks, 40);
				Assert.Empty(File.ReadAllBytes(line.Path("in/f.bin")));
			}
		}

		[Fact]
		public void SenderOfMissingFileEndsAfterHandshake()
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			using (Line line = new Line())
			{
				SerialPort port;
				Process receiver = line.Example("receive", line.Path("in") + "/", out port);
				try
				{
					// Debug.Print writes to the console, so the sender's messages are caught here;
					// finally restores the console even when Drive fails.
					Console.SetOut(output);
					line.Drive(new ZmodemSender(port, line.Path("missing")).doTasks, 60);
				}
				finally
				{
					Console.SetOut(console);
				}
				Assert.Contains("Got ACK to our ZSINIT", output.ToString());
				Assert.Contains("File Does Not Exist, exiting", output.ToString());
				// The receiving folder must be absent or empty.
				Assert.False(Directory.Exists(line.Path("in")) && Directory.GetFiles(line.Path("in")).Length > 0);
			}
		}
	}
}

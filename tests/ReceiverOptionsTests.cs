using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ELRARIO.FileTransfer.Tests
{
	/// <summary>
	/// ZmodemReceiver's options and rules for local files, with sz sending.
	/// </summary>
	public class ReceiverOptionsTests
	{
		private static readonly byte[] A = Bytes(3000, 1), B = Bytes(2000, 2);
		private static readonly DateTime Old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static byte[] Bytes(int length, int seed)
		{
			byte[] data = new byte[length];
			new Random(seed).NextBytes(data);
			return data;
		}

		private static void Local(Line line, string name, byte[] data, DateTime time)
		{
			File.WriteAllBytes(line.Path("in/" + name), data);
			File.SetLastWriteTimeUtc(line.Path("in/" + name), time);
		}

		/// <summary>
		/// Runs one sz session (its options and files) of the files a and b from out/ into
		/// in/, after local sets up the local copies.
		/// </summary>
		private static Line Receive(string sz, Action<Line> local, Action<ZmodemReceiver> configure, bool tryResume = false)
		{
			Line line = new Line();
			Directory.CreateDirectory(line.Path("out"));
			Directory.CreateDirectory(line.Path("in"));
			File.WriteAllBytes(line.Path("out/a"), A);
			File.WriteAllBytes(line.Path("out/b"), B);
			local(line);
			TransferTests.ReceiveFromSz(line, sz, tryResume, configure);
			return line;
		}

		private static byte[] Read(Line line, string name)
		{
			return File.ReadAllBytes(line.Path("in/" + name));
		}

		[Theory]
		[InlineData("-r", false)]
		[InlineData("-b", true)]
		public void ResumeCompletesPartialCopyFromWholeKiB(string sz, bool tryResume)
		{
			byte[] big = Bytes(12000, 3);
			// The local prefix differs from the remote one, so a prefix sent again would show.
			byte[] expected = (byte[])big.Clone();
			Array.Clear(expected, 0, 4096);
			byte[] longer = new byte[A.Length + 500];
			using (Line line = Receive(sz + " big a b", l =>
			{
				File.WriteAllBytes(l.Path("out/big"), big);
				Local(l, "big", new byte[5000], Old);
				Local(l, "a", longer, Old);
			}, null, tryResume))
			{
				Assert.Equal(expected, Read(line, "big"));
				// A local copy longer than the remote file is received again from the start.
				Assert.Equal(A, Read(line, "a"));
				// The next file starts at 0, not at the resumed file's offset.
				Assert.Equal(B, Read(line, "b"));
			}
		}

		[Fact]
		public void ExistingFileRules()
		{
			byte[] longer = Bytes(9000, 4);
			// Skipped with plain sz; the next file still arrives.
			using (Line line = Receive("a b", l => Local(l, "a", longer, Old), null))
			{
				Assert.Equal(longer, Read(line, "a"));
				Assert.Equal(B, Read(line, "b"));
			}
			// Overwritten over a longer file, with sz -y and with RxClob.
			using (Line line = Receive("-y a", l => Local(l, "a", longer, Old), null))
				Assert.Equal(A, Read(line, "a"));
			using (Line line = Receive("a", l => Local(l, "a", longer, Old), r => r.RxClob = true))
				Assert.Equal(A, Read(line, "a"));
			// Appended after the local content.
			using (Line line = Receive("a", l => Local(l, "a", B, Old), r => r.LocalManagement = ZmodemReceiver.ManageOpts.APPEND))
				Assert.Equal(B.Length + A.Length, Read(line, "a").Length);
			// Stored under the first free numeric suffix, by sz -E and by RenameExistingFiles.
			using (Line line = Receive("-E a", l => Local(l, "a", B, Old), null))
			{
				Assert.Equal(B, Read(line, "a"));
				Assert.Equal(A, Read(line, "a1"));
			}
			using (Line line = Receive("a", l => { Local(l, "a", B, Old); Local(l, "a1", B, Old); }, r => r.RenameExistingFiles = true))
				Assert.Equal(A, Read(line, "a2"));
			// sz -n replaces an older (and longer) copy and skips a newer one.
			using (Line line = Receive("-n a b", l => { Local(l, "a", longer, Old); Local(l, "b", A, DateTime.UtcNow.AddDays(1)); }, null))
			{
				Assert.Equal(A, Read(line, "a"));
				Assert.Equal(A, Read(line, "b"));
			}
			// CRC: an identical copy is skipped (its time stays), a different one received again.
			byte[] changed = (byte[])B.Clone();
			changed[1000] ^= 0xff;
			using (Line line = Receive("a b", l => { Local(l, "a", A, Old); Local(l, "b", changed, Old); }, r => r.LocalManagement = ZmodemReceiver.ManageOpts.CRC))
			{
				Assert.Equal(Old, File.GetLastWriteTimeUtc(line.Path("in/a")));
				Assert.Equal(B, Read(line, "b"));
			}
		}

		[Fact]
		public void NamesLeavingTheFolderAreRefused()
		{
			// An absolute name, a ".." part and a drive colon (escaped for socat).
			string absolute = typeof(ReceiverOptionsTests).Assembly.Location;
			using (Line line = Receive("-f " + absolute + " ../evil c\\:x a", l =>
			{
				File.WriteAllBytes(l.Path("evil"), B);
				File.WriteAllBytes(l.Path("out/c:x"), B);
			}, r => r.filePrefix = r.filePrefix + "sub/"))
			{
				string[] files = Directory.GetFiles(line.Path("in"), "*", SearchOption.AllDirectories);
				Assert.Equal(new[] { line.Path("in/sub/a") }, files);
				Assert.Equal(A, Read(line, "sub/a"));
			}
		}

		[Fact]
		public void ReceiverWithoutSenderGivesUpAfterZrqMaxTimeouts()
		{
			using (Line line = new Line())
			{
				ZmodemReceiver receiver = new ZmodemReceiver(line.Exec("sleep 60", line.Dir), false);
				receiver.filePrefix = line.Path("in") + "/";
				receiver.Timeout = 1;
				Stopwatch watch = Stopwatch.StartNew();
				line.Drive(receiver.doTasks, 30);
				Assert.InRange(watch.Elapsed.TotalSeconds, 8, 14);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The protocol state is static, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELRARIO.FileTransfer.Tests
{
	/// <summary>
	/// A serial line for one test: a pseudo-terminal that socat makes in a folder of the test's
	/// own and joins to the far end, lrzsz or the example in another process. Dispose ends
	/// everything it started and removes the folder.
	/// </summary>
	sealed class Line : IDisposable
	{
		public readonly string Dir = Directory.CreateTempSubdirectory("zmodem").FullName;
		private readonly List<Process> processes = new List<Process>();
		private readonly CancellationTokenSource stop = new CancellationTokenSource();
		private Process socat;
		private SerialPort port;

		public string Path(string name)
		{
			return System.IO.Path.Combine(Dir, name);
		}

		/// <summary>Opens a line to a command, such as sz or rz, that runs in workDir.</summary>
		public SerialPort Exec(string command, string workDir)
		{
			return Open("EXEC:" + command + ",pty,raw,echo=0", workDir);
		}

		/// <summary>Opens a line to the example, started with its mode and last argument.</summary>
		public Process Example(string mode, string arg, out SerialPort near)
		{
			near = Open("PTY,link=" + Path("far") + ",raw,echo=0", Dir);
			WaitFor(Path("far"));
			string dll = System.IO.Path.Combine(AppContext.BaseDirectory, "Example.dll");
			return Start("dotnet", Dir, dll, mode, Path("far"), arg);
		}

		private SerialPort Open(string farEnd, string workDir)
		{
			Directory.CreateDirectory(workDir);
			socat = Start("socat", workDir, "PTY,link=" + Path("tty") + ",raw,echo=0", farEnd);
			WaitFor(Path("tty"));
			port = new SerialPort(Path("tty"), 115200);
			port.Open();
			return port;
		}

		private static void WaitFor(string link)
		{
			for (int i = 0; i < 100 && !File.Exists(link); i++)
				Thread.Sleep(50);
		}

		private Process Start(string program, string workDir, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(program, args);
			psi.WorkingDirectory = workDir;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			Process p = Process.Start(psi);
			// What it prints is read and dropped, so that a full pipe never stops it.
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			processes.Add(p);
			return p;
		}

		/// <summary>
		/// Calls doTasks until it returns false, and fails the test when that takes longer than
		/// the given seconds.
		/// </summary>
		public void Drive(Func<bool> doTasks, int seconds)
		{
			Task run = Task.Run(() => { while (!stop.IsCancellationRequested && doTasks()) { } });
			Assert.True(run.Wait(seconds * 1000), "the transfer did not end within " + seconds + " s");
		}

		/// <summary>Waits for the far end to finish with the line, as rz does once the session ends.</summary>
		public void WaitFarEnd(int seconds)
		{
			Assert.True(socat.WaitForExit(seconds * 1000), "the far end did not finish");
		}

		public void Dispose()
		{
			stop.Cancel();
			port?.Close();
			foreach (Process p in processes)
			{
				if (!p.HasExited)
					p.Kill(true);
				p.WaitForExit();
			}
			Directory.Delete(Dir, true);
		}
	}
}

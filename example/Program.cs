using System;
using System.IO.Ports;
using ELRARIO.FileTransfer;

// send PORT FILE: sends one file. receive PORT FOLDER [resume]: receives a batch into FOLDER.
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 3 || (args[0] != "send" && args[0] != "receive"))
		{
			Console.Error.WriteLine("usage: send PORT FILE | receive PORT FOLDER [resume]");
			return 2;
		}
		SerialPort port = new SerialPort(args[1], 115200);
		port.Open();
		if (args[0] == "send")
		{
			ZmodemSender sender = new ZmodemSender(port, args[2]);
			while (sender.doTasks())
				;
		}
		else
		{
			ZmodemReceiver receiver = new ZmodemReceiver(port, args.Length > 3 && args[3] == "resume");
			receiver.filePrefix = args[2];
			while (receiver.doTasks())
				;
		}
		port.Close();
		return 0;
	}
}

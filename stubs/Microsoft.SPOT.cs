// Stand-in for the .NET Micro Framework device runtime (Microsoft.SPOT), which is not
// available off the device. Debug.Print writes its text to the console.
using System;

namespace Microsoft.SPOT
{
	public static class Debug
	{
		public static void Print(string text)
		{
			Console.WriteLine(text);
		}
	}
}

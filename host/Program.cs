// The start: plays Unity's part. It applies the settings, registers the scene builders, creates the boot
// scene's objects, runs the frame loop and reads typed lines standing in for touch (see Commands).
using System;
using System.IO;
using UnityEngine.StandIn;

namespace Host
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Boot.Start();
			Commands.Run(Console.In, Console.Out);
			return 0;
		}
	}
}

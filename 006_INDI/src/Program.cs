using System;
using System.Collections.Generic;
using ASCOM.Utilities;
using ASCOM.Utilities.Interfaces;
using INDI;

namespace INDI
{
	class Program
	{
		static IProfile PROFILE = new Profile();
		static void Main(string[] args)
		{
			List<string> registered = new List<string>();
			// Only the ProgIDs of the registered domes are passed to the channel.
			foreach(KeyValuePair i in PROFILE.RegisteredDevices("Dome"))
			{
				registered.Add(i.Key);
			}
			// The channel serves standard input and output until the input ends.
			new Channel(registered, Console.Out, Console.In);
		}
	}
}

/*
 * Collects the key of each device the ASCOM profile registers under "Telescope" and passes those
 * keys, with console output and input, to a new Channel.
 */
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
			foreach(KeyValuePair i in PROFILE.RegisteredDevices("Telescope"))
			{
				registered.Add(i.Key);
			}
			// The Channel is not stored, so Main returns as soon as its constructor does.
			new Channel(registered, Console.Out, Console.In);
		}
	}
}

/*
 * Gathers the key of each device registered under "Camera" in the ASCOM profile and hands that
 * list, with console output and input, to a new INDI.Channel.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using ASCOM.Utilities;

namespace INDI
{
    class Program
    {
        static ASCOM.Utilities.Interfaces.IProfile PROFILE = new ASCOM.Utilities.Profile();

        static void Main(string[] args)
        {
            var devices = new List<string>();
            // Only each entry's Key is kept, and its value is ignored.
            foreach( ASCOM.Utilities.KeyValuePair i in PROFILE.RegisteredDevices( "Camera" ))
            {
                devices.Add(i.Key);
            }

            new INDI.Channel(devices, Console.Out, Console.In);
        }
    }
}

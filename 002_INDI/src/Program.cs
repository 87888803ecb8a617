/*
 * Collects the key of every device registered under "Focuser" in the ASCOM profile, then hands
 * that list and the console's output and input to a new Channel.
 */
using ASCOM.Utilities;
using ASCOM.Utilities.Exceptions;
using ASCOM.Utilities.Interfaces;
using System;
using System.Collections.Generic;

namespace INDI
{
    internal class Program
    {
        private static ASCOM.Utilities.Interfaces.IProfile PROFILE = new ASCOM.Utilities.Profile();

        static void Main( string[] args )
        {
            List<String> ids = new List<string>( );

            // Only each entry's Key is kept; its Value is dropped.
            foreach( ASCOM.Utilities.KeyValuePair id in PROFILE.RegisteredDevices( "Focuser" ) )
            {
                ids.Add( id.Key );
            }

            new Channel( ids, Console.Out, Console.In );
        }
    }
}

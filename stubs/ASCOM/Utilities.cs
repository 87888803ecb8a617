// Stand-in for the ASCOM Platform's Profile, a Windows-only host service that lists the drivers
// registered on the computer. This one lists the simulated devices of DriverAccess.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ASCOM.Utilities.Interfaces
{
    public interface IProfile
    {
        ArrayList RegisteredDevices(string deviceType);
    }
}

namespace ASCOM.Utilities.Exceptions
{
    /// <summary>Thrown for a value that the platform can't take, such as an empty device type.</summary>
    public class InvalidValueException : Exception
    {
        public InvalidValueException(string message) : base(message) { }
    }
}

namespace ASCOM.Utilities
{
    /// <summary>One registered driver: Key is its ProgID, Value its description.</summary>
    public class KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Profile : Interfaces.IProfile
    {
        /// <summary>The drivers registered on this computer, by device type: ProgID and description.</summary>
        private static readonly Dictionary<string, string[]> registered = new Dictionary<string, string[]>
        {
            { "Telescope", new[] { "ASCOM.Simulator.Telescope", "Simulated telescope mount" } },
            { "Focuser", new[] { "ASCOM.Simulator.Focuser", "Simulated focuser" } },
            { "Camera", new[] { "ASCOM.Simulator.Camera", "Simulated camera" } },
            { "FilterWheel", new[] { "ASCOM.Simulator.FilterWheel", "Simulated filter wheel" } },
            { "Dome", new[] { "ASCOM.Simulator.Dome", "Simulated dome" } },
        };

        /// <summary>The drivers of one device type; none for a type that has none registered.</summary>
        public ArrayList RegisteredDevices(string deviceType)
        {
            if (string.IsNullOrEmpty(deviceType))
            {
                throw new Exceptions.InvalidValueException("The device type is empty");
            }
            ArrayList devices = new ArrayList();
            string[] driver;
            if (registered.TryGetValue(deviceType, out driver))
            {
                devices.Add(new KeyValuePair { Key = driver[0], Value = driver[1] });
            }
            return devices;
        }
    }
}

/*
 * Gathers the keys of all FilterWheel devices registered in the ASCOM profile and hands them, with
 * console streams, to a Channel.
 */
using System;
using System.Collections.Generic;
using ASCOM.Utilities;

namespace INDI {
  class Program {
    static ASCOM.Utilities.Interfaces.IProfile PROFILE = new Profile();
    static void Main(string[] args) {
      // Get a list of available filterwheels
      List<string> all_wheels = new List<string>();
      foreach (KeyValuePair device in PROFILE.RegisteredDevices("FilterWheel")) {
        all_wheels.Add(device.Key);
      }
      // The Channel is not stored, so the program ends as soon as this constructor returns.
      new Channel(all_wheels, Console.Out, Console.In);
    }
  }
}

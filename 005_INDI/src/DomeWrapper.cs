/*
 * Presents a dome driver as four protocol properties. Each property has one handler that switches
 * on an Operation. REGISTER adds the handler to the base dictionary under its property name,
 * DEFINE and DELETE describe or remove the property, SET reports current values and NEW acts on a
 * client request. Requests only start actions and set flags such as opening or closing. A polling
 * loop checks the dome once a second, reports park and shutter changes against those flags and
 * cached values, and refreshes the coordinate state. The onCoordSet field decides whether
 * coordinate requests slew or sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using System.Threading;

namespace INDI {
	/// <summary>
	/// Exposes an ASCOM dome as the properties HORIZONTAL_COORD, ON_COORD_SET, DOME_SHUTTER and
	/// DOME_PARK.
	/// </summary>
	public class DomeWrapper : DeviceWrapper {

		/// <summary>
		/// Same object that createInstance returns to the base class, kept here with its
		/// dome-specific interface.
		/// </summary>
		private IDomeV2 dome;
        private Motion motion = Motion.None;
        /// <summary>
        /// Last seen AtPark. It starts false, so a dome found parked on the first poll reports
        /// Parked once.
        /// </summary>
        private bool atPark = false;
        /// <summary>
        /// Set by a shutter request and cleared when the poll sees the shutter reach that end, so
        /// only requested moves produce Opened or Closed.
        /// </summary>
        private bool opening = false;
        private bool closing = false;
        /// <summary>
        /// Starts as SLEW, so coordinate requests slew until the client picks SYNC.
        /// </summary>
        private OnCoordSet onCoordSet = OnCoordSet.SLEW;
        private double lastAlt = Double.NaN;
        private double lastAz = Double.NaN;
        /// <summary>
        /// Starts at the enum's default value and is updated with every coordinate report that is
        /// sent.
        /// </summary>
        private State lastState;

        public DomeWrapper(string driverID, TextWriter writer) : base(driverID, writer) {

            horizontalCoordHandler(Operation.REGISTER);
            onCoordSetHandler(Operation.REGISTER);
            shutterHandler(Operation.REGISTER);
            domeParkHandler(Operation.REGISTER);
        }

        protected override int iface()
        {
            return 32;
        }

        protected override AscomDriver createInstance(string driverID)
        {
         	// The dome field is set here and the same object is returned. A driver that is already
         	// connected is left as it is.
         	dome = new ASCOM.DriverAccess.Dome(driverID);
        	if(!dome.Connected)
	        	dome.Connected = true;
			return (AscomDriver) dome;
        }

        /// <summary>
        /// Runs forever with a one-second pause. Any exception in a pass is logged, and the next
        /// pass starts anyway.
        /// </summary>
        protected override void loop()
        {
            while (true)
            {
                try
                {
                    // Polling is skipped until a connected driver exists.
                    if(driver != null && driver.Connected) {
                        // Only the edges are reported, from unparked to parked or back; atPark
                        // then takes the new reading.
                        if(dome.AtPark && !atPark) {
                            setProperties("DOME_PARK", State.Ok, "Parked");
                        } else if(!dome.AtPark && atPark) {
                            setProperties("DOME_PARK", State.Ok, "Unparked");
                        }
                        atPark = dome.AtPark;
                        // Only the requested direction is checked, so a shutter moved outside this
                        // wrapper leaves both flags false and sends nothing here.
                        if(dome.ShutterStatus == ShutterState.shutterClosed && closing) {
                            setProperties("DOME_SHUTTER", State.Ok, "Closed");
                            closing = false;
                        } else  if(dome.ShutterStatus == ShutterState.shutterOpen && opening) {
                            setProperties("DOME_SHUTTER", State.Ok, "Opened");
                            opening = false;
                        }
                        // Sent on every pass, as Busy while slewing and Ok otherwise. When this
                        // reaches the SET case below, unchanged readings are not resent.
                        if(dome.Slewing) {
                            setProperties("HORIZONTAL_COORD", State.Busy);

                        } else {
                            motion = Motion.None;
                            setProperties("HORIZONTAL_COORD", State.Ok);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Exception in driver loop", e);
                }
                Thread.Sleep(1000);
            }
        }




        /// <summary>
        /// Handles HORIZONTAL_COORD, which exists only for domes that can set altitude or azimuth.
        /// </summary>
        private void horizontalCoordHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
                     
            
            switch (operation)
            {
                case Operation.REGISTER: {
                    
                    dictionary.Add("HORIZONTAL_COORD", horizontalCoordHandler);
                    break;
                }
                case Operation.DEFINE: {
                    if(dome.CanSetAltitude || dome.CanSetAzimuth) {
                        defNumberVectorOpen("HORIZONTAL_COORD", "Alt/Az coordinates", "Main Control", State.Ok, Permission.rw);
                        // With the shutter not open, the property is defined with 0 on both axes
                        // instead of the dome's readings.
                        if(dome.ShutterStatus == ShutterState.shutterOpen) {                        
                            defNumber("ALT", "Altitude", "%11.9m", 0, 90, 0, dome.Altitude);
                            defNumber("AZ", "Azimuth", "%11.9m", 0, 360, 0, dome.Azimuth);
                        } else {                        
                            defNumber("ALT", "Altitude", "%11.9m", 0, 90, 0, 0);
                            defNumber("AZ", "Azimuth", "%11.9m", 0, 360, 0, 0);
                        }
                        defNumberVectorClose();
                    }
                        
                    break;
                }
                case Operation.DELETE: {
                    if(dome.CanSetAltitude || dome.CanSetAzimuth) {
                        delProperty("HORIZONTAL_COORD");
                    }
                    break;
                }
                case Operation.SET: {
                    if(dome.ShutterStatus == ShutterState.shutterOpen) {
 						// Sends only on change of the coordinates or the state, or with a message.
 						// lastAlt and lastAz start as NaN, and NaN compares unequal to every
 						// value, so the first SET always sends.
 						if(lastAlt != dome.Altitude || lastAz != dome.Azimuth || lastState != state || message != null) {                   
	                        setNumberVectorOpen("HORIZONTAL_COORD", lastState = state, 60, message);
	                        oneNumber("ALT", lastAlt = dome.Altitude);
	                        oneNumber("AZ", lastAz = dome.Azimuth);
	                        setNumberVectorClose();
	                    }
                    } else if(lastAlt != 0 || lastAz != 0 || lastState != state || message != null) {
                        setNumberVectorOpen("HORIZONTAL_COORD", lastState = state, 60, message);
                        oneNumber("ALT", lastAlt = 0);
                        oneNumber("AZ", lastAz = 0);
                        setNumberVectorClose();
                    }
                    break;
                }
                case Operation.NEW: {
                    if(onCoordSet == OnCoordSet.NONE) {
                        throw new Exception("Use ON_COORD_SET first");
                    }
                    // ALT and AZ must both be present, even for SYNC, which uses only az; a
                    // missing key throws from the dictionary index.
                    double alt = parseNumber(values["ALT"]);
                    double az = parseNumber(values["AZ"]);
                    switch(onCoordSet) {
                        // TRACK parses the numbers and then does nothing with them.
                        case OnCoordSet.TRACK:
                            break;
                        case OnCoordSet.SLEW: {
                            if(dome.CanSetAzimuth || dome.CanSetAltitude) {
                                // Ok with "Slewing..." is reported before the slews start. The
                                // poll then reports Busy while the dome slews and Ok once it
                                // stops.
                                setProperties("HORIZONTAL_COORD", State.Ok, "Slewing...");
                                motion = Motion.Slew;
                                // Altitude is commanded before azimuth, and each only when the
                                // dome supports it.
                                if(dome.CanSetAltitude) {
                                    dome.SlewToAltitude(alt);
                                }
                                if(dome.CanSetAzimuth) {
                                    dome.SlewToAzimuth(az);
                                }
                            }
                            break;
                        }
                        case OnCoordSet.SYNC: {
                            // Only azimuth can be synced. When the dome cannot sync it, the
                            // request gets no reply.
                            if (dome.CanSyncAzimuth)
                            {
                                dome.SyncToAzimuth(az);                            
                                setProperties("HORIZONTAL_COORD", State.Ok, "Synced");
                            }
                            break;
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Handles ON_COORD_SET, the choice between slewing and syncing for coordinate requests.
        /// </summary>
        private void onCoordSetHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
                     
            
            switch (operation)
            {
                case Operation.REGISTER: {
                    
                    dictionary.Add("ON_COORD_SET", onCoordSetHandler);
                    break;
                }
                case Operation.DEFINE: {
                        defSwitchVectorOpen("ON_COORD_SET", "On Set Action", "Main Control", State.Ok, Permission.rw, Rule.OneOfMany);
                        // DEFINE lists only the actions the dome supports, while SET always
                        // reports both switches.
                        if(dome.CanSetAzimuth || dome.CanSetAltitude) {
                            defSwitch("SLEW", "Slew", onCoordSet == OnCoordSet.SLEW);
                        }
                        if(dome.CanSyncAzimuth) {
                            defSwitch("SYNC", "Sync", onCoordSet == OnCoordSet.SYNC);
                        }
                        defSwitchVectorClose();
                        
                    break;
                }
                case Operation.DELETE: {
                        delProperty("ON_COORD_SET");
                    break;
                }
                case Operation.SET: {
                    setSwitchVectorOpen("ON_COORD_SET",state, 0, message);
                    oneSwitch("SLEW", onCoordSet == OnCoordSet.SLEW);
                    oneSwitch("SYNC", onCoordSet == OnCoordSet.SYNC);
                    setSwitchVectorClose();
                    break;
                }
                case Operation.NEW: {
                    // Contains matches name and value together, and the value must be exactly On.
                    // If both SLEW and SYNC are On, SLEW wins. A request with neither leaves the
                    // choice as it was and sends nothing.
                    if(values.Contains(SLEW_ON)) {
                        onCoordSet = OnCoordSet.SLEW;
                        setProperties("ON_COORD_SET", State.Ok, "Action set to SLEW");
                    } else if(values.Contains(SYNC_ON)) {
                        onCoordSet = OnCoordSet.SYNC;
                        setProperties("ON_COORD_SET", State.Ok, "Action set to SYNC");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Handles DOME_SHUTTER.
        /// </summary>
        private void shutterHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
                     
            
            switch (operation)
            {
                case Operation.REGISTER: {
                    
                    dictionary.Add("DOME_SHUTTER", shutterHandler);
                    break;
                }
                case Operation.DEFINE: {
                    defSwitchVectorOpen("DOME_SHUTTER", "Shutter Control", "Main Control", State.Ok, Permission.rw, Rule.OneOfMany);
                        // Without shutter control, the vector is defined with no switches.
                        if(dome.CanSetShutter) {
                            defSwitch("OPEN", "Open Shutter", dome.ShutterStatus == ShutterState.shutterOpen);
                            defSwitch("CLOSE", "Close Shutter", dome.ShutterStatus == ShutterState.shutterClosed);
                        }
                    defSwitchVectorClose();
                    break;
                }
                case Operation.DELETE: {
                        delProperty("DOME_SHUTTER");
                    break;
                }
                case Operation.SET: {
                    setSwitchVectorOpen("DOME_SHUTTER", state, 0, message);
                    // While the shutter moves it is neither open nor closed, so both switches
                    // report off.
                    oneSwitch("OPEN", dome.ShutterStatus == ShutterState.shutterOpen);
                    oneSwitch("CLOSE", dome.ShutterStatus == ShutterState.shutterClosed);
                    setSwitchVectorClose();
                    break;
                }
                case Operation.NEW: {
                    // CLOSE is checked first, so a request with both switches On closes the
                    // shutter. The flag is set before the driver call, so the poll can catch a
                    // move that ends quickly.
                    if(values.Contains(CLOSE_ON)) {
                        setProperties("DOME_SHUTTER", State.Busy, "Closing...");
                        closing = true;
                        dome.CloseShutter();
                    } else if(values.Contains(OPEN_ON)) {
                        setProperties("DOME_SHUTTER", State.Busy, "Opening...");
                        opening = true;
                        dome.OpenShutter();
                    }
                    break;
                }
                
            }
        }

        /// <summary>
        /// Handles DOME_PARK, which is defined only for domes that can park.
        /// </summary>
        private void domeParkHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER: {
                    dictionary.Add("DOME_PARK", domeParkHandler);
                    break;
                }
                case Operation.DEFINE: {
                    if(dome.CanPark) {                   
                        defSwitchVectorOpen("DOME_PARK", "Park the dome to HOME position", "Main Control", State.Ok, Permission.rw, Rule.AtMostOne, 60);
                        defSwitch("PARK", "Park", dome.AtPark);
                        defSwitchVectorClose();
                    }
                    break;
                }
                case Operation.DELETE: {
                    if(dome.CanPark) {
                        delProperty("DOME_PARK");
                    }
                    break;
                }
                case Operation.SET: {
                    setSwitchVectorOpen("DOME_PARK", state, 60, message);
                    oneSwitch("PARK", dome.AtPark);
                    setSwitchVectorClose();
                    break;
                }
                case Operation.NEW: {
                    // Only a PARK On request while unparked has an effect; turning the switch off
                    // does not unpark. The poll later reports Ok "Parked" once AtPark turns true.
                    if(values.Contains(PARK_ON) && !dome.AtPark) {
                        dome.Park();
                        setProperties("DOME_PARK", State.Busy, "Parking...");
                    }
                    break;
                }
                default: {
                    break;
                }                
            }
        }

		/// <summary>
		/// Name and value pairs that are matched against the values of a NEW request.
		/// </summary>
		private static KeyValuePair<string,string> SLEW_ON = new KeyValuePair<string,string>("SLEW","On");
		private static KeyValuePair<string,string> SYNC_ON = new KeyValuePair<string,string>("SYNC","On");
        private static KeyValuePair<string,string> PARK_ON = new KeyValuePair<string,string>("PARK","On");
        private static KeyValuePair<string,string> OPEN_ON = new KeyValuePair<string,string>("OPEN","On");
        private static KeyValuePair<string,string> CLOSE_ON = new KeyValuePair<string,string>("CLOSE","On");
		
	}
}

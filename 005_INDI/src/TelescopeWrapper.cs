/*
 * Exposes an ASCOM telescope driver as a set of INDI properties. The constructor adds each
 * property handler to the base class's dictionary under its property name. Each handler is one
 * method that switches on the requested Operation: REGISTER records it, DEFINE announces the
 * property, DELETE removes it, SET publishes current values, and NEW applies a client request to
 * the mount. createInstance stores the connected driver in the telescope field, which every
 * operation except REGISTER reads. A polling loop reports park and slew progress once a second,
 * sharing the motion, onCoordSet and coordName fields with the handlers so that modes chosen in
 * one property steer moves in another.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using ASCOM.DriverAccess;
using ASCOM.DeviceInterface;

namespace INDI
{
    /// <summary>
    /// Adds nothing beyond the base wrapper but the telescope handlers and the shared mount state;
    /// the handlers never call each other directly, only through the fields below and
    /// setProperties.
    /// </summary>
    public class TelescopeWrapper : DeviceWrapper
    {
        /// <summary>
        /// A NEW switch request matches one of these pairs only when both the element name and the
        /// exact, case-sensitive value "On" agree, so a client that sends an element as "Off"
        /// matches none of them.
        /// </summary>
        static private KeyValuePair<string, string> SLEW_ON = new KeyValuePair<string, string>("SLEW", "On");
        static private KeyValuePair<string, string> TRACK_ON = new KeyValuePair<string, string>("TRACK", "On");
        static private KeyValuePair<string, string> SYNC_ON = new KeyValuePair<string, string>("SYNC", "On");
        static private KeyValuePair<string, string> PARK_ON = new KeyValuePair<string, string>("PARK", "On");
        /// <summary>
        /// Unparking is requested by turning the UNPARK element on, not by turning PARK off.
        /// </summary>
        static private KeyValuePair<string, string> PARK_OFF = new KeyValuePair<string, string>("UNPARK", "On");
        static private KeyValuePair<string, string> ABORT_MOTION_ON = new KeyValuePair<string, string>("ABORT_MOTION", "On");
        static private KeyValuePair<string, string> MOTION_NORTH_ON = new KeyValuePair<string, string>("MOTION_NORTH", "On");
        static private KeyValuePair<string, string> MOTION_SOUTH_ON = new KeyValuePair<string, string>("MOTION_SOUTH", "On");
        static private KeyValuePair<string, string> MOTION_WEST_ON = new KeyValuePair<string, string>("MOTION_WEST", "On");
        static private KeyValuePair<string, string> MOTION_EAST_ON = new KeyValuePair<string, string>("MOTION_EAST", "On");

        /// <summary>
        /// The same object returned by createInstance, kept under the telescope interface so the
        /// handlers can use its capability flags and motion calls.
        /// </summary>
        private ITelescopeV3 telescope;
        /// <summary>
        /// The park state seen on the previous poll; the loop compares it with the live value to
        /// report only transitions.
        /// </summary>
        private bool atPark;
        /// <summary>
        /// Filled by the DEFINE step of the motion-rate property and read again when a NEW rate is
        /// snapped to an allowed range.
        /// </summary>
        private IAxisRates rates;
        /// <summary>
        /// Held as 60 times the ASCOM rate in degrees per second; 0 means no rate has been chosen
        /// yet, and DEFINE then takes the fastest available rate.
        /// </summary>
        private double motionRate = 0;
        /// <summary>
        /// Records the move in progress, shared by the equatorial, motion and abort handlers and
        /// the poll loop; only one move can be recorded at a time.
        /// </summary>
        private Motion motion;
        /// <summary>
        /// Decides what a NEW equatorial coordinate does (slew, track or sync) and whether tracking
        /// resumes after a manual move stops.
        /// </summary>
        private OnCoordSet onCoordSet = OnCoordSet.TRACK;
        /// <summary>
        /// Together with lastRA and lastDec, remembers what the last coordinate update carried so
        /// identical updates can be skipped.
        /// </summary>
        private State lastState;
        /// <summary>
        /// Starts as NaN, and NaN compares unequal to every value, so the first coordinate SET
        /// always gets through.
        /// </summary>
        private double lastRA = Double.NaN;
        private double lastDec = Double.NaN;
        /// <summary>
        /// Chosen at DEFINE from the mount's equatorial system and then used by SET, DELETE and
        /// abort, so a redefinition switches all of them together.
        /// </summary>
        private string coordName = "EQUATORIAL_COORD";

        /// <summary>
        /// Registration only adds names to the dictionary and reads no telescope member, so it runs
        /// here, before createInstance has filled the telescope field.
        /// </summary>
        public TelescopeWrapper(string driverID, TextWriter writer) : base(driverID, writer)
        {
            equatorialCoordHandler(Operation.REGISTER);
            telescopeMotionRateHandler(Operation.REGISTER);
            telescopeMotionNSHandler(Operation.REGISTER);
            telescopeMotionWEHandler(Operation.REGISTER);
            abortMotionHandler(Operation.REGISTER);
            onCoordSetHandler(Operation.REGISTER);
            telescopeParkHandler(Operation.REGISTER);
            geographicCoordHandler(Operation.REGISTER);
            timeLSTHandler(Operation.REGISTER);
            pulseGuideNSHandler(Operation.REGISTER);
            pulseGuideWEHandler(Operation.REGISTER);
        }

        protected override int iface()
        {
            return 1;
        }

        /// <summary>
        /// Turns the connection on only when it is off, and returns the driver as the base class
        /// type used by the base wrapper.
        /// </summary>
        protected override AscomDriver createInstance(string driverID)
        {
            telescope = new Telescope(driverID);
            if (!telescope.Connected) { telescope.Connected = true; }
            return (AscomDriver)telescope;
        }

        /// <summary>
        /// Runs forever with a one-second pause and does nothing while the driver is absent or
        /// disconnected; an exception is logged and the next pass still runs.
        /// </summary>
        protected override void loop()
        {
            while (true)
            {
                try
                {
                    if (driver != null && driver.Connected)
                    {
                        // Only a change of the park state is reported, so a mount that stays
                        // parked produces one "Parked" message rather than one every second.
                        if (telescope.AtPark && !atPark)
                        {
                            setProperties("TELESCOPE_PARK", State.Ok, "Parked");
                        }
                        else if (!telescope.AtPark && atPark)
                        {
                            setProperties("TELESCOPE_PARK", State.Ok, "Unparked");
                        }
                        atPark = telescope.AtPark;
                        // While the mount slews, the coordinate property is held Busy; each pass
                        // also republishes coordinates, throttled by the SET step of the
                        // equatorial handler.
                        if (telescope.Slewing)
                        {
                            setProperties("EQUATORIAL_COORD", State.Busy);
                        }
                        else
                        {
                            // Whenever the mount is not slewing, any recorded motion is cleared,
                            // including a manual N/S/W/E move. The motion switches then read off
                            // on the next SET. A slew made for ON_COORD_SET SLEW stops siderial
                            // tracking once it is done.
                            if (motion == Motion.Slew && onCoordSet == OnCoordSet.SLEW && telescope.CanSetTracking)
                            {
                                telescope.Tracking = false;
                            }
                            motion = Motion.None;
                            setProperties("EQUATORIAL_COORD", State.Ok);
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
        /// Publishes and edits the site latitude, longitude and elevation, converting the longitude
        /// between the mount's signed form and the 0 to 360 range defined here.
        /// </summary>
        private void geographicCoordHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            double value;
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("GEOGRAPHIC_COORD", geographicCoordHandler);
                    break;
                case Operation.DEFINE:
                    defNumberVectorOpen("GEOGRAPHIC_COORD", "Site coordinates", "Info", state, Permission.rw);
                    defNumber("LAT", "Latitude", "%9.6m", -90, 90, 0, telescope.SiteLatitude);
                    // A negative longitude is shifted up by 360, so -75.5 is published as 284.5
                    // while 10 stays 10.
                    defNumber("LONG", "Longitude", "%9.6m", 0, 360, 0, telescope.SiteLongitude > 0 ? telescope.SiteLongitude : 360 + telescope.SiteLongitude);
                    defNumber("ELEVATION", "Elevation", "%5.0f", -300, 10000, 0, telescope.SiteElevation);
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("GEOGRAPHIC_COORD");
                    break;
                case Operation.SET:
                    setNumberVectorOpen("GEOGRAPHIC_COORD", state, 0, message);
                    oneNumber("LAT", telescope.SiteLatitude);
                    oneNumber("LONG", telescope.SiteLongitude > 0 ? telescope.SiteLongitude : 360 + telescope.SiteLongitude);
                    oneNumber("ELEVATION", telescope.SiteElevation);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    // Each element sent is parsed and applied on its own, so a client may change
                    // just one of the three; an unknown element name is parsed but not applied.
                    foreach (var entry in values.Keys)
                    {
                        value = parseNumber(values[entry]);
                        switch (entry)
                        {
                            case "LAT":
                                telescope.SiteLatitude = value;
                                Logger.Log("Property GEOGRAPHIC_COORD.LAT changed to " + value);
                                break;
                            case "LONG":
                                // Undoes the published range: 284.5 becomes -75.5 before it
                                // reaches the mount, while values up to 180 pass unchanged.
                                if (value > 180) { value -= 360; }
                                telescope.SiteLongitude = value;
                                Logger.Log("Property GEOGRAPHIC_COORD.LONG changed to " + value);
                                break;
                            case "ELEVATION":
                                telescope.SiteElevation = value;
                                Logger.Log("Property GEOGRAPHIC_COORD.ELEVATION changed to " + value);
                                break;
                        }
                    }
                    // The reply republishes all three values read back from the mount, not the
                    // values the client sent.
                    setProperties("GEOGRAPHIC_COORD", State.Ok, "Site coordinates OK");
                    break;
            }
        }

        /// <summary>
        /// Read-only sidereal time, filled from the mount at DEFINE and SET; NEW is not handled, so
        /// a client cannot set it.
        /// </summary>
        private void timeLSTHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TIME_LST", timeLSTHandler);
                    break;
                case Operation.DEFINE:
                    defNumberVectorOpen("TIME_LST", "Sidereal Time", "Main Control", state, Permission.ro);
                    defNumber("LST", "Sidereal Time", "%8.6m", 0, 0, 0, telescope.SiderealTime);
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("TIME_LST");
                    break;
                case Operation.SET:
                    setNumberVectorOpen("TIME_LST", state, 0, message);
                    oneNumber("LST", telescope.SiderealTime);
                    setNumberVectorClose();
                    break;
            }
        }

        /// <summary>
        /// Chooses the action for later equatorial coordinates; the choice lives only in onCoordSet
        /// and is not sent to the mount.
        /// </summary>
        private void onCoordSetHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("ON_COORD_SET", onCoordSetHandler);
                    break;
                case Operation.DEFINE:
                    defSwitchVectorOpen("ON_COORD_SET", "On Set Action", "Main Control", State.Ok, Permission.rw, Rule.OneOfMany);
                    // Only actions the mount supports are offered: TRACK needs both a slew
                    // capability and settable tracking, SYNC needs a sync capability.
                    if (telescope.CanSlew || telescope.CanSlewAltAz)
                    {
                        defSwitch("SLEW", "Slew", onCoordSet == OnCoordSet.SLEW);
                        if (telescope.CanSetTracking)
                        {
                            defSwitch("TRACK", "Track", onCoordSet == OnCoordSet.TRACK);
                        }
                    }
                    if(telescope.CanSync || telescope.CanSyncAltAz)
                    {
                        defSwitch("SYNC", "Sync", onCoordSet == OnCoordSet.SYNC);
                    }
                    defSwitchVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("ON_COORD_SET");
                    break;
                case Operation.SET:
                    // SET always sends all three switches, including any that DEFINE left out for
                    // this mount.
                    setSwitchVectorOpen("ON_COORD_SET", state, 0, message);
                    oneSwitch("SLEW", onCoordSet == OnCoordSet.SLEW);
                    oneSwitch("TRACK", onCoordSet == OnCoordSet.TRACK);
                    oneSwitch("SYNC", onCoordSet == OnCoordSet.SYNC);
                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    // The switches are tested in the order SLEW, TRACK, SYNC and the first one
                    // turned on wins; a request with none turned on changes nothing and gets no
                    // reply.
                    if (values.Contains(SLEW_ON))
                    {
                        onCoordSet = OnCoordSet.SLEW;
                        setProperties("ON_COORD_SET", State.Ok, "Action set to SLEW");
                    }
                    else if (values.Contains(TRACK_ON))
                    {
                        onCoordSet = OnCoordSet.TRACK;
                        setProperties("ON_COORD_SET", State.Ok, "Action set to TRACK");
                    }
                    else if (values.Contains(SYNC_ON))
                    {
                        onCoordSet = OnCoordSet.SYNC;
                        setProperties("ON_COORD_SET", State.Ok, "Action set to SYNC");
                    }
                    break;
            }
        }

        /// <summary>
        /// Serves both EQUATORIAL_COORD and EQUATORIAL_EOD_COORD, publishing under whichever name
        /// matches the mount's equatorial system, and carries out slews and syncs by the mode in
        /// onCoordSet.
        /// </summary>
        private void equatorialCoordHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                // Both names map to this one handler, so a request under either reaches it
                // regardless of which one was defined.
                case Operation.REGISTER:
                    dictionary.Add("EQUATORIAL_COORD", equatorialCoordHandler);
                    dictionary.Add("EQUATORIAL_EOD_COORD", equatorialCoordHandler);
                    break;
                case Operation.DEFINE:
                    // A topocentric mount publishes under the EOD name; any other equatorial
                    // system uses the plain name.
                    if (telescope.EquatorialSystem == EquatorialCoordinateType.equTopocentric)
                        coordName = "EQUATORIAL_EOD_COORD";
                    else
                        coordName = "EQUATORIAL_COORD";
                    // The property exists only for a mount that can slew or sync, and DELETE
                    // checks the same condition so it removes only what DEFINE created.
                    if (telescope.CanSlew || telescope.CanSync)
                    {
                        if (telescope.EquatorialSystem == EquatorialCoordinateType.equTopocentric)
                            defNumberVectorOpen(coordName, "Equatorial EOD coordinates", "Main Control", State.Ok, Permission.rw);
                        else
                            defNumberVectorOpen(coordName, "Equatorial coordinates", "Main Control", State.Ok, Permission.rw);
                        // RA is in hours, 0 to 24; both values are read from the mount at
                        // definition time.
                        defNumber("RA", "RA", "%11.9m", 0, 24, 0, telescope.RightAscension);
                        defNumber("DEC", "Dec", "%11.9m", -180, 180, 0, telescope.Declination);
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (telescope.CanSlew || telescope.CanSync)
                    {
                        delProperty(coordName);
                    }
                    break;
                case Operation.SET:
                    // Coordinates are sent only when RA, Dec or the state has changed since the
                    // last send, or with a message. This keeps the one-second poll from repeating
                    // identical updates. lastState is updated inside the call below.
                    if (lastDec != telescope.Declination || lastRA != telescope.RightAscension || lastState != state || message != null)
                    {
                        setNumberVectorOpen(coordName, lastState = state, 60, message);
                        oneNumber("RA", lastRA = telescope.RightAscension);
                        oneNumber("DEC", lastDec = telescope.Declination);
                        setNumberVectorClose();
                    }
                    break;
                case Operation.NEW:
                    if(onCoordSet == OnCoordSet.UNINITIALIZED)
                    {
                        // Client did not observe rules
                        throw new Exception("Use ON_COORD_SET first");
                    }
                    // Both elements must be present: a missing RA or DEC makes the dictionary
                    // lookup throw before the mount is touched.
                    double ra = parseNumber(values["RA"]);
                    double dec = parseNumber(values["DEC"]);
                    switch (onCoordSet)
                    {
                        case OnCoordSet.SLEW:
                            if(telescope.CanSetTracking)
                            {
                                // An equatorial slew needs tracking on. Siderial tracking is
                                // stopped once the slew is done.
                                telescope.Tracking = true;
                            }
                            // An asynchronous slew returns at once and leaves Slew recorded in
                            // motion so the poll loop can report completion and, in SLEW mode,
                            // switch tracking off later.
                            if (telescope.CanSlewAsync)
                            {
                                setProperties("EQUATORIAL_COORD", State.Busy, "Slewing...");
                                motion = Motion.Slew;
                                telescope.SlewToCoordinatesAsync(ra, dec);
                            }
                            else
                            {
                                // Without asynchronous slewing the call below returns only when
                                // the slew ends, so completion and the tracking change happen here
                                // rather than in the poll loop.
                                setProperties("EQUATORIAL_COORD", State.Busy, "Slewing...");
                                motion = Motion.Slew;
                                telescope.SlewToCoordinates(ra, dec);
                                if (telescope.CanSetTracking)
                                {
                                    telescope.Tracking = false;
                                }
                                motion = Motion.None;
                                setProperties("EQUATORIAL_COORD", State.Ok, "Slew done");
                            }
                            break;
                        // Identical to the SLEW mode except that tracking stays on after the slew
                        // completes.
                        case OnCoordSet.TRACK:
                            if(telescope.CanSetTracking)
                            {
                                telescope.Tracking = true;
                            }
                            if (telescope.CanSlewAsync)
                            {
                                setProperties("EQUATORIAL_COORD", State.Busy, "Slewing...");
                                motion = Motion.Slew;
                                telescope.SlewToCoordinatesAsync(ra, dec);
                            }
                            else
                            {
                                setProperties("EQUATORIAL_COORD", State.Busy, "Slewing...");
                                motion = Motion.Slew;
                                telescope.SlewToCoordinates(ra, dec);
                                motion = Motion.None;
                                setProperties("EQUATORIAL_COORD", State.Ok, "Slew done");
                            }
                            break;
                        // A sync sets the mount's idea of its position without moving it, so the
                        // property goes straight to Ok.
                        case OnCoordSet.SYNC:
                            if (telescope.CanSetTracking)
                            {
                                telescope.Tracking = true;
                            }
                            telescope.SyncToCoordinates(ra, dec);
                            setProperties("EQUATORIAL_COORD", State.Ok, "Synced");
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Parks or unparks on request; the Busy reply sent here is followed by an Ok from the poll
        /// loop once it sees the park state change.
        /// </summary>
        private void telescopeParkHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_PARK", telescopeParkHandler);
                    break;
                case Operation.DEFINE:
                    if (telescope.CanPark)
                    {
                        // The 60 passed here and in SET is the same timeout figure the coordinate
                        // property uses for its updates.
                        defSwitchVectorOpen("TELESCOPE_PARK", "Park the telescope to HOME position", "Main Control", State.Ok, Permission.rw, Rule.AtMostOne, 60);
                        defSwitch("PARK", "Park", telescope.AtPark);
                        defSwitch("UNPARK", "Unpark", !telescope.AtPark);
                        defSwitchVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (telescope.CanPark)
                    {
                        delProperty("TELESCOPE_PARK");
                    }
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("TELESCOPE_PARK", state, 60, message);
                    oneSwitch("PARK", telescope.AtPark);
                    oneSwitch("UNPARK", !telescope.AtPark);
                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    // A request that matches the current state, such as PARK while already parked,
                    // is ignored and gets no reply.
                    if(values.Contains(PARK_ON) && !telescope.AtPark)
                    {
                        telescope.Park();
                        setProperties("TELESCOPE_PARK", State.Busy, "Parking...");
                    }
                    else if (values.Contains(PARK_OFF) && telescope.AtPark)
                    {
                        telescope.Unpark();
                        setProperties("TELESCOPE_PARK", State.Busy, "Unparking...");
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops every kind of motion the mount supports and returns the affected properties to Ok.
        /// </summary>
        private void abortMotionHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_ABORT_MOTION", abortMotionHandler);
                    break;
                case Operation.DEFINE:
                    defSwitchVectorOpen("TELESCOPE_ABORT_MOTION", "Abort Motion", "Main Control", State.Ok, Permission.rw, Rule.AtMostOne);
                    defSwitch("ABORT_MOTION", "Stop", false);
                    defSwitchVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("TELESCOPE_ABORT_MOTION");
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("TELESCOPE_ABORT_MOTION", state, 0, message);
                    oneSwitch("ABORT_MOTION", false);
                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    // After a stop, the slew is aborted, each axis that can move is set to rate 0,
                    // and tracking is turned off, so the mount is left still even in TRACK mode.
                    if (values.Contains(ABORT_MOTION_ON))
                    {
                        telescope.AbortSlew();
                        if (telescope.CanMoveAxis(TelescopeAxes.axisPrimary))
                        {
                            telescope.MoveAxis(TelescopeAxes.axisPrimary, 0);
                        }
                        if (telescope.CanMoveAxis(TelescopeAxes.axisSecondary))
                        {
                            telescope.MoveAxis(TelescopeAxes.axisSecondary, 0);
                        }
                        if (telescope.CanSetTracking)
                        {
                            telescope.Tracking = false;
                        }
                        motion = Motion.None;
                        // coordName is used here so the Ok goes to the coordinate name that was
                        // defined.
                        setProperties(coordName, State.Ok);
                        setProperties("TELESCOPE_MOTION_NS", State.Ok);
                        setProperties("TELESCOPE_MOTION_WE", State.Ok);
                        setProperties("TELESCOPE_ABORT_MOTION", State.Ok, "Motion aborted");
                    }
                    else
                    {
                        // A NEW without the stop switch on does nothing but answer Ok.
                        setProperties("TELESCOPE_ABORT_MOTION", State.Ok);
                    }
                    break;
            }
        }

        /// <summary>
        /// Publishes one manual motion rate and snaps a requested rate to the nearest rate the
        /// mount allows.
        /// </summary>
        private void telescopeMotionRateHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            double min;
            double max;
            double value;
            double best;
            // Exceptions are swallowed except those of NEW, which answer the property in Alert. A
            // NEW that arrives before DEFINE finds rates still null and fails.
            try
            {
                switch (operation)
                {
                    case Operation.REGISTER:
                        dictionary.Add("TELESCOPE_MOTION_RATE", telescopeMotionRateHandler);
                        break;
                    case Operation.DEFINE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisPrimary) || telescope.CanMoveAxis(TelescopeAxes.axisSecondary))
                        {
                            // Only the primary axis rates are read, and the same rate is later
                            // used for north/south moves too.
                            rates = telescope.AxisRates(TelescopeAxes.axisPrimary);
                            // IAxisRates is indexed from 1, so this takes the lower bound of the
                            // first range and the upper bound of the last; ranges 0.01 to 0.5 and
                            // 1 to 2 degrees per second give a published span of 0.6 to 120.
                            min = rates[1].Minimum * 60;
                            max = rates[rates.Count].Maximum * 60;
                            // Only the first definition picks the default, so a rate chosen by a
                            // client survives later redefinitions.
                            if (motionRate == 0) { motionRate = max; }
                            defNumberVectorOpen("TELESCOPE_MOTION_RATE", "Telescope motion rate", "Motion Control", State.Ok, Permission.rw);
                            defNumber("MOTION_RATE", "Motion rate", "%5.1f", min, max, 0, motionRate);
                            defNumberVectorClose();
                        }
                        break;
                    case Operation.DELETE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisPrimary) || telescope.CanMoveAxis(TelescopeAxes.axisSecondary))
                        {
                            delProperty("TELESCOPE_MOTION_RATE");
                        }
                        break;
                    case Operation.SET:
                        setNumberVectorOpen("TELESCOPE_MOTION_RATE", state, 0, message);
                        oneNumber("MOTION_RATE", motionRate);
                        setNumberVectorClose();
                        break;
                    case Operation.NEW:
                        // best starts at the most negative double so the first range compared is
                        // always closer than it.
                        best = double.MinValue;
                        value = parseNumber(values["MOTION_RATE"]) / 60;
                        // A value inside any range is kept exactly; otherwise the nearest range
                        // edge wins, and a tie keeps the earlier edge. With ranges 0.01 to 0.5 and
                        // 1 to 2, a request of 45 gives 0.75: 0.5 is 0.25 away, 1 is also 0.25
                        // away but not closer, so 0.5 stays and the stored rate becomes 30.
                        foreach (IRate rate in rates)
                        {
                            if (rate.Minimum <= value && value <= rate.Maximum)
                            {
                                best = value;
                                break;
                            }
                            if (value < rate.Minimum)
                            {
                                if (rate.Minimum - value < Math.Abs(best - value)) { best = rate.Minimum; }
                            }
                            else if (rate.Maximum < value)
                            {
                                if (value - rate.Maximum < Math.Abs(best - value)) { best = rate.Maximum; }
                            }
                        }
                        motionRate = best * 60;
                        setProperties("TELESCOPE_MOTION_RATE", State.Ok, "Motion rate set");
                        break;
                }
            }
            catch when (operation != Operation.NEW) { }
        }

        /// <summary>
        /// Starts, reverses or stops a primary-axis move at the current motion rate and records the
        /// direction in motion so SET can show it.
        /// </summary>
        private void telescopeMotionWEHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            try
            {
                switch (operation)
                {
                    case Operation.REGISTER:
                        dictionary.Add("TELESCOPE_MOTION_WE", telescopeMotionWEHandler);
                        break;
                    // Failures in DEFINE, DELETE and SET are dropped by the filter at the end of
                    // the method, while a failure in NEW leaves the method.
                    case Operation.DEFINE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisPrimary))
                        {
                            defSwitchVectorOpen("TELESCOPE_MOTION_WE", "Move telescope west/east", "Motion Control", State.Ok, Permission.rw, Rule.AtMostOne);
                            defSwitch("MOTION_WEST", "West", false);
                            defSwitch("MOTION_EAST", "East", false);
                            defSwitchVectorClose();
                        }
                        break;
                    case Operation.DELETE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisPrimary))
                        {
                            delProperty("TELESCOPE_MOTION_WE");
                        }
                        break;
                    case Operation.SET:
                        setSwitchVectorOpen("TELESCOPE_MOTION_WE", state, 0, message);
                        oneSwitch("MOTION_WEST", motion == Motion.West);
                        oneSwitch("MOTION_EAST", motion == Motion.East);
                        setSwitchVectorClose();
                        break;
                    case Operation.NEW:
                        if (values.Contains(MOTION_WEST_ON))
                        {
                            // West drives the primary axis at a negative rate and east at a
                            // positive one. Dividing by 60 turns the published rate back into
                            // ASCOM degrees per second. The motion is recorded once the axis moves.
                            telescope.MoveAxis(TelescopeAxes.axisPrimary, -motionRate / 60);
                            motion = Motion.West;
                        }
                        else if (values.Contains(MOTION_EAST_ON))
                        {
                            telescope.MoveAxis(TelescopeAxes.axisPrimary, motionRate / 60);
                            motion = Motion.East;
                        }
                        else
                        {
                            // Any request with neither switch turned on stops the primary axis;
                            // motion is cleared only when it held a west or east move, so a
                            // north/south record is kept.
                            telescope.MoveAxis(TelescopeAxes.axisPrimary, 0);
                            if (motion == Motion.West || motion == Motion.East) 
                            { 
                                motion = Motion.None;
                            }
                            // In TRACK or SYNC mode tracking is turned back on after a manual
                            // stop; in SLEW mode it is left as it is.
                            if (onCoordSet == OnCoordSet.TRACK || onCoordSet == OnCoordSet.SYNC)
                            {
                                if (telescope.CanSetTracking)
                                {
                                    telescope.Tracking = true;
                                }
                            }
                        }
                        setProperties("TELESCOPE_MOTION_WE", State.Ok);
                        break;
                }
            }
            catch when (operation != Operation.NEW) { }
        }

        /// <summary>
        /// The north/south twin of the west/east handler, driving the secondary axis with north
        /// positive and south negative.
        /// </summary>
        private void telescopeMotionNSHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            try
            {
                switch (operation)
                {
                    case Operation.REGISTER:
                        dictionary.Add("TELESCOPE_MOTION_NS", telescopeMotionNSHandler);
                        break;
                    case Operation.DEFINE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisSecondary))
                        {
                            defSwitchVectorOpen("TELESCOPE_MOTION_NS", "Move telescope north/south", "Motion Control", State.Ok, Permission.rw, Rule.AtMostOne);
                            defSwitch("MOTION_NORTH", "North", false);
                            defSwitch("MOTION_SOUTH", "South", false);
                            defSwitchVectorClose();
                        }
                        break;
                    case Operation.DELETE:
                        if (telescope.CanMoveAxis(TelescopeAxes.axisSecondary))
                        {
                            delProperty("TELESCOPE_MOTION_NS");
                        }
                        break;
                    case Operation.SET:
                        setSwitchVectorOpen("TELESCOPE_MOTION_NS", state, 0, message);
                        oneSwitch("MOTION_NORTH", motion == Motion.North);
                        oneSwitch("MOTION_SOUTH", motion == Motion.South);
                        setSwitchVectorClose();
                        break;
                    case Operation.NEW:
                        if (values.Contains(MOTION_NORTH_ON))
                        {
                            // Starting a north move overwrites any west or east move recorded in
                            // motion, because only one move is recorded at a time.
                            telescope.MoveAxis(TelescopeAxes.axisSecondary, motionRate / 60);
                            motion = Motion.North;
                        }
                        else if (values.Contains(MOTION_SOUTH_ON))
                        {
                            telescope.MoveAxis(TelescopeAxes.axisSecondary, -motionRate / 60);
                            motion = Motion.South;
                        }
                        else
                        {
                            // As for west/east, a request with no switch on stops the axis and, in
                            // TRACK or SYNC mode, turns tracking back on.
                            telescope.MoveAxis(TelescopeAxes.axisSecondary, 0);
                            if (motion == Motion.North || motion == Motion.South) 
                            { 
                                motion = Motion.None;
                            }
                            if (onCoordSet == OnCoordSet.TRACK || onCoordSet == OnCoordSet.SYNC)
                            {
                                if (telescope.CanSetTracking)
                                {
                                    telescope.Tracking = true;
                                }
                            }
                        }
                        setProperties("TELESCOPE_MOTION_NS", State.Ok);
                        break;
                }
            }
            catch when (operation != Operation.NEW) { }
        }

        /// <summary>
        /// Sends timed guide pulses north or south; the elements always read 0 because a pulse is a
        /// one-off command, not a stored value.
        /// </summary>
        private void pulseGuideNSHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            short value;
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_TIMED_GUIDE_NS", pulseGuideNSHandler);
                    break;
                case Operation.DEFINE:
                    if (telescope.CanPulseGuide)
                    {
                        defNumberVectorOpen("TELESCOPE_TIMED_GUIDE_NS", "Timed pulse guide in N/S", "Guide", state, Permission.rw);
                        defNumber("TIMED_GUIDE_N", "Guide the scope north", "%g", 0, 5000, 0, 0);
                        defNumber("TIMED_GUIDE_S", "Guide the scope south", "%g", 0, 5000, 0, 0);
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (telescope.CanPulseGuide)
                    {
                        delProperty("TELESCOPE_TIMED_GUIDE_NS");
                    }
                    break;
                case Operation.SET:
                    setNumberVectorOpen("TELESCOPE_TIMED_GUIDE_NS", state, 0, message);
                    oneNumber("TIMED_GUIDE_N", 0);
                    oneNumber("TIMED_GUIDE_S", 0);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    // Each element is handled in turn, so a request carrying both N and S
                    // durations issues two pulses in the dictionary's enumeration order.
                    foreach (var entry in values.Keys)
                    {
                        // The cast drops any fraction, so 12.9 becomes a 12 millisecond pulse, and
                        // durations of 0 or less send nothing.
                        value = (short)parseNumber(values[entry]);
                        if (value > 0)
                        {
                            switch (entry)
                            {
                                case "TIMED_GUIDE_N":
                                    telescope.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideNorth, value);
                                    break;
                                case "TIMED_GUIDE_S":
                                    telescope.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideSouth, value);
                                    break;
                            }
                        }
                    }
                    // The Ok reply and its message are sent even when no element held a positive
                    // duration.
                    setProperties("TELESCOPE_TIMED_GUIDE_NS", State.Ok, "Guide pulse sent");
                    break;
            }
        }

        /// <summary>
        /// The west/east twin of the north/south guide handler, using the same parsing, the same 0
        /// to 5000 range and the same reply.
        /// </summary>
        private void pulseGuideWEHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            short value;
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_TIMED_GUIDE_WE", pulseGuideWEHandler);
                    break;
                case Operation.DEFINE:
                    if (telescope.CanPulseGuide)
                    {
                        defNumberVectorOpen("TELESCOPE_TIMED_GUIDE_WE", "Timed pulse guide in W/E", "Guide", state, Permission.rw);
                        defNumber("TIMED_GUIDE_W", "Guide the scope west", "%g", 0, 5000, 0, 0);
                        defNumber("TIMED_GUIDE_E", "Guide the scope east", "%g", 0, 5000, 0, 0);
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (telescope.CanPulseGuide)
                    {
                        delProperty("TELESCOPE_TIMED_GUIDE_WE");
                    }
                    break;
                case Operation.SET:
                    setNumberVectorOpen("TELESCOPE_TIMED_GUIDE_WE", state, 0, message);
                    oneNumber("TIMED_GUIDE_W", 0);
                    oneNumber("TIMED_GUIDE_E", 0);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    foreach (var entry in values.Keys)
                    {
                        // As for north/south, the value is truncated to a whole number and only a
                        // positive result sends a pulse.
                        value = (short)parseNumber(values[entry]);
                        if (value > 0)
                        {
                            switch (entry)
                            {
                                case "TIMED_GUIDE_W":
                                    telescope.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideWest, value);
                                    break;
                                case "TIMED_GUIDE_E":
                                    telescope.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideEast, value);
                                    break;
                            }
                        }
                    }
                    setProperties("TELESCOPE_TIMED_GUIDE_WE", State.Ok, "Guide pulse sent");
                    break;
            }
        }
    }
}

// Stand-in for the ASCOM Platform's DriverAccess classes. The real ones reach a device's driver
// through COM on Windows; these are simulated devices that keep their state and change it when
// told, with moves that take time.
using System;
using System.Linq;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    /// <summary>A driver made from a ProgID that the Profile lists under its device type.</summary>
    public class AscomDriver : IDisposable
    {
        public AscomDriver(string progID, string deviceType)
        {
            // The real DriverAccess classes create the driver's COM object from the ProgID. This
            // stub creates nothing: it only looks for the ProgID among the Profile's registered
            // devices of that type and throws when it is absent.
            Utilities.KeyValuePair registered = new Utilities.Profile().RegisteredDevices(deviceType)
                .Cast<Utilities.KeyValuePair>().FirstOrDefault(driver => driver.Key == progID);
            if (registered == null)
            {
                throw new InvalidOperationException("No " + deviceType + " driver is registered as " + progID);
            }
            // Here Name is the description registered in the Profile, while the real Name is read
            // from the driver itself.
            Name = registered.Value;
        }

        public string Name { get; private set; }

        /// <summary>
        /// In this stub Connected is a plain flag, while the real property passes the value on to
        /// the driver.
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>Releases the driver; it is disconnected.</summary>
        public void Dispose()
        {
            // Only the flag is cleared here, while the real Dispose releases the driver's COM
            // object.
            Connected = false;
        }
    }

    /// <summary>A value that moves toward its target at a given speed per second.</summary>
    internal class Ramp
    {
        private double from;
        private double to;
        private double speed;
        private DateTime start;

        public Ramp(double value)
        {
            Set(value);
        }

        public double Value
        {
            get
            {
                double done = speed * (DateTime.UtcNow - start).TotalSeconds;
                return Math.Abs(to - from) <= done ? to : from + Math.Sign(to - from) * done;
            }
        }

        public double Target { get { return to; } }

        public bool Moving { get { return Value != to; } }

        public void MoveTo(double target, double speed)
        {
            from = Value;
            to = target;
            this.speed = speed;
            start = DateTime.UtcNow;
        }

        /// <summary>Puts the value there at once, as a sync or a halt does.</summary>
        public void Set(double value)
        {
            from = to = value;
            start = DateTime.UtcNow;
        }
    }

    public class Focuser : AscomDriver, IFocuserV2
    {
        private const double STEPS_PER_SECOND = 1000;
        private readonly Ramp position = new Ramp(5000);

        public Focuser(string progID) : base(progID, "Focuser") { }

        public bool Absolute { get { return true; } }
        public int MaxStep { get { return 10000; } }
        public int Position { get { return (int)position.Value; } }
        public bool IsMoving { get { return position.Moving; } }

        public void Move(int target)
        {
            position.MoveTo(Math.Max(0, Math.Min(MaxStep, target)), STEPS_PER_SECOND);
        }

        public void Halt()
        {
            position.Set(Position);
        }
    }

    public class FilterWheel : AscomDriver, IFilterWheelV2
    {
        private const double SLOTS_PER_SECOND = 2;
        private readonly Ramp slot = new Ramp(0);

        public FilterWheel(string progID) : base(progID, "FilterWheel") { }

        public string[] Names { get { return new[] { "Luminance", "Red", "Green", "Blue" }; } }

        /// <summary>The slot, from 0, or -1 while the wheel turns.</summary>
        public short Position
        {
            get { return slot.Moving ? (short)-1 : (short)slot.Value; }
            set
            {
                if (value < 0 || value >= Names.Length)
                {
                    throw new ArgumentException("No filter slot " + value);
                }
                slot.MoveTo(value, SLOTS_PER_SECOND);
            }
        }
    }

    public class Dome : AscomDriver, IDomeV2
    {
        private const double DEGREES_PER_SECOND = 30;
        private const double PARK_AZIMUTH = 180;
        private readonly Ramp altitude = new Ramp(0);
        private readonly Ramp azimuth = new Ramp(0);
        /// <summary>0 closed, 1 open; it takes two seconds either way.</summary>
        private readonly Ramp shutter = new Ramp(0);
        private bool parking;

        public Dome(string progID) : base(progID, "Dome") { }

        public bool CanPark { get { return true; } }
        public bool CanSetAltitude { get { return true; } }
        public bool CanSetAzimuth { get { return true; } }
        public bool CanSetShutter { get { return true; } }
        public bool CanSyncAzimuth { get { return true; } }

        public double Altitude { get { return altitude.Value; } }
        public double Azimuth { get { return azimuth.Value; } }
        public bool Slewing { get { return altitude.Moving || azimuth.Moving; } }
        public bool AtPark { get { return parking && !azimuth.Moving; } }

        public ShutterState ShutterStatus
        {
            get
            {
                if (!shutter.Moving)
                {
                    return shutter.Value == 1 ? ShutterState.shutterOpen : ShutterState.shutterClosed;
                }
                return shutter.Target == 1 ? ShutterState.shutterOpening : ShutterState.shutterClosing;
            }
        }

        public void SlewToAltitude(double target)
        {
            parking = false;
            altitude.MoveTo(target, DEGREES_PER_SECOND);
        }

        public void SlewToAzimuth(double target)
        {
            parking = false;
            azimuth.MoveTo(target, DEGREES_PER_SECOND);
        }

        public void SyncToAzimuth(double value)
        {
            azimuth.Set(value);
        }

        public void OpenShutter()
        {
            shutter.MoveTo(1, 0.5);
        }

        public void CloseShutter()
        {
            shutter.MoveTo(0, 0.5);
        }

        public void Park()
        {
            SlewToAzimuth(PARK_AZIMUTH);
            parking = true;
        }
    }
}

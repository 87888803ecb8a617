// Stand-in for the ASCOM Platform's DriverAccess.Telescope: a simulated equatorial mount that
// slews, syncs, moves its axes, parks and pulse-guides. Right ascension is in hours, declination
// and rates in degrees.
using System;
using System.Collections;
using System.Threading;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    public class Telescope : AscomDriver, ITelescopeV3
    {
        private const double SLEW_DEGREES_PER_SECOND = 60;
        /// <summary>Pulse guiding moves at half the sidereal rate of 15.04 arcseconds a second.</summary>
        private const double GUIDE_DEGREES_PER_SECOND = 0.5 * 15.041 / 3600;
        private readonly Ramp rightAscension = new Ramp(0);
        private readonly Ramp declination = new Ramp(0);
        private bool parking;

        /// <summary>
        /// The ProgID is only handed to the base class and the site is fixed here, whereas the real
        /// DriverAccess.Telescope creates the driver that the ProgID names and reads the site from
        /// that driver.
        /// </summary>
        public Telescope(string progID) : base(progID, "Telescope")
        {
            SiteLatitude = 50;
            SiteLongitude = 10;
            SiteElevation = 200;
        }

        /// <summary>
        /// Every capability is fixed true in this stub, whereas the real class asks the driver for
        /// each one.
        /// </summary>
        public bool CanSlew { get { return true; } }
        public bool CanSlewAsync { get { return true; } }
        public bool CanSlewAltAz { get { return true; } }
        public bool CanSync { get { return true; } }
        public bool CanSyncAltAz { get { return true; } }
        public bool CanSetTracking { get { return true; } }
        public bool CanPark { get { return true; } }
        public bool CanPulseGuide { get { return true; } }
        public bool CanMoveAxis(TelescopeAxes axis) { return axis != TelescopeAxes.axisTertiary; }

        public EquatorialCoordinateType EquatorialSystem { get { return EquatorialCoordinateType.equJ2000; } }
        public double SiteLatitude { get; set; }
        public double SiteLongitude { get; set; }
        public double SiteElevation { get; set; }
        public bool Tracking { get; set; }

        public double RightAscension { get { return (rightAscension.Value % 24 + 24) % 24; } }
        public double Declination { get { return Math.Max(-90, Math.Min(90, declination.Value)); } }
        public bool Slewing { get { return rightAscension.Moving || declination.Moving; } }
        public bool AtPark { get { return parking && !Slewing; } }

        /// <summary>Local mean sidereal time in hours, from the UTC clock and the site's longitude.</summary>
        public double SiderealTime
        {
            get
            {
                double days = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
                double hours = 18.697374558 + 24.06570982441908 * days + SiteLongitude / 15;
                return (hours % 24 + 24) % 24;
            }
        }

        /// <summary>
        /// The axis argument is ignored, so every axis gets the same two ranges, whereas the real
        /// class returns whatever the driver reports for that axis.
        /// </summary>
        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            return new Rates(new Rate(0.05, 0.5), new Rate(1, 3));
        }

        /// <summary>Moves an axis at a rate in degrees a second, the sign giving the direction; 0 stops it.</summary>
        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            Ramp moved = axis == TelescopeAxes.axisPrimary ? rightAscension : declination;
            double scale = axis == TelescopeAxes.axisPrimary ? 15 : 1;
            moved.Set(axis == TelescopeAxes.axisPrimary ? RightAscension : Declination);
            if (rate != 0)
            {
                parking = false;
                moved.MoveTo(Math.Sign(rate) * 1e6, Math.Abs(rate) / scale);
            }
        }

        /// <summary>As a conforming driver does, refuses an equatorial slew while tracking is off.</summary>
        public void SlewToCoordinatesAsync(double ra, double dec)
        {
            if (!Tracking)
            {
                throw new InvalidOperationException("Tracking is off");
            }
            parking = false;
            slew(ra, dec);
        }

        private void slew(double ra, double dec)
        {
            rightAscension.MoveTo(ra, SLEW_DEGREES_PER_SECOND / 15);
            declination.MoveTo(dec, SLEW_DEGREES_PER_SECOND);
        }

        public void SlewToCoordinates(double ra, double dec)
        {
            SlewToCoordinatesAsync(ra, dec);
            while (Slewing)
            {
                Thread.Sleep(50);
            }
        }

        public void SyncToCoordinates(double ra, double dec)
        {
            rightAscension.Set(ra);
            declination.Set(dec);
        }

        public void AbortSlew()
        {
            SyncToCoordinates(RightAscension, Declination);
        }

        /// <summary>Slews to the pole and stops tracking; AtPark once there.</summary>
        public void Park()
        {
            Tracking = false;
            slew(RightAscension, 90);
            parking = true;
        }

        public void Unpark()
        {
            parking = false;
        }

        /// <summary>Moves the mount at the guide rate for a duration in milliseconds.</summary>
        public void PulseGuide(GuideDirections direction, int duration)
        {
            double degrees = GUIDE_DEGREES_PER_SECOND * duration / 1000;
            switch (direction)
            {
                case GuideDirections.guideNorth: declination.Set(Declination + degrees); break;
                case GuideDirections.guideSouth: declination.Set(Declination - degrees); break;
                case GuideDirections.guideEast: rightAscension.Set(RightAscension + degrees / 15); break;
                case GuideDirections.guideWest: rightAscension.Set(RightAscension - degrees / 15); break;
            }
        }

        private class Rate : IRate
        {
            public Rate(double minimum, double maximum)
            {
                Minimum = minimum;
                Maximum = maximum;
            }

            public double Minimum { get; private set; }
            public double Maximum { get; private set; }
        }

        private class Rates : IAxisRates
        {
            private readonly IRate[] rates;

            public Rates(params IRate[] rates)
            {
                this.rates = rates;
            }

            public int Count { get { return rates.Length; } }
            public IRate this[int index] { get { return rates[index - 1]; } }
            public IEnumerator GetEnumerator() { return rates.GetEnumerator(); }
        }
    }
}

// Stand-in for the ASCOM Platform's device interfaces, with the members that the wrappers call.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum TelescopeAxes { axisPrimary, axisSecondary, axisTertiary }

    public enum GuideDirections { guideNorth, guideSouth, guideEast, guideWest }

    public enum EquatorialCoordinateType { equOther, equTopocentric, equJ2000 }

    public enum ShutterState { shutterOpen, shutterClosed, shutterOpening, shutterClosing, shutterError }

    /// <summary>A range of axis rates, in degrees per second.</summary>
    public interface IRate
    {
        double Minimum { get; }
        double Maximum { get; }
    }

    /// <summary>The rate ranges of one axis, indexed from 1.</summary>
    public interface IAxisRates : IEnumerable
    {
        int Count { get; }
        IRate this[int index] { get; }
    }

    /// <summary>
    /// The real ITelescopeV3 has more members than these, such as Altitude, Azimuth, AlignmentMode
    /// and SlewToTarget; this stub keeps only the ones listed here.
    /// </summary>
    public interface ITelescopeV3
    {
        bool Connected { get; set; }
        double RightAscension { get; }
        double Declination { get; }
        double SiderealTime { get; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        double SiteElevation { get; set; }
        bool Slewing { get; }
        bool Tracking { get; set; }
        bool AtPark { get; }
        EquatorialCoordinateType EquatorialSystem { get; }
        bool CanSlew { get; }
        bool CanSlewAsync { get; }
        bool CanSlewAltAz { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanSetTracking { get; }
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanMoveAxis(TelescopeAxes axis);
        IAxisRates AxisRates(TelescopeAxes axis);
        void MoveAxis(TelescopeAxes axis, double rate);
        void SlewToCoordinates(double rightAscension, double declination);
        void SlewToCoordinatesAsync(double rightAscension, double declination);
        void SyncToCoordinates(double rightAscension, double declination);
        void AbortSlew();
        void Park();
        void Unpark();
        void PulseGuide(GuideDirections direction, int duration);
    }

    public interface IFocuserV2
    {
        bool Connected { get; set; }
        bool Absolute { get; }
        bool IsMoving { get; }
        int Position { get; }
        int MaxStep { get; }
        void Move(int position);
        void Halt();
    }

    public interface IFilterWheelV2
    {
        bool Connected { get; set; }
        short Position { get; set; }
        string[] Names { get; }
    }

    /// <summary>
    /// Unlike the real IDomeV2, this stub has no AbortSlew, FindHome or SetPark.
    /// </summary>
    public interface IDomeV2
    {
        bool Connected { get; set; }
        double Altitude { get; }
        double Azimuth { get; }
        bool AtPark { get; }
        bool Slewing { get; }
        ShutterState ShutterStatus { get; }
        bool CanPark { get; }
        bool CanSetAltitude { get; }
        bool CanSetAzimuth { get; }
        bool CanSetShutter { get; }
        bool CanSyncAzimuth { get; }
        void SlewToAltitude(double altitude);
        void SlewToAzimuth(double azimuth);
        void SyncToAzimuth(double azimuth);
        void OpenShutter();
        void CloseShutter();
        void Park();
    }

    /// <summary>
    /// The real ICameraV2 also reports CameraState and PercentCompleted, which this stub leaves
    /// out.
    /// </summary>
    public interface ICameraV2
    {
        bool Connected { get; set; }
        string Name { get; }
        int CameraXSize { get; }
        int CameraYSize { get; }
        int StartX { get; set; }
        int StartY { get; set; }
        int NumX { get; set; }
        int NumY { get; set; }
        short BinX { get; set; }
        short BinY { get; set; }
        short MaxBinX { get; }
        short MaxBinY { get; }
        double PixelSizeX { get; }
        double PixelSizeY { get; }
        double FullWellCapacity { get; }
        double ElectronsPerADU { get; }
        double ExposureMin { get; }
        double ExposureMax { get; }
        bool ImageReady { get; }
        object ImageArray { get; }
        bool CanSetCCDTemperature { get; }
        double CCDTemperature { get; }
        double SetCCDTemperature { get; set; }
        bool CoolerOn { get; set; }
        bool CanPulseGuide { get; }
        void StartExposure(double duration, bool light);
        void AbortExposure();
        void PulseGuide(GuideDirections direction, int duration);
    }
}

// Stand-in for the ASCOM Platform's DriverAccess.Camera: a simulated cooled CCD camera. An exposure
// is ready once its duration has passed; its image is computed from the frame, the binning and the
// exposure: bias, dark current and, for a light frame, sky and one star at the sensor's centre.
using System;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    public class Camera : AscomDriver, ICameraV2
    {
        private const double AMBIENT = 20;
        private const double COOLING_DEGREES_PER_SECOND = 1;
        private readonly Ramp temperature = new Ramp(AMBIENT);
        private double setPoint = AMBIENT;
        private bool coolerOn;
        private bool exposing;
        private bool light;
        private double duration;
        private DateTime exposureStart;

        public Camera(string progID) : base(progID, "Camera")
        {
            BinX = BinY = 1;
            NumX = CameraXSize;
            NumY = CameraYSize;
        }

        public int CameraXSize { get { return 320; } }
        public int CameraYSize { get { return 240; } }
        public short MaxBinX { get { return 4; } }
        public short MaxBinY { get { return 4; } }
        public double PixelSizeX { get { return 5.6; } }
        public double PixelSizeY { get { return 5.6; } }
        public double FullWellCapacity { get { return 25000; } }
        public double ElectronsPerADU { get { return 0.5; } }
        public double ExposureMin { get { return 0.001; } }
        public double ExposureMax { get { return 3600; } }
        public bool CanSetCCDTemperature { get { return true; } }
        public bool CanPulseGuide { get { return true; } }

        public int StartX { get; set; }
        public int StartY { get; set; }
        public int NumX { get; set; }
        public int NumY { get; set; }
        public short BinX { get; set; }
        public short BinY { get; set; }

        public double CCDTemperature { get { return temperature.Value; } }

        public double SetCCDTemperature
        {
            get { return setPoint; }
            set { setPoint = value; CoolerOn = coolerOn; }
        }

        /// <summary>On, the sensor cools toward the set point; off, it warms back to ambient.</summary>
        public bool CoolerOn
        {
            get { return coolerOn; }
            set
            {
                coolerOn = value;
                temperature.MoveTo(coolerOn ? setPoint : AMBIENT, COOLING_DEGREES_PER_SECOND);
            }
        }

        public void StartExposure(double duration, bool light)
        {
            this.duration = duration;
            this.light = light;
            exposureStart = DateTime.UtcNow;
            exposing = true;
        }

        public void AbortExposure()
        {
            exposing = false;
        }

        public bool ImageReady
        {
            get { return exposing && (DateTime.UtcNow - exposureStart).TotalSeconds >= duration; }
        }

        /// <summary>An int[NumX, NumY] of the frame's binned pixels in ADU.</summary>
        public object ImageArray
        {
            get
            {
                if (!ImageReady)
                {
                    throw new InvalidOperationException("No image is ready");
                }
                int[,] image = new int[NumX, NumY];
                for (int x = 0; x < NumX; x++)
                {
                    for (int y = 0; y < NumY; y++)
                    {
                        double dx = (StartX + x + 0.5) * BinX - CameraXSize / 2.0;
                        double dy = (StartY + y + 0.5) * BinY - CameraYSize / 2.0;
                        double perSecond = 1 + (light ? 20 + 5000 * Math.Exp(-(dx * dx + dy * dy) / 32) : 0);
                        image[x, y] = (int)Math.Min(65535, 100 + duration * BinX * BinY * perSecond);
                    }
                }
                return image;
            }
        }

        /// <summary>The guide port's pulses go to a mount, which this camera doesn't simulate.</summary>
        public void PulseGuide(GuideDirections direction, int duration)
        {
        }
    }
}

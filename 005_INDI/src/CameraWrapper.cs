/*
 * Exposes an ASCOM camera driver as a set of INDI properties, each served by one handler method
 * that the constructor registers under its property name. Every handler switches on Operation:
 * REGISTER adds it to the base class dictionary, DEFINE announces the vector with its limits and
 * current values, DELETE removes it, SET sends current values with a given state and message, and
 * NEW applies a client request. The fields are state shared between handlers and the polling loop:
 * a CCD_EXPOSURE request starts an exposure and sets imaging, loop polls once a second and counts
 * down, and when the image is ready it publishes CCD1. The CCD1 SET branch then downloads the
 * image, wraps it in FITS with the accumulated header keywords, and sends it to the client, saves
 * it to disk, or both. The camera field is only set by createInstance, so every branch other than
 * REGISTER needs that call to have run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace INDI
{
    /**
     * Enscapsulation of ASCOM Camera interface
     */
    public class CameraWrapper:DeviceWrapper 
    {
        /// <summary>
        /// Pairs matched against whole entries of an incoming NEW request with Contains, so a
        /// switch counts only when its value is exactly "On"; an entry such as FRAME_DARK=Off does
        /// not match.
        /// </summary>
        private static KeyValuePair<string, string> FRAME_LIGHT_ON = new KeyValuePair<string, string>("FRAME_LIGHT", "On");
        private static KeyValuePair<string, string> FRAME_DARK_ON = new KeyValuePair<string, string>("FRAME_DARK", "On");
        private static KeyValuePair<string, string> ABORT_ON = new KeyValuePair<string, string>("ABORT", "On");
        private static KeyValuePair<string, string> UPLOAD_CLIENT_ON = new KeyValuePair<string, string>("UPLOAD_CLIENT", "On");
        private static KeyValuePair<string, string> UPLOAD_LOCAL_ON = new KeyValuePair<string, string>("UPLOAD_LOCAL", "On");
        private static KeyValuePair<string, string> UPLOAD_BOTH_ON = new KeyValuePair<string, string>("UPLOAD_BOTH", "On");

        // ASCOM interface
        private ASCOM.DeviceInterface.ICameraV2 camera;
        /// <summary>
        /// Requested exposure in seconds, set by a CCD_EXPOSURE request; while imaging, loop shows
        /// it as the remaining time and lowers it by one per pass down to a floor of 1, then sets
        /// it to 0 when the image is ready.
        /// </summary>
        private double duration;
        /// <summary>
        /// Starts at 1000 so that, unless the camera reports exactly that value, the first pass of
        /// loop sees a change and publishes CCD_TEMPERATURE.
        /// </summary>
        private double lastTemperature = 1000;
        /// <summary>
        /// True from a started exposure until loop sees ImageReady or an abort clears it; loop
        /// polls the camera for a finished image only while this is true.
        /// </summary>
        private bool imaging;
        /// <summary>
        /// Passed to StartExposure as its light flag and mirrored in the FRAME_LIGHT and FRAME_DARK
        /// switches and the IMAGETYP header; false means a dark frame.
        /// </summary>
        private bool lightFrame = true;
        /// <summary>
        /// Together with uploadLocal this encodes the upload mode; uploadModeHandler only sets
        /// combinations with at least one of the two true, so one of the three UPLOAD_MODE switches
        /// is always on.
        /// </summary>
        private bool uploadClient = true;
        private bool uploadLocal;
        /// <summary>
        /// Directory for local saves; forward slashes are turned into backslashes when the path is
        /// built, and with the empty default the path starts with a single backslash followed by
        /// the file name.
        /// </summary>
        private string uploadDir = "";
        /// <summary>
        /// File name pattern; the substring XXX is replaced by uploadIndex formatted with at least
        /// three digits, so index 7 gives IMAGE_007 and index 1234 gives IMAGE_1234.
        /// </summary>
        private string uploadPrefix = "IMAGE_XXX";
        /// <summary>
        /// Counts saved files from 0; it is not reset when the directory or prefix changes.
        /// </summary>
        private int uploadIndex;
        /// <summary>
        /// FITS keywords gathered by several handlers and passed to every FITS write; entries
        /// persist between images, so a key stays until overwritten. String values carry their own
        /// single quotes, and numbers use the invariant culture so the decimal separator is always
        /// a point.
        /// </summary>
        private Dictionary<string, string> headers = new Dictionary<string, string>();

        /// <summary>
        /// Only registers handlers by property name; none of the REGISTER branches touch the
        /// camera, which is why this can run before createInstance has set the camera field.
        /// </summary>
        public CameraWrapper(string driverID, TextWriter writer)
            : base(driverID, writer)
        {
            // ASCOM ICamera properties => INDI properties
            frameTypeHandler(Operation.REGISTER);
            ccdExposureHandler(Operation.REGISTER);
            abortExposureHandler(Operation.REGISTER);
            ccdTemperatureHandler(Operation.REGISTER);
            ccdFrameHandler(Operation.REGISTER);
            ccdBinningHandler(Operation.REGISTER);
            ccdInfoHandler(Operation.REGISTER);
            ccdCCD1Handler(Operation.REGISTER);
            uploadModeHandler(Operation.REGISTER);
            uploadSettingsHandler(Operation.REGISTER);

            // ASCOM ITelescope properties => INDI properties
            pulseGuideNSHandler(Operation.REGISTER);
            pulseGuideWEHandler(Operation.REGISTER);
        }

        protected override int iface()
        {
            return 2;
        }

        /// <summary>
        /// Opens the ASCOM camera by driver ID and connects it if it is not already connected; the
        /// same object is kept in camera for the ICameraV2 members the handlers use and is returned
        /// to the base class as the generic driver.
        /// </summary>
        protected override ASCOM.DriverAccess.AscomDriver createInstance(String driverID)
        {
            camera = new ASCOM.DriverAccess.Camera(driverID);
            if (!camera.Connected)
                camera.Connected = true;

            return (ASCOM.DriverAccess.AscomDriver)camera;
        }

        /// <summary>
        /// Runs forever, one pass per second, finishing exposures and republishing the temperature
        /// when it changes. An exception in a pass is logged and the next pass still runs, and
        /// because the sleep sits outside the try, even a failing pass waits a second.
        /// </summary>
        protected override void loop()
        {
            while (true)
            {
                try
                {
                    if (driver != null && driver.Connected)
                    {
                        if (imaging)
                        {
                            // imaging is cleared first so later passes do not handle the same
                            // image again; then CCD_EXPOSURE goes to Ok and CCD1 is published,
                            // which goes through the CCD1 handler's SET branch where the image is
                            // downloaded and uploaded.
                            if (camera.ImageReady)
                            {
                                imaging = false;
                                duration = 0;
                                setProperties("CCD_EXPOSURE", State.Ok, "Exposure done");
                                setProperties("CCD1", State.Ok, null);
                                Logger.Log("Exposure done");
                            }
                            else
                            {
                                // The countdown is approximate: the value is shown and then
                                // lowered by one second per pass, never below 1, so a 5 s exposure
                                // shows 5, 4, 3, 2, 1 and then keeps showing 1 until the camera
                                // reports ImageReady.
                                setProperties("CCD_EXPOSURE", State.Busy, "Remaining " + duration + " s");         
                                if (duration > 1)
                                    duration--;
                            }
                        }

                        // Only a changed reading is published, and only for cameras that can set
                        // their temperature, matching ccdTemperatureHandler, which defines
                        // CCD_TEMPERATURE only for them.
                        if (camera.CanSetCCDTemperature && lastTemperature != camera.CCDTemperature)
                        {
                            setProperties("CCD_TEMPERATURE", State.Ok);
                            lastTemperature = camera.CCDTemperature;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log("Exception in driver loop", e);
                }
                System.Threading.Thread.Sleep(1000);
            }
        }

        #region INDI <= ASCOM ICamera.SomeProperties

        /// <summary>
        /// CCD_FRAME_TYPE property handler
        /// </summary>
        private void frameTypeHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            // All handlers below share this switch layout; the optional state, message and values
            // parameters are used only by the SET and NEW branches.
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_FRAME_TYPE", frameTypeHandler);
                    break;
                case Operation.DEFINE:
                    defSwitchVectorOpen(
                        "CCD_FRAME_TYPE",
                        "Frame type",
                        "Exposure Control",
                        State.Ok,
                        Permission.rw,
                        Rule.OneOfMany,
                        0
                    );                    

                    // Only light and dark are held in state; FLAT and BIAS are always offered as
                    // off, and a request for either falls back to a light frame in NEW.
                    defSwitch("FRAME_LIGHT", "Take a light frame exposure", lightFrame);
                    defSwitch("FRAME_DARK", "Take a dark frame exposure", !lightFrame);
                    defSwitch("FRAME_FLAT", "Take a flat frame exposure", false);
                    defSwitch("FRAME_BIAS", "Take a bias frame exposure", false);

                    // IMAGETYP is kept in step with lightFrame whenever the vector is defined or
                    // sent, so the next FITS file carries the frame type.
                    headers["IMAGETYP"] = "'" + ( lightFrame ? "Light Frame" : "Dark Frame" ) + "'";

                    defSwitchVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_FRAME_TYPE");
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("CCD_FRAME_TYPE",state, 0, message);

                    oneSwitch("FRAME_LIGHT", lightFrame);
                    oneSwitch("FRAME_DARK", !lightFrame);
                    oneSwitch("FRAME_FLAT", false);
                    oneSwitch("FRAME_BIAS", false);

                    setSwitchVectorClose();

                    headers["IMAGETYP"] = "'" + (lightFrame ? "Light Frame" : "Dark Frame") + "'";
                    break;
                case Operation.NEW:
                    // Only an explicit FRAME_DARK=On selects a dark frame; any other request,
                    // including FRAME_FLAT or FRAME_BIAS, sets a light frame and reports
                    // FRAME_LIGHT.
                    if (values.Contains(FRAME_DARK_ON))
                    {
                        lightFrame = false;
                        setProperties("CCD_FRAME_TYPE", State.Ok, "Frame type set to FRAME_DARK");
                    }
                    else
                    {
                        lightFrame = true;
                        setProperties("CCD_FRAME_TYPE", State.Ok, "Frame type set to FRAME_LIGHT");
                    }
                    break;
            }
        }

        /// <summary>
        /// CCD_EXPOSURE property handler
        /// </summary>
        private void ccdExposureHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_EXPOSURE", ccdExposureHandler);
                    break;
                case Operation.DEFINE:
                    defNumberVectorOpen("CCD_EXPOSURE", "Exposure Time", "Exposure Control", State.Ok, Permission.rw);
                    // ExposureMin and ExposureMax are read from the driver; if reading either
                    // throws, a fixed range of 0 to 3600 s with step 1 is defined instead, so the
                    // property still appears.
                    try
                    {
                        defNumber(
                            "CCD_EXPOSURE_VALUE",
                            "Exposure (s)",
                            "%5.2f",
                            camera.ExposureMin,
                            camera.ExposureMax,
                            0,
                            duration
                        );
                    }
                    catch
                    {
                        defNumber(
                            "CCD_EXPOSURE_VALUE",
                            "Exposure (s)",
                            "%5.2f",
                            0,
                            3600,
                            1,
                            duration
                        );
                    }
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_EXPOSURE");
                    break;
                case Operation.SET:
                    setNumberVectorOpen("CCD_EXPOSURE", state, 0, message);
                    // During an exposure duration holds loop's countdown, so the client sees the
                    // remaining seconds in CCD_EXPOSURE_VALUE.
                    oneNumber("CCD_EXPOSURE_VALUE", duration);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    // The value is parsed, recorded in the EXPOSURE header and passed to
                    // StartExposure together with lightFrame. If StartExposure throws, the rest is
                    // skipped, so imaging and the Busy state are not set for that request.
                    duration = parseNumber(values["CCD_EXPOSURE_VALUE"]);
                    
                    headers["EXPOSURE"] = duration.ToString(CultureInfo.InvariantCulture);
                   
                    camera.StartExposure(duration, lightFrame);
              
                    imaging = true;
                    Logger.Log("Exposure started (" + duration + "s)");
                    setProperties("CCD_EXPOSURE", State.Busy, "CCD Exposure set to " + duration);
                    break;
            }
        }

        /// <summary>
        /// CCD_ABORT_EXPOSURE property handler
        /// </summary>
        private void abortExposureHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_ABORT_EXPOSURE", abortExposureHandler);
                    break;
                case Operation.DEFINE:
                    defSwitchVectorOpen("CCD_ABORT_EXPOSURE", "Abort Exposure", "Exposure Control", State.Ok, Permission.rw, Rule.AtMostOne, 0);
                    defSwitch("ABORT", "Abort", false);
                    defSwitchVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_ABORT_EXPOSURE");
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("CCD_ABORT_EXPOSURE", state, 0, message);
                    oneSwitch("ABORT", false);
                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    // Only ABORT=On aborts: imaging is cleared so loop stops waiting for
                    // ImageReady and no image is published, and CCD_EXPOSURE returns to Ok. A
                    // request with the switch off only acknowledges the vector.
                    if (values.Contains(ABORT_ON))
                    {
                        camera.AbortExposure();
                        imaging = false;
                        setProperties("CCD_EXPOSURE", State.Ok);
                        setProperties("CCD_ABORT_EXPOSURE", State.Ok, "Exposure aborted");
                    }
                    else
                    {
                        setProperties("CCD_ABORT_EXPOSURE", State.Ok);
                    }
                    break;
            }
        }

        /// <summary>
        /// CCD_TEMPERATURE property handler
        /// </summary>
        private void ccdTemperatureHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_TEMPERATURE", ccdTemperatureHandler);
                    break;
                case Operation.DEFINE:
                    // CCD_TEMPERATURE exists only for cameras with CanSetCCDTemperature; for
                    // others every branch except REGISTER does nothing, so requests are ignored
                    // without a reply.
                    if (camera.CanSetCCDTemperature)
                    {
                        defNumberVectorOpen("CCD_TEMPERATURE", "CCD Temperature", "Setup", State.Ok, Permission.rw, 60);
                        // The offered range is -100 to 20 in steps of 5, and the value shown is
                        // the measured CCDTemperature, not the setpoint.
                        defNumber(
                            "CCD_TEMPERATURE_VALUE",
                            "CCD Temperature",
                            "%5.2f",
                            -100,
                            20,
                            5,
                            camera.CCDTemperature
                        );
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (camera.CanSetCCDTemperature)
                        delProperty("CCD_TEMPERATURE");
                    break;
                case Operation.SET:
                    if (camera.CanSetCCDTemperature)
                    {
                        setNumberVectorOpen("CCD_TEMPERATURE", state, 0, message);
                        // SET reports the measured temperature, so after a NEW the shown value
                        // approaches the target only as loop republishes changed readings.
                        oneNumber("CCD_TEMPERATURE_VALUE", camera.CCDTemperature);
                        setNumberVectorClose();
                    }
                    break;
                case Operation.NEW:
                    if (camera.CanSetCCDTemperature)
                    {
                        double temperature = parseNumber(values["CCD_TEMPERATURE_VALUE"]);
                        // The setpoint is written before the cooler is switched on; every
                        // temperature request turns the cooler on, and nothing here turns it off.
                        camera.SetCCDTemperature = temperature;
                        camera.CoolerOn = true;
                        setProperties("CCD_TEMPERATURE", State.Ok, "CCD Temperature set to " + temperature);
                    }
                    break;
            }
        }
        
        /// <summary>
        /// CCD_FRAME property handler
        /// </summary>
        private void ccdFrameHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_FRAME", ccdFrameHandler);
                    break;
                case Operation.DEFINE:
                    // CCD_FRAME is expressed in unbinned sensor pixels while the ASCOM StartX,
                    // StartY, NumX and NumY are in binned pixels, so values are multiplied by the
                    // binning on the way out and divided on the way in; the limits are the full
                    // sensor size.
                    defNumberVectorOpen("CCD_FRAME", "CCD frame size", "Setup", state);
                    defNumber(
                        "X",
                        "Left-most pixel position",
                        "%g",
                        0,
                        camera.CameraXSize,
                        0,
                        camera.StartX * camera.BinX
                    );
                    defNumber(
                        "Y",
                        "Top-most pixel position",
                        "%g",
                        0,
                        camera.CameraYSize,
                        0,
                        camera.StartY * camera.BinY
                    );
                    defNumber(
                        "WIDTH",
                        "Frame width in pixels",
                        "%g",
                        0,
                        camera.CameraXSize,
                        0,
                        camera.NumX * camera.BinX
                    );
                    defNumber(
                        "HEIGHT",
                        "Frame height in pixels",
                        "%g",
                        0,
                        camera.CameraYSize,
                        0,
                        camera.NumY * camera.BinY
                    );
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_FRAME");
                    break;
                case Operation.SET:
                    setNumberVectorOpen("CCD_FRAME", state, 0, message);
                    oneNumber("X", camera.StartX * camera.BinX);
                    oneNumber("Y", camera.StartY * camera.BinY);
                    oneNumber("WIDTH", camera.NumX * camera.BinX);
                    oneNumber("HEIGHT", camera.NumY * camera.BinY);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    foreach (string name in values.Keys)
                    {
                        // Each element is parsed and truncated to int, then divided by the current
                        // binning with integer division: X=301 with BinX 2 stores StartX 150,
                        // which reads back as X=300. Only elements present in the request change;
                        // unknown names are ignored.
                        int value = (int)parseNumber(values[name]);
                        switch (name)
                        {
                            case "X":
                                camera.StartX = value/camera.BinX;
                                Logger.Log("Property CCD_FRAME.X changed to " + value);
                                break;
                            case "Y":
                                camera.StartY = value/camera.BinY;
                                Logger.Log("Property CCD_FRAME.Y changed to " + value);
                                break;
                            case "WIDTH":
                                camera.NumX = value/camera.BinX;
                                Logger.Log("Property CCD_FRAME.WIDTH changed to " + value);
                                break;
                            case "HEIGHT":
                                camera.NumY = value/camera.BinY;
                                Logger.Log("Property CCD_FRAME.HEIGHT changed to " + value);
                                break;
                        }
                    }
                    // Ok is reported once every listed element has been written to the camera.
                    setProperties("CCD_FRAME", State.Ok, "Frame size OK");
                    break;
            }
        }

        /// <summary>
        /// CCD_BINNING property handler
        /// </summary>
        private void ccdBinningHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_BINNING", ccdBinningHandler);
                    break;
                case Operation.DEFINE:
                    defNumberVectorOpen("CCD_BINNING", "CCD binning", "Setup", state);
                    // Binning limits come from MaxBinX and MaxBinY, and the current BinX and BinY
                    // are the values shown.
                    defNumber("HOR_BIN","Horizontal binning", "%g",0,camera.MaxBinX,0,camera.BinX);
                    defNumber("VER_BIN","Vertical binning","%g",0,camera.MaxBinY,0,camera.BinY);
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_BINNING");
                    break;
                case Operation.SET:
                    setNumberVectorOpen("CCD_BINNING", state, 0, message);
                    oneNumber("HOR_BIN", camera.BinX);
                    oneNumber("VER_BIN", camera.BinY);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    foreach (string name in values.Keys)
                    {
                        // Before the binning changes, start and size are rescaled from the old
                        // binning so the frame covers the same sensor area: at BinX 1, StartX 100
                        // and NumX 1000 become 50 and 500 when binning goes to 2. The order
                        // matters because the products use the old BinX, which is overwritten only
                        // afterwards; integer division drops remainders, so StartX 101 becomes 50.
                        short value = (short)parseNumber(values[name]);
                        switch (name)
                        {
                            case "HOR_BIN":
                                camera.StartX = camera.StartX * camera.BinX / value;
                                camera.NumX = camera.NumX * camera.BinX / value;
                                camera.BinX = value;
                                Logger.Log("Property CCD_FRAME.HOR_BIN changed to " + value);
                                break;
                            case "VER_BIN":
                                camera.StartY = camera.StartY * camera.BinY / value;
                                camera.NumY = camera.NumY * camera.BinY / value;
                                camera.BinY = value;
                                Logger.Log("Property CCD_FRAME.VER_BIN changed to " + value);
                                break;
                        }
                    }
                    setProperties("CCD_BINNING", State.Ok, "Binning OK");
                    break;
            }
        }

        /// <summary>
        /// CCD_INFO property handler
        /// </summary>
        private void ccdInfoHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD_INFO", ccdInfoHandler);
                    break;
                case Operation.DEFINE:
                    // Read-only sensor facts; CCD_PIXEL_SIZE repeats the horizontal size as the
                    // single pixel size, and the ASCOM pixel sizes are in micrometres.
                    defNumberVectorOpen("CCD_INFO", "CCD Info", "Info", State.Ok, Permission.ro);
                    defNumber("CCD_PIXEL_SIZE", "Pixel size", "%5.2f", 0, 0, 0, camera.PixelSizeX);
                    defNumber("CCD_PIXEL_SIZE_X", "Horizontal pixel size", "%5.2f", 0, 0, 0, camera.PixelSizeX);
                    defNumber("CCD_PIXEL_SIZE_Y", "Vertical pixel size", "%5.2f", 0, 0, 0, camera.PixelSizeY);
                    // If reading either value throws, the empty catch drops the rest of the try
                    // and the vector is still closed; a throw from FullWellCapacity therefore also
                    // leaves out ELECTRONS_PER_ADU.
                    try
                    {
                        defNumber("FULL_WELL_CAPACITY", "Full well capacity", "%5.2f", 0, 0, 0, camera.FullWellCapacity);
                        defNumber("ELECTRONS_PER_ADU", "Photoelectrons per A/D unit", "%5.2f", 0, 0, 0, camera.ElectronsPerADU);
                    }
                    catch
                    {
                    }
                    defNumberVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD_INFO");
                    break;
                // SET mirrors DEFINE, with the same try around the two optional values.
                case Operation.SET:
                    setNumberVectorOpen("CCD_INFO", state, 60, message);
                    oneNumber("CCD_PIXEL_SIZE", camera.PixelSizeX);
                    oneNumber("CCD_PIXEL_SIZE_X", camera.PixelSizeX);
                    oneNumber("CCD_PIXEL_SIZE_Y", camera.PixelSizeY);
                    try
                    {
                        oneNumber("FULL_WELL_CAPACITY", camera.FullWellCapacity);
                        oneNumber("ELECTRONS_PER_ADU", camera.ElectronsPerADU);
                    }
                    catch { }
                    setNumberVectorClose();
                    break;
            }
        }

        /// <summary>
        /// CCD1 property handler
        /// </summary>
        private void ccdCCD1Handler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("CCD1", ccdCCD1Handler);
                    break;
                case Operation.DEFINE:
                    // The image BLOB is read-only, so there is no NEW branch; data leaves only
                    // through SET.
                    defBLOBVectorOpen("CCD1", "Image", "Image", State.Ok, Permission.ro);
                    defBLOB("CCD1", "Image");
                    defBLOBVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("CCD1");
                    break;
                case Operation.SET:              
                    // SET is where the image leaves the camera: ImageArray is read, the header
                    // keywords describing this image are refreshed from the camera, and the FITS
                    // data is built once and then sent to the client, written to a file, or both,
                    // as uploadClient and uploadLocal say.
                    FITS fits = new FITS();
                    Logger.Log("Camera download");
                    object data = camera.ImageArray;                   
                    Logger.Log("FITS write");

                    // CCD-TEMP is added only for cameras with temperature control; the other
                    // keywords here are refreshed for every image, so a change of binning is
                    // reflected in the next file.
                    if (camera.CanSetCCDTemperature)
                        headers["CCD-TEMP"] = camera.CCDTemperature.ToString(CultureInfo.InvariantCulture);
                    headers["XBINNING"] = camera.BinX.ToString();
                    headers["YBINNING"] = camera.BinY.ToString();
                    headers["XPIXSZ"] = camera.PixelSizeX.ToString(CultureInfo.InvariantCulture);
                    headers["YPIXSZ"] = camera.PixelSizeY.ToString(CultureInfo.InvariantCulture);
                    headers["INSTRUME"] = "'" + camera.Name + "'";
                    
                    // An int[,] is written through the two-dimensional overload; any other array
                    // is cast to int[,,] and written as three dimensions.
                    if (data is int[,])
                        fits.Write(headers, (int[,])data);
                    else
                        fits.Write(headers, (int[,,])data);

                    // The client upload goes first and is not affected by any failure of the local
                    // save below.
                    if (uploadClient)
                    {
                        setBLOBVectorOpen("CCD1", state, 60, message);
                        oneBLOB("CCD1", fits.GetBuffer());
                        Logger.Log("BLOB upload");
                        setBLOBVectorClose();
                    }

                    if (uploadLocal)
                    {
                        try
                        {
                            // With uploadDir C:/images, prefix IMAGE_XXX and index 12, the path is
                            // C:\images\IMAGE_012.fits.
                            string path = uploadDir.Replace("/", "\\") + "\\"
                                        + uploadPrefix.Replace("XXX",uploadIndex.ToString("000")) + ".fits";
                      
                            // FileMode.Create replaces an existing file of the same name.
                            // MemoryStream.GetBuffer returns the whole internal array, which can
                            // be longer than the data, so only Length bytes are written.
                            using (FileStream fileStream = new FileStream(path, FileMode.Create))
                            {
                                MemoryStream memoryStream = fits.GetBuffer();
                                fileStream.Write(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                            }
                            // The index advances only after a successful write, so a failed save
                            // reuses the same number the next time.
                            uploadIndex++;
                        }
                        catch (Exception e)
                        {
                            // A failure building the path or writing the file is sent to the
                            // client as a message instead of propagating out of the handler;
                            // single quotes in the text are replaced with double quotes first.
                            this.message(e.Message.Replace('\'', '"'));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// UPLOAD_MODE property handler
        /// </summary>
        private void uploadModeHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("UPLOAD_MODE", uploadModeHandler);
                    break;
                case Operation.DEFINE:
                    defSwitchVectorOpen(
                        "UPLOAD_MODE",
                        "Upload Mode",
                        "Setup",
                        State.Idle,
                        Permission.rw,
                        Rule.OneOfMany,
                        0
                    );
                    // The three switches are derived from the two flags; with both false none
                    // would be on, but NEW never produces that state.
                    defSwitch("UPLOAD_CLIENT", "Client", uploadClient && !uploadLocal);
                    defSwitch("UPLOAD_LOCAL", "Local", !uploadClient && uploadLocal);
                    defSwitch("UPLOAD_BOTH", "Both", uploadClient && uploadLocal);

                    defSwitchVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("UPLOAD_MODE");
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("UPLOAD_MODE",state, 0, message);

                    oneSwitch("UPLOAD_CLIENT", uploadClient && !uploadLocal);
                    oneSwitch("UPLOAD_LOCAL", !uploadClient && uploadLocal);
                    oneSwitch("UPLOAD_BOTH", uploadClient && uploadLocal);

                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    // Checked in the order BOTH, CLIENT, LOCAL, so if a request turns on several
                    // switches the first match wins; a request with none on changes nothing and
                    // gets no reply.
                    if (values.Contains(UPLOAD_BOTH_ON))
                    {
                        uploadClient = true;
                        uploadLocal = true;
                        setProperties("UPLOAD_MODE", State.Ok, "Upload mode set to UPLOAD_BOTH");
                    }
                    else if(values.Contains(UPLOAD_CLIENT_ON))
                    {
                        uploadClient = true;
                        uploadLocal = false;
                        setProperties("UPLOAD_MODE", State.Ok, "Upload mode set to UPLOAD_CLIENT");
                    }
                    else if (values.Contains(UPLOAD_LOCAL_ON))
                    {
                        uploadClient = false;
                        uploadLocal = true;
                        setProperties("UPLOAD_MODE", State.Ok, "Upload mode set to UPLOAD_LOCAL");
                    }
                    break;
            }
        }

        /// <summary>
        /// UPLOAD_SETTINGS property handler
        /// </summary>
        private void uploadSettingsHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("UPLOAD_SETTINGS", uploadSettingsHandler);
                    break;
                case Operation.DEFINE:
                    defTextVectorOpen(
                        "UPLOAD_SETTINGS",
                        "Upload settings",
                        "Setup",
                        State.Idle,
                        Permission.rw,
                        0
                    );
                        // Shows the stored directory and prefix as they are, including the
                        // IMAGE_XXX pattern before any substitution.
                        defText("UPLOAD_DIR", "Dir", uploadDir);
                        defText("UPLOAD_PREFIX", "Prefix", uploadPrefix);
                        defTextVectorClose();
                    break;
                case Operation.DELETE:
                    delProperty("UPLOAD_SETTINGS");
                    break;
                case Operation.SET:
                    setTextVectorOpen("UPLOAD_SETTINGS", state, 0, message);
                    oneText("UPLOAD_DIR", uploadDir);
                    oneText("UPLOAD_PREFIX", uploadPrefix);
                    setTextVectorClose();
                    break;
                case Operation.NEW:
                    // Values are stored as given, without checking that the directory exists, so a
                    // bad path shows up only when a local save fails in the CCD1 handler. Unknown
                    // element names are ignored, and Ok is reported in every case.
                    foreach (string name in values.Keys)
                    {
                        string value = values[name];
                        switch (name)
                        {
                            case "UPLOAD_DIR":
                                uploadDir = value;
                                Logger.Log("Property UPLOAD_SETTINGS.UPLOAD_DIR changed to " + value);
                                break;
                            case "UPLOAD_PREFIX":
                                uploadPrefix = value;
                                Logger.Log("Property UPLOAD_SETTINGS.UPLOAD_PREFIX changed to " + value);
                                break;
                        }
                    }
                    setProperties("UPLOAD_SETTINGS", State.Ok, "Upload settings OK");
                    break;
            }
        }
        #endregion

        #region INDI <= ASCOM ITelescope.SomeProperties

        /// <summary>
        /// TELESCOPE_TIMED_GUIDE_NS property handler
        /// </summary>
        private void pulseGuideNSHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_TIMED_GUIDE_NS", pulseGuideNSHandler);
                    break;
                case Operation.DEFINE:
                    // Defined only when the camera can pulse guide; each direction accepts 0 to
                    // 5000, the duration in milliseconds that ASCOM PulseGuide takes.
                    if (camera.CanPulseGuide)
                    {
                        defNumberVectorOpen("TELESCOPE_TIMED_GUIDE_NS", "Timed pulse guide in N/S", "Guide", state);
                        defNumber("TIMED_GUIDE_N", "Guide the scope north", "%g", 0, 5000, 0, 0);
                        defNumber("TIMED_GUIDE_S", "Guide the scope south", "%g", 0, 5000, 0, 0);
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (camera.CanPulseGuide)
                        delProperty("TELESCOPE_TIMED_GUIDE_NS");
                    break;
                case Operation.SET:
                    // Pulses are one-shot commands, so SET always reports both directions as 0
                    // instead of a stored value.
                    setNumberVectorOpen("TELESCOPE_TIMED_GUIDE_NS", state, 0, message);
                    oneNumber("TIMED_GUIDE_N", 0);
                    oneNumber("TIMED_GUIDE_S", 0);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    foreach (string name in values.Keys)
                    {
                        // Each value is truncated to short and zero or negative values are
                        // skipped, so a client can send N=300 and S=0 to pulse north for 300 ms
                        // only. When both are positive, the two pulses are sent one after the
                        // other.
                        short value = (short)parseNumber(values[name]);
                        if (value > 0)
                        {
                            switch (name)
                            {
                                case "TIMED_GUIDE_N":
                                    camera.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideNorth, value);
                                    break;
                                case "TIMED_GUIDE_S":
                                    camera.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideSouth, value);
                                    break;
                            }
                        }
                    }
                    // Ok is reported even when every value was zero and no pulse was sent.
                    setProperties("TELESCOPE_TIMED_GUIDE_NS", State.Ok, "Guide pulse sent");
                    break;
            }
        }

        /// <summary>
        /// TELESCOPE_TIMED_GUIDE_WE property handler
        /// </summary>
        private void pulseGuideWEHandler(
            Operation operation,
            State state = State.Idle,
            string message = null,
            Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.REGISTER:
                    dictionary.Add("TELESCOPE_TIMED_GUIDE_WE", pulseGuideWEHandler);
                    break;
                case Operation.DEFINE:
                    // Same limits as the N/S vector, and likewise defined only for cameras that
                    // report CanPulseGuide.
                    if (camera.CanPulseGuide)
                    {
                        defNumberVectorOpen("TELESCOPE_TIMED_GUIDE_WE", "Timed pulse guide in W/E", "Guide", state);
                        defNumber("TIMED_GUIDE_W", "Guide the scope west", "%g", 0, 5000, 0, 0);
                        defNumber("TIMED_GUIDE_E", "Guide the scope east", "%g", 0, 5000, 0, 0);
                        defNumberVectorClose();
                    }
                    break;
                case Operation.DELETE:
                    if (camera.CanPulseGuide)
                        delProperty("TELESCOPE_TIMED_GUIDE_WE");
                    break;
                case Operation.SET:
                    // Always reports zeros, since no pulse duration is kept after it is sent.
                    setNumberVectorOpen("TELESCOPE_TIMED_GUIDE_WE", state, 0, message);
                    oneNumber("TIMED_GUIDE_W", 0);
                    oneNumber("TIMED_GUIDE_E", 0);
                    setNumberVectorClose();
                    break;
                case Operation.NEW:
                    foreach (string name in values.Keys)
                    {
                        // Same rule as the N/S handler: the fraction is dropped, values of zero or
                        // below send nothing, and each positive value becomes one PulseGuide call
                        // west or east.
                        short value = (short)parseNumber(values[name]);
                        if (value > 0)
                        {
                            switch (name)
                            {
                                case "TIMED_GUIDE_W":
                                    camera.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideWest, value);
                                    break;
                                case "TIMED_GUIDE_E":
                                    camera.PulseGuide(ASCOM.DeviceInterface.GuideDirections.guideEast, value);
                                    break;
                            }
                        }
                    }
                    // Acknowledged with Ok regardless of how many pulses were actually sent.
                    setProperties("TELESCOPE_TIMED_GUIDE_WE", State.Ok, "Guide pulse sent");
                    break;
            }
        }
        #endregion
    }
}

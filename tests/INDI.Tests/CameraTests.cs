/*
 * Drives the simulated camera over INDI through a Session and checks the replies for exposures,
 * frame types, upload modes, abort, cooling, frame and binning, and guide pulses. Each test opens
 * its own Session for the camera's ProgID and sends new vectors with New. It then waits for
 * matching lines with Expect, or uses Absent to check that a line does not come within a time. The
 * helper expose requests an exposure and decodes the base64 BLOB that carries the image, and cards
 * and card read the FITS header back out of those bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace INDI.Tests
{
    public class CameraTests
    {
        const string CAMERA = "ASCOM Simulator Camera";

        /// <summary>
        /// The FITS header's cards by keyword, after checking that the file is whole 2880-byte
        /// blocks with 80-character cards up to END.
        /// </summary>
        static string[] cards(byte[] fits)
        {
            // A FITS file is whole 2880-byte blocks, and only the first block is read as the
            // header: 36 cards of 80 characters (36 × 80 = 2880). A header that needs a second
            // block would therefore fail the END check.
            Assert.Equal(0, fits.Length % 2880);
            string header = Encoding.ASCII.GetString(fits, 0, 2880);
            string[] cards = Enumerable.Range(0, 36).Select(index => header.Substring(index * 80, 80)).ToArray();
            Assert.Contains(cards, card => card.TrimEnd() == "END");
            return cards;
        }

        static string card(string[] cards, string keyword)
        {
            // Single fails the test when the keyword is missing or repeated. The keyword padded to
            // 8 characters plus "= " fills 10 columns, and the value sits in the next 20, so
            // NAXIS1 gives "320". String values keep their quotes, as in 'Dark Frame'.
            return cards.Single(card => card.StartsWith(keyword.PadRight(8) + "= ")).Substring(10, 20).Trim();
        }

        static byte[] expose(Session session, string seconds)
        {
            session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", seconds);
            session.Expect("name='CCD_EXPOSURE' state='Ok'", "message='Exposure done'");
            string line = session.Expect("<setBLOBVector device='" + CAMERA + "' name='CCD1' state='Ok'");
            // Group 1 is the size the driver declares and group 2 the base64 image, and the next
            // assertion checks the declared size against the decoded byte count.
            Match blob = Regex.Match(line, "<oneBLOB name='CCD1' size='(\\d+)' format='.fits'>([^<]*)</oneBLOB>");
            byte[] fits = Convert.FromBase64String(blob.Groups[2].Value);
            Assert.Equal(blob.Groups[1].Value, fits.Length.ToString());
            return fits;
        }

        [Fact]
        public void ExposureSendsAFitsImageOfTheFrame()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                session.New("Switch", CAMERA, "CCD_FRAME_TYPE", "FRAME_DARK", "On");
                session.Expect("name='CCD_FRAME_TYPE' state='Ok'", "message='Frame type set to FRAME_DARK'");
                // A 1.5 s exposure is left running while a 0.2 s one is requested; the header's
                // EXPOSURE of 0.2 shows that the image comes from the second request.
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "1.5");
                session.Expect("name='CCD_EXPOSURE' state='Busy'", "message='Remaining 1.5 s'");
                byte[] dark = expose(session, "0.2");
                string[] header = cards(dark);
                Assert.Equal("T", card(header, "SIMPLE"));
                Assert.Equal("320", card(header, "NAXIS1"));
                Assert.Equal("240", card(header, "NAXIS2"));
                Assert.Equal("'Dark Frame'", card(header, "IMAGETYP"));
                Assert.Equal("0.2", card(header, "EXPOSURE"));
                Assert.Equal("1", card(header, "XBINNING"));
                Assert.Equal("'Simulated camera'", card(header, "INSTRUME"));
                // One header block plus 320 × 240 two-byte pixels, which is 153600 bytes or about
                // 53.3 blocks, padded up to 54 blocks.
                Assert.Equal(2880 + 2880 * 54, dark.Length);

                session.New("Switch", CAMERA, "CCD_FRAME_TYPE", "FRAME_LIGHT", "On");
                byte[] light = expose(session, "0.2");
                Assert.Equal("'Light Frame'", card(cards(light), "IMAGETYP"));
                // Reads each pixel as a big-endian 16-bit value after the 2880-byte header, so the
                // light frame must total more than the dark one.
                Func<byte[], long> sum = image => Enumerable.Range(0, 320 * 240).Sum(index => (long)((image[2880 + 2 * index] << 8) | image[2881 + 2 * index]));
                Assert.True(sum(light) > sum(dark));
            }
        }

        [Fact]
        public void LocalUploadSavesNumberedFilesOrSaysWhyNot()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                session.New("Switch", CAMERA, "UPLOAD_MODE", "UPLOAD_LOCAL", "On");
                session.Expect("name='UPLOAD_MODE' state='Ok'", "'UPLOAD_CLIENT'>Off<", "'UPLOAD_LOCAL'>On<");
                // The test expects XXX in the prefix to become a three-digit count: the first save
                // is M31_000.fits and the next M31_001.fits.
                session.New("Text", CAMERA, "UPLOAD_SETTINGS", "UPLOAD_DIR", folder, "UPLOAD_PREFIX", "M31_XXX");
                session.Expect("name='UPLOAD_SETTINGS' state='Ok'", "'UPLOAD_PREFIX'>M31_XXX<");
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "0.1");
                session.Expect("message='Exposure done'");
                // UPLOAD_BOTH saves the second file and also sends the BLOB that expose waits for;
                // Absent then checks that no message, such as an error, follows within 0.3 s.
                session.New("Switch", CAMERA, "UPLOAD_MODE", "UPLOAD_BOTH", "On");
                byte[] sent = expose(session, "0.1");
                session.Absent(0.3, "<message");
                Assert.Equal(new[] { "M31_000.fits", "M31_001.fits" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal(sent.Length, new FileInfo(Path.Combine(folder, "M31_001.fits")).Length);

                // A folder that does not exist makes the next exposure answer with a message
                // naming the path.
                session.New("Text", CAMERA, "UPLOAD_SETTINGS", "UPLOAD_DIR", Path.Combine(folder, "missing"));
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "0.1");
                session.Expect("<message device='" + CAMERA + "'", "missing");
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AbortEndsTheExposure()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                session.New("Number", CAMERA, "CCD_EXPOSURE", "CCD_EXPOSURE_VALUE", "2");
                session.Expect("name='CCD_EXPOSURE' state='Busy'");
                // The 2 s exposure is aborted while Busy and its vector returns to Ok. The 2.5 s
                // Absent outlasts the original exposure time, so a late completion would be seen.
                session.New("Switch", CAMERA, "CCD_ABORT_EXPOSURE", "ABORT", "On");
                session.Expect("name='CCD_EXPOSURE' state='Ok'");
                session.Expect("name='CCD_ABORT_EXPOSURE' state='Ok'", "message='Exposure aborted'");
                session.Absent(2.5, "name='CCD_EXPOSURE'");
            }
        }

        [Fact]
        public void CoolingToASetPointIsReportedAsTheTemperatureFalls()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                // The camera starts at 20; after a set point of 18, a reading of 19-something must
                // come before 18 itself.
                session.Expect("name='CCD_TEMPERATURE' state='Ok'", ">20<");
                session.New("Number", CAMERA, "CCD_TEMPERATURE", "CCD_TEMPERATURE_VALUE", "18");
                session.Expect("name='CCD_TEMPERATURE' state='Ok'", "message='CCD Temperature set to 18'");
                session.Expect("name='CCD_TEMPERATURE' state='Ok'", ">19.");
                session.Expect("name='CCD_TEMPERATURE' state='Ok'", ">18<");
            }
        }

        [Fact]
        public void FrameAndBinningSetTheImageSize()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.New("Switch", CAMERA, "CONNECTION", "CONNECT", "On");
                // CCD_INFO follows the connect request, giving the pixel size 5.6 with zero
                // bounds.
                session.Expect("name='CCD_INFO'", "'CCD_PIXEL_SIZE_X' label='Horizontal pixel size' format='%5.2f' min='0' max='0' step='0'>5.6<");
                session.New("Number", CAMERA, "CCD_BINNING", "HOR_BIN", "2", "VER_BIN", "2");
                session.Expect("name='CCD_BINNING' state='Ok'", "message='Binning OK'", "'HOR_BIN'>2<", "'VER_BIN'>2<");
                session.New("Number", CAMERA, "CCD_FRAME", "X", "10", "Y", "20", "WIDTH", "100", "HEIGHT", "50");
                session.Expect("name='CCD_FRAME' state='Ok'", "message='Frame size OK'", "'X'>10<", "'Y'>20<", "'WIDTH'>100<", "'HEIGHT'>50<");
                string[] header = cards(expose(session, "0.1"));
                // A 100 × 50 frame with 2 × 2 binning gives a 50 × 25 image.
                Assert.Equal("50", card(header, "NAXIS1"));
                Assert.Equal("25", card(header, "NAXIS2"));
                Assert.Equal("2", card(header, "YBINNING"));
            }
        }

        [Fact]
        public void PulseGuidingThroughTheCamera()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Connect(CAMERA);
                // A 500 ms north pulse with a 0 ms south element; the west-east vector below sends
                // only its west element.
                session.New("Number", CAMERA, "TELESCOPE_TIMED_GUIDE_NS", "TIMED_GUIDE_N", "500", "TIMED_GUIDE_S", "0");
                session.Expect("name='TELESCOPE_TIMED_GUIDE_NS' state='Ok'", "message='Guide pulse sent'");
                session.New("Number", CAMERA, "TELESCOPE_TIMED_GUIDE_WE", "TIMED_GUIDE_W", "500");
                session.Expect("name='TELESCOPE_TIMED_GUIDE_WE' state='Ok'", "message='Guide pulse sent'");
            }
        }
    }
}

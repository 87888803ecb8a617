/*
 * Checks that, with the static Logger.logOn switch on, a driver session writes its protocol
 * traffic and handler events to a log file under the user profile. The test drives a filter-wheel
 * session and reads the logger's private file path by reflection. It then rereads the file until
 * the handler's loop-ended entry shows up or time runs out.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using Xunit;

namespace INDI.Tests
{
    /// <summary>
    /// Logger.logOn is static, so this collection runs apart from all others. That keeps other
    /// tests' sessions out of this log and keeps this switch from affecting them.
    /// </summary>
    [CollectionDefinition("Logger", DisableParallelization = true)]
    public class LoggerCollection { }

    [Collection("Logger")]
    public class LoggerTests
    {
        [Fact]
        public void EveryEntryGoesToTheLogInTheUserProfile()
        {
            const string WHEEL = "ASCOM Simulator FilterWheel";
            string log = "";
            Logger.logOn = true;
            try
            {
                using (Session session = new Session("ASCOM.Simulator.FilterWheel"))
                {
                    session.Send("<getProperties version='1.7'/>\n");
                    session.Expect("name='DRIVER_INFO'");
                    session.Send("<newNumberVector device='" + WHEEL + "' name='FILTER_SLOT'><oneText name='FILTER_SLOT_VALUE'>1</oneText></newNumberVector>\n");
                    // Where the log went: the user profile, under the product's name.
                    string file = (string)typeof(Logger).GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\", file);
                    Assert.EndsWith(".log", file);
                    // Polls for up to 10 seconds. FileShare.ReadWrite lets the file open while the
                    // logger still holds it for writing.
                    for (DateTime end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end && !log.Contains("loop ended"); Thread.Sleep(50))
                    {
                        using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            log = reader.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // Reset even when an assertion fails, so the static switch does not carry over
                // into later tests.
                Logger.logOn = false;
            }
            Assert.Contains("\t= Creating protocol handler #", log);
            Assert.Contains("\t> <getProperties version='1.7'/>\n", log);
            Assert.Contains("\t< <defSwitchVector device='" + WHEEL + "' name='CONNECTION'", log);
            Assert.Contains("\t= Protocol handler loop ended\n-----", log);
            Assert.Contains("<oneText> nested in <newNumberVector>\n", log);
        }
    }
}

/*
 * Writes one shared, timestamped log file for all threads, but only while logOn is set. The public
 * methods add the calling thread's name and a direction marker. The private log method opens the
 * file once, then writes each entry under a lock and flushes it at once. ShowLog opens the same
 * file in Notepad.
 */
namespace INDI
{
  using System;
  using System.IO;
  using System.Diagnostics;
  using System.Windows.Forms;
  using System.Threading;

  public class Logger {

    /// <summary>
    /// When false, every public logging method returns without touching the file.
    /// </summary>
    public static bool logOn = false;

    static private TextWriter logWriter = null;
    // The log is in the user profile folder and named after the product.
    private static string logFile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.Create) + "\\" + Application.ProductName + ".log";
    private static object creating = new object();
    /// <summary>
    /// Timestamps carry hundredths of a second.
    /// </summary>
    private static string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.ff";

    public enum Orientation {None = 0, In = 1, Out = 2};

    static private void log(string thread, Orientation orientation, string text, Exception exception) {
      // Only one thread creates the file, on the first entry. FileMode.Create empties any earlier
      // log.
      lock (creating) {
        if (logWriter == null) {
          logWriter = new StreamWriter(new FileStream(logFile, FileMode.Create));
        }
      }
				// Locking on the writer keeps entries from different threads from interleaving.
				lock (logWriter) {
        string time = DateTime.Now.ToString(DATE_FORMAT);
        // The markers are "> " for TraceIn, "< " for TraceOut and "= " for plain Log.
        if (orientation == Orientation.In) {
          logWriter.WriteLine(time + "\t" + thread + "\t> " + text);
        } else if (orientation == Orientation.Out) {
          logWriter.WriteLine(time + "\t" + thread + "\t< " + text);
        } else {
          logWriter.WriteLine(time + "\t" + thread + "\t= " + text);
        }
        if (exception != null) {
          logWriter.WriteLine("-----------------------------------------------------------------------");
          logWriter.WriteLine(exception);
          logWriter.WriteLine("-----------------------------------------------------------------------");
        }
        // Flushing each entry leaves the file complete even if the process exits without closing
        // it.
        logWriter.Flush();
      }
    }

    public static void ShowLog(bool beep) {
      if (beep) Console.Beep();

      Process process = new Process();
      process.StartInfo.FileName = "notepad.exe";
      process.StartInfo.Arguments = logFile;
      process.Start();
    }

    static public void Log(string text) {
      if (logOn) log(Thread.CurrentThread.Name, Orientation.None , text, null);
    }

    static public void Log(string text, Exception exception) {
      if (logOn) log(Thread.CurrentThread.Name, Orientation.None , text, exception);
    }

    static public void TraceIn(string text) {
      if (logOn) log(Thread.CurrentThread.Name, Orientation.In, text, null);
    }

    static public void TraceOut(string text) {
      if (logOn) log(Thread.CurrentThread.Name, Orientation.Out, text, null);
    }
  }
}

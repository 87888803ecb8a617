using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;

namespace INDI
{
    /// <summary>
    /// What a property handler is asked to do: add itself to the dictionary, define, delete or
    /// report its property, or apply a new value from the client.
    /// </summary>
    public enum Operation { REGISTER, DEFINE, DELETE, SET, NEW }

    /// <summary>
    /// The protocol's property states, permissions and switch rules, named as they are written.
    /// </summary>
    public enum State { Idle, Ok, Busy, Alert }
    public enum Permission { ro, wo, rw }
    public enum Rule { OneOfMany, AtMostOne, AnyOfMany }

    public enum Motion { None, Slew, North, South, West, East }
    public enum OnCoordSet { UNINITIALIZED, NONE, SLEW, TRACK, SYNC }

    /// <summary>
    /// Serves one ASCOM driver as one INDI device. Subclasses register a handler for each of their
    /// properties; this class adds CONNECTION and DRIVER_INFO, routes the channel's commands to the
    /// handlers, writes the messages and runs the subclass's polling loop on its own thread.
    /// </summary>
    public abstract class DeviceWrapper
    {
        protected delegate void Handler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null);

        private static KeyValuePair<string, string> CONNECT_ON = new KeyValuePair<string, string>("CONNECT", "On");
        private static KeyValuePair<string, string> DISCONNECT_ON = new KeyValuePair<string, string>("DISCONNECT", "On");

        protected string driverID;
        /// <summary>
        /// The device name: the driver ID with '.' turned into ' ', as Channel keys the device.
        /// </summary>
        protected string deviceID;
        /// <summary>
        /// Set while connected: the instance that createInstance returned.
        /// </summary>
        protected ASCOM.DriverAccess.AscomDriver driver;
        /// <summary>
        /// Property name to handler. One handler may serve several names.
        /// </summary>
        protected Dictionary<string, Handler> dictionary = new Dictionary<string, Handler>();

        private TextWriter writer;
        private Thread thread;
        /// <summary>
        /// Held while a handler runs, so the channel and the polling thread take turns.
        /// </summary>
        private object sync = new object();
        /// <summary>
        /// The vector being written. It is sent whole when it closes; a vector that a failing
        /// handler left open is dropped when the next one opens.
        /// </summary>
        private StringBuilder output = new StringBuilder();
        private bool blobDefault = true;
        private Dictionary<string, bool> blobs = new Dictionary<string, bool>();
        private bool blobSend;

        public DeviceWrapper(string driverID, TextWriter writer)
        {
            this.driverID = driverID;
            this.deviceID = driverID.Replace('.', ' ');
            this.writer = writer;
            // Each loop waits until driver is set and connected.
            thread = new Thread(loop);
            thread.Name = deviceID;
            thread.IsBackground = true;
            thread.Start();
        }

        protected abstract int iface();

        protected abstract ASCOM.DriverAccess.AscomDriver createInstance(string driverID);

        protected abstract void loop();

        #region Channel

        /// <summary>
        /// Defines every property when name is null, else the one named. The device's own
        /// properties exist only while it is connected.
        /// </summary>
        public void getProperties(string name)
        {
            lock (sync)
            {
                if (name == null || name == "CONNECTION")
                {
                    call(connectionHandler, Operation.DEFINE);
                }
                if (name == null || name == "DRIVER_INFO")
                {
                    call(driverInfoHandler, Operation.DEFINE);
                }
                if (driver != null)
                {
                    callAll(name, Operation.DEFINE);
                }
            }
        }

        public void newXXXVector(string name, Dictionary<string, string> values)
        {
            lock (sync)
            {
                if (name == "CONNECTION")
                {
                    call(connectionHandler, Operation.NEW, values);
                }
                else if (name != null && dictionary.ContainsKey(name))
                {
                    call(dictionary[name], Operation.NEW, values);
                }
            }
        }

        /// <summary>
        /// Never holds back the device's BLOBs, or that property's when a name is given; Also and
        /// Only send them again.
        /// </summary>
        public void enableBLOB(string name, string mode)
        {
            lock (sync)
            {
                if (name == null)
                {
                    blobs.Clear();
                    blobDefault = mode != "Never";
                }
                else
                {
                    blobs[name] = mode != "Never";
                }
            }
        }

        /// <summary>
        /// Ends the polling thread and releases the driver, disconnecting it first on shutdown.
        /// </summary>
        public void Dispose(bool shutdown)
        {
            thread.Abort();
            lock (sync)
            {
                release(shutdown);
            }
        }

        #endregion

        /// <summary>
        /// Reports a property through its handler. A name with no handler sends only the message.
        /// </summary>
        protected void setProperties(string name, State state, string message = null)
        {
            lock (sync)
            {
                if (dictionary.ContainsKey(name))
                {
                    dictionary[name](Operation.SET, state, message);
                }
                else if (message != null)
                {
                    this.message(message);
                }
            }
        }

        /// <summary>
        /// A failing handler answers with its property in Alert and the exception's message, or
        /// with the message alone when even that fails.
        /// </summary>
        private void call(Handler handler, Operation operation, Dictionary<string, string> values = null)
        {
            try
            {
                handler(operation, State.Idle, null, values);
            }
            catch (Exception exception)
            {
                Logger.Log("Exception in " + handler.Method.Name, exception);
                try
                {
                    handler(Operation.SET, State.Alert, exception.Message);
                }
                catch
                {
                    message(exception.Message);
                }
            }
        }

        /// <summary>
        /// Calls each registered handler once, or the one for name.
        /// </summary>
        private void callAll(string name, Operation operation)
        {
            foreach (Handler handler in dictionary.Where(entry => name == null || entry.Key == name).Select(entry => entry.Value).Distinct().ToList())
            {
                call(handler, operation);
            }
        }

        private void release(bool shutdown)
        {
            if (driver != null)
            {
                if (shutdown)
                {
                    driver.Connected = false;
                }
                driver.Dispose();
                driver = null;
            }
        }

        private void connectionHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            switch (operation)
            {
                case Operation.DEFINE:
                    defSwitchVectorOpen("CONNECTION", "Connection", "Main Control", driver != null ? State.Ok : State.Idle, Permission.rw, Rule.OneOfMany);
                    defSwitch("CONNECT", "Connect", driver != null);
                    defSwitch("DISCONNECT", "Disconnect", driver == null);
                    defSwitchVectorClose();
                    break;
                case Operation.SET:
                    setSwitchVectorOpen("CONNECTION", state, 0, message);
                    oneSwitch("CONNECT", driver != null);
                    oneSwitch("DISCONNECT", driver == null);
                    setSwitchVectorClose();
                    break;
                case Operation.NEW:
                    if (values.Contains(CONNECT_ON) && driver == null)
                    {
                        driver = createInstance(driverID);
                        callAll(null, Operation.DEFINE);
                    }
                    else if (values.Contains(DISCONNECT_ON) && driver != null)
                    {
                        callAll(null, Operation.DELETE);
                        release(true);
                    }
                    connectionHandler(Operation.SET, State.Ok);
                    break;
            }
        }

        private void driverInfoHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null)
        {
            if (operation == Operation.DEFINE)
            {
                defTextVectorOpen("DRIVER_INFO", "Driver info", "General Info", State.Idle, Permission.ro);
                defText("DRIVER_NAME", "Name", driverID);
                defText("DRIVER_EXEC", "Exec", AppDomain.CurrentDomain.FriendlyName);
                defText("DRIVER_VERSION", "Version", typeof(DeviceWrapper).Assembly.GetName().Version.ToString());
                defText("DRIVER_INTERFACE", "Interface", iface().ToString());
                defTextVectorClose();
            }
        }

        /// <summary>
        /// A decimal number with '.', or sexagesimal with ':' or ' ' between the parts:
        /// "-5:30:00" is -5.5.
        /// </summary>
        protected double parseNumber(string text)
        {
            string[] parts = text.Trim().Split(new char[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double fraction = 0;
            for (int index = parts.Length - 1; index > 0; index--)
            {
                fraction = (fraction + double.Parse(parts[index], CultureInfo.InvariantCulture)) / 60;
            }
            double value = double.Parse(parts.Length > 0 ? parts[0] : text, CultureInfo.InvariantCulture);
            return text.Trim().StartsWith("-") ? value - fraction : value + fraction;
        }

        #region Writers

        protected void defNumberVectorOpen(string name, string label, string group, State state, Permission perm = Permission.rw, int timeout = 0)
        {
            openVector("defNumberVector", "name", name, "label", label, "group", group, "state", state, "perm", perm, "timeout", timeout);
        }

        protected void defNumber(string name, string label, string format, double min, double max, double step, double value)
        {
            element("defNumber", value, "name", name, "label", label, "format", format, "min", min, "max", max, "step", step);
        }

        protected void defNumberVectorClose()
        {
            closeVector("defNumberVector");
        }

        protected void defSwitchVectorOpen(string name, string label, string group, State state, Permission perm, Rule rule, int timeout = 0)
        {
            openVector("defSwitchVector", "name", name, "label", label, "group", group, "state", state, "perm", perm, "rule", rule, "timeout", timeout);
        }

        protected void defSwitch(string name, string label, bool value)
        {
            element("defSwitch", value ? "On" : "Off", "name", name, "label", label);
        }

        protected void defSwitchVectorClose()
        {
            closeVector("defSwitchVector");
        }

        protected void defTextVectorOpen(string name, string label, string group, State state, Permission perm, int timeout = 0)
        {
            openVector("defTextVector", "name", name, "label", label, "group", group, "state", state, "perm", perm, "timeout", timeout);
        }

        protected void defText(string name, string label, string value)
        {
            element("defText", value, "name", name, "label", label);
        }

        protected void defTextVectorClose()
        {
            closeVector("defTextVector");
        }

        protected void defBLOBVectorOpen(string name, string label, string group, State state, Permission perm)
        {
            openVector("defBLOBVector", "name", name, "label", label, "group", group, "state", state, "perm", perm, "timeout", 0);
        }

        protected void defBLOB(string name, string label)
        {
            output.Append(markup("defBLOB", false, "name", name, "label", label)).Append("/>");
        }

        protected void defBLOBVectorClose()
        {
            closeVector("defBLOBVector");
        }

        protected void setNumberVectorOpen(string name, State state, int timeout, string message)
        {
            openVector("setNumberVector", "name", name, "state", state, "timeout", timeout, "message", message);
        }

        protected void oneNumber(string name, double value)
        {
            element("oneNumber", value, "name", name);
        }

        protected void setNumberVectorClose()
        {
            closeVector("setNumberVector");
        }

        protected void setSwitchVectorOpen(string name, State state, int timeout, string message)
        {
            openVector("setSwitchVector", "name", name, "state", state, "timeout", timeout, "message", message);
        }

        protected void oneSwitch(string name, bool value)
        {
            element("oneSwitch", value ? "On" : "Off", "name", name);
        }

        protected void setSwitchVectorClose()
        {
            closeVector("setSwitchVector");
        }

        protected void setTextVectorOpen(string name, State state, int timeout, string message)
        {
            openVector("setTextVector", "name", name, "state", state, "timeout", timeout, "message", message);
        }

        protected void oneText(string name, string value)
        {
            element("oneText", value, "name", name);
        }

        protected void setTextVectorClose()
        {
            closeVector("setTextVector");
        }

        /// <summary>
        /// The vector is held back, when it closes, while enableBLOB says Never for it.
        /// </summary>
        protected void setBLOBVectorOpen(string name, State state, int timeout, string message)
        {
            if (!blobs.TryGetValue(name, out blobSend))
            {
                blobSend = blobDefault;
            }
            openVector("setBLOBVector", "name", name, "state", state, "timeout", timeout, "message", message);
        }

        /// <summary>
        /// The whole stream, whatever its position, as base64; size is the length before encoding.
        /// </summary>
        protected void oneBLOB(string name, MemoryStream stream)
        {
            byte[] bytes = stream.ToArray();
            output.Append(markup("oneBLOB", false, "name", name, "size", bytes.Length, "format", ".fits")).Append(">");
            output.Append(Convert.ToBase64String(bytes)).Append("</oneBLOB>");
        }

        protected void setBLOBVectorClose()
        {
            if (blobSend)
            {
                closeVector("setBLOBVector");
            }
            output.Length = 0;
        }

        protected void delProperty(string name)
        {
            send(markup("delProperty", true, "name", name, "timestamp", timestamp()) + "/>");
        }

        protected void message(string text)
        {
            send(markup("message", true, "timestamp", timestamp(), "message", text) + "/>");
        }

        private void openVector(string tag, params object[] attributes)
        {
            output.Length = 0;
            output.Append(markup(tag, true, attributes.Concat(new object[] { "timestamp", timestamp() }).ToArray())).Append(">");
        }

        private void element(string tag, object value, params object[] attributes)
        {
            output.Append(markup(tag, false, attributes)).Append(">");
            output.Append(SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture))).Append("</" + tag + ">");
        }

        private void closeVector(string tag)
        {
            output.Append("</" + tag + ">");
            send(output.ToString());
            output.Length = 0;
        }

        /// <summary>
        /// An opening tag without its '>': the device first when asked for, then the attributes
        /// given as name and value pairs, leaving out those whose value is null.
        /// </summary>
        private string markup(string tag, bool device, params object[] attributes)
        {
            StringBuilder text = new StringBuilder("<" + tag);
            if (device)
            {
                text.Append(" device='" + SecurityElement.Escape(deviceID) + "'");
            }
            for (int index = 0; index + 1 < attributes.Length; index += 2)
            {
                if (attributes[index + 1] != null)
                {
                    string value = Convert.ToString(attributes[index + 1], CultureInfo.InvariantCulture);
                    text.Append(" " + attributes[index] + "='" + SecurityElement.Escape(value) + "'");
                }
            }
            return text.ToString();
        }

        private static string timestamp()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One whole message, flushed, while no other thread writes to the same stream.
        /// </summary>
        private void send(string text)
        {
            lock (writer)
            {
                writer.WriteLine(text);
                writer.Flush();
            }
            Logger.TraceOut(text);
        }

        #endregion
    }
}

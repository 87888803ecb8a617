/*
 * Runs one protocol session. A background thread passes the reader to Parser again and again, with
 * this object as the callback, and the callbacks rebuild each message from a stack of open
 * elements. When a getProperties, enableBLOB or new*Vector element closes, it goes to the device
 * wrapper named by its device attribute. It goes to every wrapper when that attribute is absent or
 * unknown. The child oneText, oneNumber and oneSwitch elements fill their parent's name-to-text
 * map first. Wrappers are built from driver IDs before the thread starts, and they are all
 * disposed once parsing throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace INDI {
	public class Channel : Parser.Callback {
		
		/// <summary>
		/// Open elements, innermost on top; EndElement pops the entry that StartElement pushed for
		/// the same element.
		/// </summary>
		private Stack<TagInfo> stack = new Stack<TagInfo>();
		private static int handlerCount = 0;
		/// <summary>
		/// Each instance takes the next number from the shared counter, which is used only in log
		/// text and the thread name.
		/// </summary>
		protected int id = handlerCount++;
		/// <summary>
		/// Wrappers keyed by device name, which is the driver ID with dots turned into spaces.
		/// </summary>
		private Dictionary<string,DeviceWrapper> devices;
		private struct TagInfo
		{
			internal string tag;
			internal string device;
			internal string name;
			internal Dictionary<string,string> values;
			internal TagInfo(string tag, string device, string name)
			{
				this.tag = tag;
				this.device = device;
				this.name = name;
				this.values = new Dictionary<string,string>();
			}
		}
		private string lastText;
		protected Thread thread;
		protected TextWriter writer;
		protected TextReader reader;
		
		/// <summary>
		/// Logs the raw input gathered since the last call, if it is not blank, and then empties
		/// the buffer. A message that ends in a call here is therefore logged once, as a whole,
		/// with its child elements.
		/// </summary>
		private void traceIn(StringBuilder trace)
		{
			if(trace != null) {
				string str = trace.ToString().Trim();
				if(str.Length > 0)
				{
					Logger.TraceIn(str);
				}
				trace.Clear();
			}
		}
		public void StartElement(string tag, Dictionary<string,string> attributes, StringBuilder trace)
		{
			// A missing attribute gives null, and EndElement then sends the message to every
			// device.
			string device = attributes.ContainsKey("device") ? attributes["device"] : null;
			string name = attributes.ContainsKey("name") ? attributes["name"] : null;
			// Reset so that an element without text reports an empty string rather than text left
			// over from an earlier element.
			lastText = "";
			stack.Push(new TagInfo(tag, device, name));
			
		}	
		public void EndElement(string tag, StringBuilder trace)
		{
			TagInfo peek, info = stack.Pop();
			if(tag.Equals("getProperties")) {
				traceIn(trace);
				// A named device that is not registered also falls back to the loop over all
				// wrappers.
				if(info.device != null && devices.ContainsKey(info.device)) {
					devices[info.device].getProperties(info.name);
				} else {
					foreach(string key in devices.Keys) {
						devices[key].getProperties(info.name);
					}
				}
			} else if(tag.Equals("enableBLOB")) {
				traceIn(trace);
				if(info.device != null && devices.ContainsKey(info.device)) {
					devices[info.device].enableBLOB(info.name, lastText);
				} else {
					foreach(string key in devices.Keys) {
						devices[key].enableBLOB(info.name, lastText);
					}
				}
			} else if(tag.Equals("oneText")) {
				// The struct copy from Peek holds the same values dictionary as the stacked
				// parent, so adding here fills the parent. Peek throws on an empty stack, and a
				// child name seen twice in one vector makes Add throw; either exception ends the
				// loop in handle.
				peek = stack.Peek();
				if(peek.tag.Equals("newTextVector")) {
					peek.values.Add(info.name, lastText);
				} else {
					throw new Exception("<oneText> nested in <" + peek.tag + ">");
				}
			} else if(tag.Equals("newTextVector")) {
				traceIn(trace);
				if(info.device != null && devices.ContainsKey(info.device)) {
					devices[info.device].newXXXVector(info.name, info.values);
				} else {
					foreach(string key in devices.Keys) {
						devices[key].newXXXVector(info.name, info.values);
					}
				}
			} else if(tag.Equals("oneNumber")) {
				peek = stack.Peek();
				if(peek.tag.Equals("newNumberVector")) {
					peek.values.Add(info.name, lastText);
				} else {
					throw new Exception("<oneNumber> nested in <" + peek.tag + ">");
				}
			} else if(tag.Equals("newNumberVector")) {
				traceIn(trace);
				if(info.device != null && devices.ContainsKey(info.device)) {
					devices[info.device].newXXXVector(info.name, info.values);
				} else {
					foreach(string key in devices.Keys) {
						devices[key].newXXXVector(info.name, info.values);
					}
				}
			} else if(tag.Equals("oneSwitch")) {
				peek = stack.Peek();
				if(peek.tag.Equals("newSwitchVector")) {
					peek.values.Add(info.name, lastText);
				} else {
					throw new Exception("<oneSwitch> nested in <" + peek.tag + ">");
				}
			} else if(tag.Equals("newSwitchVector")) {
				traceIn(trace);
				if(info.device != null && devices.ContainsKey(info.device)) {
					devices[info.device].newXXXVector(info.name, info.values);
				} else {
					foreach(string key in devices.Keys) {
						devices[key].newXXXVector(info.name, info.values);
					}
				}
			} else {
				// Any other closing tag only flushes the trace.
				traceIn(trace);
			}
		
		}
		
		public void StartDocument(StringBuilder trace)
		{
			traceIn(trace);
			
		}	
		public void EndDocument(StringBuilder trace)
		{
			traceIn(trace);
		}
		public void Error(string message, StringBuilder trace)
		{
			Logger.Log(message);
			traceIn(trace);
		}
		public void Text(string str, StringBuilder trace)
		{
			// Only the last trimmed text chunk is kept; EndElement reads it for one* values and
			// for enableBLOB.
			lastText = str.Trim();
		}

		public Channel(List<string> drivers, TextWriter writer, TextReader reader)
		{
			 Logger.Log("Creating protocol handler #"+id);
			 devices = new Dictionary<string, DeviceWrapper>();
			 this.writer = writer;
			 this.reader = reader;
			 foreach(string key in drivers)
			 {
				Add(key);
			 }
			// The thread starts after every wrapper is added, so the first message already sees
			// the full map.
			thread = new Thread(handle);
			thread.Name = "HANDLER#"+id; 
			thread.Start();

		}
		public void Add(string driverID)
		{
			// Example: "Sim.Dome" is stored under "Sim Dome" and built as a DomeWrapper.
			string deviceID = driverID.Replace('.', ' ');
            // Substrings are tested in this order, so an ID containing both Dome and Telescope
            // gets a DomeWrapper. IDs that match none are skipped, and a repeated device name
            // makes Add throw.
            if (driverID.Contains("Dome"))
            {
                devices.Add(deviceID, new DomeWrapper(driverID, writer));
            }
            else if (driverID.Contains("Telescope"))
            {
                devices.Add(deviceID, new TelescopeWrapper(driverID, writer));
            }
            else if (driverID.Contains("Camera"))
            {
				devices.Add(deviceID, new CameraWrapper(driverID, writer));
            }
            else if (driverID.Contains("FilterWheel"))
            {
                devices.Add(deviceID, new FilterWheelWrapper(driverID, writer));
            }
            else if (driverID.Contains("Focuser"))
            {
				devices.Add(deviceID, new FocuserWrapper(driverID, writer));
            }
		}
		private void handle()
		{
			Logger.Log("Starting protocol handler loop");
			try
			{
				for(;;)
				{
					// Parse returns after each complete top-level element. It throws at end of
					// input or on bad input, which is the only way out of this loop.
					Parser.Parse(this, reader);
				}
			} catch (Exception e) {
				Logger.Log("Protocol handler loop ended", e);
			}
			Dispose(false);
		}
		
		/// <summary>
		/// Called with false when the loop ends. Each wrapper gets the same flag, and then the map
		/// is emptied.
		/// </summary>
		public virtual void Dispose(bool shutdown)
		{
			foreach(DeviceWrapper device in devices.Values)
			{
				device.Dispose(shutdown);
			}
			devices.Clear();
			thread = null;
		}
	}
}

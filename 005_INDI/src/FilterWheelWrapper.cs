/*
 * Exposes an ASCOM filter wheel as two INDI properties, FILTER_SLOT (a read-write slot number) and
 * FILTER_NAME (a read-only list of slot names). The constructor registers each handler in the base
 * class's dictionary under its property name. Each handler then answers the DEFINE, DELETE, SET
 * and NEW operations by writing the matching vector. A background loop polls the wheel once a
 * second and sends a FILTER_SLOT update whenever the position changes.
 */
namespace INDI {
  using ASCOM.DeviceInterface;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading;

  public class FilterWheelWrapper : DeviceWrapper {
    private IFilterWheelV2 filterWheel;
    /// <summary>
    /// Starts at -2, which no poll returns, so the first successful poll always sends an update.
    /// </summary>
    private int lastReportedPosition = -2;

    public FilterWheelWrapper(string driverID, TextWriter writer) : base(driverID, writer) {
      filterSlotHandler(Operation.REGISTER);
      filterNameHandler(Operation.REGISTER);
    }

    override protected int iface() {
      return 16;
    }

    override protected ASCOM.DriverAccess.AscomDriver createInstance(string driverID) {
      filterWheel = new ASCOM.DriverAccess.FilterWheel(driverID);
      if (!(filterWheel.Connected)) {
        filterWheel.Connected = true;
      }
      return (ASCOM.DriverAccess.AscomDriver) filterWheel;
    }

    override protected void loop() {
      for(;;) {
        try {
          if (driver != null && driver.Connected) {
            int newPos = this.filterWheel.Position;
            if (newPos != lastReportedPosition) {
              // ASCOM reports -1 while the wheel is moving, and that is sent as Busy.
              if (this.filterWheel.Position == -1) {
                setProperties("FILTER_SLOT", State.Busy);
              } else {
                setProperties("FILTER_SLOT", State.Ok);
              }
              lastReportedPosition = newPos;
            }
          }
        } catch (Exception exception) {
          // Logging instead of rethrowing keeps polling alive after a driver error.
          Logger.Log("Exception in driver loop", exception);
        }
        Thread.Sleep(1000);
      }
    }

    #region Filter

    private void filterSlotHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
      switch(operation) {
        case Operation.REGISTER:
          this.dictionary.Add("FILTER_SLOT", filterSlotHandler);
          break;

        case Operation.DEFINE:
          // ASCOM slots count from 0 but INDI slots from 1, so position 2 is shown as slot 3.
          int index = this.filterWheel.Position + 1;
          int count = this.filterWheel.Names.Length;
          defNumberVectorOpen("FILTER_SLOT", "Current slot number", "Main Control", State.Ok, Permission.rw);
          defNumber("FILTER_SLOT_VALUE", "Slot number", "%2.0f", 0, count, 1, index);
          defNumberVectorClose();
          break;

        case Operation.DELETE:
          delProperty("FILTER_SLOT");
          break;

        case Operation.SET:
          index = this.filterWheel.Position + 1;
          setNumberVectorOpen("FILTER_SLOT", state, 0, message);
          oneNumber("FILTER_SLOT_VALUE", index);
          setNumberVectorClose();
          break;

        case Operation.NEW:
          // This is the reverse mapping: slot "3" moves the wheel to position 2. A missing
          // FILTER_SLOT_VALUE key throws from the dictionary indexer.
          this.filterWheel.Position = (short) (this.parseNumber(values["FILTER_SLOT_VALUE"])-1);
          break;
      }
    }

    private void filterNameHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
      switch(operation) {
        case Operation.REGISTER:
          this.dictionary.Add("FILTER_NAME", filterNameHandler);
          break;

        case Operation.DEFINE:
          defTextVectorOpen("FILTER_NAME", "Current slot name", "Main Control", State.Ok, Permission.ro);
          int count = this.filterWheel.Names.Length;
          for (int index = 0; index < count; index++) {
            defText("FILTER_NAME_VALUE_" + (index + 1), "Slot #" + (index+1), this.filterWheel.Names[index]);
          }
          defTextVectorClose();
          break;

        case Operation.DELETE:
          delProperty("FILTER_NAME");
          break;

        // Names are fixed when the property is defined, so SET and NEW have nothing to do.
        case Operation.SET:
          break;

        case Operation.NEW:
          break;
      }
    }

    #endregion Filter
  }
}

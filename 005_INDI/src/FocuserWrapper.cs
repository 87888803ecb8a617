/*
 * Exposes an ASCOM focuser as INDI properties for motion direction, relative move, absolute
 * position (only when the focuser reports Absolute) and abort. Direction and step size are kept in
 * this wrapper. Choosing FOCUS_MOTION only stores a sign, and a relative move multiplies that sign
 * by the requested tick count. Handlers are registered by name in the constructor and dispatched
 * by operation, and the polling loop reports position and moving state once a second when they
 * change.
 */
namespace INDI {
  using ASCOM.DeviceInterface;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Threading;

  public class FocuserWrapper : DeviceWrapper {
    /// <summary>
    /// Sign of relative moves: 1 is outward and -1 is inward.
    /// </summary>
    private int focusMotion = 1;
    /// <summary>
    /// Tick count of the last relative move, echoed back to clients in REL_FOCUS_POSITION.
    /// </summary>
    private int focusStep = 100;
    private IFocuserV2 focuser;

    public FocuserWrapper(string driverID, TextWriter writer) : base(driverID, writer) {
      focusMotionHandler(Operation.REGISTER);
      relFocusPositionHandler(Operation.REGISTER);
      absFocusPositonHandler(Operation.REGISTER);
      focusAbortMotionHandler(Operation.REGISTER);
    }

    override protected int iface() {
      return 8;
    }

    override protected ASCOM.DriverAccess.AscomDriver createInstance(string driverID) {
      focuser = new ASCOM.DriverAccess.Focuser(driverID);
      if (!(focuser.Connected)) {
        focuser.Connected = true;
      }
      return (ASCOM.DriverAccess.AscomDriver) focuser;
    }

    /// <summary>
    /// Snapshot of what the loop last reported. These start at false and 0, so the first poll
    /// reports unless the focuser is still, sits at position 0 and focusStep is 0.
    /// </summary>
    private bool lastReportedIsMoving;
    private int lastReportedfocusStep;
    private int lastReportedPosition;

    override protected void loop() {
      for(;;) {
        try {
          if (driver != null && driver.Connected) {
            bool newIsMoving = this.focuser.IsMoving;
            // A relative focuser has no meaningful position, so 0 is used, which leaves only
            // moving state and step size to trigger updates.
            int newPosition = focuser.Absolute ? this.focuser.Position : 0;
            // focusStep is compared too, so a new relative step is echoed even when the focuser
            // neither moved nor changed state.
            if (newIsMoving != lastReportedIsMoving || newPosition != lastReportedPosition || focusStep != lastReportedfocusStep) {
              if (this.focuser.IsMoving) {
                setProperties("REL_FOCUS_POSITION", State.Busy);
                setProperties("ABS_FOCUS_POSITION", State.Busy);
              } else {
                setProperties("REL_FOCUS_POSITION", State.Ok);
                setProperties("ABS_FOCUS_POSITION", State.Ok);
              }
              lastReportedfocusStep = focusStep;
              lastReportedPosition = newPosition;
              lastReportedIsMoving = newIsMoving;
            }
          }
        } catch (Exception exception) {
          // Errors are logged and the loop carries on after its pause.
          Logger.Log("Exception in driver loop", exception);
        }
        Thread.Sleep(1000);
      }
    }

    #region Move focus


    /// <summary>
    /// These are patterns matched against incoming switch values. Dictionary.Contains on a pair
    /// needs both key and value to match, so only the exact value "On" counts.
    /// </summary>
    private static KeyValuePair<String, String> FOCUS_INWARD_ON = new KeyValuePair<string, string>("FOCUS_INWARD","On");
    private static KeyValuePair<String, String> FOCUS_OUTWARD_ON = new KeyValuePair<string, string>("FOCUS_OUTWARD","On");

    private void focusMotionHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
      switch(operation) {
        case Operation.REGISTER:
          this.dictionary.Add("FOCUS_MOTION", focusMotionHandler);
          break;

        case Operation.DEFINE:
          defSwitchVectorOpen("FOCUS_MOTION", "Focus motion direction", "Main Control", State.Ok, Permission.rw, Rule.OneOfMany);
          defSwitch("FOCUS_INWARD", "Inward", this.focusMotion == -1);
          defSwitch("FOCUS_OUTWARD", "Outward", this.focusMotion == 1);
          defSwitchVectorClose();
          break;

        case Operation.DELETE:
          delProperty("FOCUS_MOTION");
          break;

        case Operation.SET:
          setSwitchVectorOpen("FOCUS_MOTION", state, 0, message);
          oneSwitch("FOCUS_INWARD", this.focusMotion == -1);
          oneSwitch("FOCUS_OUTWARD", this.focusMotion == 1);
          setSwitchVectorClose();
          break;

        case Operation.NEW:
          // If neither switch is On, the direction is kept and no reply is sent.
          if (values.Contains(FOCUS_INWARD_ON)) {
            this.focusMotion = -1;
            setProperties("FOCUS_MOTION", State.Ok, "Direction set to inward");
          } else if (values.Contains(FOCUS_OUTWARD_ON)) {
            this.focusMotion = 1;
            setProperties("FOCUS_MOTION", State.Ok, "Direction set to outward");
          }
          break;
      }
    }

    private void relFocusPositionHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
      switch(operation) {
        case Operation.REGISTER:
          this.dictionary.Add("REL_FOCUS_POSITION", relFocusPositionHandler);
          break;

        case Operation.DEFINE:
          defNumberVectorOpen("REL_FOCUS_POSITION", "Relative position", "Main Control", State.Ok, Permission.rw);
          defNumber("FOCUS_RELATIVE_POSITION", "Move # of ticks in FOCUS_MOTION direction", "%5.0f", 0, 0, 0, this.focusStep);
          defNumberVectorClose();
          break;

        case Operation.DELETE:
          delProperty("REL_FOCUS_POSITION");
          break;

        case Operation.SET:
          setNumberVectorOpen("REL_FOCUS_POSITION", state, 0, message);
          oneNumber("FOCUS_RELATIVE_POSITION", this.focusStep);
          setNumberVectorClose();
          break;

        case Operation.NEW:
          // The step is stored before moving so the SET reply shows it. For an absolute focuser
          // the target is computed: at position 5000, moving inward by 100 ticks gives Move(4900).
          // For a relative focuser Move takes the signed offset, here -100.
          this.focusStep = (int) this.parseNumber(values["FOCUS_RELATIVE_POSITION"]);
          if (this.focuser.Absolute) {
            this.focuser.Move(this.focuser.Position + this.focusMotion * this.focusStep);
          } else {
            this.focuser.Move(this.focusMotion * this.focusStep);
          }
          break;
      }
    }


    private void absFocusPositonHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
      switch(operation) {
        case Operation.REGISTER:
           this.dictionary.Add("ABS_FOCUS_POSITION", absFocusPositonHandler);
           break;

        case Operation.DEFINE:
          // Every branch is gated on Absolute, so a relative focuser never defines, updates or
          // accepts this property.
          if (focuser.Absolute) { 
            defNumberVectorOpen("ABS_FOCUS_POSITION", "Absolute position", "Main Control", State.Ok, Permission.rw);
            // The range is 0 to the driver's MaxStep in steps of 1, starting at the current
            // position.
            defNumber("FOCUS_ABSOLUTE_POSITION", "Ticks", "%5.0f", 0, this.focuser.MaxStep, 1, this.focuser.Position);
            defNumberVectorClose();
          }
          break;

        case Operation.DELETE:
          if (focuser.Absolute) { 
            delProperty("ABS_FOCUS_POSITION");
          }
          break;

        case Operation.SET:
          if (focuser.Absolute) { 
            setNumberVectorOpen("ABS_FOCUS_POSITION", state, 0, message);
            oneNumber("FOCUS_ABSOLUTE_POSITION", this.focuser.Position);
            setNumberVectorClose();
          }
          break;

        case Operation.NEW:
          if (focuser.Absolute) { 
            // The parsed value is truncated to an int and used as the target position.
            this.focuser.Move((int) this.parseNumber(values["FOCUS_ABSOLUTE_POSITION"]));
          }
          break;
      }
    }
    #endregion

    #region Abort

    private static KeyValuePair<String, String> ABORT_ON  = new KeyValuePair<string, string>("ABORT","On");

    private void focusAbortMotionHandler(Operation operation, State state = State.Idle, string message = null, Dictionary<string, string> values = null) {
        switch(operation) {
            case Operation.REGISTER:
                this.dictionary.Add("FOCUS_ABORT_MOTION", focusAbortMotionHandler);
                break;

            case Operation.DEFINE:
                defSwitchVectorOpen("FOCUS_ABORT_MOTION", "Abort focus motion", "Main Control", State.Ok, Permission.rw, Rule.OneOfMany);
                defSwitch("ABORT", "Abort focus motion", false);
                defSwitchVectorClose();
                break;

            case Operation.DELETE:
                delProperty("FOCUS_ABORT_MOTION");
                break;

            case Operation.SET:
                setSwitchVectorOpen("FOCUS_ABORT_MOTION", state, 0, message);
                // The switch is always reported off, so it acts as a momentary button.
                oneSwitch("ABORT", false);
                setSwitchVectorClose();
                break;

            case Operation.NEW:
                // Halt is called only when ABORT is On; either way the vector is reported back as
                // Ok.
                if (values.Contains(ABORT_ON)) {
                    this.focuser.Halt();
                    setProperties("FOCUS_ABORT_MOTION", State.Ok);
                    setProperties("ABORT", State.Ok, "Motion aborted");
                } else {
                    setProperties("FOCUS_ABORT_MOTION", State.Ok);
                }
                break;
        }
    }
    #endregion Abort
  }
}

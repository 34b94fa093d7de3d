/*
 * Wraps one controller parameter for the panel. Factory methods turn sid descriptors into a
 * parameter with a servlink handle, a value builder, optional initial, minimum and maximum values
 * and access levels; string parameters also get a companion hash parameter. Values arrive through
 * ParseValue from read replies, or through SetError. Both change the stored value under a lock and
 * raise ValueChanged after leaving it. WriteValue parses text with the same builder, checks it and
 * sends it on the shared session. Nested subclasses cover pseudo-parameters such as the access
 * level, IO lock and system id strings, some of them refreshed by their own timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;
using static WinPanel.Request;

namespace WinPanel;

public class PanelParameter {
   private const string SERVICE = "Service";
   private const string CONFIGURE = "Configure";
   private const string SERVICE_COLON = "Service: ";
   private const string CONFIGURE_COLON = "Configure: ";
   /// <summary>
   /// Segments are joined with a dot, and a dot inside a segment is doubled in escaped names:
   /// segments ["A.B", "C"] give "A..B.C".
   /// </summary>
   private const string SEPARATOR = ".";
   private const string ESCAPED_SEPARATOR = "..";
   private const string APP_VARS = "_APP_VARS";
   private const string SYS_VARS = "_SYS_VARS";
   private const string CURRENT_ACCESS_LEVEL = "CurrentAccessLevel";
   private const string IO_LOCKED = "IOLocked";

   public readonly SlUInt32 Handle;
   private readonly ValueBuilder _valueBuilder;
   public string[] NameSegments;
   private Value? _value;

   protected readonly Session _session;

   /// <summary>
   /// Matches only the bare words, while IsService and IsConfigure below match the "Service: " and
   /// "Configure: " prefixes of full category names.
   /// </summary>
   public static bool IsServiceOrConfigureTunable(string name) => name is SERVICE or CONFIGURE;
   private static bool IsService(string? name) => name?.StartsWith(SERVICE_COLON) ?? false;
   private static bool IsConfigure(string? name) => name?.StartsWith(CONFIGURE_COLON) ?? false;
   public static bool IsServiceOrConfigure(string? name) => IsService(name) || IsConfigure(name);
   private static bool IsSystemId(string? name) => name?.StartsWith("System Parameters") ?? false;
   private static bool IsAppVar(string? name) => name?.StartsWith(APP_VARS) ?? false;
   private static bool IsSysVar(string? name) => name?.StartsWith(SYS_VARS) ?? false;
   /// <summary>
   /// Names in these groups have no block level, so GetCatBlockField moves a lone second segment
   /// into the field.
   /// </summary>
   private static bool IsBlockLess(string? name) => IsSystemId(name) || IsAppVar(name) || IsSysVar(name);

   /// <summary>
   /// Reverses EscapedName by parking each doubled dot as an escape character, splitting on the
   /// single dots, and then restoring a dot in each segment: "A..B.C" becomes "A\x1bB.C", then
   /// ["A\x1bB", "C"], then ["A.B", "C"].
   /// </summary>
   public static string[] EscapedNameToArray(string escapedName) {
      string[] result = escapedName.Replace(ESCAPED_SEPARATOR, "\x1b").Split(SEPARATOR);
      for (int i = 0; i < result.Length; i++)
         result[i] = result[i].Replace("\x1b", SEPARATOR);
      return result;
   }

   /// <summary>
   /// Sort order is CurrentAccessLevel, then IOLocked, then "System Parameters" names, then
   /// Service/Configure names, then everything else via GapNameComparer. The XOR tests decide only
   /// when exactly one name is in a group, so two names in the same group fall through to the later
   /// tests and finally to GapNameComparer. For example, "IOLocked" against "System
   /// Parameters.Control" returns -1.
   /// </summary>
   public static int CompareNames(string name1, string name2) {
      if ((name1 == CURRENT_ACCESS_LEVEL) ^ (name2 == CURRENT_ACCESS_LEVEL))
         return name1 == CURRENT_ACCESS_LEVEL ? -1 : 1;
      if ((name1 == IO_LOCKED) ^ (name2 == IO_LOCKED))
         return name1 == IO_LOCKED ? -1 : 1;
      if (IsSystemId(name1) ^ IsSystemId(name2))
         return IsSystemId(name1) ? -1 : 1;
      if (IsServiceOrConfigure(name1) ^ IsServiceOrConfigure(name2))
         return IsServiceOrConfigure(name1) ? -1 : 1;
      return GapNameComparer.Compare(name1, name2);
   }

   public ValueBuilder ValueBuilder => _valueBuilder;

   public string EscapedName => string.Join(SEPARATOR, Array.ConvertAll(NameSegments, segment => segment.Replace(SEPARATOR, ESCAPED_SEPARATOR)));
   public string? Error { get; private set; }
   public Value? Value => _value;
   /// <summary>
   /// An error always wins over a value: Error "Tag not found" shows "&lt;Tag not found&gt;", and
   /// no value and no error shows "&lt;Unknown&gt;".
   /// </summary>
   public string ValueString => Error == null ? Value?.ToString() ?? "<Unknown>" : '<' + Error + '>';

   public bool IsTunable { get; }
   public bool IsTunableListParameter { get; }
   public Value? Initial { get; }
   public Value? Minimum { get; }
   public Value? Maximum { get; }
   public int? ReadAccessLevel { get; }
   public int? WriteAccessLevel { get; }
   public bool IsSidConstant { get; }

   public bool IsFloatArray => _valueBuilder is SlFloat32Array.Builder;
   /// <summary>
   /// Null for every builder other than the float-array builder.
   /// </summary>
   public int? ArraySize => (_valueBuilder as SlFloat32Array.Builder)?.Size;
   public int ValueNumBytes => _valueBuilder.NumBytes;

   /// <summary>
   /// Throws if the handle is missing or zero, or if the data type is missing. Only Default and
   /// TunableListParameter access make a parameter tunable. Other access types keep the read level
   /// but get no initial value, range or write level. An enumerated initial value is first looked
   /// up in the enumeration and then turned to text. String data types become the String subclass,
   /// which takes no minimum or maximum.
   /// </summary>
   public static PanelParameter Create(Session session, ParameterDescriptor pd) {
      uint handle = pd.CommunicationProperties.ServlinkHandle ?? throw new Exception($"Null-handle in sid file for parameter '{pd.Name.DisplayName}'");
      if (handle == 0)
         throw new Exception($"Zero-handle in sid file for parameter '{pd.Name.DisplayName}'");
      var dataTypeDescriptor = pd.DataTypeDescriptor ?? throw new Exception($"Null-DataType in sid file for parameter '{pd.Name.DisplayName}'");
      var builder = ValueBuilder.Get(dataTypeDescriptor);
      bool isTunable = false;
      bool isTunableListParameter = false;
      switch (pd.Access) {
         case AccessType.Default:
            isTunable = true;
            break;
         case AccessType.TunableListParameter:
            isTunable = true;
            isTunableListParameter = true;
            break;
      }
      string? init = null;
      string? min = null;
      string? max = null;
      int? readSecurityLevel = pd.ReadSecurityLevel;
      int? writeSecurityLevel = null;
      if (isTunable) {
         if (pd.DataTypeDescriptor is EnumeratedIntegerDescriptor enumeratedIntegerDescriptor) {
            if (pd.InitialValue != null) {
               init = enumeratedIntegerDescriptor.Enumeration.GetValue(pd.InitialValue).ToString();
            }
         } else
            init = pd.InitialValue?.AsString();
         if (pd.Minimum?.ConstantValue != null)
            min = pd.Minimum.ConstantValue.AsString();
         if (pd.Maximum?.ConstantValue != null)
            max = pd.Maximum.ConstantValue.AsString();
         writeSecurityLevel = pd.WriteSecurityLevel;
      }
      if (builder is SlString.Builder)
         return new String(session, pd.Name.AsArray, handle, isTunable, isTunableListParameter, init, readSecurityLevel, writeSecurityLevel);
      return new PanelParameter(session, pd.Name.AsArray, handle, builder, isTunable, isTunableListParameter, init, min, max, readSecurityLevel, writeSecurityLevel);
   }

   /// <summary>
   /// Constants carry no handle (it stays 0). Their sid value is parsed right away, which marks
   /// them IsSidConstant.
   /// </summary>
   public static PanelParameter Create(Session session, ConstantDescriptor pd) {
      var dataTypeDescriptor = pd.DataTypeDescriptor ?? throw new Exception($"Null-DataType in sid file for parameter '{pd.Name.DisplayName}'");
      var builder = ValueBuilder.Get(dataTypeDescriptor);
      return new PanelParameter(session, pd.Name.AsArray, builder, pd.Value);
   }

   /// <summary>
   /// Logic managers always use the 14-byte structure builder as tunable list parameters, with no
   /// initial value or range.
   /// </summary>
   public static PanelParameter Create(Session session, LogicManagerDescriptor pd) {
      uint handle = pd.CommunicationProperties.ServlinkHandle ?? throw new Exception($"Null-handle in sid file for parameter '{pd.Name.DisplayName}'");
      if (handle == 0)
         throw new Exception($"Zero-handle in sid file for parameter '{pd.Name.DisplayName}'");
      SlStruct14.Builder builder = SlStruct14.Builder.SINGLETON;
      bool isTunable = true;
      bool isTunableListParameter = true;
      string init = null;
      string min = null;
      string max = null;
      int rd = pd.ReadSecurityLevel;
      int wr = pd.WriteSecurityLevel;

      return new PanelParameter(session, pd.Name.AsArray, handle, builder, isTunable, isTunableListParameter, init, min, max, rd, wr);
   }

   /// <summary>
   /// Accepts only the AnalogManagerType1 structure of exactly 14 bytes and otherwise throws; after
   /// that it builds the same shape as a logic manager.
   /// </summary>
   public static PanelParameter Create(Session session, StructureParameterDescriptor pd) {
      if (pd.DataType.Name.EscapedName != "AnalogManagerType1")
         throw new Exception($"Unsupported Structure datatype '{pd.DataType.Name.DisplayName}' for parameter '{pd.Name.DisplayName}'");
      if (pd.DataType.ByteCount != 14)
         throw new Exception($"Unsupported Structure size {pd.DataType.ByteCount} for parameter '{pd.Name.DisplayName}'");
      uint handle = pd.Communication.ServlinkHandle ?? throw new Exception($"Null-handle in sid file for parameter '{pd.Name.DisplayName}'");
      if (handle == 0)
         throw new Exception($"Zero-handle in sid file for parameter '{pd.Name.DisplayName}'");
      SlStruct14.Builder builder = SlStruct14.Builder.SINGLETON;
      bool isTunable = true;
      bool isTunableListParameter = true;
      string init = null;
      string min = null;
      string max = null;
      int rd = pd.ReadSecurityLevel;
      int wr = pd.WriteSecurityLevel;

      return new PanelParameter(session, pd.Name.AsArray, handle, builder, isTunable, isTunableListParameter, init, min, max, rd, wr);
   }

   /// <summary>
   /// Handle 0 with no tuning data, used by the pseudo-parameters below.
   /// </summary>
   protected PanelParameter(Session session, string[] nameSegments, ValueBuilder valueBuilder)
      : this(session, nameSegments, 0, valueBuilder, false, false, null, null, null, null, null) {
   }

   protected PanelParameter(Session session, string[] nameSegments, ValueBuilder valueBuilder, string value)
      : this(session, nameSegments, 0, valueBuilder, false, false, null, null, null, null, null, value) {
   }

   protected PanelParameter(Session session, string[] nameSegments, uint handle, ValueBuilder valueBuilder,
                            bool isTunable, bool isTunableListParameter, string? init, string? min, string? max, int? rd, int? wr)
      : this(session, nameSegments, handle, valueBuilder, isTunable, isTunableListParameter, init, min, max, rd, wr, null) {
   }

   /// <summary>
   /// Text values are parsed here, so a malformed initial, minimum, maximum or constant throws from
   /// construction. The initial and constant values use the value builder, but the range values use
   /// its RangeValueBuiler.
   /// </summary>
   private PanelParameter(Session session, string[] nameSegments, uint handle, ValueBuilder valueBuilder,
                          bool isTunable, bool isTunableListParameter, string? init, string? min, string? max, int? rd, int? wr, string? value) {
      _session = session;
      NameSegments = nameSegments;
      Handle = new SlUInt32(handle);
      _valueBuilder = valueBuilder;
      IsSidConstant = false;
      IsTunable = isTunable;
      IsTunableListParameter = isTunableListParameter;
      if (init != null)
         Initial = valueBuilder.CreateValue(init);
      if (min != null)
         Minimum = valueBuilder.RangeValueBuiler.CreateValue(min);
      if (max != null)
         Maximum = valueBuilder.RangeValueBuiler.CreateValue(max);
      ReadAccessLevel = rd;
      WriteAccessLevel = wr;
      if (value != null) {
         IsSidConstant = true;
         _value = valueBuilder.CreateValue(value);
      }
   }

   /// <summary>
   /// Compares the unescaped full names, so a segment containing a dot sorts as if it were two
   /// segments.
   /// </summary>
   public int CompareByName(PanelParameter other) => CompareNames(string.Join(SEPARATOR, NameSegments), string.Join(SEPARATOR, other.NameSegments));

   /// <summary>
   /// Splits the name into category, block and field. Segments after the second are joined into the
   /// field, e.g. ["A","B","C","D"] gives ("A","B","C.D"). A "Service: " or "Configure: " category
   /// is split into a short category and a block, and the former block becomes the field. Any third
   /// and later segments are dropped in that case: ["Service: Foo","Bar"] gives
   /// ("Service","Foo","Bar"). A block-less category with no field, such as ["_APP_VARS","X"],
   /// gives ("_APP_VARS", null, "X").
   /// </summary>
   public (string? Category, string? Block, string? Field) GetCatBlockField() {
      int length = NameSegments.Length;
      if (length == 0) {
         return (null, null, null);
      }
      if (length == 1) {
         return (null, null, NameSegments[0]);
      }
      string cat = NameSegments[0];
      string block = NameSegments[1];
      string field = length switch {
         2 => null,
         3 => NameSegments[2],
         _ => string.Join(SEPARATOR, NameSegments[2..]),
      };
      // covers the 4 cases: System Parameters._[Service|Configure]: <xxx> and _[Service|Configure]: <xxx> and _[APP|SYS]_VARS::xxx and _[APP|SYS]_VARS::xxx
      string newField = field;
      if (IsService(cat)) {
         newField = block;
         var text = cat;
         var prefixLen = SERVICE_COLON.Length;
         // Keeps the text after the prefix: "Service: Foo" yields "Foo".
         block = text[prefixLen..^0];
         cat = SERVICE;
      }
      if (IsConfigure(cat)) {
         newField = block;
         var text = cat;
         var prefixLen = CONFIGURE_COLON.Length;
         block = text[prefixLen..^0];
         cat = CONFIGURE;
      }
      // Applies only to System Parameters, _APP_VARS and _SYS_VARS categories, and only when
      // nothing was left for the field.
      if (IsBlockLess(cat) && string.IsNullOrEmpty(newField)) {
         newField = block;
         block = null;
      }

      return (cat, block, newField);
   }

   /// <summary>
   /// Drops the current value so that ValueString shows the error. The event is raised after the
   /// lock is released, and it is raised every time, even if the error text is unchanged.
   /// </summary>
   public virtual void SetError(string error) {
      lock (this) {
         Error = error;
         _value = null;
      }
      ValueChanged?.Invoke();
   }

   /// <summary>
   /// A value equal to the stored one returns early, so listeners hear only of real changes. Error
   /// is still cleared first, so after a builder exception the error is gone but no event fires.
   /// </summary>
   public virtual void ParseValue(Stream stream) {
      lock (this) {
         Error = null;
         Value newValue = _valueBuilder.CreateValue(stream);
         if (newValue.HasSameValueAs(_value))
            return;
         _value = newValue;
      }
      ValueChanged?.Invoke();
   }


   public event Action? ValueChanged;


   /// <summary>
   /// With no value read yet there is nothing to validate against: the result is an empty string
   /// and replace stays false.
   /// </summary>
   public string Validate(string? text, out bool replace) {
      replace = false;
      return _value?.Validate(text, out replace) ?? string.Empty;
   }

   /// <summary>
   /// Trial-parses with the builder. Null, or any exception from parsing, counts as invalid.
   /// </summary>
   public bool IsValid(string? value) {
      if (value == null)
         return false;
      try {
         _valueBuilder.CreateValue(value);
         return true;
      } catch {
      }
      return false;
   }

   public virtual bool IsSuspended => _session.IsSuspended;


   /// <summary>
   /// Float arrays are handed to an ArrayWriteHandler built from the session and handle. Every
   /// other value goes as one WriteValue request, which completes in WriteValueFinished.
   /// </summary>
   private void WriteValue(Value value) {
      if (value is SlFloat32Array floatArray)
         _ = new ArrayWriteHandler(_session, Handle, floatArray);
      else
         _session.Send(new WriteValue(Handle, value, WriteValueFinished));
   }

   /// <summary>
   /// Success needs no action, because the new value only shows up on a later read. A failure is
   /// traced and reported with the change-limit hint.
   /// </summary>
   private void WriteValueFinished(Request request) {
      if (request.HasFailed) {
         Trace.WriteLine("WriteValueFinished failed: " + request.Result, $"{this}");
         var text = new StringBuilder();
         text.AppendLine("Most controls enforce a 10% maximum change limitation for analog values when running (i.e. not IO-locked).");
         text.AppendLine("Some controls have a permission on the _SYS_INFO-block ('_MASTER._SYS_INFO.A_STEP_PER') affecting this limit.");
         text.AppendLine("Please refer to the control-specific documentation for more information.");
         ViewModels.MainWindowViewModel.ReportMessage("Write failed: " + request.Result, "\n" + text, Message.Category.Error, $"{this}");
      }
   }

   /// <summary>
   /// Ignored until a first value has been read. Parsing and the range and monotonicity checks run
   /// before anything is sent, so any exception they throw stops the write. _value is not updated
   /// here.
   /// </summary>
   public virtual void WriteValue(string value) {
      if (_value == null)
         return;
      Value newValue = _valueBuilder.CreateValue(value);
      newValue.CheckValueRange(Minimum, Maximum);
      newValue.CheckMonotone();
      Trace.WriteLine($"WriteValue: '{newValue}'");
      WriteValue(newValue);
   }


   public bool CanSpin => _value?.CanSpin ?? false;

   public bool CanSpinFast => _value?.CanSpinFast ?? false;

   /// <summary>
   /// SpinValue returns null when no step is possible. The spun value is sent directly, without the
   /// checks done by the string overload; the spin step itself gets Minimum and Maximum.
   /// </summary>
   public void SpinValue(bool up, bool fast) {
      if (_value == null)
         return;
      Value? value = _value.SpinValue(up, fast, Minimum, Maximum);
      if (value == null)
         return;
      WriteValue(value);
   }

   /// <summary>
   /// Joins the raw segments without escaping, unlike EscapedName.
   /// </summary>
   public string FullName => string.Join(SEPARATOR, NameSegments);
   public override string ToString() => "PanelParameter " + FullName;

   /// <summary>
   /// Placeholder for an unknown name: a one-byte builder, handle 0, and already in the error state
   /// once construction is done.
   /// </summary>
   public class TagNotFound : PanelParameter {
      public TagNotFound(Session session, string name)
         : base(session, EscapedNameToArray(name), SlUInt8.Builder.SINGLETON) {
         SetError("Tag not found");

      }
   }

   public class Suspended : PanelParameter {
      public Suspended(Session session, string name)
         : base(session, EscapedNameToArray(name), SlUInt8.Builder.SINGLETON) {
      }

      /// <summary>
      /// Reports suspended regardless of the session's state.
      /// </summary>
      public override bool IsSuspended => true;
   }

   /// <summary>
   /// The connection's access level
   /// </summary>
   public class AccessLevel : PanelParameter {
      public AccessLevel(Session session) : base(session, new[] { CURRENT_ACCESS_LEVEL }, SlUInt8.Builder.SINGLETON) {
      }

      /// <summary>
      /// Sets the value directly without the lock or the change comparison, and always raises
      /// ValueChanged.
      /// </summary>
      public void Reset() {
         _value = new SlUInt8(0);
         ValueChanged?.Invoke();
      }

      public void Set(byte level) {
         _value = new SlUInt8(level);
         ValueChanged?.Invoke();
      }

      /// <summary>
      /// Reads 0 when no byte value is held.
      /// </summary>
      public byte Level => (_value as SlUInt8)?.IntValue ?? 0x00;
   }

   /// <summary>
   /// Reads boolean system parameter IO-locked (auto-updations every 2 seconds)
   /// </summary>
   public class IOLock : PanelParameter {
      private const uint INTERVAL = 2000;

      private readonly OneShotTimer _updateTimer;
      private string? _lastResult;

      public IOLock(Session session) : base(session, new[] { IO_LOCKED }, SlBoolean8.Builder.SINGLETON) {
         // The timer drives polling: RequestValue and Resume fire it at once, Suspend stops it,
         // and each Update re-arms it for INTERVAL milliseconds.
         _updateTimer = new OneShotTimer(Update);
      }

      public void Dispose() => _updateTimer.Dispose();

      public void RequestValue() => _updateTimer.Fire();
      public void Suspend() => _updateTimer.Stop();
      public void Resume() => RequestValue();

      /// <summary>
      /// Exceptions from sending are swallowed so that the timer is still re-armed and polling
      /// continues.
      /// </summary>
      private void Update() {
         try {
            _session.Send(new GetRunStatus(ValueReceived));
         } catch {
         }
         _updateTimer.Fire(INTERVAL);
      }

      /// <summary>
      /// A failure marks the parameter in error and tells the session that IO is not locked. It is
      /// traced only when its result text differs from the last one, so repeated identical failures
      /// log once. A successful result is recorded as well, so that a later failure is logged
      /// again.
      /// </summary>
      private void ValueReceived(Request request) {
         if (request.HasFailed) {
            SetError(request.Result);
            _session.UpdateIOLock(false);
            if (request.Result != _lastResult) {
               Trace.WriteLine("GetRunStatus failed (" + request.Result + ")", $"{_session}");
               _lastResult = request.Result;
            }
            return;
         }
         try {
            ParseValue(request.ReplyStream);
            // Anything that is not a boolean value is passed to the session as false.
            _session.UpdateIOLock(((Value as SlBoolean8)?.BoolValue) ?? false);
            if (request.Result != _lastResult) {
               _lastResult = request.Result;
            }
         } catch (Exception ex) {
            Trace.WriteLine("GetRunStatus exception:\n" + ex.Message, $"{_session}");
         }
      }

      /// <summary>
      /// Read-only: writes are ignored.
      /// </summary>
      public override void WriteValue(string value) {
      }
   }

   /// <summary>
   /// Reads tunable identifier string via a system id request.
   /// Update must be triggered manually (see subclasses for timed auto-updates).
   /// </summary>
   public class SystemID : PanelParameter {
      public const string SYSTEM_PARAMETERS = "System Parameters";

      private readonly byte _requestId;

      /// <summary>
      /// Lives under "System Parameters" with handle 0. It is fetched by request id through
      /// GetSystemIdString rather than by handle.
      /// </summary>
      public SystemID(Session session, string name, byte requestId, bool isTunable = false)
         : base(session, new[] { SYSTEM_PARAMETERS, name }, 0, SlString.Builder.SINGLETON, isTunable, false, null, null, null, null, null) {
         _requestId = requestId;
      }

      public virtual void RequestValue() {
         _session.Send(new GetSystemIdString(_requestId, ValueReceived));
      }

      /// <summary>
      /// A failed request sets the error. A parse exception is only traced, with the request id in
      /// hex, and it leaves the previous value and Error in place.
      /// </summary>
      private void ValueReceived(Request request) {
         if (request.HasFailed) {
            SetError(request.Result);
            return;
         }
         try {
            ParseValue(request.ReplyStream);
         } catch (Exception ex) {
            Trace.WriteLine($"GetSystemIdString 0x{_requestId:X} exception:\n{ex.Message}", $"{_session}");
         }
      }
   }

   /// <summary>
   /// Reads tunable identifier string via user-defined function.
   /// </summary>
   public class ApplicationID : SystemID {
      /// <summary>
      /// The request id 0 passed to the base is never sent, because RequestValue is overridden to
      /// call the delegate.
      /// </summary>
      private readonly Func<string?> _getValue;

      public ApplicationID(Session session, Func<string?> getValue)
         : base(session, "Application", 0) {
         _getValue = getValue;
      }

      /// <summary>
      /// A null result keeps the previous value, but Error is still cleared and listeners are still
      /// notified.
      /// </summary>
      public override void RequestValue() {
         string? value = _getValue();
         Error = null;
         if (value != null) {
            _value = _valueBuilder.CreateValue(value);
         }
         ValueChanged?.Invoke();
      }
   }

   /// <summary>
   /// System Parameters._Configuration: '...' (request 85), auto-updations every 10 seconds as long as the parameter is subscribed (app pages).
   /// </summary>
   public class ConfigID : SystemID {
      private const uint INTERVAL = 10000;

      private readonly OneShotTimer _updateTimer;
      /// <summary>
      /// Counts Subscribe calls without matching Unsubscribe calls. Polling runs while it is above
      /// zero, and Resume restarts the timer only then.
      /// </summary>
      private int _subscriptionCount = 0;

      public ConfigID(Session session) : base(session, "Configuration", 85, true) {
         _updateTimer = new OneShotTimer(Update);
      }

      public void Dispose() => _updateTimer.Dispose();

      /// <summary>
      /// Send exceptions are swallowed so that the timer is always re-armed for INTERVAL
      /// milliseconds.
      /// </summary>
      private void Update() {
         try {
            RequestValue();
         } catch {
         }

         _updateTimer.Fire(INTERVAL);
      }

      public void Subscribe() {
         _subscriptionCount++;
         _updateTimer.Fire();
      }

      public void Unsubscribe() {
         if (--_subscriptionCount == 0) {
            _updateTimer.Stop();
         }
      }

      public void Suspend() => _updateTimer.Stop();
      public void Resume() {
         if (_subscriptionCount > 0) {
            _updateTimer.Fire();
         }
      }

      /// <summary>
      /// Null values are ignored. When the set request completes, whether it succeeded or failed,
      /// Update runs, which re-reads the id and re-arms the timer.
      /// </summary>
      public override void WriteValue(string value) {
         if (value == null)
            return;

         _session.Send(new SetConfigID(value, SetFinished));
         Trace.WriteLine("SetConfigID: '" + value + "'", $"{_session}");
      }

      private void SetFinished(Request request)
         => Update();
   }

   /// <summary>
   /// Reads the unit's control id (auto-updations every 10 seconds)
   /// </summary>
   public class ControlID : SystemID {
      private const uint INTERVAL = 10000;

      private readonly OneShotTimer _updateTimer;

      public ControlID(Session session) : base(session, "Control", 82) {
         _updateTimer = new OneShotTimer(Update);
      }

      public void Dispose() => _updateTimer.Dispose();

      /// <summary>
      /// Fires the timer instead of sending directly; the request itself is sent from Update.
      /// </summary>
      public override void RequestValue() => _updateTimer.Fire();

      public void Update() {
         try {
            base.RequestValue();
         } catch {
         }
         _updateTimer.Fire(INTERVAL);
      }

      public void Suspend() => _updateTimer.Stop();
      public void Resume() => _updateTimer.Start();

      /// <summary>
      /// The session is notified after every parse, even when the value did not change. It is not
      /// notified if parsing throws.
      /// </summary>
      public override void ParseValue(Stream stream) {
         base.ParseValue(stream);
         _session.UpdateControlID();
      }

      public override void WriteValue(string value) {
      }
   }

   /// <summary>
   /// String parameters take no range. Each one owns a Hash parameter that reads a 32-bit hash of
   /// the string at a related handle.
   /// </summary>
   public class String : PanelParameter {
      public PanelParameter HashParameter { get; }

      public String(Session session, string[] nameSegments, uint handle,
                    bool isTunable, bool isTunableListParameter, string? init, int? rd, int? wr)
         : base(session, nameSegments, handle, SlString.Builder.SINGLETON,
               isTunable, isTunableListParameter, init, null, null, rd, wr) {
         HashParameter = new Hash(session, this);
      }

      /// <summary>
      /// Every received string is offered to the session's cache.
      /// </summary>
      public override void ParseValue(Stream stream) {
         base.ParseValue(stream);
         _session.CacheStringValue(this);
      }

      /// <summary>
      /// The first string seen for a hash is kept; later strings with the same hash are ignored.
      /// </summary>
      public void CacheString(Dictionary<uint, string> stringsByHash) {
         if (_value is SlString stringValue) {
            uint hash = stringValue.HashValue;
            if (!stringsByHash.ContainsKey(hash))
               stringsByHash.Add(hash, stringValue.StringValue);
         }
      }

      private class Hash : PanelParameter {
         private const uint STRINGHASH_HANDLE_MASK = 0x04_00_00_00;

         private readonly String _stringParameter;

         /// <summary>
         /// Same name as the string, with the mask ORed into its handle: handle 0x00000123 becomes
         /// 0x04000123.
         /// </summary>
         public Hash(Session session, String stringParameter)
            : base(session, stringParameter.NameSegments, stringParameter.Handle.UIntValue | STRINGHASH_HANDLE_MASK,
                  SlUInt32.Builder.SINGLETON, false, false, null, null, null, stringParameter.ReadAccessLevel, stringParameter.WriteAccessLevel) {
            _stringParameter = stringParameter;
         }

         /// <summary>
         /// Forwards the error to the string parameter and clears only its own value. No event is
         /// raised on the hash parameter itself.
         /// </summary>
         public override void SetError(string error) {
            lock (this) {
               _stringParameter.SetError(error);
               _value = null;
            }
         }

         /// <summary>
         /// A changed hash is looked up in the session. Only a hit replaces the string's value,
         /// clears its error and raises its event; a miss leaves the string as it was. A null
         /// string from the lookup shows as "&lt;Unknown&gt;".
         /// </summary>
         public override void ParseValue(Stream stream) {
            Value newValue = _valueBuilder.CreateValue(stream);
            if (newValue.HasSameValueAs(_value))
               return;
            _value = newValue;
            uint? hash = (_value as SlUInt32)?.UIntValue;
            bool found = _session.GetStringValue(_stringParameter, hash, out string? valueString);
            if (found) {
               _stringParameter.Error = null;
               _stringParameter._value = new SlString(valueString??"<Unknown>");
               _stringParameter.ValueChanged?.Invoke();
            }
         }
      }
   }
}

/*
 * Models one tunable entry from a tunable list, and the Create factory picks one private subclass
 * for each TunableType. Each subclass passes its raw text through the shared _formatter. It keeps
 * the returned text in the public string properties and the parsed value in private typed fields,
 * and a null typed field is treated as text that did not parse. Problems that cannot change after
 * construction (names, mode, initial value, range) are written once into the base warning and
 * error lists. Problems with the current value are rebuilt on every read of Errors, because
 * SetCurrentValue can replace that value at any time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WinPanel
{
  /// <summary>
  /// The constructor is private, so only the nested private subclasses can derive from this class,
  /// and outside callers get instances only through Create.
  /// </summary>
  public abstract class Tunable
  {
    /// <summary>
    /// Warnings settled at construction; subclass constructors append to it directly, and the
    /// Warnings property copies it on each read.
    /// </summary>
    private readonly List<string> _baseWarnings;
    /// <summary>
    /// Errors settled at construction: the caller's error, the mode error, missing names and the
    /// Unsupported type error; subclass Errors overrides copy it and append current-value checks.
    /// </summary>
    private readonly List<string> _baseErrors;

    #region Factory
    /// <summary>
    /// The raw text is passed through unparsed and each subclass takes only what it uses: Boolean,
    /// String and ByteArray get no low or high value, only AnalogArray gets the array sizes, and
    /// only Unsupported keeps typeToken. An enum value not listed here, such as an integer cast to
    /// TunableType, throws.
    /// </summary>
    public static Tunable Create(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, TunableType type, string? typeToken, string? currentValue, string? initialValue, string? currentArraySize, string? initialArraySize, string? lowValue, string? highValue)
    {
      // The switch arms pass the same leading seven arguments to every subclass, so the base
      // constructor always runs before any type-specific parsing.
      return type switch
      {
        TunableType.Analog => new Analog(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue, lowValue, highValue),
        TunableType.Integer => new Integer(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue, lowValue, highValue),
        TunableType.Boolean => new Boolean(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue),
        TunableType.Timer => new Timer(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue, lowValue, highValue),
        TunableType.String => new String(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue),
        TunableType.ByteArray => new ByteArray(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue),
        TunableType.AnalogArray => new AnalogArray(lineNumber, error, mode, modeToken, category, blockName, fieldName, currentValue, initialValue, currentArraySize, initialArraySize, lowValue, highValue),
        TunableType.Unsupported => new Unsupported(lineNumber, error, mode, modeToken, category, blockName, fieldName, typeToken, currentValue, initialValue, lowValue, highValue),
        _ => throw new Exception($"Tunable type '{type}' cannot be represented"),
      };
    }
    #endregion

    #region Construction

    /// <summary>
    /// Set only through MarkDuplicate by code that sees the whole list; it adds a warning, never an
    /// error.
    /// </summary>
    private bool _isDuplicate = false;

    /// <summary>
    /// Stores the identity fields and turns the caller's error, the mode and any missing names into
    /// base errors; the subclass constructor body runs after this and adds its own entries.
    /// </summary>
    private Tunable(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName)
    {
      _lineNumber = lineNumber;

      Mode = mode;
      ModeToken = modeToken;

      Category = category;
      BlockName = blockName;
      FieldName = fieldName;

      _baseWarnings = [];

      _baseErrors = [];

      // A null or empty error string adds nothing.
      if (!string.IsNullOrEmpty(error))
      {
        _baseErrors.Add(error);
      }

      // Every mode other than None is reported, so None is the only mode that passes; for
      // Unsupported the raw token is quoted because the enum value alone does not show what was
      // read.
      if (mode != TunableMode.None)
      {
        if (mode == TunableMode.Unsupported)
        {
          _baseErrors.Add("Tunable mode token '" + modeToken + "' is not supported");
        }
        else
        {
          _baseErrors.Add($"Tunable mode '{mode}' is not supported");
        }
      }

      // Only null counts as undefined; an empty Category or BlockName passes this check but is
      // still skipped when EscapedName is built.
      if (Category == null)
      {
        _baseErrors.Add("Category is undefined");
      }

      if (BlockName == null)
      {
        _baseErrors.Add("Block Name is undefined");
      }
    }
    #endregion

    #region EscapedName

    /// <summary>
    /// Joins Category, BlockName and FieldName with '.', skipping null or empty parts. Dots inside
    /// Category and BlockName are doubled so they cannot be mistaken for separators, but FieldName
    /// is left as it is. Example: Category 'A.B', BlockName 'C', FieldName 'D' gives segments
    /// 'A..B', 'C', 'D' and the name 'A..B.C.D'.
    /// </summary>
    public string EscapedName
    {
      get
      {
        var segments = new List<string>(3);

        // The order of these calls sets the order of the segments in the result.
        AddSegment(Category);
        AddSegment(BlockName);
        AddSegment(FieldName, escape: false);

        var segs = segments.ToArray();

        // With two or more segments, when PanelParameter.IsServiceOrConfigureTunable accepts the
        // first segment, that segment becomes a prefix followed by ': ', so segments 'X', 'C', 'D'
        // give 'X: C.D'. The first segment is whatever came first after skipping empty parts, so
        // when Category is empty it is the already escaped BlockName.
        if (segs.Length > 1 && PanelParameter.IsServiceOrConfigureTunable(segs[0]))
          return $"{segs[0]}: {string.Join(SEPARATOR, segs[1..])}";
        else
          return string.Join(SEPARATOR, segs);

        // Local function that appends to the captured segments list; escape defaults to true, so
        // only the FieldName call opts out.
        void AddSegment(string? segment, bool escape = true)
        {
          if (!string.IsNullOrEmpty(segment))
          {
            if (escape)
            {
              segment = segment.Replace(SEPARATOR, ESCAPED_SEPARATOR);
            }

            segments.Add(segment);
          }
        }
      }
    }
    #endregion

    /// <summary>
    /// This is set ONLY when loading a file from disk.
    /// </summary>
    private int? _lineNumber;
    /// <summary>
    /// This is set ONLY when loading a file from disk.
    /// </summary>
    public int? LineNumber => _lineNumber;

    /// <summary>
    /// This is set ONLY when loading a file from disk.
    /// </summary>
    public void SetLineNumber(int lineNumber) => _lineNumber = lineNumber;

    public TunableMode Mode { get; }
    public string ModeToken { get; private set; }
    public string? TypeToken { get; private set; }
    public string? Category { get; }
    public string? BlockName { get; }
    public string? FieldName { get; }
    /// <summary>
    /// Text returned by the formatter, not necessarily the raw input; subclasses keep a typed copy
    /// beside it and SetCurrentValue replaces both together.
    /// </summary>
    public string? CurrentValue { get; private set; }
    public string? InitialValue { get; private set; }
    /// <summary>
    /// See also <see cref="Create"/>
    /// </summary>
    public string? CurrentArraySize { get; private set; }
    /// <summary>
    /// See also <see cref="Create"/>
    /// </summary>
    public string? InitialArraySize { get; private set; }
    /// <summary>
    /// Range bounds as text; ByteArray fills these with fixed byte limits instead of input.
    /// </summary>
    public string? LowValue { get; private set; }
    public string? HighValue { get; private set; }

    /// <summary>
    /// Built fresh on every read, so the returned collection is a snapshot that a later
    /// MarkDuplicate call does not change.
    /// </summary>
    public ReadOnlyCollection<string> Warnings
    {
      get
      {
        // Copying keeps _baseWarnings free of the duplicate entry, so unmarking removes it again.
        var warnings = new List<string>(_baseWarnings);

        if (_isDuplicate)
        {
          warnings.Add("A tunable with this tag name appears more than once in this tunable list");
        }

        return warnings.AsReadOnly();
      }
    }
    /// <summary>
    /// Virtual so each typed subclass can add checks on the current value, which can change after
    /// construction.
    /// </summary>
    public virtual ReadOnlyCollection<string> Errors => _baseErrors.AsReadOnly();

    /// <summary>
    /// Returns the value just stored; passing false clears an earlier mark.
    /// </summary>
    public bool MarkDuplicate(bool duplicate) => _isDuplicate = duplicate;

    /// <summary>
    /// Subclasses rebuild from the stored text with a default line number and no caller error, so
    /// neither of those nor the duplicate mark reaches the copy.
    /// </summary>
    public abstract Tunable Clone();
    public abstract bool Modified { get; }
    public abstract TunableType Type { get; }
    /// <summary>
    /// Uses the raw names joined by '.', unlike EscapedName, so null parts show as empty and dots
    /// are not doubled.
    /// </summary>
    public override string ToString() => $"{nameof(Tunable)} '{Category}.{BlockName}.{FieldName}'";
    public abstract void SetCurrentValue(string newValue);

    private const string SEPARATOR = ".";
    /// <summary>
    /// Doubling the dot is how EscapedName marks a dot that belongs to a name rather than a
    /// separator.
    /// </summary>
    private const string ESCAPED_SEPARATOR = "..";

    /// <summary>
    /// One formatter shared by every tunable; each Parse overload returns the text to store and
    /// hands back the parsed value through an out parameter, whose type picks the overload.
    /// </summary>
    protected static readonly IFormatter _formatter = new TC2_0_File.Formatter();

    /// <summary>
    /// Keeps all text as given without parsing and always carries an error naming the type token.
    /// </summary>
    private class Unsupported : Tunable
    {
      public override TunableType Type => TunableType.Unsupported;

      public Unsupported(int? lineNumer, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? typeToken, string? currentValue, string? initialValue, string? lowValue, string? highValue) : base(lineNumer, error, mode, modeToken, category, blockName, fieldName)
      {
        TypeToken = typeToken;
        CurrentValue = currentValue;
        InitialValue = initialValue;
        LowValue = lowValue;
        HighValue = highValue;

        _baseErrors.Add("Tunable type token '" + TypeToken + "' is not supported");
      }

      public override Tunable Clone() => new Unsupported(default, default, Mode, ModeToken, Category, BlockName, FieldName, TypeToken, CurrentValue, InitialValue, LowValue, HighValue);

      /// <summary>
      /// Compares raw text, so any textual difference counts as a change, and null on either side
      /// counts as unchanged.
      /// </summary>
      public override bool Modified => (CurrentValue != null) && (InitialValue != null) && (CurrentValue != InitialValue);

      /// <summary>
      /// Stores the text unchecked; there is no typed value to refresh.
      /// </summary>
      public override void SetCurrentValue(string newValue) => CurrentValue = newValue;
    }

    /// <summary>
    /// Single float value with an optional inclusive range.
    /// </summary>
    private class Analog : Tunable
    {
      public override TunableType Type => TunableType.Analog;

      public Analog(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue, string? lowValue, string? highValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        // Each Parse stores the text and fills the float? field, and the checks below rely on
        // these fields being set first.
        CurrentValue = _formatter.Parse(currentValue, out _currentValue);
        InitialValue = _formatter.Parse(initialValue, out _initialValue);
        LowValue = _formatter.Parse(lowValue, out _lowValue);
        HighValue = _formatter.Parse(highValue, out _highValue);

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid analog");
        }

        // The range is usable only when both bounds parsed and low is not above high; otherwise
        // the current value is never range-checked and only warnings are raised.
        _hasValidRange = true;
        if (_lowValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Low range value is not a valid analog");
        }

        if (_highValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("High range value is not a valid analog");
        }

        if (_hasValidRange && _lowValue > _highValue)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Range is invalid (low > high)");
        }
      }

      public override Tunable Clone() => new Analog(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue, LowValue, HighValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid analog");
          }

          // A lifted comparison with a null current value is false, so an unparsable value gets
          // only the 'not a valid' error, not also 'out of range'. Example: low 0, high 10,
          // current 12 gives 'Current value is out of range'; current 10 passes because the bounds
          // are inclusive.
          if (_hasValidRange && ((_currentValue < _lowValue) || (_currentValue > _highValue)))
          {
            errors.Add("Current value is out of range");
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Exact float equality; a null on either side counts as not modified.
      /// </summary>
      public override bool Modified => (_currentValue != null) && (_initialValue != null) && (_currentValue != _initialValue);

      /// <summary>
      /// Bad text does not throw; it shows up later as an entry in Errors and leaves Modified
      /// false.
      /// </summary>
      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue);

      private float? _currentValue;
      private readonly float? _initialValue;
      private readonly float? _lowValue;
      private readonly float? _highValue;
      private readonly bool _hasValidRange;
    }

    /// <summary>
    /// Same flow as Analog with int? values: warnings for the initial value and the range at
    /// construction, and errors for the current value on each read.
    /// </summary>
    private class Integer : Tunable
    {
      public override TunableType Type => TunableType.Integer;

      public Integer(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue, string? lowValue, string? highValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        CurrentValue = _formatter.Parse(currentValue, out _currentValue);
        InitialValue = _formatter.Parse(initialValue, out _initialValue);
        LowValue = _formatter.Parse(lowValue, out _lowValue);
        HighValue = _formatter.Parse(highValue, out _highValue);

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid integer");
        }

        _hasValidRange = true;
        if (_lowValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Low range value is not a valid integer");
        }

        if (_highValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("High range value is not a valid integer");
        }

        // Example: low 5, high 1 adds this warning and turns off the current-value range check.
        if (_hasValidRange && _lowValue > _highValue)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Range is invalid (low > high)");
        }
      }

      public override Tunable Clone() => new Integer(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue, LowValue, HighValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid integer");
          }

          // A null current value makes both comparisons false, so only the parse error is
          // reported.
          if (_hasValidRange && ((_currentValue < _lowValue) || (_currentValue > _highValue)))
          {
            errors.Add("Current value is out of range");
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Null on either side counts as unchanged; otherwise plain integer inequality.
      /// </summary>
      public override bool Modified => (_currentValue != null) && (_initialValue != null) && (_currentValue != _initialValue);

      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue);

      private int? _currentValue;
      private readonly int? _initialValue;
      private readonly int? _lowValue;
      private readonly int? _highValue;
      private readonly bool _hasValidRange;
    }

    /// <summary>
    /// No range; only whether the current and initial text parse as booleans is checked.
    /// </summary>
    private class Boolean : Tunable
    {
      public override TunableType Type => TunableType.Boolean;

      public Boolean(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        CurrentValue = _formatter.Parse(currentValue, out _currentValue);
        InitialValue = _formatter.Parse(initialValue, out _initialValue);

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid boolean");
        }
      }

      public override Tunable Clone() => new Boolean(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid boolean");
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// A current value that does not parse makes this false even when its text differs from the
      /// initial text.
      /// </summary>
      public override bool Modified => (_currentValue != null) && (_initialValue != null) && (_currentValue != _initialValue);

      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue);

      private bool? _currentValue;
      private readonly bool? _initialValue;
    }

    /// <summary>
    /// Same flow as Analog with Seconds? values, compared through the Seconds type's &lt; and &gt;
    /// operators.
    /// </summary>
    private class Timer : Tunable
    {
      public override TunableType Type => TunableType.Timer;

      public Timer(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue, string? lowValue, string? highValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        CurrentValue = _formatter.Parse(currentValue, out _currentValue);
        InitialValue = _formatter.Parse(initialValue, out _initialValue);
        LowValue = _formatter.Parse(lowValue, out _lowValue);
        HighValue = _formatter.Parse(highValue, out _highValue);

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid timer");
        }

        _hasValidRange = true;
        if (_lowValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Low range value is not a valid timer");
        }

        if (_highValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("High range value is not a valid timer");
        }

        // Example: a low bound above the high bound adds this warning and disables range checks on
        // the current value.
        if (_hasValidRange && (_lowValue > _highValue))
        {
          _hasValidRange = false;
          _baseWarnings.Add("Range is invalid (low > high)");
        }
      }

      public override Tunable Clone() => new Timer(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue, LowValue, HighValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid timer");
          }

          // Skipped when the range was rejected at construction, so a bad range never yields an
          // error here.
          if (_hasValidRange && ((_currentValue < _lowValue) || (_currentValue > _highValue)))
          {
            errors.Add("Current value is out of range");
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Null on either side counts as unchanged.
      /// </summary>
      public override bool Modified => (_currentValue != null) && (_initialValue != null) && (_currentValue != _initialValue);

      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue);

      private Seconds? _currentValue;
      private readonly Seconds? _initialValue;
      private readonly Seconds? _lowValue;
      private readonly Seconds? _highValue;
      private readonly bool _hasValidRange;
    }

    /// <summary>
    /// No range and no initial-value warning; the only check is on the current text.
    /// </summary>
    private class String : Tunable
    {
      public override TunableType Type => TunableType.String;

      public String(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        CurrentValue = _formatter.Parse(currentValue, out _currentValue);
        InitialValue = _formatter.Parse(initialValue, out _initialValue);
      }

      public override Tunable Clone() => new String(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          // Checks the stored text CurrentValue through TC2_0_File.HasErrorEsc, not _currentValue,
          // so a null parsed value is not reported on its own by this override.
          if (TC2_0_File.HasErrorEsc(CurrentValue))
          {
            errors.Add("Current value is not a valid string");
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Null on either side counts as unchanged; otherwise ordinal string inequality.
      /// </summary>
      public override bool Modified => (_currentValue != null) && (_initialValue != null) && (_currentValue != _initialValue);

      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue);

      private string? _currentValue;
      private readonly string? _initialValue;
    }

    /// <summary>
    /// Byte sequence whose length must match the initial value; this Parse overload also returns an
    /// error message.
    /// </summary>
    private class ByteArray : Tunable
    {
      public override TunableType Type => TunableType.ByteArray;

      public ByteArray(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        // The current value's message is kept in a field so Errors can report it, and
        // SetCurrentValue replaces it; the initial value's message is turned into a warning once
        // below.
        CurrentValue = _formatter.Parse(currentValue, out _currentValue, out _currentValueError);
        InitialValue = _formatter.Parse(initialValue, out _initialValue, out string? initialValueError);

        // Bounds are always the text '0' and '255' from the byte limits; no check in this class
        // reads them.
        LowValue = byte.MinValue.ToString();
        HighValue = byte.MaxValue.ToString();

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid byte array");
        }

        if (initialValueError != null)
        {
          _baseWarnings.Add(initialValueError);
        }
      }

      public override Tunable Clone() => new ByteArray(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid byte array");
          }

          if (_currentValueError != null)
          {
            errors.Add(_currentValueError);
          }

          // The length check runs only when both arrays parsed; a 3-byte current value against a
          // 4-byte initial value adds the mismatch error.
          if ((_currentValue != null) && (_initialValue != null))
          {
            if (_currentValue.Length != _initialValue.Length)
            {
              errors.Add($"Current array has different number of elements ({_currentValue.Length}) than initial array ({_initialValue.Length})");
            }
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Null on either side counts as unchanged; otherwise a length difference, or the first byte
      /// that differs, returns true.
      /// </summary>
      public override bool Modified
      {
        get
        {
          if ((_currentValue == null) || (_initialValue == null))
          {
            return false;
          }
          else if (_currentValue.Length != _initialValue.Length)
          {
            return true;
          }
          else
          {
            for (int i = 0; i < _currentValue.Length; ++i)
            {
              if (_currentValue[i] != _initialValue[i])
              {
                return true;
              }
            }

            return false;
          }
        }
      }

      /// <summary>
      /// Replaces the text, the parsed array and the parse message together, so Errors always
      /// reflects the latest input.
      /// </summary>
      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue, out _currentValueError);

      private byte[]? _currentValue;
      private string? _currentValueError;
      private readonly byte[]? _initialValue;
    }

    /// <summary>
    /// Float array checked against a declared element count and a per-element range; initial-array
    /// problems are warnings and current-array problems are errors.
    /// </summary>
    private class AnalogArray : Tunable
    {
      public override TunableType Type => TunableType.AnalogArray;

      public AnalogArray(int? lineNumber, string? error, TunableMode mode, string modeToken, string? category, string? blockName, string? fieldName, string? currentValue, string? initialValue, string? currentArraySize, string? initialArraySize, string? lowValue, string? highValue) : base(lineNumber, error, mode, modeToken, category, blockName, fieldName)
      {
        CurrentValue = _formatter.Parse(currentValue, out _currentValue, out _currentValueError);
        InitialValue = _formatter.Parse(initialValue, out _initialValue, out string? initialValueError);
        // The sizes are parsed to int? and only checked when present; a missing or unparsable size
        // silently skips the length check.
        CurrentArraySize = _formatter.Parse(currentArraySize, out _currentArraySize);
        InitialArraySize = _formatter.Parse(initialArraySize, out _initialArraySize);
        LowValue = _formatter.Parse(lowValue, out _lowValue);
        HighValue = _formatter.Parse(highValue, out _highValue);

        if (_initialValue == null)
        {
          _baseWarnings.Add("Initial value is not a valid analog array");
        }

        if (initialValueError != null)
        {
          _baseWarnings.Add(initialValueError);
        }

        _hasValidRange = true;
        if (_lowValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Low range value is not a valid integer");
        }

        if (_highValue == null)
        {
          _hasValidRange = false;
          _baseWarnings.Add("High range value is not a valid integer");
        }

        if (_hasValidRange && _lowValue > _highValue)
        {
          _hasValidRange = false;
          _baseWarnings.Add("Range is invalid (low > high)");
        }

        // These checks run once because _initialValue is readonly; the same checks on the current
        // array are repeated in Errors.
        if (_initialValue != null)
        {
          if (_initialArraySize.HasValue)
          {
            if (_initialValue.Length != _initialArraySize)
            {
              _baseWarnings.Add($"Initial array has unexpected number of elements ({_initialValue.Length}, expected {_initialArraySize})");
            }
          }

          if (_hasValidRange)
          {
            // Each out-of-range element adds its own warning; with low 0 and high 10, the initial
            // array [5, 12] warns once, for '12' at index 1.
            for (int i = 0; i < _initialValue.Length; ++i)
            {
              if ((_initialValue[i] < _lowValue) || (_initialValue[i] > _highValue))
              {
                _baseWarnings.Add($"Initial array element '{_initialValue[i]}' at index {i} is out of range");
              }
            }
          }
        }
      }

      public override Tunable Clone() => new AnalogArray(default, default, Mode, ModeToken, Category, BlockName, FieldName, CurrentValue, InitialValue, CurrentArraySize, InitialArraySize, LowValue, HighValue);

      public override ReadOnlyCollection<string> Errors
      {
        get
        {
          var errors = new List<string>(_baseErrors);

          if (_currentValue == null)
          {
            errors.Add("Current value is not a valid analog array");
          }

          if (_currentValueError != null)
          {
            errors.Add(_currentValueError);
          }

          if (_currentValue != null)
          {
            // Compares with the current size given at construction; SetCurrentValue does not
            // change that size.
            if (_currentArraySize.HasValue)
            {
              if (_currentValue.Length != _currentArraySize)
              {
                errors.Add($"Current array has unexpected number of elements ({_currentValue.Length}, expected {_currentArraySize})");
              }
            }

            if (_hasValidRange)
            {
              // Like the initial check, one error per offending element, so a long array can add
              // many entries.
              for (int i = 0; i < _currentValue.Length; ++i)
              {
                if ((_currentValue[i] < _lowValue) || (_currentValue[i] > _highValue))
                {
                  errors.Add($"Current array element '{_currentValue[i]}' at index {i} is out of range");
                }
              }
            }
          }

          return errors.AsReadOnly();
        }
      }

      /// <summary>
      /// Null on either side counts as unchanged; otherwise a length difference, or the first
      /// element with exact float inequality, returns true.
      /// </summary>
      public override bool Modified
      {
        get
        {
          if ((_currentValue == null) || (_initialValue == null))
          {
            return false;
          }
          else if (_currentValue.Length != _initialValue.Length)
          {
            return true;
          }
          else
          {
            for (int i = 0; i < _currentValue.Length; ++i)
            {
              if (_currentValue[i] != _initialValue[i])
              {
                return true;
              }
            }

            return false;
          }
        }
      }

      /// <summary>
      /// Replaces the text, the parsed array and the parse message; the sizes and range stay as
      /// constructed.
      /// </summary>
      public override void SetCurrentValue(string newValue) => CurrentValue = _formatter.Parse(newValue, out _currentValue, out _currentValueError);

      private float[]? _currentValue;
      private string? _currentValueError;
      private readonly float[]? _initialValue;
      private readonly int? _currentArraySize;
      private readonly int? _initialArraySize;
      private readonly float? _lowValue;
      private readonly float? _highValue;
      private readonly bool _hasValidRange;
    }
  }
}

/*
 * Reads and writes tab-separated tunable configuration files and comparison files that hold two
 * tunable lists, and normalises the value strings of tunables. A list starts with the file header,
 * an application name line, a date line and a column header. Each tunable then takes one row of
 * nine columns, with "(null)" standing for a null column. Analog arrays put their sizes in the
 * value columns, and their elements follow on "[c]" and "[i]" lines of at most 50 elements each. A
 * comparison file holds a header, a name and an extended name, then two complete lists back to
 * back. Parsing a list stops at the next file header, so the second list starts where the first
 * ended. Formatter turns each value string into a typed value and returns the canonical text when
 * parsing succeeds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace WinPanel
{
  public static class TC2_0_File
  {
    public const String EXT = ".tc";
    public const String EXT_COMP = ".tc_comp";

    private const String HEADER = "Control Assistant Tunable Configuration File Version 2.0";
    private const String COMPARISON_HEADER = "Control Assistant Tunable Configuration Comparison File Version 2.0";

    /// <summary>
    /// Creates the folder on demand, so callers can write into the returned path directly.
    /// </summary>
    public static String CacheDirectory
    {
      get
      {
        String cacheDirectory = Path.Combine(Platform.WinPanelProgramDataDirectory, "tunableCache");
        if (!Directory.Exists(cacheDirectory))
          Directory.CreateDirectory(cacheDirectory);

        return cacheDirectory;
      }
    }

    /// <summary>
    /// A fixed culture with user overrides turned off, so numbers always use "." for decimals and
    /// "," for thousands whatever the machine settings.
    /// </summary>
    private static readonly CultureInfo CULTURE = new CultureInfo("en-US", false);

    /// <summary>
    /// The column header a parsed file must match exactly and that Write emits, built from the same
    /// nine-column FORMAT as each data row.
    /// </summary>
    private static readonly String DATA_HEADER = String.Format(FORMAT, "Mode", "Category", "Block Name", "Field Name", "Type", "Current", "Initial", "Low", "High");
    private static readonly char[] ARRAY_SEPARATORS = new char[] { ARRAY_DIVIDER, ' ' };
    private static readonly char[] ARRAY_ENDS = new char[] { '[', ']' };

    private const String FORMAT = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}";
    private const String NULL = "(null)";
    private const String FALSE = "FALSE";
    private const String TRUE = "TRUE";
    private const Char HHMMSS_SEPARATOR = ':';
    private const Char MS_SEPARATOR = '.';
    private const Char ARRAY_DIVIDER = ',';
    private const String ARRAY_CURRENT_PREFIX = "[c]";
    private const String ARRAY_INITIAL_PREFIX = "[i]";
    private const Int32 ARRAY_MAX_LINE_ELEMENTS = 50;
    private const String ARRAY_FORMAT = "{0}\t[{1}]";
    /// <summary>
    /// A leading escape character marks a value string as an error; HasErrorEsc tests the first
    /// character and Formatter's string Parse turns such values into a null value.
    /// </summary>
    private const String ERROR_ESC = "\x1B";

    public static Boolean HasErrorEsc(String? value) => value?.Length > 0 && value.Substring(0, 1) == ERROR_ESC;
    public static String? EscapeError(String value) => ERROR_ESC + value;

    /// <summary>
    /// An unknown letter, or a null token from a missing column, gives Unsupported; ParseTunable
    /// also keeps the original token so it can be written back.
    /// </summary>
    private static TunableMode ToTunableMode(String str)
    {
      switch (str)
      {
        case "D":
          return TunableMode.Debug;
        case "S":
          return TunableMode.Service;
        case "H":
          return TunableMode.Hot;
        case "C":
          return TunableMode.Configure;
        default:
          return TunableMode.Unsupported;
      }
    }

    /// <summary>
    /// For Unsupported, the token kept from parsing is written back unchanged, so unknown modes
    /// round-trip; a null token gives null, which String.Format writes as an empty column.
    /// </summary>
    private static String ToTunableModeString(this TunableMode mode, String? unsupportedToken)
    {
      switch (mode)
      {
        case TunableMode.Debug:
          return "D";
        case TunableMode.Service:
          return "S";
        case TunableMode.Hot:
          return "H";
        case TunableMode.Configure:
          return "C";
        case TunableMode.Unsupported:
          return unsupportedToken;
        default:
          throw new Exception($"Tunable mode '{mode}' not supported");
      }
    }

    private static TunableType ToTunableType(String str)
    {
      switch (str)
      {
        case "A":
          return TunableType.Analog;
        case "I":
          return TunableType.Integer;
        case "B":
          return TunableType.Boolean;
        case "T":
          return TunableType.Timer;
        case "C":
          return TunableType.String;
        case "[b]":
          return TunableType.ByteArray;
        case "[a]":
          return TunableType.AnalogArray;
        default:
          return TunableType.Unsupported;
      }
    }

    private static String ToTunableTypeString(this TunableType type, String? unsupportedToken)
    {
      switch (type)
      {
        case TunableType.Analog:
          return "A";
        case TunableType.Integer:
          return "I";
        case TunableType.Boolean:
          return "B";
        case TunableType.Timer:
          return "T";
        case TunableType.String:
          return "C";
        case TunableType.ByteArray:
          return "[b]";
        case TunableType.AnalogArray:
          return "[a]";
        case TunableType.Unsupported:
          return unsupportedToken;
        default:
          throw new Exception($"Tunable type '{type}' is not supported");
      }
    }

    /// <summary>
    /// Removes the prefix, surrounding whitespace and brackets, then appends the elements to the
    /// running comma-separated list. For example "[c]\t[1,2]" then "[c]\t[3]" give "1,2" and then
    /// "1,2,3". The first line is taken even when empty, and later empty lines add nothing.
    /// </summary>
    private static void ParseArrayElementLine(String line, String arrayValuePrefix, ref String? elements)
    {
      String element = line.Remove(0, arrayValuePrefix.Length).Trim().Trim(ARRAY_ENDS);

      if (elements == null)
        elements = element;
      else if (element.Length > 0)
      {
        elements += ",";
        elements += element;
      }
    }

    /// <summary>
    /// Reads the lines that follow an analog array row. It skips blank lines and returns on the
    /// first non-blank line with neither prefix, leaving that line in reader.Line for the caller.
    /// At end of file the loop exits with reader.Line null.
    /// </summary>
    private static void ParseArray(LineReader reader, out String? currentElements, out String? initialElements)
    {
      currentElements = null;
      initialElements = null;
      while (reader.ReadLine() != null)
      {
        switch (reader.Line)
        {
          default:
            if (reader.Line == null || !String.IsNullOrWhiteSpace(reader.Line))
              return;
            break;
          case String line when line.StartsWith(ARRAY_CURRENT_PREFIX):
            ParseArrayElementLine(line, ARRAY_CURRENT_PREFIX, ref currentElements);
            break;
          case String line when line.StartsWith(ARRAY_INITIAL_PREFIX):
            ParseArrayElementLine(line, ARRAY_INITIAL_PREFIX, ref initialElements);
            break;
        }
      }
    }

    /// <summary>
    /// Pads a short row with null columns, or drops extra columns, and records a warning either
    /// way. For analog arrays it reads ahead over the element lines, so the reader may sit past the
    /// row when this returns.
    /// </summary>
    private static Tunable? ParseTunable(LineReader reader)
    {
      if (reader.Line == null)
        return null;

      Int32 lineNumber = reader.LineNumber;
      String[] tokens = reader.Line.Split('\t');

      String? warning = null;

      if (tokens.Length < 9)
        warning = $"Insufficient number of tokens ({tokens.Length} < {9}); supplemented with (null)-tokens";

      if (tokens.Length > 9)
        warning = $"Too many tokens ({tokens.Length} ({tokens.Length} > {9}); superfluous tokens ignored";

      String?[] tokenArray = new String?[9];

      for (Int32 i = 0; i < tokens.Length && i < 9; i++)
      {
        tokenArray[i] = tokens[i];
        if (tokenArray[i] == NULL)
          tokenArray[i] = null; // translate NULL-tokens
      }

      String?
        modeToken = tokenArray[0],
        category = tokenArray[1],
        blockName = tokenArray[2],
        fieldName = tokenArray[3],
        typeToken = tokenArray[4];

      TunableMode mode = ToTunableMode(modeToken);
      TunableType type = ToTunableType(typeToken);

      String? currentValue;
      String? initialValue;
      String? currentArraySize;
      String? initialArraySize;

      // For analog arrays, columns 5 and 6 hold the sizes, and the values come from the element
      // lines that follow.
      switch (type)
      {
        case TunableType.AnalogArray:
          ParseArray(reader, out currentValue, out initialValue);
          currentArraySize = tokenArray[5];
          initialArraySize = tokenArray[6];
          break;
        default:
          currentValue = tokenArray[5];
          initialValue = tokenArray[6];
          currentArraySize = null;
          initialArraySize = null;
          break;
      }      

      String? lowValue = tokenArray[7], highValue = tokenArray[8];

      return Tunable.Create(
        lineNumber,
        warning,
        mode, modeToken,
        category,
        blockName,
        fieldName,
        type, typeToken,
        currentValue, initialValue,
        currentArraySize, initialArraySize,
        lowValue, highValue
      );
    }

    public static TunableList Parse(String fileName, Action<Double>? setProgress)
    {
      using (LineReader reader = new LineReader(fileName, setProgress))
      {
        return Parse(reader);
      }
    }

    /// <summary>
    /// readnextLine is false only for the second list of a comparison file, where the previous
    /// Parse already left the reader on its header line.
    /// </summary>
    private static TunableList Parse(LineReader reader, Boolean readnextLine = true)
    {
      if (readnextLine)
      {
        reader.ReadLine();
      }

      if (reader.Line != HEADER)
        throw new Exception($"Expected header not encountered in tunable file at line {reader.LineNumber}");

      if (reader.ReadLine() == null)
        throw new Exception($"Unexpected end of file at line {reader.LineNumber}");

      String? applicationName = reader.Line;

      if (reader.ReadLine() == null)
        throw new Exception($"Unexpected end of file at line {reader.LineNumber}");

      String? gapDate = reader.Line;

      // ReadLine returns the line it read, so the column header is compared without a separate
      // Line access.
      if (reader.ReadLine() != DATA_HEADER)
        throw new Exception($"Expected data header not encountered in file at line {reader.LineNumber}");

      TunableList tunableList = TunableList.CreateForFile(reader.FileName, applicationName, gapDate);

      reader.ReadLine();
      // Stops at end of file or at the next file header, which starts the second list in a
      // comparison file.
      while (reader.Line != null && reader.Line != HEADER)
      {
        Int32 lineNumber = reader.LineNumber;
        if (!String.IsNullOrWhiteSpace(reader.Line))
        {
          Tunable? tunable = ParseTunable(reader);

          if (tunable != null)
            tunableList.Add(tunable);
        }
        // After an analog array ParseTunable has already read past the row, and reader.Line holds
        // the line that ended the array. Reading again here would skip that line, so the reader
        // only advances when the line number did not change.
        if (reader.LineNumber == lineNumber)
        {
          reader.ReadLine();
        }

      }

      tunableList.CheckDuplicates();

      return tunableList;
    }

    /// <summary>
    /// Splits the comma-separated elements into lines of at most 50 by counting dividers. For
    /// example 120 elements give lines of 50, 50 and 20, each written as prefix, tab and bracketed
    /// list. Null writes nothing, while an empty string writes one empty "[]" line, which
    /// ParseArrayElementLine reads back as an empty string.
    /// </summary>
    private static void WriteArrayElements(LineWriter writer, String arrayValuePrefix, String? elements)
    {
      if (elements == null)
        return;

      elements = elements.Trim().Trim(ARRAY_ENDS);

      Int32 previousIndex = 0;
      Int32 currentIndex = 0;
      Int32 tokenCount = 0;

      for (; currentIndex < elements.Length; currentIndex++)
      {
        if (elements[currentIndex] == ARRAY_DIVIDER)
          tokenCount++;
        if (tokenCount == ARRAY_MAX_LINE_ELEMENTS)
        {
          writer.WriteLine(ARRAY_FORMAT, arrayValuePrefix, elements.Substring(previousIndex, currentIndex - previousIndex));
          previousIndex = currentIndex + 1;
          tokenCount = 0;
        }
      }

      writer.WriteLine(ARRAY_FORMAT, arrayValuePrefix, elements.Substring(previousIndex, elements.Length - previousIndex));
    }

    public static void Write(String fileName, TunableList tunableList)
    {
      using (LineWriter writer = new LineWriter(fileName))
      {
        Write(writer, tunableList);
      }
    }

    private static void Write(LineWriter writer, TunableList tunableList)
    {
      writer.WriteLine(HEADER);
      writer.WriteLine(tunableList.ApplicationName);
      writer.WriteLine(tunableList.GAPDate);

      writer.WriteLine(DATA_HEADER);

      foreach (Tunable tunable in tunableList)
      {
        // Stores the line number the row is written at, before writing it.
        tunable.SetLineNumber(writer.LineNumber);

        switch (tunable.Type)
        {
          // The array row carries the sizes in the value columns, and both element lists follow it
          // so ParseArray can read them back.
          case TunableType.AnalogArray:
            writer.WriteLine(
              String.Format(
                FORMAT,
                tunable.Mode.ToTunableModeString(tunable.ModeToken),
                tunable.Category ?? NULL,
                tunable.BlockName ?? NULL,
                tunable.FieldName ?? NULL,
                tunable.Type.ToTunableTypeString(null),
                tunable.CurrentArraySize ?? NULL,
                tunable.InitialArraySize ?? NULL,
                tunable.LowValue ?? NULL,
                tunable.HighValue ?? NULL
              )
            );
            WriteArrayElements(writer, ARRAY_CURRENT_PREFIX, tunable.CurrentValue);
            WriteArrayElements(writer, ARRAY_INITIAL_PREFIX, tunable.InitialValue);
            break;
          default:
            writer.WriteLine(
            String.Format(
              FORMAT,
              tunable.Mode.ToTunableModeString(tunable.ModeToken),
              tunable.Category ?? NULL,
              tunable.BlockName ?? NULL,
              tunable.FieldName ?? NULL,
              tunable.Type.ToTunableTypeString(tunable.TypeToken),
              tunable.CurrentValue ?? NULL,
              tunable.InitialValue ?? NULL,
              tunable.LowValue ?? NULL,
              tunable.HighValue ?? NULL
            )
          );
            break;
        }  
      }
    }

    /// <summary>
    /// The baseline Parse reads the first list's header as its first line. The comparand Parse
    /// starts on the header line where the baseline stopped.
    /// </summary>
    public static void ParseComparison(String fileName, Action<Double>? setProgress, out String name, out String extendedName, out TunableList baseline, out TunableList comparand)
    {
      using (LineReader reader = new LineReader(fileName, setProgress))
      {
        reader.ReadLine();
        if (reader.Line != COMPARISON_HEADER)
          throw new Exception("Unexpected first line in .tc_comp-file");

        reader.ReadLine();
        if (reader.Line == null)
          throw new Exception($"Unexpected end of {EXT_COMP}-file (line {reader.LineNumber})");

        name = reader.Line;

        reader.ReadLine();
        if (reader.Line == null)
          throw new Exception($"Unexpected end of {EXT_COMP}-file (line {reader.LineNumber})");

        extendedName = reader.Line;

        baseline = Parse(reader);
        comparand = Parse(reader, false);
      }
    }

    public static void WriteComparison(String fileName, String name, String extendedName, TunableList baseline, TunableList comparand)
    {
      using (LineWriter writer = new LineWriter(fileName))
      {
        writer.WriteLine(COMPARISON_HEADER);
        writer.WriteLine(name);
        writer.WriteLine(extendedName);
        Write(writer, baseline);
        Write(writer, comparand);
      }
    }

    /// <summary>
    /// Each Parse turns a value string into a typed value. When parsing succeeds it returns the
    /// canonical text for that value; otherwise it returns the input unchanged and the value is
    /// null.
    /// </summary>
    public class Formatter : IFormatter
    {
      private static readonly Char[] DECIMAL_OR_EXPONENT = new Char[] { '.', 'e', 'E' };

      /// <summary>
      /// AllowThousands lets "1,234.5" parse as 1234.5, which is then written back without the
      /// separator.
      /// </summary>
      private static Single? ToFloat(String strValue) => Single.TryParse(strValue, NumberStyles.Float | NumberStyles.AllowThousands, CULTURE, out Single flt) ? flt : (Single?)null;
      /// <summary>
      /// G7 keeps up to seven significant digits, and ".00" is added only when there is no decimal
      /// point or exponent. So 5 gives "5.00", 1.5 gives "1.5" and 1E+10 stays as is.
      /// </summary>
      private static String? ToString(Single? value)
      {
        String? strValue = null;
        if (value != null)
        {
          strValue = ((Single)value).ToString("G7", CULTURE);
          if (strValue.IndexOfAny(DECIMAL_OR_EXPONENT) < 0)
            strValue += ".00";
        }
        return strValue;
      }

      private static Int32? ToInt(String strValue) => Int32.TryParse(strValue, NumberStyles.Integer | NumberStyles.AllowThousands, CULTURE, out Int32 integer) ? integer : (Int32?)null;
      private static String? ToString(Int32? value)
      {
        String? strValue = null;
        if (value != null)
        {
          strValue = ((Int32)value).ToString(CULTURE);
        }
        return strValue;
      }

      /// <summary>
      /// Everything after the first space is dropped. The rest is split on ':' into at most three
      /// parts, read from the right as seconds, minutes and hours, and any fraction after '.' in
      /// the seconds is ignored. For example "1:02:03.5 PM" gives 3 + 2*60 + 1*3600 = 3723. An
      /// empty or non-numeric part gives null.
      /// </summary>
      private static Int32? ToSeconds(String? hmsValue)
      {
        if (hmsValue == null)
          return null;

        String[] split = hmsValue.Split(' ');
        if (split.Length > 1)
          hmsValue = split[0]; // truncate optional am/pm postfix

        String[] tokens = hmsValue.Split(HHMMSS_SEPARATOR, ' ');

        if (tokens.Length > 3)
          return null;

        Int32? seconds = null;

        if (tokens.Length > 0)
        {
          String[] times = tokens[tokens.Length - 1].Split(MS_SEPARATOR);

          if (times.Length < 1)
            return null;

          Int32? value = ToInt(times[0]);
          if (value == null)
            return null;

          seconds = value;
        }

        if (tokens.Length > 1)
        {
          Int32? value = ToInt(tokens[tokens.Length - 2]);
          if (value == null)
            return null;

          seconds += value * 60;
        }

        if (tokens.Length > 2)
        {
          Int32? value = ToInt(tokens[tokens.Length - 3]);
          if (value == null)
            return null;

          seconds += value * 3600;
        }

        return seconds;
      }

      /// <summary>
      /// Hours have no padding, while minutes and seconds have two digits. For example 3723 gives 1
      /// hour with 123 left, then 2 minutes and 3 seconds, so "1:02:03".
      /// </summary>
      private static String? ToHMSString(Int32? seconds)
      {
        if (seconds == null)
          return null;

        Int32 hours = 0, minutes = 0;

        if (seconds >= 3600)
        {
          hours = (Int32)(seconds / 3600);
          seconds -= hours * 3600;
        }

        String hmsString = hours.ToString("0", CULTURE) + HHMMSS_SEPARATOR;

        if (seconds >= 60)
        {
          minutes = (Int32)(seconds / 60);
          seconds -= minutes * 60;
        }

        hmsString += minutes.ToString("00", CULTURE) + HHMMSS_SEPARATOR + ((Int32)seconds).ToString("00", CULTURE);

        return hmsString;
      }

      /// <summary>
      /// Elements may be separated by commas or spaces, and empty entries and outer brackets are
      /// dropped. iByte counts the element being converted, so the catch can name it, and it tells
      /// an out-of-range integer from a non-number. For example "[1, 2, 300]" gives "out of range"
      /// at index 2.
      /// </summary>
      private static Byte[]? ToByteArray(String? strValue, out String? error)
      {
        error = null;

        if (strValue == null)
          return null;

        String[] tokens = strValue.Trim(ARRAY_ENDS).Split(ARRAY_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        Int32 iByte = -1;
        Byte[]? array;

        try
        {
          array = Array.ConvertAll(tokens, s =>
          {
            iByte++;
            return Byte.Parse(s, CULTURE);
          });
        }
        catch
        {
          if (ToInt(tokens[iByte]) != null)
          {
            error = $"Byte array element '{tokens[iByte]}' at index {iByte} is out of range";
          }
          else
          {
            error = $"Invalid byte array element '{tokens[iByte]}' at index {iByte}";
          }

          array = null;
        }

        return array;
      }

      /// <summary>
      /// An empty array gives an empty string rather than "[]"; otherwise the elements are joined
      /// by commas in brackets, as in "[1,2,3]".
      /// </summary>
      private static String? ToString(Byte[]? value)
      {
        if (value == null)
          return null;

        if (value.Length == 0)
          return String.Empty;

        return $"{ARRAY_ENDS[0]}{String.Join(ARRAY_DIVIDER, value)}{ARRAY_ENDS[1]}";
      }

      /// <summary>
      /// Parses like ToByteArray, but any parse failure is reported as an invalid element at the
      /// index held in iByte.
      /// </summary>
      private static Single[]? ToFloatArray(String? strValue, out String? error)
      {
        error = null;

        if (strValue == null)
          return null;

        String[] tokens = strValue.Trim(ARRAY_ENDS).Split(ARRAY_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        Int32 iByte = -1;
        Single[]? array;

        try
        {
          array = Array.ConvertAll(tokens, s =>
          {
            iByte++;
            return Single.Parse(s, NumberStyles.Float | NumberStyles.AllowThousands, CULTURE);
          });
        }
        catch
        {
          error = $"Invalid analog array element '{tokens[iByte]}' at index {iByte}";
          array = null;
        }

        return array;
      }

      /// <summary>
      /// Elements use the default single-precision format under CULTURE, without the G7 and ".00"
      /// rule applied to single values.
      /// </summary>
      private static String? ToString(Single[]? value)
      {
        if (value == null)
          return null;

        if (value.Length == 0)
          return String.Empty;

        return $"{ARRAY_ENDS[0]}{String.Join(ARRAY_DIVIDER, Array.ConvertAll(value, v => v.ToString(CULTURE)))}{ARRAY_ENDS[1]}";
      }

      public String? Parse(String strValue, out Single? value)
      {
        value = ToFloat(strValue);

        if (value != null)
          strValue = ToString(value);

        return strValue;
      }

      public String? Parse(String strValue, out Int32? value)
      {
        value = ToInt(strValue);

        if (value != null)
          strValue = ToString(value);

        return strValue;
      }

      /// <summary>
      /// Accepts "0", "1", or any case-insensitive prefix of FALSE or TRUE, such as "f" or "Tr",
      /// and returns "TRUE" or "FALSE". An empty string passes the FALSE prefix test first, so it
      /// gives false.
      /// </summary>
      public String? Parse(String strValue, out Boolean? value)
      {
        switch (strValue)
        {
          case "0":
          case String falseValue when FALSE.StartsWith(falseValue, ignoreCase:true, null):
            value = false;
            break;
          case "1":
          case String trueValue when TRUE.StartsWith(trueValue, ignoreCase:true, null):
            value = true;
            break;
          default:
            value = null;
            break;
        }

        if (value != null)
          strValue = ((Boolean)value) ? TRUE : FALSE;

        return strValue;
      }

      /// <summary>
      /// On success the returned text is normalised to H:MM:SS, so "62" becomes "0:01:02".
      /// </summary>
      public String? Parse(String? hmsValue, out Seconds? value)
      {
        Int32? parsebleValue = ToSeconds(hmsValue);

        value = parsebleValue == null ? null : new Seconds((Int32)parsebleValue);

        if (parsebleValue != null)
          hmsValue = ToHMSString(parsebleValue);

        return hmsValue;
      }

      /// <summary>
      /// The returned text is always the input. The value is null for an error-flagged string and
      /// empty for a null one.
      /// </summary>
      public String? Parse(String? strValue, out String? value)
      {
        value = HasErrorEsc(strValue) ? null : (strValue ?? String.Empty);
        return strValue;
      }

      /// <summary>
      /// error is set only when an element fails to parse; the text is then returned unchanged.
      /// </summary>
      public String? Parse(String? strValue, out Byte[]? value, out String? error)
      {
        value = ToByteArray(strValue, out error);

        if (value != null)
          strValue = ToString(value);

        return strValue;
      }

      public String? Parse(String? strValue, out Single[]? value, out String? error)
      {
        value = ToFloatArray(strValue, out error);

        if (value != null)
          strValue = ToString(value);

        return strValue;
      }
    }
  }
}

using System;

namespace WinPanel
{
    /// <summary>
    /// Values of this enum class represent abstractions from the mode of the
    /// tunable structure provided by the Sys-Io system (see below).
    /// This enum is not Serializable, instead other tunable field values are Serialize(ed)
    /// as strings of decimal text, which are Deserialize(d) into these values.
    /// </summary>
    public enum TunableMode
    {
        /// <summary>
        /// Corresponds (somewhat, extended bit) with the TUNE_SERVICE_RW mode of the Sys-Io systsem.
        /// </summary>
        Debug = 0x0,
        /// <summary>
        /// The mode of a tunable that carries none of its own (retrieved from a control; "D" in a file).
        /// </summary>
        None = Debug,
        /// <summary>
        /// Corresponds with the TUNE_SERVICE_RW mode of the Sys-Io systsem.
        /// </summary>
        Service,
        /// <summary>
        /// Corresponds with the TUNE_HOT_RW mode of the Sys-Io systsem.
        /// </summary>
        Hot,
        /// <summary>
        /// Corresponds with the TUNE_CONFIG_RW mode of the Sys-Io systsem.
        /// </summary>
        Configure,
        /// <summary>
        /// Corresponds with the TUNE_UNSUPPORTED mode of the Sys-Io systsem.
        /// </summary>
        Unsupported
    }

    /// <summary>
    /// Values follow declaration order, Analog = 0 through Unsupported = 7, so inserting or
    /// reordering members changes every later value.
    /// </summary>
    public enum TunableType
    {
        /// <summary>
        /// Corresponds with the TunableAnalogField class in the Sys-Io system.
        /// </summary>
        Analog,
        /// <summary>
        /// Corresponds with the TunableIntegerField class in the Sys-Io system.
        /// </summary>
        Integer,
        /// <summary>
        /// Corresponds with the TunableBooleanField class in the Sys-Io system.
        /// </summary>
        Boolean,
        /// <summary>
        /// Corresponds with the TunableTimerField class in the Sys-Io system.
        /// </summary>
        Timer,
        /// <summary>
        /// Corresponds with the TunableStringField class in the Sys-Io system.
        /// </summary>
        String,
        /// <summary>
        /// Corresponds with the TunableByteArrayField class in the Sys-Io system.
        /// </summary>
        ByteArray,
        /// <summary>
        /// Corresponds with the TunableAnalogArrayField class in the Sys-Io system.
        /// </summary>
        AnalogArray,
        /// <summary>
        /// Corresponds with the TUNE_UNSUPPORTED mode of the Sys-Io systsem, but
        /// does not correspond with anything in the enum list of TunableField variable
        /// types. Means any type of data is unknown.
        /// </summary>
        Unsupported
    }

    /// <summary>
    /// Each overload reads text into one kind of tunable value, with one overload per TunableType
    /// except Unsupported.
    /// </summary>
    public interface IFormatter
    {  
        string Parse(string strValue, out float? value);
        string Parse(string strValue, out int? value);
        string Parse(string strValue, out bool? value);
        string Parse(string strValue, out Seconds? value);
        string Parse(string strValue, out string value);
        /// <summary>
        /// Only the array forms report an error through a second out parameter in addition to the
        /// returned string.
        /// </summary>
        string Parse(string strValue, out byte[] value, out string error);
        string Parse(string strValue, out float[] value, out string error);
    }
}

// Stand-in for the descriptor types of the Obtanix SID reader (the library cannot be had here): the
// members WinPanel reads, filled in by SidDocument from the XML SID.
using System;
using System.Collections.Generic;
using System.Globalization;
using Obtanix.Utility;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>
    /// A parameter name made of segments; the escaped form joins them with '.' and doubles any '.'
    /// inside a segment ("A..B.C" = ["A.B", "C"]).
    /// </summary>
    public class ParameterName
    {
        public ParameterName(string escapedName)
        {
            var segments = escapedName.Replace("..", "\x1b").Split('.');
            for (int i = 0; i < segments.Length; i++)
                segments[i] = segments[i].Replace("\x1b", ".");
            AsArray = segments;
        }

        public string[] AsArray { get; }
        public string DisplayName => string.Join(".", AsArray);
        public string EscapedName => string.Join(".", Array.ConvertAll(AsArray, s => s.Replace(".", "..")));
        public override string ToString() => DisplayName;
    }

    public enum AccessType { Default, TunableListParameter, ReadOnly }

    public class CommunicationProperties
    {
        public CommunicationProperties(uint? servlinkHandle) => ServlinkHandle = servlinkHandle;
        public uint? ServlinkHandle { get; }
    }

    /// <summary>A value as the SID writes it (plain text).</summary>
    public class SidValue
    {
        private readonly string _text;
        public SidValue(string text) => _text = text;
        public string AsString() => _text;
        public override string ToString() => _text;
    }

    public class SidLimit
    {
        public SidLimit(SidValue constantValue) => ConstantValue = constantValue;
        public SidValue ConstantValue { get; }
    }

    public class ParameterDescriptor
    {
        public ParameterName Name { get; set; }
        public CommunicationProperties CommunicationProperties { get; set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; set; }
        public AccessType Access { get; set; }
        public SidValue InitialValue { get; set; }
        public SidLimit Minimum { get; set; }
        public SidLimit Maximum { get; set; }
        public int? ReadSecurityLevel { get; set; }
        public int? WriteSecurityLevel { get; set; }
        public bool IsBitField { get; set; }
    }

    public class StructureFieldParameterDescriptor : ParameterDescriptor { }

    public class ConstantDescriptor
    {
        public ParameterName Name { get; set; }
        public IDataTypeDescriptor DataTypeDescriptor { get; set; }
        public string Value { get; set; }
    }

    public class StructureDataType
    {
        public StructureDataType(ParameterName name, int byteCount)
        {
            Name = name;
            ByteCount = byteCount;
        }

        public ParameterName Name { get; }
        public int ByteCount { get; }
    }

    public class StructureParameterDescriptor
    {
        public ParameterName Name { get; set; }
        public StructureDataType DataType { get; set; }
        public CommunicationProperties Communication { get; set; }
        public int ReadSecurityLevel { get; set; }
        public int WriteSecurityLevel { get; set; }
    }

    public class LookupTableDescriptor
    {
        public ParameterDescriptor[] LookupTableArrayDescriptors { get; set; }
    }

    public interface IDataTypeDescriptor { }

    public class BooleanDescriptor : IDataTypeDescriptor { }

    /// <summary>Numbers and their names; GetValue gives the name of a number written in the SID.</summary>
    public class Enumeration
    {
        private readonly Dictionary<long, string> _names = new();

        public void Add(long value, string name) => _names[value] = name;

        public object GetValue(SidValue value)
        {
            var text = value.AsString();
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && _names.TryGetValue(n, out var name)
                ? name
                : text;
        }
    }

    public class EnumeratedIntegerDescriptor : IDataTypeDescriptor
    {
        private readonly byte _servlinkTypeId;

        public EnumeratedIntegerDescriptor(int byteCount, byte servlinkTypeId, Enumeration enumeration)
        {
            ByteCount = byteCount;
            _servlinkTypeId = servlinkTypeId;
            Enumeration = enumeration;
        }

        public int ByteCount { get; }
        public Enumeration Enumeration { get; }

        public void WriteServlinkTypeIdToStream(DataStream stream) => stream.WriteUInt8(_servlinkTypeId);
    }

    public class BitFieldsDescriptor : IDataTypeDescriptor
    {
        public int Size { get; set; }
    }

    public class IntegerDescriptor : IDataTypeDescriptor
    {
        public bool IsSigned { get; set; }
        public int Size { get; set; }
    }

    public class FloatDescriptor : IDataTypeDescriptor
    {
        public enum PrecisionEnum { SINGLE, DOUBLE }
        public PrecisionEnum Precision { get; set; }
    }

    public class FixedRealDescriptor : IDataTypeDescriptor
    {
        public int WholeSize { get; set; }
        public int FractionSize { get; set; }
    }

    public class WgTimeDescriptor : IDataTypeDescriptor { }

    public class TimerDescriptor : IDataTypeDescriptor { }

    public class StringDescriptor : IDataTypeDescriptor
    {
        private readonly string _encoding;
        public StringDescriptor(string encoding) => _encoding = encoding;
        public string EncodingAsSidString() => _encoding;
    }

    public class ArrayDescriptor : IDataTypeDescriptor
    {
        public int Size { get; set; }
        public bool IsMonotonicRestricted { get; set; }
    }
}

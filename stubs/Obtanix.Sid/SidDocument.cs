// Stand-in for the Obtanix SID reader (the library cannot be had here). A SID here is gzip-compressed
// XML; a cached WinPanel copy starts with the 8-byte GZipXmlSid tag and a 16-bit version, which are
// skipped. Layout:
//   <Sid Identifier="APP 2024-01-01" SchemaVersion="21">
//     <Parameter Name="Cat.Block.Field" Handle="16" Access="TunableListParameter|Default|ReadOnly"
//                ReadLevel="0" WriteLevel="1" Initial="1.5" Minimum="0" Maximum="10"
//                BitField="false" StructureField="false"> type element </Parameter>
//     <Constant Name="..." Value="..."> type element </Constant>
//     <LogicManager Name="..." Handle="..." ReadLevel="0" WriteLevel="1" />
//     <StructureParameter Name="..." Handle="..." DataType="AnalogManagerType1" ByteCount="14" ReadLevel="0" WriteLevel="1" />
//     <LookupTable Name="..."> <Parameter .../> ... </LookupTable>
//   </Sid>
// Type elements: <Boolean/>, <Enumeration ByteCount="1" TypeId="1"><Item Value="0" Name="FALSE"/>...</Enumeration>,
// <BitFields Size="16"/>, <Integer Size="16" Signed="true"/>, <Float Precision="SINGLE"/>,
// <FixedReal Whole="8" Fraction="8"/>, <WgTime/>, <Timer/>, <String Encoding="ASCII"/>, <Array Size="8" Monotonic="false"/>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Obtanix.Sid.Descriptors;

namespace Obtanix.Sid
{
    public class SidIdentifier
    {
        private readonly string _text;

        public SidIdentifier(string text) => _text = text;

        /// <summary>The identifier as WinPanel names its cached SID file, e.g. "APP 2024-01-01".</summary>
        public string AsFilenameWithoutExtension => _text;

        public override string ToString() => _text;
    }

    public class LogicManagerDescriptor
    {
        public ParameterName Name { get; set; }
        public CommunicationProperties CommunicationProperties { get; set; }
        public int ReadSecurityLevel { get; set; }
        public int WriteSecurityLevel { get; set; }
    }

    public class SidDocument
    {
        private const ulong GZipXmlSid = 14004345274117732886UL;

        public SidIdentifier Identifier { get; private set; }
        public int SchemaVersion { get; private set; }
        public OrderedDictionary ParameterDescriptors { get; } = new();
        public OrderedDictionary ConstantDescriptors { get; } = new();
        public OrderedDictionary LogicManagerDescriptors { get; } = new();
        public OrderedDictionary LookupTableDescriptors { get; } = new();
        public Dictionary<string, StructureParameterDescriptor> StructureParameterDescriptors { get; } = new();

        public SidDocument(Stream stream)
        {
            var header = new byte[10];
            long start = stream.Position;
            if (stream.Read(header, 0, 10) != 10 || BitConverter.ToUInt64(header, 0) != GZipXmlSid)
                stream.Position = start;

            var xml = new XmlDocument();
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
                xml.Load(gzip);

            var root = xml.DocumentElement;
            if (root == null || root.Name != "Sid")
                throw new FormatException("Not a SID document (root element 'Sid' expected)");
            Identifier = new SidIdentifier(Required(root, "Identifier"));
            SchemaVersion = int.Parse(Required(root, "SchemaVersion"), CultureInfo.InvariantCulture);

            foreach (XmlNode node in root.ChildNodes)
            {
                if (node is not XmlElement e) continue;
                switch (e.Name)
                {
                    case "Parameter":
                        var parameter = ReadParameter(e);
                        ParameterDescriptors.Add(parameter.Name.EscapedName, parameter);
                        break;
                    case "Constant":
                        var constant = new ConstantDescriptor
                        {
                            Name = new ParameterName(Required(e, "Name")),
                            Value = Required(e, "Value"),
                            DataTypeDescriptor = ReadDataType(e)
                        };
                        ConstantDescriptors.Add(constant.Name.EscapedName, constant);
                        break;
                    case "LogicManager":
                        var manager = new LogicManagerDescriptor
                        {
                            Name = new ParameterName(Required(e, "Name")),
                            CommunicationProperties = new CommunicationProperties(Handle(e)),
                            ReadSecurityLevel = Level(e, "ReadLevel") ?? 0,
                            WriteSecurityLevel = Level(e, "WriteLevel") ?? 0
                        };
                        LogicManagerDescriptors.Add(manager.Name.EscapedName, manager);
                        break;
                    case "StructureParameter":
                        var structure = new StructureParameterDescriptor
                        {
                            Name = new ParameterName(Required(e, "Name")),
                            Communication = new CommunicationProperties(Handle(e)),
                            DataType = new StructureDataType(new ParameterName(Required(e, "DataType")),
                                int.Parse(Required(e, "ByteCount"), CultureInfo.InvariantCulture)),
                            ReadSecurityLevel = Level(e, "ReadLevel") ?? 0,
                            WriteSecurityLevel = Level(e, "WriteLevel") ?? 0
                        };
                        StructureParameterDescriptors.Add(structure.Name.EscapedName, structure);
                        break;
                    case "LookupTable":
                        var arrays = new List<ParameterDescriptor>();
                        foreach (XmlNode child in e.ChildNodes)
                            if (child is XmlElement { Name: "Parameter" } p)
                                arrays.Add(ReadParameter(p));
                        var name = Required(e, "Name");
                        LookupTableDescriptors.Add(name, new LookupTableDescriptor { LookupTableArrayDescriptors = arrays.ToArray() });
                        break;
                    default:
                        throw new FormatException($"Unknown SID element '{e.Name}'");
                }
            }
        }

        private static string Required(XmlElement e, string attribute) =>
            e.HasAttribute(attribute) ? e.GetAttribute(attribute) : throw new FormatException($"SID element '{e.Name}' lacks attribute '{attribute}'");

        private static string Optional(XmlElement e, string attribute) => e.HasAttribute(attribute) ? e.GetAttribute(attribute) : null;

        private static uint? Handle(XmlElement e) =>
            Optional(e, "Handle") is { } s ? uint.Parse(s, CultureInfo.InvariantCulture) : null;

        private static int? Level(XmlElement e, string attribute) =>
            Optional(e, attribute) is { } s ? int.Parse(s, CultureInfo.InvariantCulture) : null;

        private static ParameterDescriptor ReadParameter(XmlElement e)
        {
            var pd = bool.TryParse(Optional(e, "StructureField"), out var field) && field
                ? new StructureFieldParameterDescriptor()
                : new ParameterDescriptor();
            pd.Name = new ParameterName(Required(e, "Name"));
            pd.CommunicationProperties = new CommunicationProperties(Handle(e));
            pd.DataTypeDescriptor = ReadDataType(e);
            pd.Access = Optional(e, "Access") is { } access ? Enum.Parse<AccessType>(access) : AccessType.Default;
            pd.InitialValue = Optional(e, "Initial") is { } init ? new SidValue(init) : null;
            pd.Minimum = Optional(e, "Minimum") is { } min ? new SidLimit(new SidValue(min)) : null;
            pd.Maximum = Optional(e, "Maximum") is { } max ? new SidLimit(new SidValue(max)) : null;
            pd.ReadSecurityLevel = Level(e, "ReadLevel");
            pd.WriteSecurityLevel = Level(e, "WriteLevel");
            pd.IsBitField = bool.TryParse(Optional(e, "BitField"), out var bitField) && bitField;
            return pd;
        }

        private static IDataTypeDescriptor ReadDataType(XmlElement owner)
        {
            foreach (XmlNode node in owner.ChildNodes)
            {
                if (node is not XmlElement t) continue;
                int Int(string a) => int.Parse(Required(t, a), CultureInfo.InvariantCulture);
                bool Bool(string a) => bool.TryParse(Optional(t, a), out var b) && b;
                switch (t.Name)
                {
                    case "Boolean": return new BooleanDescriptor();
                    case "Enumeration":
                        var enumeration = new Enumeration();
                        foreach (XmlNode item in t.ChildNodes)
                            if (item is XmlElement { Name: "Item" } i)
                                enumeration.Add(long.Parse(Required(i, "Value"), CultureInfo.InvariantCulture), Required(i, "Name"));
                        return new EnumeratedIntegerDescriptor(Int("ByteCount"), (byte)Int("TypeId"), enumeration);
                    case "BitFields": return new BitFieldsDescriptor { Size = Int("Size") };
                    case "Integer": return new IntegerDescriptor { Size = Int("Size"), IsSigned = Bool("Signed") };
                    case "Float": return new FloatDescriptor { Precision = Enum.Parse<FloatDescriptor.PrecisionEnum>(Required(t, "Precision")) };
                    case "FixedReal": return new FixedRealDescriptor { WholeSize = Int("Whole"), FractionSize = Int("Fraction") };
                    case "WgTime": return new WgTimeDescriptor();
                    case "Timer": return new TimerDescriptor();
                    case "String": return new StringDescriptor(Required(t, "Encoding"));
                    case "Array": return new ArrayDescriptor { Size = Int("Size"), IsMonotonicRestricted = Bool("Monotonic") };
                    default: throw new FormatException($"Unknown SID data type '{t.Name}'");
                }
            }
            return null;
        }
    }
}

/*
 * Picks the builder that creates and reads values for a data type descriptor, so callers can parse
 * text or stream bytes without naming the concrete value class. Get tests the descriptor against a
 * pattern switch in order and takes the first case that matches. It returns a shared singleton
 * builder for every case except arrays, which get a new builder carrying the array's size and
 * monotonic restriction. Descriptors that match no case raise ArgumentException.
 */
using System;
using System.IO;
using Obtanix.Sid.Descriptors;
using Obtanix.Utility;

namespace WinPanel
{
    public abstract class ValueBuilder
    {
        private static bool IsBooleanEnumeration(EnumeratedIntegerDescriptor dataTypeDescriptor)
        {
            // Only one-byte enumerations can count as boolean; any other size is rejected without
            // serializing anything.
            if (dataTypeDescriptor.ByteCount != 1) return false;

            using (var memoryStream = new DataStream(new MemoryStream(), true, true))
            {
                // The descriptor writes its type id to a scratch stream and the first byte is read
                // back, so the check follows whatever id the descriptor itself emits.
                dataTypeDescriptor.WriteServlinkTypeIdToStream(memoryStream);
                memoryStream.Position = 0;
                return (memoryStream.ReadUInt8() == Value.SL_BOOLEAN8_TYPE_ID);
            }
        }

        public static ValueBuilder Get(IDataTypeDescriptor dataTypeDescriptor)
        {
            switch (dataTypeDescriptor)
            {
                case BooleanDescriptor dd:
                {
                    return SlBoolean8.Builder.SINGLETON;
                }

                case EnumeratedIntegerDescriptor eid
                when IsBooleanEnumeration(eid):
                {
                    return SlBoolean8.Builder.SINGLETON;
                }

                // Bit fields reuse the unsigned integer builders of the same width; other
                // bit-field sizes match none of these three cases.
                case BitFieldsDescriptor { Size:  8 }:
                {
                    return SlUInt8.Builder.SINGLETON;
                }

                case BitFieldsDescriptor { Size: 16 }:
                {
                    return SlUInt16.Builder.SINGLETON;
                }

                case BitFieldsDescriptor { Size: 32 }:
                {
                    return SlUInt32.Builder.SINGLETON;
                }

                // Only 8, 16 and 32 bit widths are handled, each split by sign.
                case IntegerDescriptor { IsSigned: true, Size: 8 }:
                {
                    return SlInt8.Builder.SINGLETON;
                }

                case IntegerDescriptor { IsSigned: true, Size: 16 }:
                {
                    return SlInt16.Builder.SINGLETON;
                }

                case IntegerDescriptor { IsSigned: true, Size: 32 }:
                {
                    return SlInt32.Builder.SINGLETON;
                }

                case IntegerDescriptor { IsSigned: false, Size: 8 }:
                {
                    return SlUInt8.Builder.SINGLETON;
                }

                case IntegerDescriptor { IsSigned: false, Size: 16 }:
                {
                    return SlUInt16.Builder.SINGLETON;
                }

                case IntegerDescriptor { IsSigned: false, Size: 32 }:
                {
                    return SlUInt32.Builder.SINGLETON;
                }

                // Only single precision is mapped here, and only the 8x8 and 16x16 fixed-point
                // layouts below.
                case FloatDescriptor { Precision: FloatDescriptor.PrecisionEnum.SINGLE }:
                {
                    return SlFloat32.Builder.SINGLETON;
                }

                case FixedRealDescriptor { WholeSize: 8, FractionSize:  8 }:
                {
                    return SlFixed8x8.Builder.SINGLETON;
                }

                case FixedRealDescriptor { WholeSize: 16, FractionSize: 16 }:
                {
                    return SlFixed16x16.Builder.SINGLETON;
                }

                case WgTimeDescriptor dd:
                {
                    return SlWgTime.Builder.SINGLETON;
                }

                case TimerDescriptor dd:
                {
                    return SlTimer.Builder.SINGLETON;
                }

                // Encoding names are compared with ordinal, case-sensitive Equals. ASCII and UTF-8
                // share one builder, and other encodings are not matched here.
                case StringDescriptor sd
                when sd.EncodingAsSidString().Equals("ASCII"):
                {
                    return SlString.Builder.SINGLETON;
                }

                case StringDescriptor sd
                when sd.EncodingAsSidString().Equals("UTF-8"):
                {
                    return SlString.Builder.SINGLETON;
                }

                case ArrayDescriptor ad:
                {
                    // Not a singleton: each call creates a builder bound to this array's size and
                    // IsMonotonicRestricted flag.
                    return new SlFloat32Array.Builder(ad.Size, ad.IsMonotonicRestricted);
                }

                default:
                {
                    throw new ArgumentException($"{dataTypeDescriptor.GetType()} is not supported");
                }
            }
        }

        public abstract Value CreateValue(Stream inStream);
        public abstract Value CreateValue(string s);

        /// <summary>
        /// Returns this builder by default; a subclass can override it to supply a different
        /// builder for range bounds.
        /// </summary>
        public virtual ValueBuilder RangeValueBuiler => this;

        /// <summary>
        /// Byte count of one serialized value, for example 4 for SlUInt32 and 8 for SlWgTime.
        /// </summary>
        public abstract int NumBytes { get; }
    }
}

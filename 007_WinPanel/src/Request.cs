/*
 * Builds and frames request packets for a control, and turns their one-byte result codes into
 * readable text. Each nested subclass fixes a request identifier and serializes its arguments into
 * the shared _arguments buffer in its constructor. Send writes the protocol byte, a two-byte
 * length, the identifier and those arguments, then stamps the send time. When a reply arrives,
 * ParseReply reads the result code and calls the finished handler, which reads any further reply
 * data from ReplyStream; if no reply comes, SetExpired marks the request timed out and calls the
 * same handler. Static sizing helpers work out how many array elements or parameters fit into one
 * request and its reply.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Base for every request; subclasses differ only in identifier, argument bytes and how their
    /// result codes map to text.
    /// </summary>
    public abstract class Request
    {
        /// <summary>
        /// Result codes whose meaning is shared by all requests; other nonzero codes are
        /// interpreted by each subclass's Result override, or otherwise shown as Error #n.
        /// </summary>
        public const byte SUCCESSFUL_RESULT_CODE = 0;
        public const byte SECURITY_LOCKOUT_RESULT_CODE = 254;
        public const byte UNSUPPORTED_FUNCTION_RESULT_CODE = 255;

        public const uint INVALID_HANDLE = 0;

        /// <summary>
        /// Identifiers written as the byte after the length field. The private ones are fixed
        /// inside the subclasses below; the public ones can also be passed in by callers, as
        /// GetSystemIdString allows.
        /// </summary>
        private const byte PING_CONTROL_ID = 0;
        private const byte RESET_CONTROL_ID = 16;
        private const byte SHUTDOWN_ID = 17;
        private const byte GET_RUN_STATUS_ID = 18;
        private const byte GET_VALUE_HANDLE_ID = 32;
        private const byte READ_ARRAY_ID = 36;
        private const byte WRITE_VALUE_ID = 37;
        private const byte SAVE_VALUES_ID = 38;
        private const byte WRITE_ARRAY_ID = 39;
        private const byte READ_MULTIPLE_ID = 40;
        private const byte WRITE_MULTIPLE_ID = 41;
        private const byte READ_BYTES_ID = 43;
        public const byte GET_PROTOCOL_IDENTIFIER_ID = 80;
        public const byte GET_SYSTEM_IDENTIFIER_ID = 81;
        public const byte GET_CONTROL_IDENTIFIER_ID = 82;
        public const byte SET_CONTROL_IDENTIFIER_ID = 83;
        public const byte GET_APPLICATION_IDENTIFIER_ID = 84;
        public const byte GET_CONFIGURATION_IDENTIFIER_ID = 85;
        public const byte SET_CONFIGURATION_IDENTIFIER_ID = 86;
        public const byte GET_PRODUCT_IDENTIFIER_ID = 87;
        private const byte SET_SECURITY_LEVEL_ID = 96;
        private const byte LOGIN_ID = 97;

        /// <summary>
        /// Called from ParseReply when a reply has been read and from SetExpired on timeout; the
        /// handler decides what to do from HasFailed and ReplyStream.
        /// </summary>
        public delegate void FinishedDelegate(Request request);

        /// <summary>
        /// Byte sizes of the wire fields used by the packet-capacity helpers: a packet is this
        /// header, then the identifier (request) or result code (reply), then the payload.
        /// </summary>
        public static readonly int PACKET_HEADER_SIZE = 3;      // Protocol identifier (1), message length (2)
        public static readonly int ID_SIZE = 1;
        public static readonly int RESULTCODE_SIZE = 1;
        public static readonly int DATA_TYPE_SIZE = 1;
        public static readonly int HANDLE_SIZE = 4;             // UInt32
        public static readonly int ARRAY_INDEX_SIZE = 2;        // UInt16

        private readonly byte _id;
        /// <summary>
        /// Filled by subclass constructors before Send; MemoryStream.WriteTo copies its whole
        /// buffer, so calling Send again resends the same arguments.
        /// </summary>
        protected readonly MemoryStream _arguments = new MemoryStream();

        /// <summary>
        /// Stays null until Send has run, which keeps CheckIfExpired false for requests that were
        /// never sent.
        /// </summary>
        private DateTime? _timestamp = null;
        /// <summary>
        /// Defaults to 0, so a request that never got a reply looks like success to any switch that
        /// does not test _hasExpired first.
        /// </summary>
        private int _resultCode;
        private Stream? _replyStream;
        protected readonly FinishedDelegate? _finishedHandler;
        private bool _hasExpired = false;

        public Request(byte identifier, FinishedDelegate? finishedHandler)
        {
            _id = identifier;
            _finishedHandler = finishedHandler;
        }

        /// <summary>
        /// Frames the request as protocol byte 1, a UInt16 length counting the identifier byte plus
        /// the arguments, the identifier, then the arguments. For ReadArray, with a 4-byte handle,
        /// 2-byte index and 2-byte count, the arguments are 8 bytes and the length field is 9.
        /// </summary>
        public void Send(Stream stream)
        {
            stream.WriteByte(1);                             // Protocol ID

            new SlUInt16((ushort)(1 + _arguments.Length)).WriteTo(stream);
            stream.WriteByte(_id);
            _arguments.WriteTo(stream);
            stream.Flush();
            // Taken after the flush, so the timeout in CheckIfExpired counts from the moment the
            // bytes were handed to the stream.
            _timestamp = DateTime.Now;
        }

        /// <summary>
        /// Reads only the one-byte result code, leaving the stream positioned at the reply payload
        /// for the finished handler to read through ReplyStream. At end of stream ReadByte returns
        /// -1, which counts as failure and shows as Error #-1.
        /// </summary>
        public void ParseReply(Stream stream)
        {
            _replyStream = stream;
            _resultCode = stream.ReadByte();
            _finishedHandler?.Invoke(this);
        }

        /// <summary>
        /// True only after Send and once more than timeout milliseconds have passed; with timeout
        /// 500, a request sent 600 ms ago has expired and one sent 400 ms ago has not.
        /// </summary>
        public bool CheckIfExpired(uint timeout)
        {
            return _timestamp != null
                && (((DateTime)DateTime.Now - (DateTime)_timestamp).TotalMilliseconds > timeout);
        }

        /// <summary>
        /// Marks the request as failed without a reply and notifies the handler, which then sees
        /// HasFailed true and a ReplyStream that stays null unless a reply was parsed earlier.
        /// </summary>
        public void SetExpired()
        {
            _hasExpired = true;
            _finishedHandler?.Invoke(this);
        }

        public Stream? ReplyStream => _replyStream;

        /// <summary>
        /// Expiry, lockout (254), unsupported (255) and any other nonzero code all count as
        /// failure.
        /// </summary>
        public bool HasFailed => _hasExpired || _resultCode != SUCCESSFUL_RESULT_CODE;

        public bool IsUnsupported => _resultCode == UNSUPPORTED_FUNCTION_RESULT_CODE;

        /// <summary>
        /// Expiry is tested before the code because _resultCode stays 0 on timeout, which would
        /// otherwise read as Success.
        /// </summary>
        public virtual string Result => _hasExpired ? "Timed Out"
            : _resultCode switch
            {
                SUCCESSFUL_RESULT_CODE => "Success",
                SECURITY_LOCKOUT_RESULT_CODE => "Access Denied",
                UNSUPPORTED_FUNCTION_RESULT_CODE => "Unsupported function",
                _ => $"Error #{_resultCode}",
            };

        /// <summary>
        /// Shows the identifier in hex; WriteValue (37) prints as Request 0x25.
        /// </summary>
        public override string ToString() => $"Request 0x{_id:X}";

        public class Ping : Request
        {
            public Ping(FinishedDelegate finished) : base(PING_CONTROL_ID, finished) { }
        }

        public class WriteValue : Request
        {
            /// <summary>
            /// Arguments are the handle, the value's type id and then the value bytes, in that
            /// order.
            /// </summary>
            public WriteValue(SlUInt32 handle,  Value value, FinishedDelegate finished) : base(WRITE_VALUE_ID, finished)
            {
                handle.WriteTo(_arguments);
                value.WriteTypeIdTo(_arguments);
                value.WriteTo(_arguments);
            }
            /// <summary>
            /// No expiry test is needed here: on timeout the code is still 0, which falls through
            /// to base.Result and gives Timed Out.
            /// </summary>
            public override string Result => _resultCode switch
            {
                1 => "Unrecognized handle",
                2 => "Value out of range",
                3 => "Change too large",
                4 => "Configure lockout",
                5 => "Type mismatch",
                6 => "Monitor value",
                _ => base.Result,
            };
        }

        public class ReadArray : Request
        {
            /// <summary>
            /// Asks for count elements of the array at handle, starting at index.
            /// </summary>
            public ReadArray(SlUInt32 handle, SlUInt16 index, SlUInt16 count, FinishedDelegate finished) : base(READ_ARRAY_ID, finished)
            {
                handle.WriteTo(_arguments);
                index.WriteTo(_arguments);
                count.WriteTo(_arguments);
            }
            public override string Result => _resultCode switch
            {
                1 => "Unrecognized handle",
                2 => "Out of Bounds",
                _ => base.Result,
            };
        }
        public class WriteArray : Request
        {
            public WriteArray(SlUInt32 handle, SlUInt16 index, SlFloat32Array values, FinishedDelegate finished) : base(WRITE_ARRAY_ID, finished)
            {
                handle.WriteTo(_arguments);
                index.WriteTo(_arguments);
                values.WriteTo(_arguments);
            }
            /// <summary>
            /// Subtracts the header, identifier, handle and index bytes from the request limit and
            /// divides by four bytes per element; for maxRequestSize 1024 this gives (1024 - 3 - 1
            /// - 4 - 2) / 4 = 253 elements, with the remainder dropped.
            /// </summary>
            public static int GetNumRequestElements(int maxRequestSize) => (maxRequestSize
                - Request.PACKET_HEADER_SIZE - Request.ID_SIZE - Request.HANDLE_SIZE - Request.ARRAY_INDEX_SIZE) / 4;

            public override string Result => _resultCode switch
            {
                1 => "Unrecognized handle",
                2 => "Invalid begin index",
                3 => "Invalid values",
                4 => "Not writeable",
                _ => base.Result,
            };
        }
        public class ReadMultiple : Request
        {
            /// <summary>
            /// Kept so the finished handler can match each reply entry to its parameter, in request
            /// order.
            /// </summary>
            public List<PanelParameter> Parameters { get; }

            public ReadMultiple(List<PanelParameter> parameters, FinishedDelegate finished) : base(READ_MULTIPLE_ID, finished)
            {
                Parameters = parameters;
                // Only handles are sent; the reply entries are read back in this same order.
                parameters.ForEach(p => p.Handle.WriteTo(_arguments));
            }

            /// <summary>
            /// Returns the number of parameters that will safely fit into a single request packet, assuming the
            /// number of parameters and the maximum request and reply sizes. Always returns at least one, so at least
            /// one remains to execute the stepped algorithm.
            /// </summary>
            public static int GetNumPars(int maxRequestSize, int maxReplySize, List<PanelParameter> parameters, int startParameterIndex)
            {
                // Request bound: the number of 4-byte handles that fit after the header and
                // identifier.
                int numParameters = (maxRequestSize - PACKET_HEADER_SIZE - ID_SIZE) / HANDLE_SIZE;

                int p = startParameterIndex;
                // Reply bound: each parameter adds a result byte plus its value bytes to the
                // header and overall result code. With maxRequestSize 64 (15 handles),
                // maxReplySize 32 and 4-byte values, the size runs 4, 9, 14, 19, 24, 29; a sixth
                // parameter would reach 34, so 5 is returned.
                int replySize = PACKET_HEADER_SIZE + RESULTCODE_SIZE;
                int valueSize;
                while ((p < startParameterIndex + numParameters) && (p < parameters.Count)
                    && (replySize + (valueSize = RESULTCODE_SIZE + parameters[p].ValueNumBytes) <= maxReplySize))
                {
                    replySize += valueSize;
                    p++;
                }
                return Math.Max(1, p - startParameterIndex);
            }

            /// <summary>
            /// Interprets the per-parameter result byte in each reply entry, not the request's
            /// overall code.
            /// </summary>
            public static string ElementResult(int resultCode) => resultCode switch
            {
                0 => "Success",
                1 => "Unrecognized handle",
                SECURITY_LOCKOUT_RESULT_CODE => "Access Denied",
                _ => $"Error #{resultCode}",
            };
        }

        public class WriteMultiple : Request
        {
            /// <summary>
            /// Each entry is handle, type id, value; the bytes written come from each Value, while
            /// GetNumRequestPars estimates entry sizes from the parameter's ValueNumBytes.
            /// </summary>
            public WriteMultiple(List<(PanelParameter, Value)> parameters, FinishedDelegate finished) : base(WRITE_MULTIPLE_ID, finished)
            {
                parameters.ForEach(p =>
                {
                    p.Item1.Handle.WriteTo(_arguments);
                    p.Item2.WriteTypeIdTo(_arguments);
                    p.Item2.WriteTo(_arguments);
                });
            }

            /// <summary>
            /// Returns the number of parameters that will safely fit into a single request packet, assuming the
            /// number of parameters and the maximum request and reply sizes. Always returns at least one, so at least
            /// one remains to execute the stepped algorithm.
            /// </summary>
            public static int GetNumRequestPars(int maxRequestSize, int maxReplySize, List<(PanelParameter, Value)> parameters, int startParameterIndex)
            {
                // Request bound: each entry costs 4 handle bytes, 1 type byte and its value bytes.
                // With maxRequestSize 64 and 4-byte values, the size grows 4, 13, 22, 31, 40, 49,
                // 58; a seventh entry would reach 67, so 6 are returned.
                int requestSize = PACKET_HEADER_SIZE + ID_SIZE;

                // Reply bound: the reply holds only one result byte per parameter after the header
                // and overall result, so at most maxReplySize - 4 parameters.
                int numParameters = (maxReplySize - PACKET_HEADER_SIZE - RESULTCODE_SIZE) / RESULTCODE_SIZE;

                int p = startParameterIndex;
                int valueSize;
                while ((p < startParameterIndex + numParameters) && (p < parameters.Count)
                    && (requestSize + (valueSize = (HANDLE_SIZE + DATA_TYPE_SIZE + parameters[p].Item1.ValueNumBytes)) <= maxRequestSize))
                {
                    requestSize += valueSize;
                    p++;
                }
                return Math.Max(1, p - startParameterIndex);
            }

            public static string ElementResult(int resultCode) => resultCode switch
            {
                0 => "Success",
                1 => "Unrecognized handle",
                2 => "Value out of range",
                3 => "Change too large",
                4 => "Configure lockout",
                5 => "Type mismatch",
                6 => "Monitor value",
                SECURITY_LOCKOUT_RESULT_CODE => "Access Denied",
                _ => $"Error #{resultCode}",
            };
        }
        public class ReadBytes : Request
        {
            /// <summary>
            /// Unlike ReadArray, the index and count here are 32-bit.
            /// </summary>
            public ReadBytes(SlUInt32 handle, SlUInt32 index, SlUInt32 count, FinishedDelegate finished) : base(READ_BYTES_ID, finished)
            {
                handle.WriteTo(_arguments);
                index.WriteTo(_arguments);
                count.WriteTo(_arguments);
            }
            public override string Result => _resultCode switch
            {
                1 => "Unrecognized handle",
                2 => "Out of Bounds",
                _ => base.Result,
            };
        }
        public class GetRunStatus : Request
        {
            public GetRunStatus(FinishedDelegate finished) : base(GET_RUN_STATUS_ID, finished) { }
        }
        public class ShutDown : Request
        {
            public ShutDown(FinishedDelegate finished) : base(SHUTDOWN_ID, finished) { }
            /// <summary>
            /// Code 0 has its own text here, so expiry, which leaves the code at 0, has to be
            /// tested first; the same holds for every override below that tests _hasExpired.
            /// </summary>
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "Lock IO issued; control shutdown initiated",
                1 => "Cannot shutdown control",
                _ => base.Result,
            };
        }
        public class Reset : Request
        {
            public Reset(FinishedDelegate finished) : base(RESET_CONTROL_ID, finished) { }
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "Reset control issued",
                1 => "Reset lockout",
                _ => base.Result,
            };
        }
        public class SaveValues : Request
        {
            public SaveValues(FinishedDelegate finished) : base(SAVE_VALUES_ID, finished) { }
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "Save to non-volatile memory issued",
                1 => "Memory error",
                _ => base.Result,
            };
        }
        /// <summary>
        /// Sends no arguments and uses whatever identifier the caller passes, such as one of the
        /// public GET_*_IDENTIFIER_ID constants.
        /// </summary>
        public class GetSystemIdString : Request
        {
            public GetSystemIdString(byte requestId, FinishedDelegate finished) : base(requestId, finished) { }
        }
        public class GetApplicationIdentifier : Request
        {
            public GetApplicationIdentifier(FinishedDelegate finished) : base(GET_APPLICATION_IDENTIFIER_ID, finished) { }
        }
        public class SetConfigID : Request
        {
            public SetConfigID(string value, FinishedDelegate finished) : base(SET_CONFIGURATION_IDENTIFIER_ID, finished)
            {
                new SlString(value).WriteTo(_arguments);
            }
            public override string Result => _resultCode switch
            {
                1 => "Invalid identifier",
                _ => base.Result,
            };
        }
        public class SetControlID : Request
        {
            /// <summary>
            /// Kept only so the success text can echo the new identifier.
            /// </summary>
            private readonly string _value;
            public SetControlID(string value, FinishedDelegate finished) : base(SET_CONTROL_IDENTIFIER_ID, finished)
            {
                _value = value;
                new SlString(value).WriteTo(_arguments);
            }
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "ControlID set to '" + _value + "'",
                1 => "Identifier already set",
                _ => base.Result,
            };
        }
        public class SetSecurityLevel : Request
        {
            private readonly byte _level;
            /// <summary>
            /// Sets the security level of the control. The password is sent as a hash that the control compares
            /// with its own run-time hash calculation.
            /// </summary>
            /// <param name="password">In plain text, before being hashed.</param>
            public SetSecurityLevel(byte level, string password, FinishedDelegate finished) : base(SET_SECURITY_LEVEL_ID, finished)
            {
                _level = level;
                // The level byte goes first, then the 32-bit hash.
                new SlUInt8(level).WriteTo(_arguments);
                // Hash the password using the Java string hash algorithm
                int h = 0;
                for (int i = 0; i < password.Length; ++i)
                {
                    // Overflow wraps in the default unchecked context, so a password of any length
                    // yields a 32-bit value. For "ab", h becomes 97, then 31 × 97 + 98 = 3105; an
                    // empty password hashes to 0.
                    h = 31 * h + password[i];
                }
                new SlInt32(h).WriteTo(_arguments);
            }
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "Access level set",
                1 => "Invalid level",
                _ => base.Result,
            };
            public byte Level => _level;
        }
        public class Login : Request
        {
            public Login(string username, string password, FinishedDelegate finished) : base(LOGIN_ID, finished)
            {
                // Username and password go out as two SlStrings, username first.
                new SlString(username).WriteTo(_arguments);
                new SlString(password).WriteTo(_arguments);
            }
            public override string Result => _hasExpired ? base.Result : _resultCode switch
            {
                0 => "Logged in",
                1 => "Unsupported credentials",
                2 => "Expired account",
                _ => base.Result,
            };
        }
        public class GetSidHandle : Request
        {
            /// <summary>
            /// Looks up the handle of the value named __SID through the value-handle request; the
            /// handle stays in the reply payload for the finished handler to read.
            /// </summary>
            public GetSidHandle(FinishedDelegate finished) : base(GET_VALUE_HANDLE_ID, finished)
            {
                new SlString("__SID").WriteTo(_arguments);
            }
            public override string Result => _resultCode switch
            {
                1 => "Unknown value name",
                _ => base.Result,
            };
        }
    }
}

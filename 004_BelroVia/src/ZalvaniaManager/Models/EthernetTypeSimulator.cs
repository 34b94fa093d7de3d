using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalvaniaManager.Models;

// Simulates replies from the RDM device, so that requests can be answered without a connected device
public static class EthernetTypeSimulator
{
    // A dictionary mapping request numbers to simple string responses for various requests. This pattern
    // could be extended to cover other requests as needed. The request number is parsed from the
    // request data with 'TryParse' below.
    private static readonly Dictionary<int, string> SimpleRequestResponses = new()
    {
        { 00, CMD_NOT_IMPLEMENTED },    // 00    : REQ_None
        { 01, CMD_NOT_IMPLEMENTED },    // 00x01 : REQ_Login

        { 02, CMD_NOT_IMPLEMENTED },    // 00x02 : REQ_GetAccountInfo

        { 03, "/mnt/ramdrive/public/applications" },                                                // 00x03
        { 04, CMD_NOT_IMPLEMENTED },    // 00x04
        { 05, CMD_NOT_IMPLEMENTED },    // 00x05

        { 06, CMD_NOT_IMPLEMENTED },    // 00x06

        { 07, CMD_NOT_IMPLEMENTED },    // 00x07

        { 08, CMD_NOT_IMPLEMENTED },    // 00x08

        { 09, CMD_NOT_IMPLEMENTED },    // 00x09

        { 10, CMD_NOT_IMPLEMENTED },    // 00x0a

        { 11, CMD_NOT_IMPLEMENTED },    // 00x0b

        { 12, CMD_NOT_IMPLEMENTED },    // 00x0c

        { 13, "/mnt/data/public/masterprogfiles" },                                                 // 00x0d
        { 14, CMD_NOT_IMPLEMENTED },    // 00x0e
        { 15, CMD_NOT_IMPLEMENTED },    // 00x0f
        { 16, CMD_NOT_IMPLEMENTED },    // 00x10
        { 17, CMD_NOT_IMPLEMENTED },    // 00x11

        { 18, CMD_NOT_IMPLEMENTED },    // 00x12

        { 19, CMD_NOT_IMPLEMENTED },    // 00x13

        { 20, CMD_NOT_IMPLEMENTED },    // 00x14

        { 21, CMD_NOT_IMPLEMENTED },    // 00x15
        { 22, CMD_NOT_IMPLEMENTED },    // 00x16
        { 23, CMD_NOT_IMPLEMENTED },    // 00x17

        { 24, CMD_NOT_IMPLEMENTED },    // 00x18

        { 25, CMD_NOT_IMPLEMENTED },    // 00x19

        { 26, CMD_NOT_IMPLEMENTED },    // 00x1a

        { 27, CMD_NOT_IMPLEMENTED },    // 00x1b
        { 28, CMD_NOT_IMPLEMENTED },    // 00x1c
        { 29, "/opt/ww" },                                                                          // 00x1d
        { 63, "/var/log"},                                                                          // 63  (hex 0x3f)
        { 0x46, "/etc/ww-keys"},                                                                    // Request::REQ_GetWWKeysDir
        { 71, "/mnt/ramdrive/public/applications" },                                                // 0x47
        { 72, "/mnt/ramdrive/public/applications/ramlog" },                                         // 0x48
        { 73, "/opt/ww" },                                                                          // 0x49
        { 1000, "/mnt/ramdrive/public/applications" }
    };

    /// <summary>
    /// Table entries refer to this name, so every request without a real canned answer gets the
    /// same reply.
    /// </summary>
    private const string CMD_NOT_IMPLEMENTED = "Command not (yet?) implemented in simulator.";

    // Mimicking the original function, but returning a canned response
    public static string Send(long key, byte[] data, ref string errorMessage)
    {
        // Clear the error message
        errorMessage = string.Empty;

        // Empty input yields an empty reply and an error message, never an exception.
        if (data == null || data.Length == 0)
        {
            errorMessage = "No data provided.";
            return string.Empty;
        }

        // The request number is the text before the first '\0', matching the format built by
        // AMProtocol.StartRequest.
        int requestNumberDecimal = 0;

        
        try
        {
            // Request data is ASCII digits and '\0' separators, so ASCII decoding keeps the fields
            // intact.
            string dataString = Encoding.ASCII.GetString(data);
            // Convert data to string, split by '\0'
            string[] stringSegments = dataString.Split('\0');

            // 'stringSegments' contains an array containing first the ASCII integer of the request number, and any string arguments thereafter

            // Step 1. Parse the first string as the request number
            if (int.TryParse(stringSegments[0], out requestNumberDecimal))
            {
                // Step 2. Look up the response string in the dictionary and return it, or report an unknown request.
                if (SimpleRequestResponses.TryGetValue(requestNumberDecimal, out string? resultValue))
                {
                    // The canned text is returned with no request number or result code fields.
                    // Callers of the simulator get only the text.
                    return resultValue;
                }
                else
                {
                    // Numbers that parse but are missing from the table are reported, rather than
                    // answered with a default text.
                    errorMessage = $"Unknown request value: {requestNumberDecimal}";
                    return string.Empty;
                }
            }
            else
            {
                errorMessage = "Could not parse request value from data: '" + stringSegments[0] + "'";
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            // Catches any decoding or lookup failure, so the simulator never throws to its caller.
            errorMessage = "Exception parsing request: " + ex.Message;
            return string.Empty;
        }
    }
}

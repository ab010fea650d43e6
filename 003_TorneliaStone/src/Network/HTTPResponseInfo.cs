/*
 * Records the outcome of one request as a status code, an optional error text and a timestamp from
 * Time.SecondsSinceStartup. Negative codes stand for client-side or transport failures rather than
 * server replies. For those, the constructor replaces any given error text with a fixed
 * description looked up by code. IsError treats the result as failed when the code is anything but
 * 200 or when error text is present, and ToString renders all three fields for logs.
 */
using Tornelia.Stone.Utils;
using System;

namespace Tornelia.Stone.Network
{
    public class HTTPResponseInfo
    {
        /// <summary>
        /// Seconds since startup at construction, taken from the Utils Time helper rather than
        /// wall-clock time.
        /// </summary>
        public readonly double Timestamp;
        public readonly long HTTPCode;
        public readonly string Error;

        public HTTPResponseInfo(long httpCode, string error = null)
        {
            Timestamp = Time.SecondsSinceStartup;
            HTTPCode = httpCode;
            // For a negative code the caller's error argument is discarded, so code -1001 always
            // yields "Timed Out". For zero or positive codes the given error is kept as is, and it
            // may be null.
            Error = HTTPCode < 0? GetNegativeCodeMessage(HTTPCode) : error;
            
        }

        /// <summary>
        /// True for any code other than 200, and also for 200 when error text is present. Negative
        /// codes always count as errors, since they differ from 200 and also receive a non-empty
        /// message.
        /// </summary>
        public bool IsError()
        {
            return HTTPCode != Network.HTTPCode.OK || !string.IsNullOrEmpty(Error);
        }

        public override string ToString()
        {
            return $"HTTP error code: {HTTPCode} error: '{Error}' timestamp: {Timestamp}";
        }

        #region HardMapNegatives

	    /// <summary>
	    /// Maps a negative code to text in up to two switch passes. Codes at or below -1200 are
	    /// tried against the certificate and file-transfer table, and the rest against the
	    /// local-file table. Anything unmatched then falls into the general switch below.
	    /// </summary>
	    private static string GetNegativeCodeMessage(long httpCode)
	    {
            if (httpCode <= -1200)
            {
                switch (httpCode)
                {
                    case -1202: // From: -1202
                        return "Server Certificate Untrusted";
                    case -1201: // From: -1201
                        return "Server Certificate Has Bad Date";
                    // -2000 lives in this branch because it is below -1200; the general switch has
                    // no case for it, so it must stay here to be found.
                    case -2000:
                        return "Cannot Load From Network";
                    case -3007: // From: -3007
                        return "Download Decoding Failed To Complete";
                    case -3006: // From: -3006
                        return "Download Decoding Failed Mid Stream";
                    case -3005: // From: -3005
                        return "Cannot Move File";
                    case -3004: // From: -3004
                        return "Cannot Remove File";
                    case -3003: // From: -3003
                        return "Cannot Write To File";
                    case -3002: // From: -3002
                        return "Cannot Close File";
                    case -3001: // From: -3001
                        return "Cannot Open File";
                    case -3000: // From: -3000
                        return "Cannot Create File";
                    case -1206: // From: -1206
                        return "Client Certificate Required";
                    case -1205: // From: -1205
                        return "Client Certificate Rejected";
                    case -1203: // From: -1203
                        return "Server Certificate Has Unknown Root";
                    case -1204: // From: -1204
                        return "Server Certificate Not Yet Valid";
                    case -1200: // From: -1200
                        return "Secure Connection Failed";
                }
            }
            else
            {
                switch (httpCode)
                {
                    case -1104: // From: -1104
                        return "File Outside Safe Area";
                    case -1103: // From: -1103
                        return "Data Lengt hExceeds Maximum";
                    case -1102: // From: -1102
                        return "No Permissions To ReadFile";
                    case -1101: // From: -1101
                        return "File Is Directory";
                    case -1100: // From: -1100
                        return "File Does Not Exist";
                }
            }
            
            // Reached when the ranged switch found no match. No case here is below -1200, so -1250
            // ends at "Unknown negative code". -1005 matches nothing in the else branch and
            // returns "Network Connection Lost" here.
            switch (httpCode)
            {
                case -1:
                    return "Unknown";
                case -999: // From: -999
                    return "Cancelled";
                case -1000: // From: -1000
                    return "Bad URL";
                case -1001: // From: -1001
                    return "Timed Out";
                case -1002: // From: -1002
                    return "Unsupported URL";
                case -1003: // From: -1003
                    return "Cannot Find Host";
                case -1004: // From: -1004
                    return "Cannot Connect To Host";
                case -1005: // From: -1005
                    return "Network Connection Lost";
                case -1006: // From: -1006
                    return "DNS Lookup Failed";
                case -1007: // From: -1007
                    return "HTTP Too Many Redirects";
                case -1008: // From: -1008
                    return "Resource Unavailable";
                case -1009: // From: -1009
                    return "Not Connected To Internet";
                case -1010: // From: -1010
                    return "Redirect To Non Existent Location";
                case -1011: // From: -1011
                    return "Bad Server Response";
                case -1012: // From: -1012
                    return "User Cancelled Authentication";
                case -1013: // From: -1013
                    return "User Authentication Required";
                case -1014: // From: -1014
                    return "Zero Byte Resource";
                case -1015: // From: -1015
                    return "Cannot Decode Raw Data";
                case -1016: // From: -1016
                    return "Cannot Decode Content Data";
                case -1017: // From: -1017
                    return "Cannot Parse Response";
                case -1022: // From: -1022
                    return "App Transport Security Requires Secure Connection";
                case -1018: // From: -1018
                    return "International Roaming Off";
                case -1019: // From: -1019
                    return "Call Is Active";
                case -1020: // From: -1020
                    return "Data Not Allowed";
                case -1021: // From: -1021
                    return "Request Body Stream Exhausted";
                case -996: // From: -996
                    return "Background Session Requires Shared Container";
                case -995: // From: -995
                    return "Background Session In Use By Another Process";
                case -997: // From: -997
                    return "Background Session Was Disconnected";
                default:
                    // Non-negative codes get an empty string, so this method never returns null.
                    if (httpCode >= 0)
                    {
                        return string.Empty;
                    }
                    return "Unknown negative code";
            }
        }

        #endregion HardMapNegatives
    }
}

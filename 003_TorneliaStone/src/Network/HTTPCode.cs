/*
 * Named long status codes for comparing response results: the standard HTTP codes, plus one
 * negative custom code that matches the untrusted-certificate entry in HTTPResponseInfo.
 */
using Tornelia.Stone.Utils;

namespace Tornelia.Stone.Network
{
	public class HTTPCode
	{
		//CUSTOM
        public const long SSL_CERT_UNTRUSTED = -1202;
		
		//HTTP
		public const long UNKNOWN = 0;
		public const long OK = 200;
		public const long FILE_NOT_FOUND = 404;
        public const long CONFLICT = 409;
        public const long TIMEOUT = 408;
        public const long INTERNAL_SERVER_ERROR = 500;
        public const long SERVICE_UNAVAILABLE = 503;
    }
}

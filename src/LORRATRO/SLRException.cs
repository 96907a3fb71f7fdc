using System;
using EDSDKLib;

namespace LORRATRO
{
	public class SLRException : Exception
	{
		// native error code
		public UInt32 Code {get; protected set;}

		/// <summary>
		/// The code is shown in hex, so code 0x8D yields the message "SLR exception: 8D".
		/// </summary>
		internal SLRException(UInt32 code) : base("SLR exception: " + String.Format("{0:X}", code))
		{
			Code = code;
		}

		// throws an exception if code of returned error code is abnormal
		internal static void Check(UInt32 code)
		{
			// Any code other than EDS_ERR_OK throws, including non-fatal status codes.
			if (code != EDSDK.EDS_ERR_OK) {
				throw new SLRException(code);
			}
		}	
	}
}

using System;

namespace PrilaDex
{
	/// <summary>
	/// Holds the objects of the ALVOVIKNet driver.
	/// </summary>
	public class ALVOVIKNetCommunication
	{
		public IIBH_NetPComV ibhnetpcom;
		public IIBH_NetPComV3 ibhnetpcom3;
		public IIIBHnet ibhnet;

		public ALVOVIKNetCommunication()
		{
			// created by type name: there is no COM activation on every runtime
			ibhnetpcom = (IIBH_NetPComV)Activator.CreateInstance("ALVOVIKNet", "ALVOVIKNet.ALVOVIK_NetPComV").Unwrap();
			// Same object as ibhnetpcom, seen through the V3 interface; the cast throws if the
			// created object does not implement it.
			ibhnetpcom3 = (IIBH_NetPComV3)ibhnetpcom;
			ibhnet = (IIIBHnet)Activator.CreateInstance("ALVOVIKNet", "ALVOVIKNet.ALVOVIKnet").Unwrap();
		}
	}
}

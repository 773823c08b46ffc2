/*
 * Declares two IDispatch COM interfaces of the network driver. The first opens and closes a handle
 * by device name, fills a byte life list marshalled as a SAFEARRAY by reference, and passes data
 * arrays. The second adds a connect request with data, a device reset and a forced termination.
 * Calls bind by each member's DispId, not by declaration order.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

	#region Imported Interface definitions
	#region IIBH_NetPComV Definition
	[ComImportAttribute()]
	[GuidAttribute("2AF729E7-56B2-4938-AB42-460FB27E17B9")]
	[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIBH_NetPComV
	{
		[DispId(0x00000005)]
		int ErrorNumber
		{
			get;
		}

		[DispId(0x00000001)]
		void MPI_close(int Handle);

		[DispId(0x00000009)]
		void MPI_ConnRequest(int Handle, int MPIAddress);

		[DispId(0x00000007)]
		void MPI_LifeList(int Handle, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)] ref byte[] lifeList);

		[DispId(0x00000002)]
		void MPI_open(string device, ref int Handle);

		[DispId(0x00000006)]
		void MPI_receive(int Handle, Array data);

		[DispId(0x00000003)]
		void MPI_send(int Handle, Array data);

	}
	#endregion	
	#region IIBH_NetPComV2 Definition
	[ComImportAttribute()]
	[GuidAttribute("6F105054-EA20-462B-8DAE-A64710EE1E8B")]
	[InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIBH_NetPComV2
	{
		[DispId(0x00000003)]
		void ForceAppTerminate();

		[DispId(0x00000001)]
		void MPIConnRequest2(int Handle, int MPIAddress, int Len, Array data);

		[DispId(0x00000002)]
		void ResetDevice(string device);
	}
	#endregion

	#endregion

/*
 * Declares the managed side of a COM automation link to a PLC driver. It holds a CommState enum of
 * lifecycle states and four IDispatch interfaces whose members are reached by DispId through late
 * binding. IIIBHnet covers station lookup, connecting, reading and writing process areas, and CPU
 * status. IIIBHnet2 and IIIBHnet3 add device reset, list queries, routed and DP connections, and
 * block and array transfer. IIBH_NetPComV3 exposes DP calls that return void and report status
 * through a ref Error value. The Guid on each interface must match the interface ID the component
 * registers, or the cast to it fails.
 */
using System;
using System.Runtime.InteropServices;

namespace PrilaDex
{
	/// <summary>
	/// Values are pinned from 0 to 11 so that casts between int and CommState keep their meaning if
	/// members are reordered; no member in this file takes or returns the enum.
	/// </summary>
	public enum CommState : int
	{
		up = 0,
		new_created = 1,
		existing_created = 2,
		new_enabled = 3,
		running = 4,
		configured = 5,
		communication_set = 6,
		going_online = 7,
		going_offline = 8,
		online = 9,
		destroyed = 10,
		zombie = 11

	};
}

	/// <summary>
	/// Declared after namespace PrilaDex closes, so this and the following interfaces sit in the
	/// global namespace. As InterfaceIsIDispatch, each call goes through IDispatch::Invoke with the
	/// member's DispId, so the DispIds must match the component and declaration order does not
	/// matter.
	/// </summary>
	[ComImport, Guid("72D1B5E1-9ED5-44D7-8F13-8E4E8A5092E2"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIIBHnet
	{
		/// <summary>
		/// pVal is passed by ref so the component can replace the caller's string; the caller reads
		/// the new value from its own variable after the call.
		/// </summary>
		[DispId(1)]
		void FirstStation(ref string pVal);

		[DispId(2)]
		void NextStation(ref string pVal);

		[DispId(3)]
		void Connect(string Station, int MPIAdr);

		[DispId(4)]
		void Disconnect();

		/// <summary>
		/// ReadVal returns its result through ref val, while ReadVals takes the Array by value;
		/// IIIBHnet3.DotNetReadVals takes the same address arguments with ref object so the
		/// component can hand back a whole value.
		/// </summary>
		[DispId(5)]
		void ReadVal(int typ, int nr, int DBNr, int size, ref int val);

		[DispId(6)]
		void ReadVals(int typ, int nr, int DBNr, int size, Array vals);

		[DispId(7)]
		void WriteVal(int typ, int nr, int DBNr, int size, int val);

		[DispId(8)]
		void WriteVals(int typ, int nr, int DBNr, int size, Array vals);

		[DispId(9)]
		void PLC_Store();

		[DispId(10)]
		void PLC_Restore();

		/// <summary>
		/// Property DispIds do not follow declaration order (11, then 14 to 17, then 12, 13, 18
		/// onward). PLC_Stop, PLC_Run_OB100, PLC_Run_OB101, PLC_Terminate and PLC_Load are
		/// set-only, so they can only be assigned.
		/// </summary>
		[DispId(11)]
		int PLC_Run
		{
			get;
		}
		[DispId(14)]
		int PLC_Stop
		{
			set;
		}
		[DispId(15)]
		int PLC_Run_OB100
		{
			set;
		}
		[DispId(16)]
		int PLC_Run_OB101
		{
			set;
		}
		[DispId(17)]
		int PLC_Terminate
		{
			set;
		}
		[DispId(12)]
		int PLC_Version
		{
			get;
		}
		[DispId(13)]
		int PLC_Cycles
		{
			get;
		}
		[DispId(18)]
		string PLC_SerialNr
		{
			get;
		}
		[DispId(19)]
		string PLC_Name
		{
			get;
		}
		[DispId(20)]
		string PLC_Firma
		{
			get;
		}
		[DispId(21)]
		string PLC_Mlfb
		{
			get;
		}
		[DispId(22)]
		int PLC_CycleAct
		{
			get;
		}
		[DispId(23)]
		int PLC_CycleMin
		{
			get;
		}
		[DispId(24)]
		int PLC_CycleMax
		{
			get;
		}
		[DispId(25)]
		int PLC_JitterMax
		{
			get;
		}
		[DispId(26)]
		int PLC_JitterAct
		{
			get;
		}
		[DispId(27)]
		int PLC_Load
		{
			set;
		}
		[DispId(28)]
		string PLC_InitPath
		{
			get;
		}
		[DispId(29)]
		int PLC_MemTotal
		{
			get;
			set;
		}
		[DispId(30)]
		int PLC_MemFree
		{
			get;
			set;
		}
		/// <summary>
		/// Each get_/set_ pair shares one DispId, so both reach the same dispatch member; the
		/// getter returns the value, and the setter passes it as the last argument pVal after the
		/// same address arguments.
		/// </summary>
		[DispId(31)]
		int get_MD(int nr);

		[DispId(31)]
		void set_MD(int nr, int pVal);

		[DispId(32)]
		int get_MW(int nr);

		[DispId(32)]
		void set_MW(int nr, int pVal);

		[DispId(33)]
		int get_MB(int nr);

		[DispId(33)]
		void set_MB(int nr, int pVal);

		[DispId(34)]
		int get_M(int nr, int bit);

		[DispId(34)]
		void set_M(int nr, int bit, int pVal);

		[DispId(35)]
		int get_ED(int nr);

		[DispId(35)]
		void set_ED(int nr, int pVal);

		[DispId(36)]
		int get_EW(int nr);

		[DispId(36)]
		void set_EW(int nr, int pVal);

		[DispId(37)]
		int get_EB(int nr);

		[DispId(37)]
		void set_EB(int nr, int pVal);

		[DispId(38)]
		int get_E(int nr, int bit);

		[DispId(38)]
		void set_E(int nr, int bit, int pVal);

		[DispId(39)]
		int get_AD(int nr);

		[DispId(39)]
		void set_AD(int nr, int pVal);

		[DispId(40)]
		int get_AW(int nr);

		[DispId(40)]
		void set_AW(int nr, int pVal);

		[DispId(41)]
		int get_AB(int nr);

		[DispId(41)]
		void set_AB(int nr, int pVal);

		[DispId(42)]
		int get_A(int nr, int bit);

		[DispId(42)]
		void set_A(int nr, int bit, int pVal);

		/// <summary>
		/// The D family takes the block number DBNr before nr, and get_D/set_D add bit after nr,
		/// unlike the one-argument M, E and A word accessors.
		/// </summary>
		[DispId(43)]
		int get_DD(int DBNr, int nr);

		[DispId(43)]
		void set_DD(int DBNr, int nr, int pVal);

		[DispId(44)]
		int get_DW(int DBNr, int nr);

		[DispId(44)]
		void set_DW(int DBNr, int nr, int pVal);

		[DispId(45)]
		int get_DB(int DBNr, int nr);

		[DispId(45)]
		void set_DB(int DBNr, int nr, int pVal);

		[DispId(46)]
		int get_D(int DBNr, int nr, int bit);

		[DispId(46)]
		void set_D(int DBNr, int nr, int bit, int pVal);

		[DispId(47)]
		string get_Station(int nr);
	}

	/// <summary>
	/// DispIds restart at 1 because each dispatch interface has its own numbering; this is a
	/// separate Guid, so the object must be cast to it on its own.
	/// </summary>
	[ComImport, Guid("9488FED9-8D4A-42EB-836B-335222C68AAE"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIIBHnet2
	{
		[DispId(1)]
		void ResetDevice(string device);
		[DispId(2)]
		int Key_Position
		{
			get;
		}
		/// <summary>
		/// LifeList and SZ_List hand results back through ref object, so the caller gets whatever
		/// VARIANT the component stores and must cast it.
		/// </summary>
		[DispId(3)]
		void LifeList(string device, ref object LifeList);
		[DispId(4)]
		void SZ_List(int SZL_ID, int INDEX, ref object SZ_List);
		[DispId(5)]
		void TerminateDriver();
	}

	[ComImport, Guid("C147DF8F-0D43-4580-A8FA-FD597F79610E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIIBHnet3
	{
		[DispId(1)]
		void Connect_DP(string Station, Int32 DPAdr, Int32 Rack, Int32 Slot);
		[DispId(2)]
		void Subnet_Connect_DP(
			string Station,
			int MPIStart,
			int MPIZiel,
			int RackZiel,
			int SlotZiel,
			int Subnet_HH,
			int Subnet_LL
			);

		[DispId(3)]
		void Subnet_Connect_IP(
			string Station,
			int MPIStart,
			string IPZiel,
			int RackZiel,
			int SlotZiel,
			int Subnet_HH,
			int Subnet_LL
			);

		[DispId(4)]
		void SubnetConnectH1(
			string Station,
			int MPIStart,
			string H1Ziel,
			int RackZiel,
			int SlotZiel,
			int Subnet_HH,
			int Subnet_LL
			);

		/// <summary>
		/// Both the buffer DB and its length Len are ref, so the component decides the returned
		/// data and its size; WriteDB takes both by value as input only.
		/// </summary>
		[DispId(5)]
		void ReadDB(
			int DBNr,
			ref object DB,
			ref Int32 Len);

		[DispId(6)]
		void WriteDB(
			int DBNr,
			object DB,
			Int32 Len
			);

		[DispId(7)]
		void DotNetReadVals(int typ, int nr, int DBNr, int size, ref object vals);
		[DispId(8)]
		void DotNetWriteVals(int typ, int nr, int DBNr, int size, object vals);
	}
	#region DP_Interface
	/// <summary>
	/// Every call takes Handle first and returns status through ref Error rather than a return
	/// value or exception from the method itself.
	/// </summary>
	[ComImport, Guid("5C32D169-3FB9-45E2-A431-F07C1ADE4F92"),InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IIBH_NetPComV3
	{
		[DispId(1)]
		void GetMasterDiag(Int32 Handle, Int32 DPAddress, Int32 DiagNo, Array data, ref Int32 Len, ref Int32 Error);

		/// <summary>
		/// data is marshaled as a SAFEARRAY of VT_UI1 by ref, so the component can replace the
		/// caller's byte[] with an array of its own size, with Len reporting the length.
		/// </summary>
		[DispId(2)]
		void GetSlaveDiag(Int32 Handle, Int32 DPAddress, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UI1)]ref byte[] data, ref Int32 Len, ref Int32 Error);

		[DispId(3)]
		void MasterMasterComm(Int32 Handle, Int32 DPAddress, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error);

		[DispId(4)]
		void GetSlaveConfig(Int32 Handle, Int32 DPAddress, Array data, ref Int32 Len, ref Int32 Error);

		[DispId(5)]
		void SetSlaveAddress(Int32 Handle, Int32 OldAddress, Int32 NewAdress, Int32 Id, Int32 Parameter, Array data, Int32 Len, ref Int32 Error);

		[DispId(6)]
		void SetParameter(Int32 Handle, Int32 DPAddress, Int32 Parameter, Array data, Int32 Len, ref Int32 Error);

		[DispId(7)]
		void CheckConfig(Int32 Handle, Int32 DPAddress, Array data, Int32 Len, ref Int32 Error);

		[DispId(8)]
		void GlobalControl(Int32 Handle, Int32 Command, Int32 Group, ref Int32 Error);

		[DispId(9)]
		void SapActivate(Int32 Handle, Int32 Sap, Int32 Access, Int32 ReqLow, Int32 ReqHigh, Int32 IndLow, Int32 IndHigh, ref Int32 Error);

		[DispId(10)]
		void SapDeActivate(Int32 Handle, Int32 Sap, ref Int32 Error);

		[DispId(11)]
		void SendSrd(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error);

		[DispId(12)]
		void SendSda(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, ref Int32 Error);

		[DispId(13)]
		void SendSdn(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, ref Int32 Error);

		[DispId(14)]
		void SetBusparameterDP(Int32 Handle, Array Busparameter, Int32 Len, ref Int32 Error);

		[DispId(15)]
		void GetBusparameterDP(Int32 Handle, Array Busparameter, ref Int32 Len, ref Int32 Error);

		[DispId(16)]
		void DPV1Read(Int32 Handle, Int32 Slot, Int32 Index, Int32 Length, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UI1)]ref byte[] data, ref Int32 Response, ref Int32 Error);

		/// <summary>
		/// Marked In only, so changes the component makes to data are not copied back; DPV1Read and
		/// DPV1Initiate take it by ref instead.
		/// </summary>
		[DispId(17)]
		void DPV1Write(Int32 Handle, Int32 Slot, Int32 Index, Int32 Length, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UI1)]byte[] data, ref Int32 Response, ref Int32 Error);

		[DispId(18)]
		void DPV1Initiate(Int32 Handle, Int32 DPAddress, Int32 Len, [In, Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_UI1)]ref byte[] data, ref Int32 Error);

		/// <summary>
		/// SendLen is input only while RcvLen is ref, so the component reports how many bytes it
		/// placed in RcvData.
		/// </summary>
		[DispId(19)]
		void Data_Exchange(Int32 Handle, Int32 DPAddress, Int32 Flags, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error);

	}
	#endregion DP_Interface

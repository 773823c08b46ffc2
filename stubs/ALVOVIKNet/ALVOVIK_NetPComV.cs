// Stand-in of the ALVOVIKNet driver's MPI and DP object (a device driver, not rebuilt here),
// working on the simulated network of Bus.cs. Members that the DTMs do not call throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ALVOVIKNet
{
	public class ALVOVIK_NetPComV : IIBH_NetPComV, IIBH_NetPComV3
	{
		const int E_FAIL = unchecked((int)0x80004005);

		/// <summary>
		/// An open handle: its station and the device it is connected to.
		/// </summary>
		class Connection
		{
			public string m_station;
			public int m_address = -1;
			public int m_paAddress = -1;
		}

		Bus m_bus = new Bus();
		Dictionary<int, Connection> m_handles = new Dictionary<int, Connection>();
		int m_lastHandle;

		Connection Open(int handle)
		{
			Connection connection;
			if (!m_handles.TryGetValue(handle, out connection))
			{
				throw new COMException("handle " + handle + " is not open", E_FAIL);
			}
			return connection;
		}

		Connection Connected(int handle)
		{
			Connection connection = Open(handle);
			if (connection.m_address < 0)
			{
				throw new COMException("handle " + handle + " has no DP/V1 connection", E_FAIL);
			}
			return connection;
		}

		string RecordKey(Connection connection, int slot, int index)
		{
			return Bus.RecordKey(connection.m_station, connection.m_address, connection.m_paAddress, slot, index);
		}

		public void MPI_open(string device, ref int Handle)
		{
			lock (this)
			{
				if (!m_bus.Stations.Contains(device))
				{
					throw new COMException("no ALVOVIKNet station " + device, E_FAIL);
				}
				Connection connection = new Connection();
				connection.m_station = device;
				Handle = ++m_lastHandle;
				m_handles[Handle] = connection;
			}
		}

		public void MPI_close(int Handle)
		{
			lock (this)
			{
				m_handles.Remove(Handle);
			}
		}

		public void MPI_LifeList(int Handle, ref byte[] lifeList)
		{
			lock (this)
			{
				Connection connection = Open(Handle);
				lifeList = new byte[127];
				for (int i = 0; i < lifeList.Length; i++)
				{
					lifeList[i] = (byte)(m_bus.Ident(connection.m_station, i) < 0 ? 0xFF : 0);
				}
			}
		}

		public void GetSlaveDiag(Int32 Handle, Int32 DPAddress, ref byte[] data, ref Int32 Len, ref Int32 Error)
		{
			lock (this)
			{
				int ident = m_bus.Ident(Open(Handle).m_station, DPAddress);
				if (ident < 0)
				{
					throw new COMException("no slave at " + DPAddress, E_FAIL);
				}
				data = new byte[] { 0, 0, 0, 0, (byte)(ident >> 8), (byte)ident };
				Len = data.Length;
				Error = 0;
			}
		}

		public void DPV1Initiate(Int32 Handle, Int32 DPAddress, Int32 Len, ref byte[] data, ref Int32 Error)
		{
			lock (this)
			{
				Connection connection = Open(Handle);
				if (m_bus.Ident(connection.m_station, DPAddress) < 0)
				{
					throw new COMException("no slave at " + DPAddress, E_FAIL);
				}
				connection.m_address = DPAddress;
				connection.m_paAddress = -1;
				if (Len > 15 && data[14] == 1)
				{
					// destination network address: its MAC address ends with the PA device's address
					connection.m_paAddress = data[16 + data[13] + data[15] - 1];
				}
				data[1] = 240;
				Error = 0;
			}
		}

		public void DPV1Read(Int32 Handle, Int32 Slot, Int32 Index, Int32 Length, ref byte[] data, ref Int32 Response, ref Int32 Error)
		{
			lock (this)
			{
				byte[] record = m_bus.Record(RecordKey(Connected(Handle), Slot, Index));
				if (record == null)
				{
					data = new byte[0];
					Response = 0xDE | 0x80 << 8 | 0xB0 << 16;
				}
				else
				{
					data = new byte[Math.Min(Length, record.Length)];
					Array.Copy(record, data, data.Length);
					Response = 0x5E;
				}
				Error = 0;
			}
		}

		public void DPV1Write(Int32 Handle, Int32 Slot, Int32 Index, Int32 Length, byte[] data, ref Int32 Response, ref Int32 Error)
		{
			lock (this)
			{
				byte[] record = new byte[Length];
				Array.Copy(data, record, Length);
				// In this stub the written record goes only into the simulated bus held by this
				// object, where later DPV1Read calls on the same object find it, unlike the real
				// driver, which sends the record to the device.
				m_bus.StoreRecord(RecordKey(Connected(Handle), Slot, Index), record);
				Response = 0x5F;
				Error = 0;
			}
		}

		public int ErrorNumber { get { throw new NotSupportedException(); } }
		public void MPI_ConnRequest(int Handle, int MPIAddress) { throw new NotSupportedException(); }
		public void MPI_receive(int Handle, Array data) { throw new NotSupportedException(); }
		public void MPI_send(int Handle, Array data) { throw new NotSupportedException(); }
		public void GetMasterDiag(Int32 Handle, Int32 DPAddress, Int32 DiagNo, Array data, ref Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void MasterMasterComm(Int32 Handle, Int32 DPAddress, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error) { throw new NotSupportedException(); }
		public void GetSlaveConfig(Int32 Handle, Int32 DPAddress, Array data, ref Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void SetSlaveAddress(Int32 Handle, Int32 OldAddress, Int32 NewAdress, Int32 Id, Int32 Parameter, Array data, Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void SetParameter(Int32 Handle, Int32 DPAddress, Int32 Parameter, Array data, Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void CheckConfig(Int32 Handle, Int32 DPAddress, Array data, Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void GlobalControl(Int32 Handle, Int32 Command, Int32 Group, ref Int32 Error) { throw new NotSupportedException(); }
		public void SapActivate(Int32 Handle, Int32 Sap, Int32 Access, Int32 ReqLow, Int32 ReqHigh, Int32 IndLow, Int32 IndHigh, ref Int32 Error) { throw new NotSupportedException(); }
		public void SapDeActivate(Int32 Handle, Int32 Sap, ref Int32 Error) { throw new NotSupportedException(); }
		public void SendSrd(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error) { throw new NotSupportedException(); }
		public void SendSda(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, ref Int32 Error) { throw new NotSupportedException(); }
		public void SendSdn(Int32 Handle, Int32 DPAddress, Int32 SSap, Int32 DSap, Int32 Prio, Array SendData, Int32 SendLen, ref Int32 Error) { throw new NotSupportedException(); }
		public void SetBusparameterDP(Int32 Handle, Array Busparameter, Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void GetBusparameterDP(Int32 Handle, Array Busparameter, ref Int32 Len, ref Int32 Error) { throw new NotSupportedException(); }
		public void Data_Exchange(Int32 Handle, Int32 DPAddress, Int32 Flags, Array SendData, Int32 SendLen, Array RcvData, ref Int32 RcvLen, ref Int32 Error) { throw new NotSupportedException(); }
	}
}

/*
 * Carries one Profibus DP/V1 connection from connect to disconnect for the channel. ConnectRequest
 * parses the FDT connect frame, opens a driver handle, issues a new GUID as communication
 * reference and packs the addresses into an initiate buffer. ConnectReqAsync then runs the
 * driver's initiate on a new thread and reports through the stored callback. Each read or write
 * starts a thread that takes the object lock, copies its request into the shared invoke id, slot,
 * index and data fields and runs the driver call, so one transaction uses them at a time. A
 * COMException on a worker, Abort and DisconnectRequest close the handle and clear the reference.
 */
using System;
using System.Collections.Generic;
using System.Text;



using System.Runtime.InteropServices;
using System.Xml;
using System.IO;
using System.Threading;
using Jigfdt.Fdt100;
using Microsoft.Win32;

namespace PrilaDex
{
	public class ALVOVIKNetChildCommunication
	{
		/// <summary>
		/// Callback stored by ConnectRequest; every response of this connection goes to it.
		/// </summary>
		IFdtCommunicationEvents m_commEvents;
		ALVOVIKNetCommunication m_Comm;

		String m_ibhnetStation;
		/// <summary>
		/// Driver handle from MPI_open. A value of 0 means no open connection, which Abort,
		/// DisconnectRequest and the finalizer check.
		/// </summary>
		int m_ibhnetHandle;
		/// <summary>
		/// Stays -1 until ConnectRequest reads busAddress.
		/// </summary>
		int m_busAddr;
		/// <summary>
		/// Set from byte 1 of the initiate buffer after DPV1Initiate has received it by reference,
		/// and passed as the length to every DPV1Read.
		/// </summary>
		int m_max_data_length;

		String m_invokeId;

		String m_communicationReference;

		int m_slot;
		int m_index;
		/// <summary>
		/// Payload of the write being run, set under the lock just before WriteReqAsync.
		/// </summary>
		byte[] m_data;

		/// <summary>
		/// Built by ConnectRequest and consumed by ConnectReqAsync.
		/// </summary>
		byte[] m_initiateData;

		String m_systemTag;

		/// <summary>
		/// All-zero error code sent when the driver reports no error; its length comes from the
		/// registry.
		/// </summary>
		String m_defaultError;

		public ALVOVIKNetChildCommunication(ALVOVIKNetCommunication comm, String station)
		{
			m_ibhnetStation = station;
			m_Comm = comm;
			m_busAddr = -1;
			m_ibhnetHandle = 0;
			m_communicationReference = "";
			m_systemTag = "";

			// DTMerrorCodeLen, defaulting to 2 when absent, sets the number of zeros, e.g. 4 gives
			// "0000". The value must be stored as a DWORD for the int cast to succeed. Without the
			// key the code is "00".
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ALVOVIK belsara GmbH\ALVOVIKNet");
			if (key != null)
			{
				int DTMerrorCodeLen = (int)key.GetValue("DTMerrorCodeLen", 2);
				m_defaultError = new string('0', DTMerrorCodeLen);
				key.Close();
			}
			else
			{
				m_defaultError = "00";
			}

		}

		/// <summary>
		/// Releases a handle left open by a connection that was never aborted or disconnected; it
		/// runs on the finalizer thread.
		/// </summary>
		~ALVOVIKNetChildCommunication()
		{
			if ((m_ibhnetHandle != 0) && (m_Comm.ibhnetpcom != null))
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_ibhnetHandle = 0;
			}
		}

		/// <summary>
		/// GUID string issued by ConnectRequest and matched by the channel; it is set to "" once
		/// the handle is closed.
		/// </summary>
		public String CommunicationReference
		{
			get
			{
				return m_communicationReference;
			}

			set
			{
				m_communicationReference = value;
			}
		}

		public int BusAddress
		{
			get
			{
				return m_busAddr;
			}
		}


		public String SystemTag
		{
			get
			{
				return m_systemTag;
			}

			set
			{
				m_systemTag = value;
			}
		}

		/// <summary>
		/// Returns true once the connect thread starts; the result arrives through
		/// callBack.OnConnectResponse. busAddress and api are required, and a missing
		/// ConnectRequest element or a parse error throws out of this call. systemTag and the
		/// source and destination network addresses are optional.
		/// </summary>
		public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
		{
			//Parse XML frame to get tags
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			/* Load xml direct from string */
			doc.LoadXml(fieldbusFrame);

			/* Create an approiate node to hold the data */
			XmlNode node;

			XmlNamespaceManager xmlNSM = new XmlNamespaceManager(doc.NameTable);
			xmlNSM.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");

			node = doc.SelectSingleNode("x:FDT/x:ConnectRequest", xmlNSM);

			m_busAddr = Convert.ToInt32(node.Attributes["busAddress"].Value);
			byte api = Convert.ToByte(node.Attributes["api"].Value);

			try
			{
				// GetNamedItem returns null for a missing systemTag; the resulting exception is
				// swallowed, so the tag stays empty.
				m_systemTag = node.Attributes.GetNamedItem("systemTag", "x-schema:FDTDataTypesSchema.xml").Value;
			}
			catch
			{
			}

			byte srcApi = 0;
			byte srcScl = 0;
			String srcMacAddr = "";
			bool srcMACValid = false;

			// A missing node or attribute, or an api or scl outside 0..255, leaves srcMACValid
			// false, so the source address block is not used; the destination below follows the
			// same rule.
			try
			{
				node = doc.SelectSingleNode("x:FDT/x:ConnectRequest/x:srcNetworkAddress/x:NetworkAddress", xmlNSM);
				srcApi = Convert.ToByte(node.Attributes["api"].Value);
				srcScl = Convert.ToByte(node.Attributes["scl"].Value);
				srcMacAddr = node.Attributes["networkMACAddress"].Value;
				srcMACValid = true;
			}
			catch
			{
			}

			byte destApi = 0;
			byte destScl = 0;
			String destMacAddr = "";
			bool destMACValid = false;

			try
			{
				node = doc.SelectSingleNode("x:FDT/x:ConnectRequest/x:destNetworkAddress/x:NetworkAddress", xmlNSM);
				destApi = Convert.ToByte(node.Attributes["api"].Value);
				destScl = Convert.ToByte(node.Attributes["scl"].Value);
				destMacAddr = node.Attributes["networkMACAddress"].Value;
				destMACValid = true;
			}
			catch
			{
			}


			m_commEvents = callBack;
			m_invokeId = invokeId;


			// Opened here, before the thread starts, so a COMException from MPI_open reaches the
			// caller directly.
			m_Comm.ibhnetpcom.MPI_open(m_ibhnetStation, ref m_ibhnetHandle);

			//generate new id
			m_communicationReference = System.Guid.NewGuid().ToString();

			// The initiate buffer is 12 fixed header bytes, then a flag/length pair for the source
			// and one for the destination, then the source and destination address blocks. A block
			// is api, scl and the MAC bytes, so its length byte is MAC hex length / 2 + 2. Example
			// with no source and destination MAC "0A0B0C": pairs 0,2 and 1,5, then 0,0 and
			// destApi, destScl, 0x0A, 0x0B, 0x0C, 23 bytes in all.
			List<byte> byteList = new List<byte>();
			byteList.Add(0x57);
			byteList.Add(0x0);
			byteList.Add(0);
			byteList.Add(0);
			byteList.Add(0);
			byteList.Add(0x64);
			byteList.Add(0x03);
			byteList.Add(0x81);
			byteList.Add(0);
			byteList.Add(0x01);
			byteList.Add(0x80);
			byteList.Add(0);

			if (srcMACValid)
			{
				byteList.Add(1);
				byteList.Add((byte)(srcMacAddr.Length / 2 + 2));
			}
			else
			{
				byteList.Add(0);
				byteList.Add(2);
			}

			if (destMACValid)
			{
				byteList.Add(1);
				byteList.Add((byte)(destMacAddr.Length / 2 + 2));
			}
			else
			{
				byteList.Add(0);
				byteList.Add(2);
			}

			if (srcMACValid)
			{
				byteList.Add(srcApi);
				byteList.Add(srcScl);
				byteList.AddRange(ALVOVIKNetChannel.ToByteArray(srcMacAddr));
			}
			else
			{
				byteList.Add(0);
				byteList.Add(0);
			}

			if (destMACValid)
			{
				byteList.Add(destApi);
				byteList.Add(destScl);
				byteList.AddRange(ALVOVIKNetChannel.ToByteArray(destMacAddr));
			}
			else
			{
				// Without a destination address, the api from the ConnectRequest element fills the
				// destination block.
				byteList.Add(api);
				byteList.Add(0);
			}

			m_initiateData = byteList.ToArray();

			try
			{
				Thread connectThread = new Thread(new ThreadStart(this.ConnectReqAsync));

				connectThread.Start();
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Thread body. On a COMException it closes the handle, clears the reference and answers
		/// with a CommunicationError of type abort carrying the system tag; otherwise it answers
		/// with a ConnectResponse.
		/// </summary>
		private void ConnectReqAsync()
		{
			int driverError = 0;
			StringWriter writer = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(writer);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);

			try
			{
				m_Comm.ibhnetpcom3.DPV1Initiate(m_ibhnetHandle, m_busAddr, m_initiateData.Length, ref m_initiateData, ref driverError);
			}
			catch (COMException)
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_communicationReference = "";
				m_ibhnetHandle = 0;

				HWriter.WriteStartElement("CommunicationError", full_ns);
				HWriter.WriteAttributeString("communicationError", "abort");
				HWriter.WriteAttributeString("tag", m_systemTag);
				HWriter.WriteEndElement();
				HWriter.WriteEndElement();
				HWriter.Close();

				writer.Flush();

				m_commEvents.OnConnectResponse(m_invokeId, writer.ToString());

				return;
			}

			// The driver may have rewritten the buffer, so byte 1 is read only after the call.
			m_max_data_length = m_initiateData[1];

			HWriter.WriteStartElement("ConnectResponse");
			// api is always sent as 0, whatever the request asked for.
			HWriter.WriteAttributeString("api", "0");
			HWriter.WriteAttributeString("busAddress", m_busAddr.ToString());
			HWriter.WriteAttributeString("communicationReference", m_communicationReference);

			String errorString = m_defaultError;
			// A nonzero driver error replaces the zeros with its four bytes in hex, in
			// BitConverter's byte order: 0x00000105 on a little-endian machine gives "05010000".
			if (driverError != 0)
			{
				byte[] errorBytes = BitConverter.GetBytes(driverError);
				errorString = BitConverter.ToString(errorBytes, 0, 4).Replace("-", "");
			}

            HWriter.WriteAttributeString("errorCode", errorString);
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			writer.Flush();

			m_commEvents.OnConnectResponse(m_invokeId, writer.ToString());
		}


		/// <summary>
		/// Returns true once the worker thread starts; the data and any error arrive through
		/// OnTransactionResponse. The lock does not order waiting workers, so queued requests may
		/// run in any order.
		/// </summary>
		public bool ReadRequest(String invokeId, int slot, int index)
		{
			try
			{
				// the worker takes the request into the fields once the previous transaction is done with them
				Thread readThread = new Thread(delegate()
				{
					lock (this)
					{
						m_invokeId = invokeId;
						m_slot = slot;
						m_index = index;
						ReadReqAsync();
					}
				});

				readThread.Start();
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads into a 240-byte buffer passed by reference. On a COMException the connection is
		/// torn down as in ConnectReqAsync, and a CommunicationError goes to OnTransactionResponse.
		/// </summary>
		private void ReadReqAsync()
		{
			int driverError = 0;
			int errorCode = 0;
			byte[] data = new byte[240];
			StringWriter writer = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(writer);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);

			try
			{
				m_Comm.ibhnetpcom3.DPV1Read(m_ibhnetHandle, m_slot, m_index, m_max_data_length, ref data, ref errorCode, ref driverError);
			}
			catch (COMException)
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_communicationReference = "";
				m_ibhnetHandle = 0;

				HWriter.WriteStartElement("CommunicationError", full_ns);
				HWriter.WriteAttributeString("communicationError", "abort");
				HWriter.WriteAttributeString("tag", m_systemTag);
				HWriter.WriteEndElement();
				HWriter.WriteEndElement();
				HWriter.Close();

				writer.Flush();

				m_commEvents.OnTransactionResponse(m_invokeId, writer.ToString());

				return;
			}

			HWriter.WriteStartElement("ReadResponse");

			byte[] errorBytes = BitConverter.GetBytes(errorCode);
			String error = m_defaultError;
			
			// Only when the lowest byte of errorCode is 0xde are its other three bytes sent, in
			// hex: 0x00B0A0DE on a little-endian machine gives "A0B000". Any other value sends the
			// default zeros.
			if (errorBytes[0] == 0xde)
			{
				error = BitConverter.ToString(errorBytes,1,3).Replace("-", "");
			}

			HWriter.WriteAttributeString("slot", m_slot.ToString());
			HWriter.WriteAttributeString("index", m_index.ToString());
			HWriter.WriteAttributeString("communicationReference", m_communicationReference);
			HWriter.WriteAttributeString("errorCode", error);
			HWriter.WriteStartElement("CommunicationData", full_ns);
			

			// The whole buffer left by the driver is encoded, not a count of bytes read: {0x01,
			// 0xAB, ...} becomes "01AB...".
			String dataString = BitConverter.ToString(data);
			HWriter.WriteAttributeString("byteArray", dataString.Replace("-", ""));
			
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			writer.Flush();

			m_commEvents.OnTransactionResponse(m_invokeId, writer.ToString());
		}

		/// <summary>
		/// Same threading and lock rules as ReadRequest; data must not be null, because
		/// WriteReqAsync takes its length.
		/// </summary>
		public bool WriteRequest(String invokeId, int slot, int index, byte[] data)
		{
			try
			{
				// the worker takes the request into the fields once the previous transaction is done with them
				Thread writeThread = new Thread(delegate()
				{
					lock (this)
					{
						m_invokeId = invokeId;
						m_slot = slot;
						m_index = index;
						m_data = data;
						WriteReqAsync();
					}
				});

				writeThread.Start();
			}
			catch
			{
				return false;
			}
			
			return true;
		}

		private void WriteReqAsync()
		{
			int driverError = 0;
			int errorCode = 0;
			StringWriter writer = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(writer);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);

			try
			{
				m_Comm.ibhnetpcom3.DPV1Write(m_ibhnetHandle, m_slot, m_index, m_data.Length, m_data, ref errorCode, ref driverError);
			}
			catch (COMException)
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_communicationReference = "";
				m_ibhnetHandle = 0;

				HWriter.WriteStartElement("CommunicationError", full_ns);
				HWriter.WriteAttributeString("communicationError", "abort");
				HWriter.WriteAttributeString("tag", m_systemTag);
				HWriter.WriteEndElement();
				HWriter.WriteEndElement();
				HWriter.Close();

				writer.Flush();

				m_commEvents.OnTransactionResponse(m_invokeId, writer.ToString());

				return;
			}

			byte[] errorBytes = BitConverter.GetBytes(errorCode);
			String error = m_defaultError;
			// Same encoding as for reads, but the marker in the lowest byte is 0xdf.
			if (errorBytes[0] == 0xdf)
			{
				error = BitConverter.ToString(errorBytes, 1, 3).Replace("-", "");
			}

			HWriter.WriteStartElement("WriteResponse");
			HWriter.WriteAttributeString("slot", m_slot.ToString());
			HWriter.WriteAttributeString("index", m_index.ToString());
			HWriter.WriteAttributeString("communicationReference", m_communicationReference);
			HWriter.WriteAttributeString("errorCode", error);
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			writer.Flush();

			m_commEvents.OnTransactionResponse(m_invokeId, writer.ToString());
		}

		/// <summary>
		/// The reference is saved first because closing the handle clears it; OnAbort is raised
		/// with it even when no handle was open.
		/// </summary>
		public void Abort()
		{
			String reference = m_communicationReference;

			if (m_ibhnetHandle != 0)
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_communicationReference = "";
				m_ibhnetHandle = 0;
			}

			m_commEvents.OnAbort(reference);
		}

		/// <summary>
		/// The response is built before the handle is closed, so it still carries the communication
		/// reference. Its errorCode is empty, and the method always returns true.
		/// </summary>
		public bool DisconnectRequest(String invokeId, int api)
		{
			StringWriter writer = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(writer);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);
			HWriter.WriteStartElement("DisconnectResponse");
			HWriter.WriteAttributeString("busAddress", m_busAddr.ToString());
			HWriter.WriteAttributeString("communicationReference", m_communicationReference);
			HWriter.WriteAttributeString("api", api.ToString());
			HWriter.WriteAttributeString("errorCode", "");
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			writer.Flush();

			if (m_ibhnetHandle != 0)
			{
				m_Comm.ibhnetpcom.MPI_close(m_ibhnetHandle);
				m_communicationReference = "";
				m_ibhnetHandle = 0;
			}

			m_commEvents.OnDisconnectResponse(invokeId, writer.ToString());

			return true;
		}

	}
}

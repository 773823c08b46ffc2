/*
 * Exposes a Profibus channel to an FDT frame application through COM. It returns fixed XML
 * descriptions of the channel and its supported protocol, scans the bus for devices, and hands
 * connect, transaction, abort and disconnect frames to per-connection ALVOVIKNetChildCommunication
 * objects kept in m_childComm. Scans, connects and transactions run on new threads, so these
 * methods return only whether the work was started. Results come back later through the parent's
 * OnScanResponse or through the callback given to ConnectRequest. Children are found again by the
 * communicationReference they issued on connect, compared without regard to case, and leave the
 * list on abort or disconnect.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Collections;
using System.Xml;
using System.IO;
using System.Threading;
using Jigfdt.Fdt100;

namespace PrilaDex
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class ALVOVIKNetChannel : IFdtChannel, IFdtChannelSubTopology, IFdtCommunication
	{
		/// <summary>
		/// Owner that supplies the system tag, the shared communication object, the station name,
		/// and the progress, scan and control-opening callbacks.
		/// </summary>
		PrilaDex m_parent;

		/// <summary>
		/// Taken from the parent in ScanRequest and used only by the scan thread.
		/// </summary>
		ALVOVIKNetCommunication m_Comm;
		/// <summary>
		/// Connections added by ConnectRequest and removed by Abort, DisconnectRequest or a failed
		/// connect.
		/// </summary>
		ArrayList m_childComm;
		/// <summary>
		/// Invoke id of the latest scan, echoed back in OnScanResponse.
		/// </summary>
		String m_invokeId;

		/*----------------------------------------------------------------*/

		public ALVOVIKNetChannel(PrilaDex parent)
		{
			m_parent = parent;
			m_childComm = new ArrayList();
			m_invokeId = "";
			m_Comm = null;
		}

		/// <summary>
		/// Ignores both arguments and returns the same document each time: a VersionInformation
		/// element stamped with the assembly version and PrilaDex.Date, and one FDTBasicChannel
		/// whose tag and id are both Profibus.
		/// </summary>
		public string GetChannelParameters(string parameterPath, string protocolId)
		{
			StringWriter PlugParameterWriter = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(PlugParameterWriter);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:FDTBasicChannelParameterSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);
			HWriter.WriteStartElement("FDTChannelType");

			HWriter.WriteStartElement("VersionInformation", full_ns);
			HWriter.WriteAttributeString("name", "PrilaDex");
			HWriter.WriteAttributeString("vendor", "RenneTo GmbH");
			HWriter.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			HWriter.WriteAttributeString("date", PrilaDex.Date);
			HWriter.WriteEndElement();

			HWriter.WriteStartElement("FDTBasicChannel");
			HWriter.WriteAttributeString("tag", full_ns, "Profibus");
			HWriter.WriteAttributeString("id", full_ns, "Profibus");
			HWriter.WriteEndElement();

			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			// Closing the XmlTextWriter writes out the buffered XML; StringWriter keeps its text
			// after being closed, so ToString below still returns it.
			HWriter.Close();

			PlugParameterWriter.Flush();

			return PlugParameterWriter.ToString();
		}

		/// <summary>
		/// Appends the fixed channel name to the parent's tag, e.g. SystemTag "Line1" gives
		/// "Line1/Profibus".
		/// </summary>
		public string GetChannelPath()
		{
			String path = m_parent.SystemTag + "/Profibus";

			return path;
		}

		/// <summary>
		/// Accepts and discards any parameters and always reports success.
		/// </summary>
		public bool SetChannelParameters(string parameterPath, string protocolId, string XmlDocument)
		{
			return true;
		}

		/// <summary>
		/// Builds an FDTFunctionCall document with functionId 3 that does not depend on the child
		/// tag, and passes it to the parent's OpenActiveXControlRequest.
		/// </summary>
		public void OnAddChild(string childsystemTag)
		{
			StringWriter PlugParameterWriter = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(PlugParameterWriter);
			String full_ns = "x-schema:DTMFunctionsSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:DTMFunctionCallSchema.xml");
			HWriter.WriteAttributeString("xmlns", "func", null, full_ns);
			HWriter.WriteStartElement("FDTFunctionCall");
			HWriter.WriteAttributeString("functionId", full_ns, "3");
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			PlugParameterWriter.Flush();


			m_parent.OpenActiveXControlRequest(PlugParameterWriter.ToString());
		}

		public void OnRemoveChild(string childsystemTag)
		{
		}

		/// <summary>
		/// The invoke id and the parent's communication object are stored first because
		/// ScanReqAsync reads both from fields. Returns true as soon as the thread starts; the
		/// topology arrives later through the parent's OnScanResponse.
		/// </summary>
		public bool ScanRequest(string invokeId)
		{
			m_invokeId = invokeId;
			//get Communication class
			m_Comm = m_parent.Comm;

			try
			{
				Thread scanthread = new Thread(new ThreadStart(this.ScanReqAsync));

				scanthread.Start();
			}
			catch
			{
				// Reached only when the thread cannot be created or started.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Every add and remove is allowed without checks.
		/// </summary>
		public bool ValidateAddChild(string childsystemTag)
		{
			return true;
		}

		public bool ValidateRemoveChild(string childsystemTag)
		{
			return true;
		}

		/// <summary>
		/// Walks every element of the frame. For each one it aborts and forgets the child whose
		/// communicationReference matches the value read from that element's attributes, matched by
		/// local name so any prefix works. Because the child leaves the list at once, a later
		/// element naming the same reference finds nothing.
		/// </summary>
		public void Abort(string fieldbusFrame)
		{
			String reference = "";
			// Read all given attributes and their values
			StringReader sr = new StringReader(fieldbusFrame);
			XmlTextReader tr = new XmlTextReader(sr);
			// With no resolver, the reader fetches no external resources named in the frame.
			tr.XmlResolver = null;

			while (tr.Read())
			{
				if (tr.NodeType == XmlNodeType.Element)
				{
					while (tr.MoveToNextAttribute())  // Read the attributes.
					{
						if (tr.LocalName == "communicationReference")
						{
							reference = tr.Value;
						}
					}
					ALVOVIKNetChildCommunication comm = FindChildFromCommReference(reference);

					if (comm != null)
					{						
						// Abort closes the child's handle and raises OnAbort on its callback
						// before the child leaves the list.
						comm.Abort();
						m_childComm.Remove(comm);
					}
				}
			}
		}

		/// <summary>
		/// Accepts only the bus category that GetSupportedProtocols advertises. The child joins
		/// m_childComm before connecting and is taken out again if its ConnectRequest returns
		/// false. A true result means only that the connect thread started; the outcome reaches
		/// callBack through OnConnectResponse.
		/// </summary>
		public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
		{
			if (protocolId != "036D1499-387B-11D4-86E1-00E0987270B9")
			{
				return false;
			}

			ALVOVIKNetChildCommunication comm = new ALVOVIKNetChildCommunication(m_parent.Comm, m_parent.Station);

			m_childComm.Add(comm);
			if (comm.ConnectRequest(callBack, invokeId, protocolId, fieldbusFrame))
			{
				return true;
			}
			m_childComm.Remove(comm);
			return false;
		}

		public bool DisconnectRequest(string invokeId, string fieldbusFrame)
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

			// SelectSingleNode yields null when the frame has no DisconnectRequest under FDT in
			// this namespace, and the attribute reads below then throw. busAddress and api must be
			// integer strings, or Convert throws.
			node = doc.SelectSingleNode("x:FDT/x:DisconnectRequest", xmlNSM);

			string reference = node.Attributes["communicationReference"].Value;
			int busAddress = Convert.ToInt32(node.Attributes["busAddress"].Value);
			int api = Convert.ToInt32(node.Attributes["api"].Value);

			ALVOVIKNetChildCommunication comm = FindChildFromCommReference(reference);

			if (comm == null)
			{
				return false;
			}

			// The request must name the bus address the child connected to; otherwise the child
			// stays connected and listed.
			if (comm.BusAddress != busAddress)
			{
				return false;
			}

			// The child leaves the list before it sends its response and closes its handle; its
			// DisconnectRequest always returns true.
			m_childComm.Remove(comm);
			return comm.DisconnectRequest(invokeId, api);
		}

		/// <summary>
		/// Returns a fixed document declaring one supported bus category, Profibus DP/V1, under the
		/// identifier that ConnectRequest checks.
		/// </summary>
		public string GetSupportedProtocols()
		{
			StringWriter PlugParameterWriter = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(PlugParameterWriter);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("FDT");
			HWriter.WriteAttributeString("xmlns", "x-schema:DTMProtocolsSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);
			HWriter.WriteStartElement("BusCategories", full_ns);
			HWriter.WriteStartElement("BusCategory", full_ns);
			HWriter.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
			HWriter.WriteAttributeString("busCategoryName", "Profibus DP/V1");
			HWriter.WriteStartElement("CommunicationTypeEntry", full_ns);
			HWriter.WriteAttributeString("communicationType", "supported");
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.WriteEndElement();
			HWriter.Close();

			PlugParameterWriter.Flush();

			return PlugParameterWriter.ToString();
		}

		/// <summary>
		/// All three sequence calls accept any frame and report success without acting on it.
		/// </summary>
		public bool SequenceBegin(string fieldbusFrame)
		{
			return true;
		}

		public bool SequenceEnd(string fieldbusFrame)
		{
			return true;
		}

		public bool SequenceStart(string fieldbusFrame)
		{
			return true;
		}

		/// <summary>
		/// Dispatches a ReadRequest or WriteRequest element under FDT to the child with the given
		/// communicationReference. The read is checked first, so a frame holding both is treated as
		/// a read. Returns false when neither element is present or no child matches; true means
		/// only that the child's worker thread started.
		/// </summary>
		public bool TransactionRequest(string invokeId, string fieldbusFrame)
		{
			//Parse XML frame to get tags
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			/* Load xml direct from string */
			doc.LoadXml(fieldbusFrame);

			/* Create an approiate node to hold the data */
			XmlNode readNode;
			XmlNode writeNode;

			XmlNamespaceManager xmlNSM = new XmlNamespaceManager(doc.NameTable);
			xmlNSM.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");

			String full_ns = "x-schema:FDTDataTypesSchema.xml";
			// The fdt prefix is needed to find the CommunicationData child of a write.
			xmlNSM.AddNamespace("fdt", full_ns);

			readNode = doc.SelectSingleNode("x:FDT/x:ReadRequest", xmlNSM);
			writeNode = doc.SelectSingleNode("x:FDT/x:WriteRequest", xmlNSM);

			if (readNode != null)
			{
				// It's a read request
				String reference = readNode.Attributes["communicationReference"].Value;
				int slot = Convert.ToInt32(readNode.Attributes["slot"].Value);
				int index = Convert.ToInt32(readNode.Attributes["index"].Value);

				ALVOVIKNetChildCommunication childCom = FindChildFromCommReference(reference);

				if (childCom != null)
				{
					return childCom.ReadRequest(invokeId, slot, index);
				}
			}
			else if (writeNode != null)
			{
				String reference = writeNode.Attributes["communicationReference"].Value;
				int slot = Convert.ToInt32(writeNode.Attributes["slot"].Value);
				int index = Convert.ToInt32(writeNode.Attributes["index"].Value);
				XmlNode cdataNode;

				// This is null if the write has no CommunicationData, and the next line then
				// throws.
				cdataNode = writeNode.SelectSingleNode("fdt:CommunicationData", xmlNSM);
				String byteArray = cdataNode.Attributes.GetNamedItem("byteArray").Value;

				ALVOVIKNetChildCommunication childCom = FindChildFromCommReference(reference);

				if (childCom != null)
				{
					// The hex text becomes the payload, e.g. "0A1F" gives {0x0A, 0x1F}.
					byte[] data = ToByteArray(byteArray);

					return childCom.WriteRequest(invokeId, slot, index, data);
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the first child whose reference equals the given one ignoring case, or null.
		/// Children whose handle was closed hold an empty reference, so an empty search value can
		/// match them.
		/// </summary>
		private ALVOVIKNetChildCommunication FindChildFromCommReference(String reference)
		{
			foreach (ALVOVIKNetChildCommunication comm in m_childComm)
			{
				if (String.Compare(comm.CommunicationReference, reference, true) == 0)
				{
					return comm;
				}
			}

			return null;
		}

		/// <summary>
		/// Turns each pair of hex digits into one byte, e.g. "FF01" gives {0xFF, 0x01}. An empty
		/// string gives an empty array, an odd length throws FormatException, and a non-hex pair
		/// makes Convert.ToByte throw.
		/// </summary>
		public static byte[] ToByteArray(String HexString)
		{
			int NumberChars = HexString.Length;
			if (NumberChars % 2 != 0)
				throw new System.FormatException("missing digit in hex string");

			byte[] bytes = new byte[NumberChars / 2];

			for (int i = 0; i < NumberChars; i += 2)
				bytes[i / 2] = Convert.ToByte(HexString.Substring(i, 2), 16);

			return bytes;
		}

		/// <summary>
		/// Runs on the scan thread. It opens a handle on the parent's station, fetches the life
		/// list and writes one ProfibusDevice element for each zero entry, using the entry's index
		/// as its bus address. The TopologyScan document is passed to OnScanResponse also when a
		/// COMException cuts the scan short.
		/// </summary>
		private void ScanReqAsync()
		{
			int handle = 0;
			// Holds 127 entries, one per bus address 0 to 126. It is passed by reference, so the
			// driver may hand back its own array, whose length then drives the loop.
			byte[] lifeList = new byte[127];
			StringWriter writer = new StringWriter();
			XmlTextWriter HWriter = new XmlTextWriter(writer);

			String full_ns = "x-schema:FDTDataTypesSchema.xml";
			String profirev_ns = "x-schema:DTMProfibusDeviceSchema.xml";

			HWriter.Formatting = Formatting.Indented;

			HWriter.WriteStartDocument();
			HWriter.WriteStartElement("TopologyScan");
			HWriter.WriteAttributeString("xmlns", "x-schema:DTMTopologyScanSchema.xml");
			HWriter.WriteAttributeString("xmlns", "fdt", null, full_ns);
			HWriter.WriteAttributeString("xmlns", "fdtprofidevice", null, profirev_ns);

			try
			{
				m_Comm.ibhnetpcom.MPI_open(m_parent.Station, ref handle);
				m_Comm.ibhnetpcom.MPI_LifeList(handle, ref lifeList);

				for (int i = 0; i < lifeList.Length; i++)
				{
					byte[] stationDiag = new byte[256];
					int ident = 0;
					int len = 0;

					if (lifeList[i] == 0)
					{
						try
						{
							// A failing diagnosis read only zeroes len, so the device is still
							// listed, with deviceTypeId 0.
							m_Comm.ibhnetpcom3.GetSlaveDiag(handle, i, ref stationDiag, ref len, ref ident);
						}
						catch
						{
							len = 0;
						}

						//plug device node
						HWriter.WriteStartElement("ProfibusDevice", profirev_ns);
						HWriter.WriteAttributeString("busAddress", i.ToString());

						// Bytes 4 and 5 of the diagnosis are swapped before BitConverter reads
						// them, which on a little-endian machine takes them high byte first: 0x80,
						// 0x3A gives 0x803A, written as 32826. Replies of five bytes or fewer
						// yield "0".
						if (len > 5)
						{
							Array.Reverse(stationDiag, 4, 2);
							HWriter.WriteAttributeString("deviceTypeId", full_ns, BitConverter.ToUInt16(stationDiag, 4).ToString());
						}
						else
						{
							HWriter.WriteAttributeString("deviceTypeId", full_ns, "0");
						}
						HWriter.WriteEndElement();
					}

					// With 127 entries, progress runs from 0 to 100: i = 63 gives 100*63/126 = 50.
					m_parent.OnProgress("Scanning...", (short)(100 * i / 126), true);
				}

				m_Comm.ibhnetpcom.MPI_close(handle);
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				// A handle of 0 means MPI_open never returned one, so there is nothing to close.
				if (handle != 0)
				{
					m_Comm.ibhnetpcom.MPI_close(handle);
				}
				// Progress is set to 100, and devices written before the failure still go out in
				// the response below.
				m_parent.OnProgress("Scanning...", 100, true);
			}

			HWriter.WriteEndElement();
			HWriter.Close();

			writer.Flush();

			m_parent.OnScanResponse(m_invokeId, writer.ToString());
		}
	}
}

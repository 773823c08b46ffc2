using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Jigfdt.Fdt100;

namespace DPPALinkDTM
{
	/// <summary>
	/// Channel implementation for the Profibus PA segment.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class DPPALinkChannel : IFdtChannel, IFdtChannelSubTopology, IFdtCommunication
	{
		private DPPALinkDTM m_parent;						//pointer for parent
		private string m_channelName;						//channel name
		/// <summary>
		/// Open child connections. ConnectRequest adds them, and Abort, DisconnectRequest or a
		/// refused connect remove them.
		/// </summary>
		private System.Collections.ArrayList m_childComm;	//comm impl for childs

		/// <summary>
		/// Initializes a new instance of the DPPALinkChannel Class.
		/// Creates a channel with the specified name.
		/// </summary>
		/// <param name="parent">Parent DPPALinkDTM object.</param>
		public DPPALinkChannel(DPPALinkDTM parent)
		{
			m_parent = parent;
			m_channelName = "Profibus PA";
			m_childComm = new System.Collections.ArrayList();
		}

		#region IFdtChannel メンバ

		/// <summary>
		/// The host application requests the channel parameters.
		/// An XML document describing the channel is delivered in return.
		/// </summary>
		/// <param name="parameterPath">Unique tag of the device in the project tree.</param>
		/// <param name="protocolId">Unique protocol ID.</param>
		/// <returns>XML channel parameter object.</returns>
		public string GetChannelParameters(string parameterPath, string protocolId)
		{
			StringWriter stream = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stream);
			string NSFDTD = "x-schema:FDTDataTypesSchema.xml";

			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartDocument();

			xmlWriter.WriteStartElement("FDT");
			xmlWriter.WriteAttributeString("xmlns", "x-schema:FDTBasicChannelParameterSchema.xml");
			// Declares the fdt prefix, so elements and attributes placed in NSFDTD below are
			// written as fdt:...
			xmlWriter.WriteAttributeString("xmlns", "fdt", null, NSFDTD);

			xmlWriter.WriteStartElement("FDTChannelType");

			xmlWriter.WriteStartElement("VersionInformation", NSFDTD);
			xmlWriter.WriteAttributeString("name", "DPPALinkDTM");
			xmlWriter.WriteAttributeString("vendor", "RenneTo GmbH");
			xmlWriter.WriteAttributeString("version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
			// Date is static and is filled by the DPPALinkDTM constructor.
			xmlWriter.WriteAttributeString("date", DPPALinkDTM.Date);
			xmlWriter.WriteEndElement();

			xmlWriter.WriteStartElement("FDTBasicChannel");
			// Tag and id are both the channel name. DPPALinkDTM.GetParameters refers to this
			// channel by the same literal, so both must change together.
			xmlWriter.WriteAttributeString("tag", NSFDTD, m_channelName);
			xmlWriter.WriteAttributeString("id", NSFDTD, m_channelName);
			xmlWriter.WriteEndElement();

			xmlWriter.WriteEndElement();
		
			xmlWriter.WriteEndElement();
			// Closing the XmlTextWriter flushes it and ends any element still open. A StringWriter
			// keeps its text after being closed, so ToString below still returns the whole
			// document.
			xmlWriter.Close();
			stream.Flush();
			return stream.ToString();
		}

		/// <summary>
		/// The host application requests the path of this channel.
		/// </summary>
		/// <returns> System tag with Channel name appended.</returns>
		public string GetChannelPath()
		{
			// Before Environment has set the system tag this yields "/Profibus PA"; with tag
			// "PLC1" it is "PLC1/Profibus PA".
			string path = m_parent.SystemTag + "/" + m_channelName;
			return path;
		}

		/// <summary>
		/// This method can be used to check a parameter input and in
		/// some cases modify it before constructing gateway.
		/// (Currently not in use).
		/// </summary>
		/// <param name="parameterPath">Unique tag of the device in the project tree.</param>
		/// <param name="protocolId">Unique protocol ID.</param>
		/// <param name="XmlDocument">XML object.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool SetChannelParameters(string parameterPath, string protocolId, string XmlDocument)
		{
			// Always reports success and keeps nothing from the supplied document.
			return true;
		}

		#endregion

		#region IFdtChannelSubTopology メンバ

		/// <summary>
		/// This is an information notification to the DTM, that a DTM has been
		/// added to the applications project tree, which is already assigned to this channel DTM.
		/// </summary>
		/// <param name="childsystemTag">System tag of the child DTM.</param>
		public void OnAddChild(string childsystemTag)
		{
		}

		/// <summary>
		/// DTM is informed when another DTM is removed from the application project tree.
		/// </summary>
		/// <param name="childsystemTag">System tag of the child DTM.</param>
		public void OnRemoveChild(string childsystemTag)
		{
		}

		/// <summary>
		/// Request the device information of all assigned child device DTMs.
		/// </summary>
		/// <param name="invokeId">Unique communication ID.</param>
		public bool ScanRequest(string invokeId)
		{
			DPPALinkScan DpPAScan = new DPPALinkScan(m_parent);
			return DpPAScan.ScanRequest(invokeId);
		}

		/// <summary>
		/// Before a DTM is added to the applications project tree,
		/// it is checked first whether this operation can be performed.
		/// </summary>
		/// <param name="childsystemTag">System tag of the child DTM.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool ValidateAddChild(string childsystemTag)
		{
			// Every child is accepted, both here and in ValidateRemoveChild.
			return true;
		}

		/// <summary>
		/// Before a DTM is removed from the applications project tree,
		/// it is checked first whether this operation can be performed.
		/// </summary>
		/// <param name="childsystemTag">System tag of the child DTM.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool ValidateRemoveChild(string childsystemTag)
		{
			return true;
		}

		#endregion

		#region IFdtCommunication メンバ

		/// <summary>
		/// Abort communication transaction.
		/// </summary>
		/// <param name="fieldbusFrame">Object XML document.</param>
		public void Abort(string fieldbusFrame)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode curNode;
			doc.LoadXml(fieldbusFrame);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			curNode = doc.SelectSingleNode("x:FDT/x:Abort", nsmgr);

			// The frame must hold FDT/Abort with a communicationReference in the DP/V1
			// communication namespace; otherwise a NullReferenceException escapes. An unknown
			// reference is ignored without error.
			string commReference = curNode.Attributes["communicationReference"].Value;
			DPPALinkChildCommunication comm = FindChildFromCommReference(commReference);

			if(comm!=null)
			{
				comm.Abort(fieldbusFrame);
				m_childComm.Remove(comm);
			}
		}

		/// <summary>
		/// Connect/log-in to a Profibus device.
		/// </summary>
		/// <param name="callBack">Interface to accept response.</param>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="protocolId">Protocol ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
		{
			// Only the protocol ID that GetSupportedProtocols advertises as Profibus DP/V1 is
			// accepted; any other returns false before a connection is created. The new connection
			// takes the parent's BusAddr, so the parent's settings must exist by now.
			if (protocolId!="036D1499-387B-11D4-86E1-00E0987270B9")
			{
				return false;
			}
			
			// Create an instance for child communication
			DPPALinkChildCommunication commPA = new DPPALinkChildCommunication(m_parent.fdtCommunication, m_parent.BusAddr);
			
			// Save the instance in the ArrayList
			m_childComm.Add(commPA);
			
			// Call the communication service, and forget the instance where it refuses
			if (commPA.ConnectRequest(callBack, invokeId, protocolId, fieldbusFrame))
			{
				return true;
			}
			// Dropped again on refusal so the list only holds connections the communication
			// service accepted; otherwise later lookups by reference could find an entry that
			// never connected.
			m_childComm.Remove(commPA);
			return false;
		}

		/// <summary>
		/// Disconnect/log-out from a Profibus device.
		/// </summary>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool DisconnectRequest(string invokeId, string fieldbusFrame)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode curNode;
			doc.LoadXml(fieldbusFrame);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			curNode = doc.SelectSingleNode("x:FDT/x:DisconnectRequest", nsmgr);

			string commReference = curNode.Attributes["communicationReference"].Value;
			string busAddress = curNode.Attributes["busAddress"].Value;
		
			DPPALinkChildCommunication comm = FindChildFromCommReference(commReference);
			
			// A known reference with a different bus address is rejected and its entry stays in
			// the list. The address must equal SlaveAddr exactly.
			if(comm == null || comm.SlaveAddr != busAddress)
			{
				return false;
			}

			// The entry is removed before the child disconnect runs, so it is gone even when that
			// call returns false.
			m_childComm.Remove(comm);
			return comm.DisconnectRequest(invokeId, fieldbusFrame);
		}

		/// <summary>
		/// Gets information about the supported field bus protocol variants.
		/// </summary>
		/// <returns>XML object.</returns>
		public string GetSupportedProtocols()
		{
			StringWriter stream = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stream);
			string NSFDTD = "x-schema:FDTDataTypesSchema.xml";

			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartDocument();

			xmlWriter.WriteStartElement("FDT");
			xmlWriter.WriteAttributeString("xmlns", "x-schema:DTMProtocolsSchema.xml");
			xmlWriter.WriteAttributeString("xmlns", "fdt", null, NSFDTD);

			xmlWriter.WriteStartElement("BusCategories", NSFDTD);
			xmlWriter.WriteStartElement("BusCategory", NSFDTD);
			xmlWriter.WriteAttributeString("busCategory","036D1499-387B-11D4-86E1-00E0987270B9"); //Profibus DP/V1
			xmlWriter.WriteAttributeString("busCategoryName","Profibus DP/V1");
			xmlWriter.WriteStartElement("CommunicationTypeEntry", NSFDTD);
			xmlWriter.WriteAttributeString("communicationType", "supported");
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();

			// Only three elements are ended explicitly; Close ends the open FDT root.
			xmlWriter.Close();
			stream.Flush();
			return stream.ToString();
		}

		/// <summary>
		/// The Manager Communication notifies the DTM that a fieldbus-sequence begins.
		/// </summary>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool SequenceBegin(string fieldbusFrame)
		{
			// fdtCommunication is null until the parent's SetCommunication and again after
			// ReleaseCommunication; the Sequence methods throw in that window.
			return m_parent.fdtCommunication.SequenceBegin(fieldbusFrame);
		}

		/// <summary>
		/// The Manager Communication notifies the DTM that a fieldbus-sequence is finished.
		/// </summary>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate success of the operation.</returns>
		public bool SequenceEnd(string fieldbusFrame)
		{
			return m_parent.fdtCommunication.SequenceEnd(fieldbusFrame);
		}

		/// <summary>
		/// Starts a fieldbus-sequence.
		/// </summary>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate success of the operation.</returns>
		public bool SequenceStart(string fieldbusFrame)
		{
			return m_parent.fdtCommunication.SequenceStart(fieldbusFrame);
		}

		/// <summary>
		/// Send a read or write request to a specified fielddevice.
		/// </summary>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate sucess of the operation.</returns>
		public bool TransactionRequest(string invokeId, string fieldbusFrame)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode readNode, writeNode;
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			string NSFDTD="x-schema:FDTDataTypesSchema.xml";
			nsmgr.AddNamespace("fdt", NSFDTD);

			doc.LoadXml(fieldbusFrame);

			readNode = doc.SelectSingleNode("x:FDT/x:ReadRequest", nsmgr);
			writeNode = doc.SelectSingleNode("x:FDT/x:WriteRequest", nsmgr);

			// A read request takes precedence when the frame holds both elements. The result is
			// false when neither element exists or the reference matches no open connection.
			if(readNode!=null)
			{
				string commReference = readNode.Attributes["communicationReference"].Value;
				DPPALinkChildCommunication comm = FindChildFromCommReference(commReference);

				if(comm!=null)
				{
					return comm.TransactionRequest(invokeId, fieldbusFrame);
				}
			}
			else if (writeNode!=null)
			{
				string commReference = writeNode.Attributes["communicationReference"].Value;
				DPPALinkChildCommunication comm = FindChildFromCommReference(commReference);
				if(comm!=null)
				{
					return comm.TransactionRequest(invokeId, fieldbusFrame);
				}
			}
			return false;
		}

		#endregion

		private DPPALinkChildCommunication FindChildFromCommReference(string reference)
		{
			// Matching ignores case, so references that differ only in letter case find the same
			// entry. With duplicates the earliest added wins. No match gives null, which every
			// caller treats as a connection that is not held here.
			foreach (DPPALinkChildCommunication comm in m_childComm)
			{
				if(String.Compare(comm.CommunicationReference, reference,true) == 0)
				{
					return comm;
				}
			}
			return null;
		}
	}
}

using System;
using System.Xml;
using System.IO;
using Jigfdt.Fdt100;

namespace DPPALinkDTM
{
	/// <summary>
	/// Communication Implementation for Virtual Cannal
	/// </summary>
	public class DPPALinkChildCommunication: IFdtCommunicationEvents
	{
		private IFdtCommunicationEvents m_commEvents;	//for callback
		private IFdtCommunication m_comm;				//for call
		private string m_linkBusAddr;					//bus address of the master
		private string m_slaveBusAddr;					//bus address of the slave
		private string m_communicationReference;		//communication reference
		private string m_systemTag;						//system tag of assgned DTM

		/// <summary>
		/// Initializes a new instance of the DPPALinkChildCommunication class.
		/// </summary>
		/// <param name="comm">Origin communication interface.</param>
		/// <param name="linkBusAddr">Bus address of the master.</param>
		public DPPALinkChildCommunication(IFdtCommunication comm, string linkBusAddr)
		{
			m_comm = comm;
			m_linkBusAddr = linkBusAddr;
			m_communicationReference = "";
			m_systemTag ="";
			m_slaveBusAddr = "";
		}

		~DPPALinkChildCommunication()
		{
		}

		/// <summary>
		/// Gets or sets communication reference number.
		/// </summary>
		/// <value>Communication reference string.</value>
		public string CommunicationReference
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

		/// <summary>
		/// Gets or sets system tag assigned to this channel.
		/// </summary>
		/// <value>System tag assigned to this channel.</value>
		public string SystemTag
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
		/// Gets or sets system slave bus address.
		/// </summary>
		/// <value>System slave bus address.</value>
		public string SlaveAddr
		{
			get
			{
				return m_slaveBusAddr;
			}
			set
			{
				m_slaveBusAddr = value;
			}
		}

		/// <summary>
		/// Connect request to the child.
		/// </summary>
		/// <param name="callBack">Interface to accept response.</param>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="protocolId">Protocol ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate success of the request.</returns>
		public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
		{
			// Responses come back to this object, which forwards them to the stored callback, so
			// the callback must be set before the request goes out.
			m_commEvents = callBack;

			// The addresses are stored in a new document
			XmlDocument doc = new XmlDocument();
			// Loading the frame resolves no external resources.
			doc.XmlResolver = null;
			XmlNode curNode;
			doc.LoadXml(fieldbusFrame);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			curNode = doc.SelectSingleNode("x:FDT/x:ConnectRequest", nsmgr);

			// The frame must contain FDT/ConnectRequest with busAddress and api attributes, and
			// busAddress must parse as a decimal from 0 to 255, or the conversion throws.
			byte slaveBusAddr = System.Convert.ToByte(curNode.Attributes["busAddress"].Value);
			int  apiNum = System.Convert.ToInt32(curNode.Attributes["api"].Value);
			// The slave address is kept in decimal form so OnConnectResponse can put it back into
			// the response; for example "007" is stored as "7".
			m_slaveBusAddr = slaveBusAddr.ToString();

			// The <ConnectRequest> needs to be changed for real-time communication compatibility
			curNode.Attributes["busAddress"].Value = m_linkBusAddr;
			// The original api value is not lost, because it moves into the NetworkAddress element
			// below.
			curNode.Attributes["api"].Value = "0";

			// Create new XML nodes for inclusion
			XmlNode networkAddr = doc.CreateElement("NetworkAddress", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			XmlAttribute att;
			att = doc.CreateAttribute("api");
			att.InnerText = apiNum.ToString();
			networkAddr.Attributes.Append(att);
			att = doc.CreateAttribute("scl");
			att.InnerText = "0";
			networkAddr.Attributes.Append(att);
			att = doc.CreateAttribute("networkMACAddress");
			// Twelve zeros plus two hex digits give a 14-character address; for example slave 126
			// yields "0000000000007E".
			att.InnerText = "000000000000" + slaveBusAddr.ToString("X2");
			networkAddr.Attributes.Append(att);

			// destNetworkAddress contains NetworkAddress
			XmlNode destNetworkAddr = doc.CreateElement("destNetworkAddress", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			destNetworkAddr.AppendChild(networkAddr);

			curNode.AppendChild(destNetworkAddr);
			
			// The frame has to be rewritten as string
			StringWriter stream = new StringWriter();
			XmlTextWriter streamWriter = new XmlTextWriter(stream);
			doc.WriteTo(streamWriter);
			// Closing the writer flushes it, so reading the stream before this point could return
			// an incomplete frame.
			streamWriter.Close();
			stream.Flush();

			// Send the message to the main IFdtCommunication-Interface
			return m_comm.ConnectRequest(this, invokeId, protocolId, stream.ToString());
		}


		/// <summary>
		/// Request disconnection.
		/// </summary>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate the success of the transaction.</returns>
		public bool DisconnectRequest(string invokeId, string fieldbusFrame)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode curNode;
			doc.LoadXml(fieldbusFrame);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			curNode = doc.SelectSingleNode("x:FDT/x:DisconnectRequest", nsmgr);

			// A frame without a DisconnectRequest element is still reserialized and forwarded, but
			// its content is left as it was.
			if (curNode!=null)
			{
				curNode.Attributes["busAddress"].Value = m_linkBusAddr;
			}

			StringWriter stream = new StringWriter();
			XmlTextWriter streamWriter = new XmlTextWriter(stream);
			doc.WriteTo(streamWriter);
			streamWriter.Close();
			stream.Flush();
			return m_comm.DisconnectRequest(invokeId, stream.ToString());
		}

		/// <summary>
		/// Send a read or write request to a specified fielddevice.
		/// </summary>
		/// <param name="invokeId">Unique communication ID.</param>
		/// <param name="fieldbusFrame">Object XML document.</param>
		/// <returns>Boolean to indicate the success of the request.</returns>
		public bool TransactionRequest(string invokeId, string fieldbusFrame)
		{
			// Transaction frames pass through with no address rewriting.
			return m_comm.TransactionRequest(invokeId, fieldbusFrame);
		}

		/// <summary>
		/// Abort KPI Channel communication.
		/// </summary>
		/// <param name="fieldbusFrame">Object XML document.</param>
		public void Abort(string fieldbusFrame)
		{
			m_comm.Abort(fieldbusFrame);
		}

		#region IFdtCommunicationEvents メンバ

		/// <summary>
		/// These handlers use the callback that ConnectRequest stores, so ConnectRequest must have
		/// run first.
		/// </summary>
		void IFdtCommunicationEvents.OnAbort(string communicationReference)
		{
			// Delegate to parent
			m_commEvents.OnAbort(communicationReference);
		}

		void IFdtCommunicationEvents.OnConnectResponse(string invokeId, string response)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			XmlNode curNode;
			doc.LoadXml(response);
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
			curNode = doc.SelectSingleNode("x:FDT/x:ConnectResponse", nsmgr);

			if (curNode!=null)
			{
				// The reference from the response is remembered here, and the busAddress that
				// ConnectRequest replaced with the master's is set back to the slave's, so the
				// caller sees its own address.
				m_communicationReference = curNode.Attributes["communicationReference"].Value;
				curNode.Attributes["busAddress"].Value = m_slaveBusAddr;
			}

			StringWriter stream = new StringWriter();
			XmlTextWriter streamWriter = new XmlTextWriter(stream);
			doc.WriteTo(streamWriter);
			streamWriter.Close();
			stream.Flush();
			m_commEvents.OnConnectResponse(invokeId, stream.ToString());
		}

		void IFdtCommunicationEvents.OnDisconnectResponse(string invokeId, string response)
		{
			// Delegate to parent
			m_commEvents.OnDisconnectResponse(invokeId, response);
		}

		void IFdtCommunicationEvents.OnTransactionResponse(string invokeId, string response)
		{
			// Delegate to parent
			m_commEvents.OnTransactionResponse(invokeId, response);
		}

		#endregion
	}
}

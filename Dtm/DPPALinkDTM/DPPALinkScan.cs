/*
 * Runs a topology scan of a PROFIBUS DP segment through the parent's FDT communication channel and
 * reports the found devices as TopologyScan XML. ScanRequest sends a ConnectRequest with this
 * object as the event sink. OnConnectResponse opens the result document, keeps the communication
 * reference and reads the livelist. OnTransactionResponse then reads each listed station in turn.
 * ScanFinished closes the shared writer, hands the XML to the parent and sends a
 * DisconnectRequest. The same invoke id is used for every request, and m_actStation carries the
 * scan's position between callbacks.
 */
using System;
using System.Xml;
using System.IO;
using Jigfdt.Fdt100;
using DTMHelp;

namespace DPPALinkDTM
{
    class DPPALinkScan : IFdtCommunicationEvents
    {
        const string m_fdtns = "x-schema:FDTDataTypesSchema.xml";
        const string m_fdtprofidevicens = "x-schema:DTMProfibusDeviceSchema.xml";

        /// <summary>
        /// Supplies the bus address and the communication object, and receives the progress, the
        /// scan result and the disconnect.
        /// </summary>
        DPPALinkDTM m_parent;
        /// <summary>
        /// Set by ScanRequest and used again for every read, for the scan response and for the
        /// disconnect.
        /// </summary>
        string m_invokeId;
        /// <summary>
        /// Copied from the ConnectResponse; every ReadRequest and the DisconnectRequest must carry
        /// it.
        /// </summary>
        string m_communicationReference;
        /// <summary>
        /// Station addresses from the livelist read, with values of 128 and above removed; null
        /// until that answer arrives.
        /// </summary>
        byte[] m_livelist;
        /// <summary>
        /// Index into m_livelist of the station whose identification is being read.
        /// </summary>
        byte   m_actStation;
        /// <summary>
        /// m_w writes into m_sw for the whole scan; its output is only complete after ScanFinished
        /// closes m_w.
        /// </summary>
        StringWriter m_sw;
        XmlTextWriter m_w;

        public DPPALinkScan(DPPALinkDTM parent)
        {
            m_parent = parent;
            m_livelist = null;
            m_actStation = 0;
            m_sw = new StringWriter();
            m_w = new XmlTextWriter(m_sw);
        }


        #region public functions

        public bool ScanRequest(string invokeId)
        {
            m_invokeId = invokeId;

            StringWriter sw = new StringWriter();
            XmlTextWriter w = new XmlTextWriter(sw);

            w.Formatting = Formatting.Indented;
            w.WriteStartDocument();
            w.WriteStartElement("FDT");
            w.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
            w.WriteAttributeString("xmlns", "fdt", null, m_fdtns);
            w.WriteStartElement("ConnectRequest");
            w.WriteAttributeString("api", "0");
            w.WriteAttributeString("busAddress", m_parent.BusAddr);
            w.WriteEndElement();
            w.WriteEndElement();
            w.Close();
            sw.Flush();

            // Passing this makes the connect, transaction and abort callbacks come to the event
            // methods below.
            return m_parent.fdtCommunication.ConnectRequest(this, m_invokeId, "036D1499-387B-11D4-86E1-00E0987270B9", sw.ToString());
        }


        /// <summary>
        /// Station reads use slot 0 with the station address as index, which is how
        /// OnTransactionResponse tells the answers apart.
        /// </summary>
        bool Dpv1Read(int slot, int index)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter w = new XmlTextWriter(sw);

            w.Formatting = Formatting.Indented;
            w.WriteStartDocument();
            w.WriteStartElement("FDT");
            w.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
            w.WriteAttributeString("xmlns", "fdt", null, m_fdtns);
            w.WriteStartElement("ReadRequest");
            w.WriteAttributeString("slot", slot.ToString());
            w.WriteAttributeString("index", index.ToString());
            w.WriteAttributeString("communicationReference", m_communicationReference);
            w.WriteEndElement();
            w.WriteEndElement();
            w.Close();
            sw.Flush();

            // A false result means no answer will come, so each caller ends the scan itself.
            return m_parent.fdtCommunication.TransactionRequest(m_invokeId, sw.ToString());
        }


        #endregion


        #region IFdtCommunicationEvents
        void IFdtCommunicationEvents.OnAbort(string communicationReference)
        {
            ScanFinished();
        }
                    
        void IFdtCommunicationEvents.OnConnectResponse(string invokeId, string response)
        {
            // The root element is opened here and left open, so that station entries can be added
            // by later callbacks.
            m_w.Formatting = Formatting.Indented;
            m_w.WriteStartDocument();
            m_w.WriteStartElement("TopologyScan");
            m_w.WriteAttributeString("xmlns", "x-schema:DTMTopologyScanSchema.xml");
            m_w.WriteAttributeString("xmlns", "fdt", null, m_fdtns);
            m_w.WriteAttributeString("xmlns", "fdtprofidevice", null, m_fdtprofidevicens);                        

            XmlDocument xmld = new XmlDocument();
            xmld.LoadXml(response);

            XmlNode xn;
            XmlNamespaceManager xm = new XmlNamespaceManager(xmld.NameTable);

            xm.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");

            try
            {
                xn = xmld.SelectSingleNode("x:FDT/x:ConnectResponse", xm);

                if (xn != null)
                {
                    m_communicationReference   = xn.Attributes["communicationReference"].Value;

                    // read livelist (slot 0, index 231)
                    if (!Dpv1Read(0, 231))
                        ScanFinished();
                }
                else
                    ScanFinished();
            }
            catch (Exception)
            {
                // A malformed response, for example one without a communicationReference
                // attribute, still produces a closed, possibly empty, scan result.
                ScanFinished();
            }
        }


        void IFdtCommunicationEvents.OnDisconnectResponse(string invokeId, string response)
        {
        }


        void IFdtCommunicationEvents.OnTransactionResponse(string invokeId, string response)
        {
            XmlDocument xmld = new XmlDocument();
            xmld.LoadXml(response);

            XmlNode xn;
            XmlNamespaceManager xm = new XmlNamespaceManager(xmld.NameTable);

            xm.AddNamespace("x", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");

            try
            {
                xn = xmld.SelectSingleNode("x:FDT/x:ReadResponse", xm);

                // If there is no ReadResponse, xn is null, and the exception is caught below,
                // which ends the scan.
                int slot  = Convert.ToInt32(xn.Attributes["slot"].Value);
                int index = Convert.ToInt32(xn.Attributes["index"].Value);

                if (slot == 0 && index == 231)
                {
                    // answer on read livelist
                    m_livelist = DTMHelper.ToByteArray(xn.FirstChild.Attributes["byteArray"].Value);
                    // strip DP profile station numbers (bit 7) - no DP profile support!
                    m_livelist = Array.FindAll(m_livelist, isSlave);

                    // Starts the per-station reads at m_actStation 0.
                    ScanNextStation();
                }
                else if (slot == 0 && index == m_livelist[m_actStation])
                {
                    // answer on read station identification
                    byte[] idn = DTMHelper.ToByteArray(xn.FirstChild.Attributes["byteArray"].Value);

                    // The ident is taken from bytes 4 and 5, so shorter answers add no device, but
                    // the station still counts for progress.
                    if (idn != null && idn.GetLength(0) >= 6)
                    {
                        m_w.WriteStartElement("ProfibusDevice", m_fdtprofidevicens);
                        m_w.WriteAttributeString("busAddress", m_livelist[m_actStation].ToString());
                        // The ident arrives high byte first. On a little-endian machine, bytes
                        // 0x12 0x34 become 0x34 0x12, and ToUInt16 then yields 0x1234.
                        Array.Reverse(idn, 4, 2);  // swap byte order of ident for conversion
                        m_w.WriteAttributeString("deviceTypeId", m_fdtns, BitConverter.ToUInt16(idn, 4).ToString());
                        m_w.WriteEndElement();
                    }

                    // For example, with 4 slaves, the answer for index 1 reports 100*2/4 = 50
                    // percent.
                    m_parent.OnProgress("Scanning...", (short)(100 * (m_actStation + 1) / m_livelist.GetLength(0)), true);
                    m_actStation++;
                    ScanNextStation();
                }
                else
                    ScanFinished();
            }
            catch (Exception)
            {
                ScanFinished();
            }
        }
        #endregion

        /// <summary>
        /// Keeps bytes with bit 7 clear: 5 stays and 133 is dropped.
        /// </summary>
        static bool isSlave(byte b)
        {
            return (b < 128);
        }

        /// <summary>
        /// Ends the scan once every livelist entry has been read; an empty livelist ends it at
        /// once.
        /// </summary>
        void ScanNextStation()
        {
            if (m_actStation < m_livelist.GetLength(0))
            {
                if (!Dpv1Read(0, m_livelist[m_actStation]))
                    ScanFinished();
            }
            else
                ScanFinished();
        }


        void ScanFinished()
        {
            if (m_w.WriteState == WriteState.Start)
            {
                // aborted before the connect response: an empty scan
                m_w.WriteStartElement("TopologyScan", "x-schema:DTMTopologyScanSchema.xml");
            }
            // Closes TopologyScan, either the root from OnConnectResponse or the one written just
            // above.
            m_w.WriteEndElement();
            m_w.Close();
            m_sw.Flush();
            m_parent.OnScanResponse(m_invokeId, m_sw.ToString());

            // disconnect
            StringWriter sw = new StringWriter();
            XmlTextWriter w = new XmlTextWriter(sw);

            w.Formatting = Formatting.Indented;
            w.WriteStartDocument();
            w.WriteStartElement("FDT");
            w.WriteAttributeString("xmlns", "x-schema:FDTProfibusDPV1CommunicationSchema.xml");
            w.WriteAttributeString("xmlns", "fdt", null, m_fdtns);
            w.WriteStartElement("DisconnectRequest");
            w.WriteAttributeString("api", "0");
            w.WriteAttributeString("busAddress", m_parent.BusAddr);
            w.WriteAttributeString("communicationReference", m_communicationReference);
            w.WriteEndElement();
            w.WriteEndElement();
            w.Close();
            sw.Flush();

            // Disconnects using the reference that was stored from the ConnectResponse.
            m_parent.fdtCommunication.DisconnectRequest(m_invokeId, sw.ToString());
        }
    }
}

/*
 * Lists each child DTM on the DTM's channel with its bus address and writes the changed addresses
 * back. Init gets the children's system tags, and for each one reads the child's "FDT" parameters
 * and takes the busAddress attribute of its MasterSlaveBus element into a text box. It also keeps
 * the value as read in the box's Tag and releases the child again. OK compares each box with its
 * Tag and writes only the changed ones, reading the child's parameters anew, setting the attribute
 * and handing them back with SetParameters. Every call to the DTM goes through the virtual methods
 * of the "Calls to the DTM" region, so a subclass can send them to its own DTM.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Jigfdt.Fdt100;

namespace PrilaDex
{
    /// <summary>
    /// User interface of function 3: the bus address of each child DTM on the DTM's channel,
    /// read from and written into the child's parameters.
    /// </summary>
    [Guid("38D673A7-9745-4353-B7AB-7B07E9ED529A")]
    [ProgId("PrilaDex.PrilaDexAdresses")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrilaDexAdresses : UserControl, IDtmActiveXControl
    {
        public PrilaDexAdresses()
        {
            // The two lists run in parallel: Init adds to both at once, so index i of m_children
            // is the system tag of the box at index i of m_addresses.
            m_children = new ArrayList();
            m_addresses = new ArrayList();

            m_ok = new Button();
            m_ok.Text = "OK";
            m_ok.Click += delegate
            {
                for (int i = 0; i < m_children.Count; i++)
                {
                    string address = ((TextBox)m_addresses[i]).Text;
                    // Text is compared as strings with the value read in Init, so retyping "5" as
                    // "05" counts as a change, while an untouched box writes nothing.
                    if (address != (string)((TextBox)m_addresses[i]).Tag)
                    {
                        WriteBusAddress((string)m_children[i], address);
                    }
                }
                // Closes once every change is written, also when nothing changed.
                CloseControl();
            };
            Controls.Add(m_ok);

            m_close = new Button();
            m_close.Text = "Close";
            m_close.Click += delegate { CloseControl(); };
            Controls.Add(m_close);
        }

        [ComVisible(true)]
        public virtual bool Init(IDtm dtm, string invokeId)
        {
            // The base-class calls to the DTM use m_dtm, while a subclass overriding them uses its
            // own DTM field.
            m_dtm = dtm as PrilaDex;
            m_invokeId = invokeId;

            // Each child takes a row 28 pixels high, starting at 12. With three children y ends at
            // 96, so the buttons go to 106 and the control is 146 high.
            int y = 12;
            foreach (string systemTag in GetChildNodes())
            {
                Label label = new Label();
                label.Text = systemTag;
                label.Location = new Point(12, y + 3);
                label.Size = new Size(200, 20);
                Controls.Add(label);

                TextBox address = new TextBox();
                // The child's parameters must contain the busAddress attribute; where they don't,
                // BusAddress gives null and reading Value throws.
                address.Text = BusAddress(Parameters(GetDtmForSystemTag(systemTag))).Value;
                // Tag keeps the address as read, which the OK handler compares against.
                address.Tag = address.Text;
                address.Location = new Point(220, y);
                address.Size = new Size(60, 20);
                Controls.Add(address);
                // Each child is fetched only for this read and released right after, once its box
                // is filled.
                ReleaseDtmForSystemTag(systemTag);

                m_children.Add(systemTag);
                m_addresses.Add(address);
                y += 28;
            }

            m_ok.Location = new Point(12, y + 10);
            m_close.Location = new Point(100, y + 10);
            Size = new Size(300, y + 50);
            return true;
        }

        /// <summary>
        /// Fetches the child's parameters as an "FDT" document, loaded without resolving external
        /// resources.
        /// </summary>
        private static XmlDocument Parameters(IDtm child)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(((IDtmParameter)child).GetParameters("FDT"));
            return doc;
        }

        /// <summary>
        /// Gives the busAddress attribute node itself, so setting its Value changes the document it
        /// came from.
        /// </summary>
        private static XmlAttribute BusAddress(XmlDocument parameters)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(parameters.NameTable);
            nsmgr.AddNamespace("x", "x-schema:DTMParameterSchema.xml");
            return (XmlAttribute)parameters.SelectSingleNode("/x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus/@busAddress", nsmgr);
        }

        /// <summary>
        /// Reads the child's current parameters again instead of keeping the ones from Init, so
        /// only busAddress differs in what is sent back. The child is released only after
        /// SetParameters.
        /// </summary>
        private void WriteBusAddress(string systemTag, string address)
        {
            IDtm child = GetDtmForSystemTag(systemTag);
            XmlDocument parameters = Parameters(child);
            BusAddress(parameters).Value = address;
            ((IDtmParameter)child).SetParameters("FDT", parameters.OuterXml);
            ReleaseDtmForSystemTag(systemTag);
        }

        #region section "Calls to the DTM"

        /// <summary>
        /// DPPALinkDTMAdresses overrides these three to call its DPPALinkDTM instead of a PrilaDex.
        /// </summary>
        protected virtual ArrayList GetChildNodes()
        {
            return m_dtm.GetChildNodes();
        }

        protected virtual IDtm GetDtmForSystemTag(string systemTag)
        {
            return m_dtm.GetDtmForSystemTag(systemTag);
        }

        protected virtual bool ReleaseDtmForSystemTag(string systemTag)
        {
            return m_dtm.ReleaseDtmForSystemTag(systemTag);
        }

        /// <summary>
        /// Asks the frame to close the control and tells it that the control closed.
        /// </summary>
        protected virtual void CloseControl()
        {
            m_dtm.CloseActiveXControlRequest(m_invokeId);
            m_dtm.OnApplicationClosed(m_invokeId);
        }

        #endregion

        /// <summary>
        /// Protected so that a subclass overriding CloseControl can pass the same invoke id to its
        /// own DTM.
        /// </summary>
        protected string m_invokeId;
        private PrilaDex m_dtm;
        private ArrayList m_children;     // system tags of the child DTMs
        private ArrayList m_addresses;    // their address boxes, the read address in Tag
        private Button m_ok;
        private Button m_close;
    }
}

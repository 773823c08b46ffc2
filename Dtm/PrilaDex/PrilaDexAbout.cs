/*
 * Shows the name, vendor, version and date of a DTM, read from the XML its
 * IDtmInformation.GetInformation returns. Init reads and shows them once, and the Close button
 * gives the control back to the frame through CloseControl. Subclasses override Init and
 * CloseControl to keep and address their own DTM, so Init must run before Close can be pressed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Jigfdt.Fdt100;

namespace PrilaDex
{
    /// <summary>
    /// User interface of function 1: name, vendor, version and date of the DTM as its GetInformation gives them.
    /// </summary>
    [Guid("F3DA6DF9-5DDE-4fd6-A2ED-885B2AC1AE4A")]
    [ProgId("PrilaDex.PrilaDexAbout")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrilaDexAbout : UserControl, IDtmActiveXControl
    {
        /// <summary>
        /// Lays out the label and the Close button; the label stays empty until Init fills it.
        /// </summary>
        public PrilaDexAbout()
        {
            m_information = new Label();
            m_information.Location = new Point(12, 12);
            m_information.Size = new Size(300, 80);
            Controls.Add(m_information);

            Button close = new Button();
            close.Text = "Close";
            close.Location = new Point(12, 100);
            close.Click += delegate { CloseControl(); };
            Controls.Add(close);

            Size = new Size(330, 140);
        }

        [ComVisible(true)]
        public virtual bool Init(IDtm dtm, string invokeId)
        {
            // Only CloseControl uses m_dtm here; Init reads the information through dtm itself, so
            // a subclass still gets its own DTM's information.
            m_dtm = dtm as PrilaDex;
            m_invokeId = invokeId;

            XmlDocument doc = new XmlDocument();
            // With no resolver, loading fetches no external DTDs or schemas; the x-schema URIs
            // serve only as namespace names.
            doc.XmlResolver = null;
            doc.LoadXml(((IDtmInformation)dtm).GetInformation());

            // XPath needs a prefix for each namespace, including the document's default one, so
            // the prefixes here must map to the exact URIs the information uses.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("x", "x-schema:DTMInformationSchema.xml");
            nsmgr.AddNamespace("fdt", "x-schema:FDTDataTypesSchema.xml");

            // Where the information has no such element, version is null and the next statement
            // throws; a missing attribute gives an empty string, for example "Version " with
            // nothing after it.
            XmlElement version = (XmlElement)doc.SelectSingleNode("/x:FDT/x:DtmInfo/fdt:VersionInformation", nsmgr);
            m_information.Text = version.GetAttribute("name") + System.Environment.NewLine
                + version.GetAttribute("vendor") + System.Environment.NewLine
                + "Version " + version.GetAttribute("version") + System.Environment.NewLine
                + "Date " + version.GetAttribute("date");
            // Returns true whenever the text could be built, since any failure above throws
            // instead.
            return true;
        }

        /// <summary>
        /// Asks the frame to close the control and tells it that the control closed.
        /// </summary>
        protected virtual void CloseControl()
        {
            // The close request comes first, and only then the notice that the application closed.
            m_dtm.CloseActiveXControlRequest(m_invokeId);
            m_dtm.OnApplicationClosed(m_invokeId);
        }

        /// <summary>
        /// Protected so that a subclass overriding CloseControl can pass the same invoke id to its
        /// own DTM.
        /// </summary>
        protected string m_invokeId;
        private PrilaDex m_dtm;
        private Label m_information;
    }
}

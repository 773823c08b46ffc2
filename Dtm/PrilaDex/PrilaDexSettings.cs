/*
 * Lets the user choose which ALVOVIKNet station the DTM connects to. Init fills a drop-down list
 * with the DTM's GetStations and selects the station the DTM holds. OK stores the chosen station
 * in the DTM, asks it to save and closes the control, while Close closes without changes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Jigfdt.Fdt100;

namespace PrilaDex
{
    /// <summary>
    /// User interface of function 2: the ALVOVIKNet station that the DTM connects to.
    /// </summary>
    [Guid("8412CB3A-CAA0-4bb1-8F3B-8A3F37336372")]
    [ProgId("PrilaDex.PrilaDexSettings")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrilaDexSettings : UserControl, IDtmActiveXControl
    {
        public PrilaDexSettings()
        {
            Label label = new Label();
            label.Text = "ALVOVIKNet station:";
            label.Location = new Point(12, 15);
            label.Size = new Size(120, 20);
            Controls.Add(label);

            m_stations = new ComboBox();
            // A DropDownList accepts no typed text, so Text is either a listed station or empty
            // when nothing is selected.
            m_stations.DropDownStyle = ComboBoxStyle.DropDownList;
            m_stations.Location = new Point(140, 12);
            m_stations.Size = new Size(180, 20);
            Controls.Add(m_stations);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Location = new Point(12, 50);
            ok.Click += delegate
            {
                // The station is set before SaveRequest, so what gets saved already holds the new
                // choice.
                m_dtm.Station = m_stations.Text;
                m_dtm.SaveRequest();
                CloseControl();
            };
            Controls.Add(ok);

            Button close = new Button();
            close.Text = "Close";
            close.Location = new Point(100, 50);
            close.Click += delegate { CloseControl(); };
            Controls.Add(close);

            Size = new Size(340, 90);
        }

        [ComVisible(true)]
        public bool Init(IDtm dtm, string invokeId)
        {
            m_dtm = (PrilaDex)dtm;
            m_invokeId = invokeId;

            // The list is built from the names GetStations returns when Init is called.
            foreach (string station in m_dtm.GetStations())
            {
                m_stations.Items.Add(station);
            }
            // Selects the station already held by the DTM, matched against the listed names.
            m_stations.SelectedItem = m_dtm.Station;
            return true;
        }

        /// <summary>
        /// The close request comes first, and only then the notice that the application closed.
        /// </summary>
        private void CloseControl()
        {
            m_dtm.CloseActiveXControlRequest(m_invokeId);
            m_dtm.OnApplicationClosed(m_invokeId);
        }

        private PrilaDex m_dtm;
        private string m_invokeId;
        private ComboBox m_stations;
    }
}

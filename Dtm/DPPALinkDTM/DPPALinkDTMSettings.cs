using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Jigfdt.Fdt100;

namespace DPPALinkDTM
{
	/// <summary>
	/// User interface of function 2: the Profibus DP address of the DP/PA Link.
	/// </summary>
	[
		ComVisible(true),
		ClassInterface(ClassInterfaceType.None),
		Guid("27450A11-5A48-48ac-92EE-28E4D2457574"),
		ProgId("DPPALinkDTM.DPPALinkDTMSettings")
	]
	public class DPPALinkDTMSettings : UserControl, IDtmActiveXControl
	{
		private DPPALinkDTM m_dtm;
		private string m_invokeId;
		private TextBox m_busAddr;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:DPPALinkDTM.DPPALinkDTMSettings"/> class.
		/// </summary>
		public DPPALinkDTMSettings()
		{
			Label label = new Label();
			label.Text = "DP bus address:";
			label.Location = new Point(12, 15);
			label.Size = new Size(120, 20);
			Controls.Add(label);

			m_busAddr = new TextBox();
			m_busAddr.Location = new Point(140, 12);
			m_busAddr.Size = new Size(60, 20);
			Controls.Add(m_busAddr);

			Button ok = new Button();
			ok.Text = "OK";
			ok.Location = new Point(12, 50);
			// Both buttons end in CloseControl; only OK writes the text back to the DTM.
			ok.Click += delegate
			{
				// The text goes to BusAddr as typed. It is set before SaveRequest so the save sees
				// the new address.
				m_dtm.BusAddr = m_busAddr.Text;
				m_dtm.SaveRequest();
				CloseControl();
			};
			Controls.Add(ok);

			Button close = new Button();
			close.Text = "Close";
			close.Location = new Point(100, 50);
			close.Click += delegate { CloseControl(); };
			Controls.Add(close);

			Size = new Size(220, 90);
		}

		/// <summary>
		/// Shows the bus address of the DTM that the frame hands in.
		/// </summary>
		/// <param name="dtm">The DPPALinkDTM.</param>
		/// <param name="invokeId">Invoke id of the control.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool Init(IDtm dtm, string invokeId)
		{
			// The cast throws for another DTM type. Until Init runs, m_dtm is null and either
			// button throws.
			m_dtm = (DPPALinkDTM)dtm;
			m_invokeId = invokeId;
			// The current address is shown, so OK without edits writes the same value back.
			m_busAddr.Text = m_dtm.BusAddr;
			return true;
		}

		private void CloseControl()
		{
			m_dtm.CloseActiveXControlRequest(m_invokeId);
			m_dtm.OnApplicationClosed(m_invokeId);
		}
	}
}

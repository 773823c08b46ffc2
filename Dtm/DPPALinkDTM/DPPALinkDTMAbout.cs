using System;
using System.Runtime.InteropServices;
using Jigfdt.Fdt100;

namespace DPPALinkDTM
{
	/// <summary>
	/// User interface of function 1: PrilaDex's About control, shown for the DPPALinkDTM.
	/// </summary>
	[
		ComVisible(true),
		ClassInterface(ClassInterfaceType.None),
		Guid("4A3BA754-5A3F-4031-979B-FD04C79F5022"),
		ProgId("DPPALinkDTM.DPPALinkDTMAbout")
	]
	public class DPPALinkDTMAbout : PrilaDex.PrilaDexAbout
	{
		private DPPALinkDTM m_dtm;

		/// <summary>
		/// Shows the information of the DTM that the frame hands in.
		/// </summary>
		/// <param name="dtm">The DPPALinkDTM.</param>
		/// <param name="invokeId">Invoke id of the control.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public override bool Init(IDtm dtm, string invokeId)
		{
			// The cast throws for any other DTM type. m_dtm is set only here, so closing before
			// Init throws.
			m_dtm = (DPPALinkDTM)dtm;
			return base.Init(dtm, invokeId);
		}

		protected override void CloseControl()
		{
			// The close request goes first, then the application-closed notice, both under this
			// control's invoke id.
			m_dtm.CloseActiveXControlRequest(m_invokeId);
			m_dtm.OnApplicationClosed(m_invokeId);
		}
	}
}

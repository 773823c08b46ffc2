using System;
using System.Collections;
using System.Runtime.InteropServices;
using Jigfdt.Fdt100;

namespace DPPALinkDTM
{
	/// <summary>
	/// User interface of function 3: PrilaDex's Manage Adresses control, for the PA devices on the DPPALinkDTM's channel.
	/// </summary>
	[
		ComVisible(true),
		ClassInterface(ClassInterfaceType.None),
		Guid("1EE15E9E-77CB-4b10-9FE4-694D1C66A245"),
		ProgId("DPPALinkDTM.DPPALinkDTMAdresses")
	]
	public class DPPALinkDTMAdresses : PrilaDex.PrilaDexAdresses
	{
		private DPPALinkDTM m_dtm;

		/// <summary>
		/// Shows the bus address of each child DTM of the DTM that the frame hands in.
		/// </summary>
		/// <param name="dtm">The DPPALinkDTM.</param>
		/// <param name="invokeId">Invoke id of the control.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public override bool Init(IDtm dtm, string invokeId)
		{
			// The cast throws for any other DTM type. The overrides below all forward to m_dtm, so
			// it is assigned before base.Init runs.
			m_dtm = (DPPALinkDTM)dtm;
			return base.Init(dtm, invokeId);
		}

		/// <summary>
		/// The list comes straight from the DPPALinkDTM; nothing is filtered here.
		/// </summary>
		protected override ArrayList GetChildNodes()
		{
			return m_dtm.GetChildNodes();
		}

		protected override IDtm GetDtmForSystemTag(string systemTag)
		{
			return m_dtm.GetDtmForSystemTag(systemTag);
		}

		protected override bool ReleaseDtmForSystemTag(string systemTag)
		{
			return m_dtm.ReleaseDtmForSystemTag(systemTag);
		}

		/// <summary>
		/// This uses the same close order as the other controls: the close request first, then the
		/// application-closed notice.
		/// </summary>
		protected override void CloseControl()
		{
			m_dtm.CloseActiveXControlRequest(m_invokeId);
			m_dtm.OnApplicationClosed(m_invokeId);
		}
	}
}

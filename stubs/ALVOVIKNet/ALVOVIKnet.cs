// Stand-in of the ALVOVIKNet driver's station object (a device driver, not rebuilt here): the stations
// of the simulated network of Bus.cs. Members that the DTMs do not call throw NotSupportedException.
using System;

namespace ALVOVIKNet
{
	public class ALVOVIKnet : IIIBHnet
	{
		Bus m_bus = new Bus();
		int m_next;

		public void FirstStation(ref string pVal)
		{
			m_next = 0;
			NextStation(ref pVal);
		}

		public void NextStation(ref string pVal)
		{
			pVal = m_next < m_bus.Stations.Count ? m_bus.Stations[m_next++] : "";
		}

		public void Connect(string Station, int MPIAdr) { throw new NotSupportedException(); }
		public void Disconnect() { throw new NotSupportedException(); }
		public void ReadVal(int typ, int nr, int DBNr, int size, ref int val) { throw new NotSupportedException(); }
		public void ReadVals(int typ, int nr, int DBNr, int size, Array vals) { throw new NotSupportedException(); }
		public void WriteVal(int typ, int nr, int DBNr, int size, int val) { throw new NotSupportedException(); }
		public void WriteVals(int typ, int nr, int DBNr, int size, Array vals) { throw new NotSupportedException(); }
		public void PLC_Store() { throw new NotSupportedException(); }
		public void PLC_Restore() { throw new NotSupportedException(); }
		public int get_MD(int nr) { throw new NotSupportedException(); }
		public void set_MD(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_MW(int nr) { throw new NotSupportedException(); }
		public void set_MW(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_MB(int nr) { throw new NotSupportedException(); }
		public void set_MB(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_M(int nr, int bit) { throw new NotSupportedException(); }
		public void set_M(int nr, int bit, int pVal) { throw new NotSupportedException(); }
		public int get_ED(int nr) { throw new NotSupportedException(); }
		public void set_ED(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_EW(int nr) { throw new NotSupportedException(); }
		public void set_EW(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_EB(int nr) { throw new NotSupportedException(); }
		public void set_EB(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_E(int nr, int bit) { throw new NotSupportedException(); }
		public void set_E(int nr, int bit, int pVal) { throw new NotSupportedException(); }
		public int get_AD(int nr) { throw new NotSupportedException(); }
		public void set_AD(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_AW(int nr) { throw new NotSupportedException(); }
		public void set_AW(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_AB(int nr) { throw new NotSupportedException(); }
		public void set_AB(int nr, int pVal) { throw new NotSupportedException(); }
		public int get_A(int nr, int bit) { throw new NotSupportedException(); }
		public void set_A(int nr, int bit, int pVal) { throw new NotSupportedException(); }
		public int get_DD(int DBNr, int nr) { throw new NotSupportedException(); }
		public void set_DD(int DBNr, int nr, int pVal) { throw new NotSupportedException(); }
		public int get_DW(int DBNr, int nr) { throw new NotSupportedException(); }
		public void set_DW(int DBNr, int nr, int pVal) { throw new NotSupportedException(); }
		public int get_DB(int DBNr, int nr) { throw new NotSupportedException(); }
		public void set_DB(int DBNr, int nr, int pVal) { throw new NotSupportedException(); }
		public int get_D(int DBNr, int nr, int bit) { throw new NotSupportedException(); }
		public void set_D(int DBNr, int nr, int bit, int pVal) { throw new NotSupportedException(); }
		public string get_Station(int nr) { throw new NotSupportedException(); }
		public int PLC_Run { get { throw new NotSupportedException(); } }
		public int PLC_Stop { set { throw new NotSupportedException(); } }
		public int PLC_Run_OB100 { set { throw new NotSupportedException(); } }
		public int PLC_Run_OB101 { set { throw new NotSupportedException(); } }
		public int PLC_Terminate { set { throw new NotSupportedException(); } }
		public int PLC_Version { get { throw new NotSupportedException(); } }
		public int PLC_Cycles { get { throw new NotSupportedException(); } }
		public string PLC_SerialNr { get { throw new NotSupportedException(); } }
		public string PLC_Name { get { throw new NotSupportedException(); } }
		public string PLC_Firma { get { throw new NotSupportedException(); } }
		public string PLC_Mlfb { get { throw new NotSupportedException(); } }
		public int PLC_CycleAct { get { throw new NotSupportedException(); } }
		public int PLC_CycleMin { get { throw new NotSupportedException(); } }
		public int PLC_CycleMax { get { throw new NotSupportedException(); } }
		public int PLC_JitterMax { get { throw new NotSupportedException(); } }
		public int PLC_JitterAct { get { throw new NotSupportedException(); } }
		public int PLC_Load { set { throw new NotSupportedException(); } }
		public string PLC_InitPath { get { throw new NotSupportedException(); } }
		public int PLC_MemTotal { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public int PLC_MemFree { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
	}
}

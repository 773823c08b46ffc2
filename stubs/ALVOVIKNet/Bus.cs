// Stand-in of the ALVOVIKNet driver (a device driver, not rebuilt here): a simulated network
// read from the text file named by the environment variable ALVOVIKNET_BUS (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using DTMHelp;

namespace ALVOVIKNet
{
	/// <summary>
	/// The simulated network: stations, the DP slaves on their buses and the DP/V1 records.
	/// </summary>
	internal class Bus
	{
		public List<string> Stations = new List<string>();
		Dictionary<string, int> m_idents = new Dictionary<string, int>();
		Dictionary<string, byte[]> m_records = new Dictionary<string, byte[]>();

		public Bus()
		{
			string path = Environment.GetEnvironmentVariable("ALVOVIKNET_BUS");
			if (path == null || !File.Exists(path))
			{
				return;
			}
			string station = "";
			foreach (string fullLine in File.ReadAllLines(path))
			{
				string line = fullLine.Split('#')[0].Trim();
				string[] word = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (word.Length == 0)
				{
					continue;
				}
				switch (word[0])
				{
					case "station":
						station = line.Substring(7).Trim();
						Stations.Add(station);
						break;
					case "slave":
						m_idents[station + "/" + Convert.ToInt32(word[1])] = Convert.ToInt32(word[2], 16);
						break;
					case "record":
						string[] address = word[1].Split('/');
						int pa = address.Length > 1 ? Convert.ToInt32(address[1]) : -1;
						m_records[RecordKey(station, Convert.ToInt32(address[0]), pa, Convert.ToInt32(word[2]), Convert.ToInt32(word[3]))] = DTMHelper.ToByteArray(word[4]);
						break;
					default:
						throw new FormatException("unknown entry in " + path + ": " + line);
				}
			}
		}

		public static string RecordKey(string station, int address, int paAddress, int slot, int index)
		{
			return station + "/" + address + "/" + paAddress + "/" + slot + "/" + index;
		}

		/// <summary>
		/// The ident of the slave at that address of the station's bus, or -1 where there is none.
		/// </summary>
		public int Ident(string station, int address)
		{
			int ident;
			return m_idents.TryGetValue(station + "/" + address, out ident) ? ident : -1;
		}

		public byte[] Record(string key)
		{
			byte[] data;
			return m_records.TryGetValue(key, out data) ? data : null;
		}

		public void StoreRecord(string key, byte[] data)
		{
			m_records[key] = data;
		}
	}
}

/*
 * Plays the frame with the real DTMs from the console. It adds a PrilaDex to an FdtFrame.Frame,
 * connects it to the station given as the first argument or else to the first one listed, and
 * scans its Profibus channel. For each device of the chosen type in the scan, it adds a
 * DPPALinkDTM under the PrilaDex, writes the scanned bus address into that DTM's parameters and
 * scans its PA channel. With a second argument, it asks the frame to open that function on every
 * added DTM and runs a message loop until the opened windows are closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Jigfdt.Fdt100;

namespace Example
{
	/// <summary>
	/// Does the frame's part with the real DTMs: connects PrilaDex, scans the Profibus, scans the PA segment
	/// of each DP/PA Link found and, with a function id as second argument, opens that function of each DTM.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Shared by Main and Scan: the frame collects the scan responses, error messages and open
		/// windows that both read.
		/// </summary>
		static FdtFrame.Frame m_frame = new FdtFrame.Frame();
		/// <summary>
		/// Tags in the order they were added, PrilaDex first; they decide which DTMs get the
		/// function opened.
		/// </summary>
		static List<string> m_systemTags = new List<string>();

		static int Main(string[] args)
		{
			PrilaDex.PrilaDex prilaDex = new PrilaDex.PrilaDex();
			// A null parent puts PrilaDex at the top; each link is added with "ALVOVIK Link" as
			// its parent.
			m_frame.AddDtm("ALVOVIK Link", prilaDex, "", null);
			m_systemTags.Add("ALVOVIK Link");

			Console.WriteLine("ALVOVIKNet stations:");
			foreach (string name in prilaDex.GetStations())
			{
				Console.WriteLine("  " + name);
			}
			// Example: with no arguments and stations "A" and "B" listed, the station is "A"; with
			// none listed it stays "".
			string station = args.Length > 0 ? args[0] : "";
			if (station == "" && prilaDex.GetStations().Count > 0)
			{
				station = (string)prilaDex.GetStations()[0];
			}
			prilaDex.Station = station;
			Console.WriteLine("Connecting to station \"" + station + "\"");
			// A failed connection ends the program with exit code 1, after printing the messages
			// the frame collected.
			if (!prilaDex.SetCommunication(null))
			{
				Console.WriteLine("PrilaDex: " + string.Join(" ", m_frame.ErrorMessages.ToArray()));
				return 1;
			}

			// Where the scan gets no answer, Scan gives an empty document, so the query below
			// finds no devices and no links are added.
			XmlDocument scan = Scan(prilaDex.Channel, "Profibus scan");
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(scan.NameTable);
			nsmgr.AddNamespace("dev", "x-schema:DTMProfibusDeviceSchema.xml");
			nsmgr.AddNamespace("fdt", "x-schema:FDTDataTypesSchema.xml");
			// Only devices whose fdt:deviceTypeId attribute is exactly '32850' get a DPPALinkDTM.
			foreach (XmlElement device in scan.SelectNodes("//dev:ProfibusDevice[@fdt:deviceTypeId = '32850']", nsmgr))
			{
				string busAddress = device.GetAttribute("busAddress");
				DPPALinkDTM.DPPALinkDTM link = new DPPALinkDTM.DPPALinkDTM();
				// The bus address in the tag keeps tags unique: a link found at address 4 becomes
				// "DP/PA Link 4".
				m_frame.AddDtm("DP/PA Link " + busAddress, link, "", "ALVOVIK Link");
				m_systemTags.Add("DP/PA Link " + busAddress);

				// apply the scan result as a frame does: the found bus address into the DTM's parameters
				XmlDocument parameters = new XmlDocument();
				parameters.LoadXml(link.GetParameters("FDT"));
				// Child elements are indexed by name, so each one on the path must exist, or the
				// chain throws.
				parameters.DocumentElement["DtmDevice"]["BusInformation"]["MasterSlaveBus"].SetAttribute("busAddress", busAddress);
				link.SetParameters("FDT", parameters.OuterXml);

				// The PA scan result is only printed; its document is not used further.
				Scan(link.Channel, "PA scan of the DP/PA Link at " + busAddress);
			}

			// Without a second argument the program ends after the scans.
			if (args.Length > 1)
			{
				foreach (string systemTag in m_systemTags)
				{
					// Each request carries the same function call, built by FunctionCall from the
					// second argument.
					Console.WriteLine("Function " + args[1] + " of " + systemTag + ": " + (m_frame.OpenActiveXControlRequest(systemTag, FunctionCall(args[1])) ? "opened" : "none"));
				}
				// the message loop, until every window is closed (none where no window opened)
				foreach (Form window in m_frame.Windows.Values)
				{
					// The handler checks the count on every close, so the loop ends on the close
					// that leaves m_frame.Windows empty.
					window.FormClosed += delegate
					{
						if (m_frame.Windows.Count == 0)
						{
							Application.ExitThread();
						}
					};
				}
				// Application.Run without a form runs until ExitThread, so it is started only when
				// some window opened and a close can end it.
				if (m_frame.Windows.Count > 0)
				{
					Application.Run();
				}
			}
			return 0;
		}

		/// <summary>
		/// Builds the function call XML. For "2" this gives &lt;FDT
		/// xmlns="x-schema:DTMFunctionCallSchema.xml"
		/// xmlns:func="x-schema:DTMFunctionsSchema.xml"&gt;&lt;FDTFunctionCall func:functionId="2"
		/// /&gt;&lt;/FDT&gt;. FDTFunctionCall inherits the default namespace, and the attribute
		/// takes the func prefix declared above.
		/// </summary>
		static string FunctionCall(string functionId)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(sw);
			writer.WriteStartElement("FDT", "x-schema:DTMFunctionCallSchema.xml");
			writer.WriteAttributeString("xmlns", "func", null, "x-schema:DTMFunctionsSchema.xml");
			writer.WriteStartElement("FDTFunctionCall");
			writer.WriteAttributeString("functionId", "x-schema:DTMFunctionsSchema.xml", functionId);
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.Close();
			return sw.ToString();
		}

		static XmlDocument Scan(IFdtChannelSubTopology channel, string invokeId)
		{
			Console.WriteLine(invokeId + ":");
			// When ScanRequest returns false, WaitFor is not called at all; otherwise the method
			// waits, with 30000 as the limit, for a response stored under this invoke id.
			if (!channel.ScanRequest(invokeId) || !m_frame.WaitFor(() => m_frame.ScanResponses.ContainsKey(invokeId), 30000))
			{
				Console.WriteLine("  no answer");
				// An empty document, so callers querying it find no nodes instead of handling
				// null.
				return new XmlDocument();
			}
			Console.WriteLine(m_frame.ScanResponses[invokeId]);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(m_frame.ScanResponses[invokeId]);
			return doc;
		}
	}
}

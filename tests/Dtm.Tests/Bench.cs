using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using FdtFrame;
using Jigfdt.Fdt100;
using Xunit;

// the network file of the ALVOVIKNet stand-in is named by an environment variable of the process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the tests share: the network of the driver stand-in, the DTMs in the frame stand-in, reading XML.
/// </summary>
static class Bench
{
	/// <summary>
	/// In milliseconds, for Monitor.Wait and Frame.WaitFor alike: each wait gives up after 10 s.
	/// </summary>
	public const int Timeout = 10000;

	/// <summary>
	/// Writes the network that the ALVOVIKNet objects of DTMs created from now on read.
	/// </summary>
	public static void Network(params string[] lines)
	{
		// The same file every time, so each call replaces the network written by the one before.
		string path = Path.Combine(Path.GetTempPath(), "alvoviknet-test-bus.txt");
		File.WriteAllLines(path, lines);
		// Set only once the file is complete, so the variable never names a half-written network.
		Environment.SetEnvironmentVariable("ALVOVIKNET_BUS", path);
	}

	public static IDtm Create(string dtmName)
	{
		// Any name other than "PrilaDex" gives a DPPALinkDTM.
		return dtmName == "PrilaDex" ? (IDtm)new PrilaDex.PrilaDex() : new DPPALinkDTM.DPPALinkDTM();
	}

	/// <summary>
	/// A PrilaDex at the top of a new frame, connected to the station, and a DPPALinkDTM under its channel where linkAddress is given.
	/// </summary>
	public static Frame Connected(string station, out PrilaDex.PrilaDex prilaDex, string linkAddress, out DPPALinkDTM.DPPALinkDTM link)
	{
		Frame frame = new Frame();
		prilaDex = new PrilaDex.PrilaDex();
		frame.AddDtm("ALVOVIK Link", prilaDex, "", null);
		prilaDex.Station = station;
		// With no parent channel, PrilaDex connects to its station itself; this fails when the
		// station is not a "station" line of the network file.
		Assert.True(prilaDex.SetCommunication(null));
		link = null;
		if (linkAddress != null)
		{
			link = new DPPALinkDTM.DPPALinkDTM();
			// The parent tag is the PrilaDex's own, so the link sits under its channel.
			frame.AddDtm("DP/PA Link", link, "", "ALVOVIK Link");
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(link.GetParameters("FDT"));
			// The address is changed by a round trip through the parameter XML; it throws if
			// DtmDevice, BusInformation or MasterSlaveBus is absent.
			doc.DocumentElement["DtmDevice"]["BusInformation"]["MasterSlaveBus"].SetAttribute("busAddress", linkAddress);
			link.SetParameters("FDT", doc.OuterXml);
		}
		return frame;
	}

	/// <summary>
	/// A fieldbus frame of the Profibus DP/V1 communication schema around the request.
	/// </summary>
	public static string Frame(string request)
	{
		return "<FDT xmlns='x-schema:FDTProfibusDPV1CommunicationSchema.xml' xmlns:fdt='x-schema:FDTDataTypesSchema.xml'>" + request + "</FDT>";
	}

	public static string FunctionCall(string functionId)
	{
		return "<FDT xmlns='x-schema:DTMFunctionCallSchema.xml' xmlns:func='x-schema:DTMFunctionsSchema.xml'><FDTFunctionCall func:functionId='" + functionId + "'/></FDT>";
	}

	/// <summary>
	/// The nodes at the path, where x is the document's own namespace, fdt the FDT data types and dev the Profibus devices.
	/// </summary>
	public static XmlNodeList Select(string xml, string xpath)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(xml);
		XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
		// XPath 1.0 has no default namespace, so unprefixed names would only match elements
		// outside any namespace; x makes one path work whatever schema the root uses.
		nsmgr.AddNamespace("x", doc.DocumentElement.NamespaceURI);
		nsmgr.AddNamespace("fdt", "x-schema:FDTDataTypesSchema.xml");
		nsmgr.AddNamespace("dev", "x-schema:DTMProfibusDeviceSchema.xml");
		return doc.SelectNodes(xpath, nsmgr);
	}

	/// <summary>
	/// The values of the nodes at the path, between spaces; null where there is none.
	/// </summary>
	public static string Value(string xml, string xpath)
	{
		XmlNodeList nodes = Select(xml, xpath);
		string[] values = new string[nodes.Count];
		for (int i = 0; i < values.Length; i++)
		{
			// An attribute or text node gives its text, but an element gives null, so paths should
			// end in an attribute.
			values[i] = nodes[i].Value;
		}
		// Null only when nothing matched, so an absent node can be told apart from an empty
		// attribute, which gives "".
		return values.Length == 0 ? null : string.Join(" ", values);
	}
}

/// <summary>
/// What a test double is told, which arrives on other threads.
/// </summary>
class Log
{
	public List<string> Entries = new List<string>();

	/// <summary>
	/// Waits for the entry with that number (from 1) and gives it.
	/// </summary>
	public string Entry(int number)
	{
		// Monitor.Wait releases this lock while waiting, which lets Record add entries from other
		// threads.
		lock (this)
		{
			// A loop, since every new entry wakes every waiter, whichever number it waits for.
			while (Entries.Count < number)
			{
				// The timeout counts from each wake, so a slow trickle of entries can wait longer
				// than 10 s in all.
				Assert.True(Monitor.Wait(this, Bench.Timeout), "no entry " + number);
			}
			return Entries[number - 1];
		}
	}

	protected string Record(string entry)
	{
		lock (this)
		{
			Entries.Add(entry);
			// PulseAll, not Pulse: several threads may wait for different numbers.
			Monitor.PulseAll(this);
		}
		// Given back so that a caller can record a frame and pass it on in one expression.
		return entry;
	}
}

/// <summary>
/// A child DTM's side of a communication channel: it records the answers.
/// </summary>
class Child : Log, IFdtCommunicationEvents
{
	public void OnAbort(string communicationReference)
	{
		Record("abort " + communicationReference);
	}

	public void OnConnectResponse(string invokeId, string response)
	{
		Record(response);
	}

	public void OnDisconnectResponse(string invokeId, string response)
	{
		Record(response);
	}

	public void OnTransactionResponse(string invokeId, string response)
	{
		Record(response);
	}
}

/// <summary>
/// Stands between a DTM and the channel it communicates through: it passes the requests on and records them.
/// </summary>
class Recorder : Log, IFdtCommunication
{
	IFdtCommunication m_channel;

	/// <summary>
	/// Answers each connect request with an abort, before the channel is asked.
	/// </summary>
	public bool AbortsConnect;

	public Recorder(IFdtCommunication channel)
	{
		m_channel = channel;
	}

	public bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame)
	{
		if (AbortsConnect)
		{
			// The request is recorded but never reaches the channel; the abort carries an empty
			// reference, and true reports the request as accepted.
			Record(fieldbusFrame);
			callBack.OnAbort("");
			return true;
		}
		// Recorded before the channel is called, so the entries keep the order of the requests
		// even when an answer comes back during the call.
		return m_channel.ConnectRequest(callBack, invokeId, protocolId, Record(fieldbusFrame));
	}

	public bool TransactionRequest(string invokeId, string fieldbusFrame)
	{
		return m_channel.TransactionRequest(invokeId, Record(fieldbusFrame));
	}

	public bool DisconnectRequest(string invokeId, string fieldbusFrame)
	{
		return m_channel.DisconnectRequest(invokeId, Record(fieldbusFrame));
	}

	public void Abort(string fieldbusFrame) { m_channel.Abort(Record(fieldbusFrame)); }
	public string GetSupportedProtocols() { return m_channel.GetSupportedProtocols(); }
	/// <summary>
	/// The sequence calls are passed on unrecorded.
	/// </summary>
	public bool SequenceBegin(string fieldbusFrame) { return m_channel.SequenceBegin(fieldbusFrame); }
	public bool SequenceEnd(string fieldbusFrame) { return m_channel.SequenceEnd(fieldbusFrame); }
	public bool SequenceStart(string fieldbusFrame) { return m_channel.SequenceStart(fieldbusFrame); }
}

using FdtFrame;
using Jigfdt.Fdt100;
using Xunit;

/// <summary>
/// The communication jobs: PrilaDex at the top of the frame on station S1, a DP/PA Link at address 5 under its channel.
/// </summary>
public class CommunicationTests
{
	/// <summary>
	/// The protocol id that the channel supports; the id used in the refusal tests differs from it
	/// in one digit.
	/// </summary>
	const string DPV1 = "036D1499-387B-11D4-86E1-00E0987270B9";

	Frame m_frame;
	PrilaDex.PrilaDex m_prilaDex;
	DPPALinkDTM.DPPALinkDTM m_link;
	Child m_child = new Child();

	public CommunicationTests()
	{
		// Lines are "station name", "slave address ident" and "record address slot index data",
		// with the ident and data in hex; "5/10" is PA station 10 reached through the link at 5.
		Bench.Network(
			"station S1",
			"slave 5 8052",
			"slave 9 00A1",
			"record 9 1 2 0A0B0C",
			"record 5 0 231 0A0B85",            // PA live list: stations 10 and 11, a DP profile station at 5
			"record 5 0 10 000000000701",
			"record 5 0 11 0000000007020304",
			"record 5/10 0 10 1122");
		m_frame = Bench.Connected("S1", out m_prilaDex, "5", out m_link);
	}

	string Scan(IFdtChannelSubTopology channel)
	{
		Assert.True(channel.ScanRequest("scan"));
		// The scan is answered on another thread through the frame, keyed by the invoke id "scan".
		Assert.True(m_frame.WaitFor(() => m_frame.ScanResponses.ContainsKey("scan"), Bench.Timeout));
		return m_frame.ScanResponses["scan"];
	}

	[Fact]
	public void ProfibusScanFindsEachSlaveWithItsIdent()
	{
		string scan = Scan(m_prilaDex.Channel);

		Assert.Equal("x-schema:DTMTopologyScanSchema.xml", Bench.Select(scan, "/*")[0].NamespaceURI);
		Assert.Equal("5 9", Bench.Value(scan, "/x:TopologyScan/dev:ProfibusDevice/@busAddress"));
		// The idents of the network in decimal: 8052 hex is 32850 and 00A1 hex is 161.
		Assert.Equal("32850 161", Bench.Value(scan, "/x:TopologyScan/dev:ProfibusDevice/@fdt:deviceTypeId"));
		// The last progress report being 100 shows that the scan ran to its end.
		Assert.Equal(100, m_frame.Progress[m_frame.Progress.Count - 1]);
	}

	/// <summary>
	/// Connects the child through the channel and gives the first answer.
	/// </summary>
	static string Connect(IFdtCommunication channel, Child child, string busAddress)
	{
		Assert.True(channel.ConnectRequest(child, "c", DPV1, Bench.Frame("<ConnectRequest api='0' busAddress='" + busAddress + "'/>")));
		// Entry waits, since the connect response arrives on another thread.
		return child.Entry(1);
	}

	static string Read(string reference)
	{
		return Bench.Frame("<ReadRequest slot='0' index='10' communicationReference='" + reference + "'/>");
	}

	static string Disconnect(string reference, string busAddress)
	{
		return Bench.Frame("<DisconnectRequest api='0' busAddress='" + busAddress + "' communicationReference='" + reference + "'/>");
	}

	static string Reference(string connectResponse)
	{
		return Bench.Value(connectResponse, "/x:FDT/x:ConnectResponse/@communicationReference");
	}

	[Fact]
	public void DPV1ConnectReadWriteDisconnectAndAbortThroughPrilaDex()
	{
		IFdtCommunication channel = m_prilaDex.Channel;
		string reference = Reference(Connect(channel, m_child, "9"));
		Assert.NotEmpty(reference);

		Assert.True(channel.TransactionRequest("r", Bench.Frame("<ReadRequest slot='1' index='2' communicationReference='" + reference + "'/>")));
		Assert.Equal("0A0B0C", Bench.Value(m_child.Entry(2), "/x:FDT/x:ReadResponse/fdt:CommunicationData/@byteArray"));

		Assert.True(channel.TransactionRequest("w", Bench.Frame("<WriteRequest slot='1' index='2' communicationReference='" + reference + "'><fdt:CommunicationData byteArray='0D0E'/></WriteRequest>")));
		Assert.Equal("00", Bench.Value(m_child.Entry(3), "/x:FDT/x:WriteResponse/@errorCode"));
		// The result is not asserted; if no answer comes, Entry(4) fails on its timeout.
		channel.TransactionRequest("r", Bench.Frame("<ReadRequest slot='1' index='2' communicationReference='" + reference + "'/>"));
		Assert.Equal("0D0E", Bench.Value(m_child.Entry(4), "/x:FDT/x:ReadResponse/fdt:CommunicationData/@byteArray"));

		Assert.True(channel.DisconnectRequest("d", Disconnect(reference, "9")));
		Assert.Equal("9", Bench.Value(m_child.Entry(5), "/x:FDT/x:DisconnectResponse/@busAddress"));

		// A new child, so its entries count from 1 again.
		Child aborted = new Child();
		reference = Reference(Connect(channel, aborted, "9"));
		channel.Abort(Bench.Frame("<Abort communicationReference='" + reference + "'/>"));
		Assert.Equal("abort " + reference, aborted.Entry(2));
	}

	[Fact]
	public void DPV1ReadsInARowAreEachAnsweredForTheirOwnRecord()
	{
		IFdtCommunication channel = m_prilaDex.Channel;
		string reference = Reference(Connect(channel, m_child, "9"));

		// the second read is asked for while the driver is still busy with the first
		lock (m_prilaDex.Comm.ibhnetpcom)
		{
			Assert.True(channel.TransactionRequest("r1", Bench.Frame("<ReadRequest slot='1' index='2' communicationReference='" + reference + "'/>")));
			Assert.True(channel.TransactionRequest("r2", Read(reference)));
		}

		string[] indexes = { Bench.Value(m_child.Entry(2), "/x:FDT/x:ReadResponse/@index"), Bench.Value(m_child.Entry(3), "/x:FDT/x:ReadResponse/@index") };
		// The two answers may come in either order; sorted as strings, "10" comes before "2".
		System.Array.Sort(indexes);
		Assert.Equal(new[] { "10", "2" }, indexes);
	}

	[Fact]
	public void DPV1ThroughPrilaDexRefusesOrAnswersErrors()
	{
		IFdtCommunication channel = m_prilaDex.Channel;
		Assert.False(channel.ConnectRequest(m_child, "c", "036D1498-387B-11D4-86E1-00E0987270B9", Bench.Frame("<ConnectRequest api='0' busAddress='9'/>")));
		string reference = Reference(Connect(channel, m_child, "9"));

		// An unknown reference is refused outright, with no answer.
		Assert.False(channel.TransactionRequest("r", Read("no-such-reference")));
		Assert.False(channel.DisconnectRequest("d", Disconnect("no-such-reference", "9")));
		// Also refused: the reference belongs to a connection to 9, not 5.
		Assert.False(channel.DisconnectRequest("d", Disconnect(reference, "5")));

		channel.TransactionRequest("r", Read(reference));
		// Slave 9 has no record at slot 0 index 10: the request is accepted, and the error comes
		// back in the answer.
		Assert.Equal("80B000", Bench.Value(m_child.Entry(2), "/x:FDT/x:ReadResponse/@errorCode"));

		Child absent = new Child();
		// Address 20 is not in the network, so the connect is answered with a communication error
		// rather than refused.
		Assert.Equal("abort", Bench.Value(Connect(channel, absent, "20"), "/x:FDT/fdt:CommunicationError/@communicationError"));
	}

	[Fact]
	public void PAScanThroughTheLinkFindsEachPAStationWithItsIdent()
	{
		// Put between the link and PrilaDex's channel, so that what the link sends upstream can be
		// checked.
		Recorder prilaDex = new Recorder(m_prilaDex.Channel);
		m_link.SetCommunication(prilaDex);

		string scan = Scan(m_link.Channel);

		Assert.Equal("10 11", Bench.Value(scan, "/x:TopologyScan/dev:ProfibusDevice/@busAddress"));
		// From bytes 4 and 5 of each record: 0701 hex is 1793 and 0702 hex is 1794; the trailing
		// 0304 does not count.
		Assert.Equal("1793 1794", Bench.Value(scan, "/x:TopologyScan/dev:ProfibusDevice/@fdt:deviceTypeId"));
		Assert.Equal(100, m_frame.Progress[m_frame.Progress.Count - 1]);
		// Connect to the link at 5, read the live list at index 231, read each live station at the
		// index of its address, then disconnect.
		Assert.Equal("5", Bench.Value(prilaDex.Entry(1), "/x:FDT/x:ConnectRequest/@busAddress"));
		Assert.Equal("231", Bench.Value(prilaDex.Entry(2), "/x:FDT/x:ReadRequest/@index"));
		Assert.Equal("10", Bench.Value(prilaDex.Entry(3), "/x:FDT/x:ReadRequest/@index"));
		Assert.Equal("11", Bench.Value(prilaDex.Entry(4), "/x:FDT/x:ReadRequest/@index"));
		Assert.Equal("5", Bench.Value(prilaDex.Entry(5), "/x:FDT/x:DisconnectRequest/@busAddress"));
	}

	[Fact]
	public void PAScanAbortedBeforeTheConnectionAnswersEndsEmptyAndDisconnects()
	{
		Recorder prilaDex = new Recorder(m_prilaDex.Channel);
		prilaDex.AbortsConnect = true;
		m_link.SetCommunication(prilaDex);

		Assert.Null(Bench.Value(Scan(m_link.Channel), "/x:TopologyScan/dev:ProfibusDevice/@busAddress"));
		// Entry(1) is the aborted connect; the disconnect is sent even though no connection was
		// ever answered.
		Assert.Equal("5", Bench.Value(prilaDex.Entry(2), "/x:FDT/x:DisconnectRequest/@busAddress"));
	}

	[Fact]
	public void PADeviceCommunicatesThroughTheLink()
	{
		Recorder prilaDex = new Recorder(m_prilaDex.Channel);
		m_link.SetCommunication(prilaDex);
		IFdtCommunication channel = m_link.Channel;
		Assert.False(channel.ConnectRequest(m_child, "c", "036D1498-387B-11D4-86E1-00E0987270B9", Bench.Frame("<ConnectRequest api='0' busAddress='10'/>")));
		string response = Connect(channel, m_child, "10");
		Assert.Equal("10", Bench.Value(response, "/x:FDT/x:ConnectResponse/@busAddress"));
		Assert.Equal("5", Bench.Value(prilaDex.Entry(1), "/x:FDT/x:ConnectRequest/@busAddress"));
		// PA address 10 travels as the MAC address 0000000000000A, 14 hex digits.
		Assert.Equal("0000000000000A", Bench.Value(prilaDex.Entry(1), "/x:FDT/x:ConnectRequest/x:destNetworkAddress/x:NetworkAddress/@networkMACAddress"));
		string reference = Reference(response);

		Assert.True(channel.TransactionRequest("r", Read(reference)));
		Assert.Equal("1122", Bench.Value(m_child.Entry(2), "/x:FDT/x:ReadResponse/fdt:CommunicationData/@byteArray"));

		// A disconnect must name the PA address 10, not the link's 5.
		Assert.False(channel.DisconnectRequest("d", Disconnect(reference, "5")));
		Assert.True(channel.DisconnectRequest("d", Disconnect(reference, "10")));
		// Entry(3), since Entry(2) was the read: the link closes its own connection to 5 upstream.
		Assert.Equal("5", Bench.Value(prilaDex.Entry(3), "/x:FDT/x:DisconnectRequest/@busAddress"));
		Assert.Equal(reference, Bench.Value(m_child.Entry(3), "/x:FDT/x:DisconnectResponse/@communicationReference"));
	}
}

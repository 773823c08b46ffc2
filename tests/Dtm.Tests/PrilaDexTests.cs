/*
 * Checks PrilaDex against a network of two stations with a slave line between them, the DTM added
 * at the top of a new frame for each test. It covers listing and connecting to stations, the
 * messages the frame gets when connecting fails, and DTMHelper's hex conversion.
 */
using DTMHelp;
using FdtFrame;
using Xunit;

/// <summary>
/// PrilaDex's own jobs: the ALVOVIKNet stations and connecting to one.
/// </summary>
public class PrilaDexTests
{
	Frame m_frame = new Frame();
	PrilaDex.PrilaDex m_dtm = new PrilaDex.PrilaDex();

	public PrilaDexTests()
	{
		// The slave line is not a station, so GetStations leaves it out.
		Bench.Network("station Line A", "slave 3 8052", "station Line B");
		m_frame.AddDtm("ALVOVIK Link", m_dtm, "", null);
	}

	[Fact]
	public void GetStationsListsTheNetworksStations()
	{
		Assert.Equal(new object[] { "Line A", "Line B" }, m_dtm.GetStations().ToArray());
	}

	[Fact]
	public void SetCommunicationConnectsToTheChosenStation()
	{
		m_dtm.Station = "Line B";

		Assert.True(m_dtm.SetCommunication(null));
		Assert.Equal(PrilaDex.CommState.communication_set, m_dtm.CommState);
		Assert.Empty(m_frame.ErrorMessages);
	}

	[Theory]
	[InlineData("", "No ALVOVIKNet station selected!")]
	[InlineData("Line C", "Connection to ALVOVIKNet station could not be established!")]
	public void SetCommunicationReportsWhatStopsIt(string station, string message)
	{
		m_dtm.Station = station;

		Assert.False(m_dtm.SetCommunication(null));
		// Exactly one message is expected per failed attempt.
		Assert.Equal(new[] { message }, m_frame.ErrorMessages);
	}

	[Fact]
	public void ToByteArrayRefusesAnOddNumberOfDigits()
	{
		// Two hex digits make each byte: "8052" gives 0x80 then 0x52, and three digits throw.
		Assert.Equal(new byte[] { 0x80, 0x52 }, DTMHelper.ToByteArray("8052"));
		Assert.Throws<System.FormatException>(() => DTMHelper.ToByteArray("805"));
	}
}

/*
 * Runs the same checks against PrilaDex and DPPALinkDTM, each theory row giving the DTM's name and
 * the values expected for it. xUnit builds a new instance of the class for each test, so every
 * test starts with its own frame. Add writes a one-station network, creates the DTM and places it
 * at the top of that frame under the tag "Tag1". The tests then read the DTM's information,
 * functions, parameters, saved data, controls and channel, and check what the frame was told.
 */
using System;
using System.Xml;
using FdtFrame;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using Xunit;

/// <summary>
/// The jobs that both DTMs have, each DTM at the top of the frame stand-in.
/// </summary>
public class DtmTests
{
	/// <summary>
	/// New for each test, so the frame's lists of notices hold only what that test caused.
	/// </summary>
	Frame m_frame = new Frame();

	IDtm Add(string dtmName)
	{
		// Written before the DTM is created, because the network is read by DTMs created after it.
		Bench.Network("station S1");
		IDtm dtm = Bench.Create(dtmName);
		// No parent tag puts the DTM at the top; "Tag1" is the tag the later checks expect in the
		// frame's lists and the channel path.
		m_frame.AddDtm("Tag1", dtm, "", null);
		return dtm;
	}

	[Theory]
	[InlineData("PrilaDex", "0")]
	[InlineData("DPPALinkDTM", "32850")]
	public void InformationNamesTheDtmAndItsDeviceType(string dtmName, string deviceTypeId)
	{
		string info = ((IDtmInformation)Add(dtmName)).GetInformation();

		Assert.Equal(dtmName, Bench.Value(info, "/x:FDT/x:DtmInfo/fdt:VersionInformation/@name"));
		// For both DTMs the expected version is that of the assembly holding PrilaDex.
		Assert.Equal(typeof(PrilaDex.PrilaDex).Assembly.GetName().Version.ToString(), Bench.Value(info, "/x:FDT/x:DtmInfo/fdt:VersionInformation/@version"));
		Assert.Equal(deviceTypeId, Bench.Value(info, "/x:FDT/x:DtmInfo/x:DtmDeviceTypes/fdt:DtmDeviceType/@deviceTypeId"));
	}

	[Theory]
	[InlineData("PrilaDex", "2 3 1")]
	[InlineData("DPPALinkDTM", "3 1")]
	public void FunctionsListTheUserInterfaces(string dtmName, string functionIds)
	{
		// Value joins the functionId of every child of Functions in document order, so "2 3 1"
		// means PrilaDex lists 2, then 3, then 1.
		Assert.Equal(functionIds, Bench.Value(Add(dtmName).GetFunctions(""), "/x:FDT/x:Functions/*/@functionId"));
	}

	/// <summary>
	/// The DTM's parameters with the device tag "Tank 7" and, where it has one, the bus address 12.
	/// </summary>
	static string ChangedParameters(IDtmParameter dtm)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(dtm.GetParameters("FDT"));
		// Set in the FDT data types namespace so it becomes the fdt:tag attribute read by the
		// test.
		doc.DocumentElement["DtmDevice"].SetAttribute("tag", "x-schema:FDTDataTypesSchema.xml", "Tank 7");
		XmlElement bus = doc.DocumentElement["DtmDevice"]["BusInformation"];
		// Null where the DTM's parameters have no BusInformation, as for PrilaDex, whose expected
		// bus address is then null because Value gives null for no node.
		if (bus != null)
		{
			bus["MasterSlaveBus"].SetAttribute("busAddress", "12");
		}
		return doc.OuterXml;
	}

	[Theory]
	[InlineData("PrilaDex", null)]
	[InlineData("DPPALinkDTM", "12")]
	public void SetParametersChangesThemTellsTheFrameAndSaves(string dtmName, string busAddress)
	{
		IDtmParameter dtm = (IDtmParameter)Add(dtmName);

		Assert.True(dtm.SetParameters("FDT", ChangedParameters(dtm)));

		string parameters = dtm.GetParameters("FDT");
		Assert.Equal("Tank 7", Bench.Value(parameters, "/x:FDT/x:DtmDevice/@fdt:tag"));
		Assert.Equal(busAddress, Bench.Value(parameters, "/x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus/@busAddress"));
		// One SetParameters call is expected to give exactly one change notice and one save
		// request, both for "Tag1".
		Assert.Equal(new[] { "Tag1" }, m_frame.ChangedParameters);
		Assert.Equal(new[] { "Tag1" }, m_frame.SaveRequests);
	}

	[Theory]
	[InlineData("PrilaDex")]
	[InlineData("DPPALinkDTM")]
	public void SavedStreamLoadsIntoANewInstance(string dtmName)
	{
		IDtmParameter dtm = (IDtmParameter)Add(dtmName);
		dtm.SetParameters("FDT", ChangedParameters(dtm));

		IDtm loaded = Bench.Create(dtmName);
		// Loading under the same tag ties the new instance to the data saved for the first one.
		m_frame.LoadDtm("Tag1", loaded, "", null);

		Assert.Equal(dtm.GetParameters("FDT"), ((IDtmParameter)loaded).GetParameters("FDT"));
		// The equality alone would also pass if both held their defaults; this makes sure the
		// changed tag came through.
		Assert.Contains("Tank 7", ((IDtmParameter)loaded).GetParameters("FDT"));
		Guid classId;
		((UCOMIPersist)loaded).GetClassID(out classId);
		Assert.Equal(loaded.GetType().GUID, classId);
	}

	[Theory]
	[InlineData("PrilaDex", "38D673A7-9745-4353-B7AB-7B07E9ED529A", "PrilaDex.PrilaDexAdresses")]
	[InlineData("DPPALinkDTM", "1EE15E9E-77CB-4b10-9FE4-694D1C66A245", "DPPALinkDTM.DPPALinkDTMAdresses")]
	public void FunctionsMapToActiveXControls(string dtmName, string guid, string progId)
	{
		IDtmActiveXInformation dtm = (IDtmActiveXInformation)Add(dtmName);

		Assert.Equal(guid, dtm.GetActiveXGuid(Bench.FunctionCall("3")));
		Assert.Equal(progId, dtm.GetActiveXProgId(Bench.FunctionCall("3")));
		// "9" is in neither DTM's function list, so both are expected to answer with empty
		// strings.
		Assert.Equal("", dtm.GetActiveXGuid(Bench.FunctionCall("9")));
		Assert.Equal("", dtm.GetActiveXProgId(Bench.FunctionCall("9")));
	}

	[Theory]
	[InlineData("PrilaDex", "Profibus")]
	[InlineData("DPPALinkDTM", "Profibus PA")]
	public void ChannelDescribesItself(string dtmName, string channelName)
	{
		IFdtChannelCollection channels = ((IDtmChannel)Add(dtmName)).GetChannels();
		// get_Item takes its index by reference as an object, hence the boxed 0 in a variable.
		object index = 0;
		IFdtChannel channel = channels.get_Item(ref index);

		Assert.Equal(1, channels.Count);
		Assert.Equal(channelName, Bench.Value(channel.GetChannelParameters("", ""), "/x:FDT/x:FDTChannelType/x:FDTBasicChannel/@fdt:id"));
		// The path is the system tag and the channel's id joined by "/".
		Assert.Equal("Tag1/" + channelName, channel.GetChannelPath());
		Assert.Equal("036D1499-387B-11D4-86E1-00E0987270B9", Bench.Value(((IFdtCommunication)channel).GetSupportedProtocols(), "/x:FDT/fdt:BusCategories/fdt:BusCategory/@busCategory"));
	}

	[Fact]
	public void Environment2HandsTheDtmsTheFramesTopologyAndTheDriver()
	{
		Bench.Network("station S1");
		PrilaDex.PrilaDex prilaDex = new PrilaDex.PrilaDex();
		DPPALinkDTM.DPPALinkDTM link = new DPPALinkDTM.DPPALinkDTM();

		// Called directly rather than through AddDtm, with the test's frame as container.
		Assert.True(prilaDex.Environment2("Tag1", m_frame, ""));
		Assert.True(link.Environment2("Tag2", m_frame, ""));

		Assert.Empty(prilaDex.GetChildNodes());
		Assert.Empty(link.GetChildNodes());
		// Only S1 is expected, from the network written at the start of this test.
		Assert.Equal(new object[] { "S1" }, prilaDex.GetStations().ToArray());
	}

	[Theory]
	[InlineData("PrilaDex")]
	[InlineData("DPPALinkDTM")]
	public void PreparingToReleaseReachesTheFrame(string dtmName)
	{
		IDtm dtm = Add(dtmName);

		// Communication is prepared for release before the DTM itself.
		Assert.True(dtm.PrepareToReleaseCommunication());
		Assert.True(dtm.PrepareToRelease());

		Assert.Equal(new[] { "Tag1" }, m_frame.PreparedToReleaseCommunication);
		Assert.Equal(new[] { "Tag1" }, m_frame.PreparedToRelease);
	}
}

/*
 * Each test starts from Bench.Connected: PrilaDex connected to S1 and a DP/PA Link at bus address
 * 5 under it. Open asks the frame to open a function's control and finds its window by comparing
 * the window keys before and after. Find searches the controls inside the window's first control,
 * and Click presses a button, then checks that the window is gone and that the frame recorded it
 * as closed. After OK each test checks the effect on the DTM's state or on what was saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FdtFrame;
using Jigfdt.Fdt100;
using Xunit;

/// <summary>
/// The user interfaces of both DTMs, opened through the frame: PrilaDex on station S1, a DP/PA Link at 5 under it.
/// </summary>
public class UserInterfaceTests
{
	Frame m_frame;
	PrilaDex.PrilaDex m_prilaDex;
	DPPALinkDTM.DPPALinkDTM m_link;

	public UserInterfaceTests()
	{
		Bench.Network("station S1", "station S2", "slave 5 8052");
		m_frame = Bench.Connected("S1", out m_prilaDex, "5", out m_link);
	}

	/// <summary>
	/// Opens the function of the DTM through the frame and gives the invoke id of its window.
	/// </summary>
	string Open(string systemTag, string functionId)
	{
		// Needed because setup already leaves a window open; Except then Single fails if the
		// request opened none or more than one.
		List<string> before = m_frame.Windows.Keys.ToList();
		Assert.True(m_frame.OpenActiveXControlRequest(systemTag, Bench.FunctionCall(functionId)));
		return m_frame.Windows.Keys.Except(before).Single();
	}

	IEnumerable<T> Find<T>(string invokeId)
	{
		// Controls[0] is the control placed in the window; the buttons, labels and boxes are
		// expected directly inside it.
		return m_frame.Windows[invokeId].Controls[0].Controls.OfType<T>();
	}

	void Click(string invokeId, string button)
	{
		// Single fails unless exactly one button has that caption.
		Find<Button>(invokeId).Single(b => b.Text == button).PerformClick();
		Assert.False(m_frame.Windows.ContainsKey(invokeId));
		Assert.Contains(invokeId, m_frame.ClosedApplications);
	}

	[Theory]
	[InlineData("ALVOVIK Link", "PrilaDex.PrilaDexAbout")]
	[InlineData("DP/PA Link", "DPPALinkDTM.DPPALinkDTMAbout")]
	public void AboutShowsVersionAndDate(string systemTag, string control)
	{
		string invokeId = Open(systemTag, "1");

		Assert.Equal(control, m_frame.Windows[invokeId].Controls[0].GetType().FullName);
		string text = Find<Label>(invokeId).Single().Text;
		Assert.Contains("Version " + typeof(PrilaDex.PrilaDex).Assembly.GetName().Version, text);
		// Both DTMs are expected to show the date held by DPPALinkDTM.Date.
		Assert.Contains("Date " + DPPALinkDTM.DPPALinkDTM.Date, text);
		Click(invokeId, "Close");
	}

	[Fact]
	public void PrilaDexSettingsStoresTheChosenStation()
	{
		string invokeId = Open("ALVOVIK Link", "2");
		ComboBox stations = Find<ComboBox>(invokeId).Single();
		// The slave line is left out, and S1 is selected because setup connected to it.
		Assert.Equal(new object[] { "S1", "S2" }, stations.Items.Cast<object>());
		Assert.Equal("S1", stations.SelectedItem);

		stations.SelectedItem = "S2";
		Click(invokeId, "OK");

		// The choice can reach a new instance only through what the frame saved under the tag, so
		// OK must have led to a save.
		PrilaDex.PrilaDex loaded = new PrilaDex.PrilaDex();
		m_frame.LoadDtm("ALVOVIK Link", loaded, "", null);
		Assert.Equal("S2", loaded.Station);
	}

	[Fact]
	public void DPPALinkDTMSettingsChangesTheBusAddress()
	{
		string invokeId = Open("DP/PA Link", "2");
		TextBox busAddr = Find<TextBox>(invokeId).Single();
		// Shows the address 5 given in setup.
		Assert.Equal("5", busAddr.Text);

		busAddr.Text = "8";
		Click(invokeId, "OK");

		Assert.Equal("8", m_link.BusAddr);
	}

	[Fact]
	public void AddingAChildUnderPrilaDexOpensManageAdresses()
	{
		// Adding the DP/PA Link under PrilaDex during setup is expected to leave exactly one
		// window open, holding PrilaDexAdresses.
		Assert.IsType<PrilaDex.PrilaDexAdresses>(m_frame.Windows.Values.Single().Controls[0]);
	}

	[Fact]
	public void PrilaDexAdressesChangesTheAddressOfAChild()
	{
		string invokeId = Open("ALVOVIK Link", "3");
		// The label shows the child's tag.
		Assert.Equal("DP/PA Link", Find<Label>(invokeId).Single().Text);
		TextBox address = Find<TextBox>(invokeId).Single();
		Assert.Equal("5", address.Text);

		address.Text = "6";
		Click(invokeId, "OK");

		// Read back through the child's parameters, where the new address is expected to land.
		Assert.Equal("6", Bench.Value(m_link.GetParameters("FDT"), "/x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus/@busAddress"));
	}

	[Fact]
	public void DPPALinkDTMAdressesChangesTheAddressOfAPADevice()
	{
		PADevice device = new PADevice();
		// Added under the DP/PA Link, so its dialog lists this device and reads 12 from its
		// parameters.
		m_frame.AddDtm("PA 12", device, "", "DP/PA Link");

		string invokeId = Open("DP/PA Link", "3");
		TextBox address = Find<TextBox>(invokeId).Single();
		Assert.Equal("12", address.Text);

		address.Text = "14";
		Click(invokeId, "OK");

		Assert.Equal("14", device.m_busAddress);
	}

	/// <summary>
	/// Stands for the DTM of a PA device, another maker's: its parameters hold its bus address.
	/// </summary>
	class PADevice : IDtm, IDtmParameter
	{
		/// <summary>
		/// Public so the test can read what SetParameters stored.
		/// </summary>
		public string m_busAddress = "12";

		public string GetParameters(string parameterPath)
		{
			// No prefix on the root namespace, so Bench.Value's x prefix matches these elements.
			return "<FDT xmlns='x-schema:DTMParameterSchema.xml'><DtmDevice><BusInformation><MasterSlaveBus busAddress='" + m_busAddress + "'/></BusInformation></DtmDevice></FDT>";
		}

		public bool SetParameters(string parameterPath, string xmlDocument)
		{
			// Value gives null where the document lacks this path, and then the field becomes
			// null.
			m_busAddress = Bench.Value(xmlDocument, "/x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus/@busAddress");
			return true;
		}

		/// <summary>
		/// The other members only report success or give empty text.
		/// </summary>
		public string GetDeviceIdentificationInformation(string request, string protocolId) { return ""; }
		public bool Environment(string systemTag, IFdtContainer container) { return true; }
		public bool InitNew(string deviceType) { return true; }
		public bool Config(string userInfo) { return true; }
		public bool SetCommunication(IFdtCommunication communication) { return true; }
		public bool PrepareToRelease() { return true; }
		public bool PrepareToReleaseCommunication() { return true; }
		public bool ReleaseCommunication() { return true; }
		public bool PrepareToDelete() { return true; }
		public bool SetLanguage(int languageId) { return true; }
		public string GetFunctions(string operationState) { return ""; }
		public bool InvokeFunctionRequest(string invokeId, string functionCall) { return true; }
		public bool PrivateDialogEnabled(bool enabled) { return true; }
	}
}

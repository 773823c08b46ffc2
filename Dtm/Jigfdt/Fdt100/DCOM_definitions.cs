/*
 * Declares FDT interfaces through which a frame application and a DTM exchange mostly XML or tag
 * strings and bool results. IDtm, IDtmChannel, IDtmInformation and IFdtChannelCollection are COM
 * imports tied to fixed interface IDs. The remaining interfaces carry no COM attributes and are
 * plain managed declarations. ConnectRequest takes an IFdtCommunicationEvents callback whose
 * response methods carry an invokeId like the request methods, which ties each response to its
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace Jigfdt.Fdt100
{
	#region Interface: 036D1481-387B-11D4-86E1-00E0987270B9
	/// <summary>
	/// With no InterfaceType attribute the runtime treats this ComImport as dual, so vtable slots
	/// follow declaration order, which here matches DispIds 1 to 12; reordering or inserting
	/// members would misalign calls. bool results are marshaled as VARIANT_BOOL and strings as
	/// BSTR.
	/// </summary>
	[ComImport]
	[TypeLibType(0x1040)]
	[Guid("036D1481-387B-11D4-86E1-00E0987270B9")]
	public interface IDtm
	{
		/// <summary>
		/// container is marshaled as a bare IUnknown pointer rather than a typed interface.
		/// </summary>
		[DispId(1)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool Environment([In, MarshalAs(UnmanagedType.BStr)] string systemTag, [In, MarshalAs(UnmanagedType.IUnknown)] IFdtContainer container);
		[DispId(2)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool InitNew([In, MarshalAs(UnmanagedType.BStr)] string deviceType);
		[DispId(3)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool Config([In, MarshalAs(UnmanagedType.BStr)] string userInfo);
		[DispId(4)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool SetCommunication([In, MarshalAs(UnmanagedType.IUnknown)] IFdtCommunication communication);
		[DispId(5)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool PrepareToRelease();
		[DispId(6)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool PrepareToReleaseCommunication();
		[DispId(7)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool ReleaseCommunication();
		[DispId(8)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool PrepareToDelete();
		[DispId(9)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool SetLanguage([In, MarshalAs(UnmanagedType.I4)] int languageId);
		/// <summary>
		/// The only IDtm member that returns a BSTR instead of a VARIANT_BOOL.
		/// </summary>
		[DispId(10)]
	[return: MarshalAs(UnmanagedType.BStr)]
		string GetFunctions([In, MarshalAs(UnmanagedType.BStr)] string operationState);
		[DispId(11)]
	[return: MarshalAs(UnmanagedType.VariantBool)]
		bool InvokeFunctionRequest([In, MarshalAs(UnmanagedType.BStr)] string invokeId, [In, MarshalAs(UnmanagedType.BStr)] string functionCall);
		[DispId(12)]
		[return: MarshalAs(UnmanagedType.VariantBool)]
		bool PrivateDialogEnabled([In, MarshalAs(UnmanagedType.VariantBool)] bool enabled);
	}
	#endregion // End of Interface: 036D1481-387B-11D4-86E1-00E0987270B9
	
	#region Interface: 036D1489-387B-11D4-86E1-00E0987270B9
	[ComImport]
	[TypeLibType(0x1040)]
	[Guid("036D1489-387B-11D4-86E1-00E0987270B9")]
	public interface IDtmChannel
	{
		/// <summary>
		/// Returns the collection as an interface pointer, which the caller can enumerate through
		/// IFdtChannelCollection.
		/// </summary>
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		IFdtChannelCollection GetChannels();
	}
	#endregion // End of Interface: 036D1489-387B-11D4-86E1-00E0987270B9
	
	#region Interface: 036D147F-387B-11D4-86E1-00E0987270B9
	[ComImport]
	[TypeLibType(0x1040)]
	[Guid("036D147F-387B-11D4-86E1-00E0987270B9")]
	public interface IDtmInformation
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetInformation();
	}
	#endregion // End of Interface: 036D147F-387B-11D4-86E1-00E0987270B9

	#region Interface: E4F31A10-45BF-11D4-BBB3-0060080993FF
	/// <summary>
	/// GetEnumerator uses DispId -4, the standard DISPID_NEWENUM, so foreach over this collection
	/// asks the component for its enumerator. get_Item takes its index as a VARIANT by ref, so the
	/// caller must pass a variable.
	/// </summary>
	[ComImport,TypeLibType(0x1040),Guid("E4F31A10-45BF-11D4-BBB3-0060080993FF")]
	public interface IFdtChannelCollection : IEnumerable
	{
		int Count {[DispId(2)] get;}
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		IFdtChannel get_Item(ref Object pvarIndex);
		[ DispId(-4)]
		[return: MarshalAs(UnmanagedType.IUnknown)]
		IEnumerator GetEnumerator();
	}
	#endregion // End of Interface: E4F31A10-45BF-11D4-BBB3-0060080993FF

	/// <summary>
	/// From here on no interface has ComImport, Guid or MarshalAs attributes, so these are ordinary
	/// managed interfaces with default marshaling.
	/// </summary>
	public interface IDtmParameter
	{
		string GetDeviceIdentificationInformation(string request, string protocolId);
		string GetParameters(string parameterPath);
		bool SetParameters(string parameterPath, string xmlDocument);
	}

	public interface IDtmActiveXInformation
	{
		string GetActiveXGuid(string functionCall);
		string GetActiveXProgId(string functionCall);
	}

	public interface IDtmActiveXControl
	{
		/// <summary>
		/// Init receives the IDtm instance and an invokeId.
		/// </summary>
		bool Init(IDtm dtm, string invokeId);
	}

	public interface IFdtEvents
	{
		void OnChildParameterChanged(string systemTag);
		void OnLockDataSet(string systemTag, string userName);
		void OnParameterChanged(string systemTag, string parameter);
		bool OnUnlockDataSet(string systemTag, string userName);
	}

	public interface IDtmEvents
	{
		void OnPreparedToRelease(string systemTag);
		void OnPreparedToReleaseCommunication(string systemTag);
		void OnParameterChanged(string systemTag, string parameter);
		void OnApplicationClosed(string invokeId);
		void OnScanResponse(string invokeId, string response);
		void OnProgress(string systemTag, string title, short percent, bool show);
		void OnErrorMessage(string systemTag, string errorMessage);
	}

	/// <summary>
	/// IDtmEvents2 and IFdtActiveX2 declare no members.
	/// </summary>
	public interface IDtmEvents2
	{
	}

	public interface IFdtActiveX
	{
		bool OpenActiveXControlRequest(string systemTag, string functionCall);
		bool CloseActiveXControlRequest(string invokeId);
	}

	public interface IFdtActiveX2
	{
	}

	public interface IFdtTopology
	{
		IDtm GetDtmForSystemTag(string systemTag);
		bool ReleaseDtmForSystemTag(string systemTag);
		string GetChildNodes(string systemTag, string channelPath);
	}

	public interface IFdtCommunication
	{
		void Abort(string fieldbusFrame);
		/// <summary>
		/// callBack is the object that later receives OnConnectResponse, OnDisconnectResponse,
		/// OnTransactionResponse and OnAbort.
		/// </summary>
		bool ConnectRequest(IFdtCommunicationEvents callBack, string invokeId, string protocolId, string fieldbusFrame);
		bool DisconnectRequest(string invokeId, string fieldbusFrame);
		string GetSupportedProtocols();
		bool SequenceBegin(string fieldbusFrame);
		bool SequenceEnd(string fieldbusFrame);
		bool SequenceStart(string fieldbusFrame);
		bool TransactionRequest(string invokeId, string fieldbusFrame);
	}

	public interface IFdtCommunicationEvents
	{
		void OnAbort(string communicationReference);
		void OnConnectResponse(string invokeId, string response);
		void OnDisconnectResponse(string invokeId, string response);
		void OnTransactionResponse(string invokeId, string response);
	}

	/// <summary>
	/// IFdtChannelCollection.get_Item returns this type as an interface pointer, though this
	/// declaration itself carries no COM attributes.
	/// </summary>
	public interface IFdtChannel
	{
		string GetChannelParameters(string parameterPath, string protocolId);
		string GetChannelPath();
		bool SetChannelParameters(string parameterPath, string protocolId, string XmlDocument);
	}

	public interface IFdtChannelSubTopology
	{
		void OnAddChild(string childsystemTag);
		void OnRemoveChild(string childsystemTag);
		bool ScanRequest(string invokeId);
		bool ValidateAddChild(string childsystemTag);
		bool ValidateRemoveChild(string childsystemTag);
	}
}

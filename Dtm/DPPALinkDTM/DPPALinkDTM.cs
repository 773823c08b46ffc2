using System;
using System.Resources;
using System.Xml;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;

using Jigfdt.Fdt100;
using Jigfdt.COMInterop;



namespace DPPALinkDTM
{
	[ 
		ComVisible(true),
		ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None),  
		Guid(GUID),
		ProgId("DPPALinkDTM")
	]
	public class DPPALinkDTM : IDtm, 
		IDtmInformation,
		IDtmParameter,
		IDtmChannel,
		Jigfdt.COMInterop.UCOMIPersistStreamInit,   
		Jigfdt.COMInterop.UCOMIPersist,
		IDtmActiveXInformation,
		IFdtEvents
	{

		/* *************************** members ********************************/
	
		public const String GUID ="9D211A76-243A-4ec6-8DB7-2ED1B112E16D";




		/// <summary>
		/// holds the communication state of the DTM.
		/// </summary>
		private CommState m_commState = CommState.up;

		/// <summary>
		/// holds the full path to the schema folder.
		/// </summary>
		private string m_schemaPath;

		/// <summary>
		/// holds the user information.
		/// </summary>
		private string m_userInfo;

		private	string m_systemTag;
		private IFdtContainer m_fdtContainer;

		private	IDtmEvents m_dtmEvents;
		private	IDtmEvents2 m_dtmEvents2;
		private	IFdtActiveX m_fdtActiveX;
		private	IFdtActiveX2 m_fdtActiveX2;
		private	IFdtTopology m_fdtTopology;



		private int m_languageId;
		private bool m_dialogEnabled ;


		private PrilaDex.ALVOVIKNetChannelCollection m_channelCollection;
		private DPPALinkChannel m_channel;



		private int m_ibhnetHandle;

		
		private DTMSettings m_settings;
		
		private static string m_date;

		public IFdtCommunication fdtCommunication;


		/* *************************** constructor ********************************/

		/// <summary>
		/// Initializes a new instance of the <see cref="T:DPPALinkDTM.DPPALinkDTM"/> class.
		/// </summary>
		public DPPALinkDTM()
		{

			// Static and overwritten by every constructor. The channel reads it through Date, so
			// the channel's version date is null until an instance exists.
			m_date = System.IO.File.GetCreationTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd");

			m_dialogEnabled = false	;
			m_commState = CommState.up;
			fdtCommunication = null;
			m_dtmEvents = null;
			m_fdtContainer = null;
			m_fdtActiveX = null;
				
			m_channel	= new DPPALinkChannel(this);
			// The collection holds the single PA channel, and GetChannels hands out this same
			// instance.
			m_channelCollection	= new PrilaDex.ALVOVIKNetChannelCollection() ;
			m_channelCollection.AddChannel(m_channel);	
											


			m_ibhnetHandle = 0;

			m_settings = null;
		}

		/* *************************** destructor ********************************/

		/// <summary>
		/// Finalizes an instance of the <see cref="T:DPPALinkDTM.DPPALinkDTM"/> class.
		/// </summary>
		~DPPALinkDTM()
		{
		}

		/* *************************** methods ********************************/

		/// <summary>
		/// Configs the specified user info.
		/// </summary>
		/// <param name="userInfo">User info.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool Config(string userInfo)
		{
			m_userInfo = userInfo;
			
			m_commState = CommState.configured ;
			return true;
		}


		/// <summary>
		/// Environments the specified system tag.
		/// </summary>
		/// <param name="systemTag">System tag.</param>
		/// <param name="container">Container.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool Environment(string systemTag, IFdtContainer container)
		{

			m_systemTag = systemTag;
			m_fdtContainer = container;


			// The casts run in order and stop at the first interface the container lacks. That
			// exception is swallowed, so later fields keep their previous values. Methods using
			// m_dtmEvents or m_fdtTopology require the container to implement those interfaces.
			try 
			{
				m_dtmEvents = (IDtmEvents)container;
				m_fdtActiveX = (IFdtActiveX)container;
				m_fdtTopology= (IFdtTopology)container;

				m_dtmEvents2= (IDtmEvents2)container;
				m_fdtActiveX2= (IFdtActiveX2)container;

			} 
			catch 
			{}


			m_commState = CommState.new_enabled;
			
			/*
			* get schmema path
			*/
			if(m_fdtContainer != null)
			{
				m_schemaPath = m_fdtContainer.GetXmlSchemaPath();
			}
 
			return true;
		}

		/// <summary>
		/// Gets the functions.
		/// </summary>
		/// <param name="operationState">State of the operation.</param>
		/// <returns>a string holding a xml document with the description of the functions supported by the DTM.</returns>
		public string GetFunctions(string operationState)
		{


			StringWriter strWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			
			string strXmlDataTypesSchema = "x-schema:FDTDataTypesSchema.xml";
			string strXmlApplicationIdSchema = "x-schema:FDTApplicationIdSchema.xml";

			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartDocument();

			xmlWriter.WriteStartElement("FDT");

			xmlWriter.WriteAttributeString("xmlns", "x-schema:DTMFunctionsSchema.xml");

			xmlWriter.WriteAttributeString("xmlns", "fdt", null, strXmlDataTypesSchema);

			xmlWriter.WriteAttributeString("xmlns", "appId", null, strXmlApplicationIdSchema);
							
			xmlWriter.WriteStartElement("Functions");
			xmlWriter.WriteAttributeString("label", "Standard functions");
			xmlWriter.WriteAttributeString("fdt:name", "");
			xmlWriter.WriteAttributeString("help", ""); // set help id here
		
			// settings  function
			xmlWriter.WriteStartElement("Function");
			xmlWriter.WriteAttributeString("label", "Manage Adresses");
			xmlWriter.WriteAttributeString("fdt:name", "Manage Adresses");
			xmlWriter.WriteAttributeString("help", ""); // set help id  here
			// functions with GUI must be resizable!!!
			xmlWriter.WriteAttributeString("hasGUI", "1");
			// The functionId values here are the keys GetActiveXGuid and GetActiveXProgId switch
			// on.
			xmlWriter.WriteAttributeString("functionId", "3");
			xmlWriter.WriteAttributeString("resizable", "1");
			xmlWriter.WriteAttributeString("printable", "0");

			xmlWriter.WriteStartElement("Status");
			xmlWriter.WriteAttributeString("toggle", "1");
			xmlWriter.WriteAttributeString("checked", "0");
			xmlWriter.WriteAttributeString("enabled", "1"); 
			xmlWriter.WriteAttributeString("hidden", "0");
			xmlWriter.WriteAttributeString("separator", "0"); 
				
			xmlWriter.WriteEndElement(); // end of status element
			xmlWriter.WriteEndElement(); // end of function element

			// about function
			xmlWriter.WriteStartElement("Function");
			xmlWriter.WriteAttributeString("label", "Info about DPPALinkDTM");
			xmlWriter.WriteAttributeString("name",strXmlDataTypesSchema , "Info about DPPALinkDTM");
			xmlWriter.WriteAttributeString("help", ""); // set help id  here
			// functions with GUI must be resizable!!!
			xmlWriter.WriteAttributeString("hasGUI", "1");
			xmlWriter.WriteAttributeString("functionId", "1");
			xmlWriter.WriteAttributeString("resizable", "1");
			xmlWriter.WriteAttributeString("printable", "0");

			xmlWriter.WriteStartElement("Status");
			xmlWriter.WriteAttributeString("toggle", "1");
			xmlWriter.WriteAttributeString("checked", "0");
			xmlWriter.WriteAttributeString("enabled", "1"); 
			xmlWriter.WriteAttributeString("hidden", "0");
			xmlWriter.WriteAttributeString("separator", "0"); 
				
			xmlWriter.WriteEndElement(); // end of status element
			xmlWriter.WriteEndElement(); // end of function element

	
			xmlWriter.WriteEndElement(); // end of functions element
			xmlWriter.WriteEndElement(); // end of FDT element

		

			xmlWriter.Close();
			strWriter.Flush();

			return strWriter.ToString();
		}


		/// <summary>
		/// Inits the new.
		/// </summary>
		/// <param name="deviceType">Type of the device.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool InitNew(string deviceType)
		{
			// Unlike the parameterless InitNew, this overload creates no settings, so m_settings
			// stays null unless Load or InitNew() runs.
			m_commState = CommState.running ;


			return true;
		}


		/// <summary>
		/// Invokes the function request.
		/// </summary>
		/// <param name="invokeId">Invoke id.</param>
		/// <param name="functionCall">Function call.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool InvokeFunctionRequest(string invokeId, string functionCall)
		{

			return true;
		}

		/// <summary>
		/// Prepares to delete.
		/// </summary>
		/// <returns>Return description.</returns>
		public bool PrepareToDelete()
		{
			return true;
		}


		/// <summary>
		/// Prepares to release.
		/// </summary>
		/// <returns>Return description.</returns>
		public bool PrepareToRelease()
		{
			m_dtmEvents.OnPreparedToRelease(m_systemTag);
			return true;
		}

		/// <summary>
		/// Prepares to release communication.
		/// </summary>
		/// <returns>Return description.</returns>
		public bool PrepareToReleaseCommunication()
		{
			// Only the handle is reset before the host is notified.
			if(m_ibhnetHandle!=0)
			{
				m_ibhnetHandle = 0;
			}

			m_dtmEvents.OnPreparedToReleaseCommunication(m_systemTag);
			return true;
		}

		/// <summary>
		/// Privates the dialog enabled.
		/// </summary>
		/// <param name="enabled">if set to <c>true</c> [enabled].</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool PrivateDialogEnabled(bool enabled)
		{
			m_dialogEnabled = enabled;
			return true;
		}

		/// <summary>
		/// Releases the communication.
		/// </summary>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool ReleaseCommunication()
		{			
			// Channel methods that forward to fdtCommunication need a new SetCommunication after
			// this.
			m_commState = CommState.configured ;
			fdtCommunication = null;
			return true;
		}

		/// <summary>
		/// Sets the communication.
		/// </summary>
		/// <param name="communication">Communication.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool SetCommunication(IFdtCommunication communication)
		{
			fdtCommunication = communication;
			m_commState = CommState.communication_set ;
			return true;
		}

		/// <summary>
		/// Sets the language.
		/// </summary>
		/// <param name="languageId">Language id.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool SetLanguage(int languageId)
		{
			m_languageId = languageId;
			return true;
		}

		/// <summary>
		/// Environments the specified system tag.
		/// </summary>
		/// <param name="systemTag">System tag.</param>
		/// <param name="container">Container.</param>
		/// <param name="frameInfo">Frame info.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool Environment2(string systemTag, IFdtContainer container, string frameInfo)
		{

			m_systemTag = systemTag;
			m_fdtContainer = container;


			// Same steps as Environment; frameInfo is not used.
			try 
			{
				m_dtmEvents = (IDtmEvents)container;
				m_fdtActiveX = (IFdtActiveX)container;
				m_fdtTopology= (IFdtTopology)container;

				m_dtmEvents2= (IDtmEvents2)container;
				m_fdtActiveX2= (IFdtActiveX2)container;

			} 
			catch 
			{}


			m_commState = CommState.new_enabled;
			
			/*
			* get schmema path
			*/
			if(m_fdtContainer != null)
			{
				m_schemaPath = m_fdtContainer.GetXmlSchemaPath();
			}
 
			return true;
		}

		/// <summary>
		/// Sets the system GUI label.
		/// </summary>
		/// <param name="systemGuiLabel">System GUI label.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool SetSystemGuiLabel(string systemGuiLabel)
		{
			return true;
		}


		/// <summary>
		/// Gets the information.
		/// </summary>
		/// <returns>Return description.</returns>
		public string GetInformation()
		{

			StringWriter strWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			
			string strXmlDataTypesSchema = "x-schema:FDTDataTypesSchema.xml";



			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartDocument();

			xmlWriter.WriteStartElement("FDT");

			xmlWriter.WriteAttributeString("xmlns", "x-schema:DTMInformationSchema.xml");

			xmlWriter.WriteAttributeString("xmlns", "fdt", null, strXmlDataTypesSchema);
		

			xmlWriter.WriteStartElement("DtmInfo");
			
			xmlWriter.WriteStartElement("FDTVersion");
			xmlWriter.WriteAttributeString("major", "1");
			xmlWriter.WriteAttributeString("minor", "2");
			xmlWriter.WriteEndElement(); // end of FDTVersion element
		
			xmlWriter.WriteStartElement("VersionInformation", strXmlDataTypesSchema);

			xmlWriter.WriteAttributeString("name", "DPPALinkDTM");
			xmlWriter.WriteAttributeString("vendor", "RenneTo GmbH");
			xmlWriter.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			xmlWriter.WriteAttributeString("date",  m_date);

			xmlWriter.WriteEndElement(); // version information


			xmlWriter.WriteStartElement("DtmDeviceTypes");
					
			xmlWriter.WriteStartElement("DtmDeviceType", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("manufacturerId", "42");
			xmlWriter.WriteAttributeString("deviceTypeId", "32850");
			xmlWriter.WriteAttributeString("deviceTypeInformation", "DTM for ET200M / FDC157 DP/PA Link");

			xmlWriter.WriteStartElement("VersionInformation", strXmlDataTypesSchema);
			
			xmlWriter.WriteAttributeString("name",  "DP/PA Link");
			xmlWriter.WriteAttributeString("vendor", "RenneTo GmbH");
			xmlWriter.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			xmlWriter.WriteAttributeString("date", m_date);
								
			
			xmlWriter.WriteEndElement(); // end of VersionInformation element


			/*
			* List of languages that the IDtm supports
			*/
			xmlWriter.WriteStartElement("SupportedLanguages", strXmlDataTypesSchema);

			xmlWriter.WriteStartElement("LanguageId", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("languageId",  "1033");
			xmlWriter.WriteEndElement(); // end of LanguageID element	
											
			xmlWriter.WriteEndElement(); // end of SupportedLanguages element

			/*
			* List of communication protocols that the device supports
			*/
			xmlWriter.WriteStartElement("BusCategories", strXmlDataTypesSchema);

			/*
			* Profibus DP/V1 - required
			*/
			xmlWriter.WriteStartElement("BusCategory", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
			xmlWriter.WriteAttributeString("busCategoryName", "Profibus DP/V1");

			xmlWriter.WriteStartElement("CommunicationTypeEntry", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("communicationType",  "required");
			xmlWriter.WriteEndElement(); // end of communication type entry element	
											
			xmlWriter.WriteEndElement(); // end of bus category element

			// PA
			xmlWriter.WriteStartElement("BusCategory", strXmlDataTypesSchema);
			// Both categories carry the same protocol ID and differ only in name and communication
			// type: DP/V1 is required, PA supported.
			xmlWriter.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
			xmlWriter.WriteAttributeString("busCategoryName", "Profibus PA");

			xmlWriter.WriteStartElement("CommunicationTypeEntry", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("communicationType",  "supported");
			xmlWriter.WriteEndElement(); // end of communication type entry element	
			

			xmlWriter.WriteEndElement(); // end of bus category element

		
			xmlWriter.WriteEndElement(); // end of bus categories element

			xmlWriter.WriteEndElement(); // end of DtmDeviceType element

			xmlWriter.WriteEndElement(); // end of device types element
			
			xmlWriter.WriteEndElement(); // end of DtmInfo element
			xmlWriter.WriteEndElement(); // end of FDT element

			xmlWriter.Close();
			strWriter.Flush();

			return strWriter.ToString();
			

		}

		/// <summary>
		/// Gets the device identification information.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="protocolId">The protocol id.</param>
		/// <returns>Return description.</returns>
		public string GetDeviceIdentificationInformation(string request, string protocolId)
		{
			string deviceInfo = "";
			return deviceInfo;
		}





		/// <summary>
		/// Gets the parameters.
		/// </summary>
		/// <param name="parameterPath">The parameter path.</param>
		/// <returns>Return description.</returns>
		public string GetParameters(string parameterPath)
		{
			StringWriter strWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
			
			string strXmlDataTypesSchema = "x-schema:FDTDataTypesSchema.xml";


			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartDocument();

			xmlWriter.WriteStartElement("FDT");

			xmlWriter.WriteAttributeString("xmlns", "x-schema:DTMParameterSchema.xml");

			xmlWriter.WriteAttributeString("xmlns", "fdt", null, strXmlDataTypesSchema);
			
			xmlWriter.WriteAttributeString("storageState", strXmlDataTypesSchema, "persistent");

			xmlWriter.WriteAttributeString("dataSetState", strXmlDataTypesSchema, "default");

			xmlWriter.WriteStartElement("DtmDeviceType", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("manufacturerId", "42");
			xmlWriter.WriteAttributeString("deviceTypeId", "32850");
			xmlWriter.WriteAttributeString("deviceTypeInformation", "DTM for ET200M / FDC157 DP/PA Link");

			xmlWriter.WriteStartElement("VersionInformation", strXmlDataTypesSchema);
			
			xmlWriter.WriteAttributeString("name",  "DP/PA Link");
			xmlWriter.WriteAttributeString("vendor", "RenneTo GmbH");
			xmlWriter.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			xmlWriter.WriteAttributeString("date", m_date);
								
			
			xmlWriter.WriteEndElement(); // end of VersionInformation element



			/*
			* List of languages that the DTM supports
			*/
			xmlWriter.WriteStartElement("SupportedLanguages", strXmlDataTypesSchema);

			xmlWriter.WriteStartElement("LanguageId", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("languageId",  "1033");
			xmlWriter.WriteEndElement(); // end of LanguageId element	
											
			xmlWriter.WriteEndElement(); // end of SupportedLanguges element

			/*
			* List of communication protocols that the device supports
			*/
			xmlWriter.WriteStartElement("BusCategories", strXmlDataTypesSchema);

			/*
			* Profibus DP/V1 - required
			*/
			xmlWriter.WriteStartElement("BusCategory", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
			xmlWriter.WriteAttributeString("busCategoryName", "Profibus DP/V1");

			xmlWriter.WriteStartElement("CommunicationTypeEntry", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("communicationType",  "required");
			xmlWriter.WriteEndElement(); // end of communication type entry element	
											
			xmlWriter.WriteEndElement(); // end of bus category element

			/*
			* Profibus PA - supported
			*/
			xmlWriter.WriteStartElement("BusCategory", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
			xmlWriter.WriteAttributeString("busCategoryName", "Profibus PA");

			xmlWriter.WriteStartElement("CommunicationTypeEntry", strXmlDataTypesSchema);
			xmlWriter.WriteAttributeString("communicationType",  "supported");
			xmlWriter.WriteEndElement(); // end of communication type entry element	
											
			xmlWriter.WriteEndElement(); // end of bus category element

			xmlWriter.WriteEndElement(); // end of BusCategories element

			xmlWriter.WriteEndElement(); // end of DeviceType element

			xmlWriter.WriteStartElement("DtmDevice");
			// m_settings must have been created by InitNew() or Load before this call. The fdt:tag
			// here and the plain busAddress below are what SetParameters reads back.
			xmlWriter.WriteAttributeString("tag", strXmlDataTypesSchema, m_settings.deviceTag);

			xmlWriter.WriteStartElement("ChannelReferences", strXmlDataTypesSchema);

			xmlWriter.WriteStartElement("ChannelReference", strXmlDataTypesSchema);
			// Must equal the channel id written by DPPALinkChannel.GetChannelParameters.
			xmlWriter.WriteAttributeString("idref", "Profibus PA");

			xmlWriter.WriteEndElement(); // end of ChannelReference element

			xmlWriter.WriteEndElement(); // end of ChannelReferences element

			xmlWriter.WriteStartElement("BusInformation");


			xmlWriter.WriteStartElement("MasterSlaveBus");		

			xmlWriter.WriteAttributeString("busAddress", m_settings.deviceAddress);
			xmlWriter.WriteAttributeString("busMasterConfigurationPart", "");
		
		
		    xmlWriter.WriteEndElement(); // end of  MasterSlaveBus element

			xmlWriter.WriteEndElement(); // end of BusInformation element

			xmlWriter.WriteEndElement(); // end of DtmDevice element




			xmlWriter.WriteEndElement(); // end of FDT element
		

			xmlWriter.Close();
			strWriter.Flush();

			return strWriter.ToString();
		}

		/// <summary>
		/// Sets the parameters.
		/// </summary>
		/// <param name="parameterPath">The parameter path.</param>
		/// <param name="xmlDocument">The XML document.</param>
		/// <returns><c>true</c> if succeeded, otherwise <c>false</c>.</returns>
		public bool SetParameters(string parameterPath, string xmlDocument)
		{


			// Only the whole-document path "FDT" is handled; any other path changes nothing yet
			// still returns true.
			if(parameterPath == "FDT")
			{
				XmlDocument  xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.LoadXml(xmlDocument);

				XmlNode node;

				XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDoc.NameTable);

				string strXmlDataTypesSchema = "x-schema:FDTDataTypesSchema.xml";

				xnm.AddNamespace("x", "x-schema:DTMParameterSchema.xml");
				xnm.AddNamespace("fdt", strXmlDataTypesSchema);

				node = xmlDoc.SelectSingleNode("/x:FDT/x:DtmDevice", xnm);
				// Expects DtmDevice with tag in the fdt namespace and MasterSlaveBus with an
				// unprefixed busAddress, the shape GetParameters writes. A missing node or
				// attribute throws a NullReferenceException, and m_settings must already exist.
				string tag = node.Attributes.GetNamedItem("tag",strXmlDataTypesSchema).Value.ToString();
				
				m_settings.deviceTag = tag;


				node = xmlDoc.SelectSingleNode("/x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus", xnm);
				string busAddress = node.Attributes.GetNamedItem("busAddress").Value.ToString();

				m_settings.deviceAddress = busAddress;

				// Settings are updated before the host is told and asked to save, so a save
				// triggered here already holds the new tag and address.
				m_dtmEvents.OnParameterChanged( m_systemTag, "");
				SaveRequest();
			}
		
			return true;
		}

		/// <summary>
		/// Gets the class ID.
		/// </summary>
		/// <param name="pClassID">The class ID.</param>
		public void GetClassID(out Guid pClassID)
		{
			// Must match the Guid attribute on the class, which hosts use as this DTM's COM
			// identity.
			pClassID = new Guid(GUID);
			return;
		}

		/// <summary>
		/// Determines whether this instance is dirty.
		/// </summary>
		/// <returns>Return description.</returns>
		public int IsDirty()
		{
			// Always reports clean, so the host decides on its own when to call Save.
			return 0;
		}

		/// <summary>
		/// Loads the specified pstm.
		/// </summary>
		/// <param name="pstm">The pstm.</param>
		public void Load(System.Runtime.InteropServices.UCOMIStream pstm)
		{


			// A null stream is handled like a new DTM and gets default settings.
			if(pstm == null) 
			{
				InitNew();			
				return ;
			}
		
			int size = 0;
			IntPtr read = new IntPtr() ;

			// Stream layout, shared with Save: a 4-byte length from BitConverter in machine byte
			// order, then that many bytes of binary-serialized string. A 300-byte payload makes a
			// 304-byte stream.
			byte[] buf = new byte[4];
			pstm.Read(buf, buf.Length, read) ;
			size = BitConverter.ToInt32(buf,0);
			byte[] objectSerialized = new byte[size] ;
			pstm.Read(objectSerialized, size, read) ;
			if(objectSerialized.Length != size) 
			{
				throw new Exception("Error reading object from stream") ;
			}	

			MemoryStream buffer = new MemoryStream(objectSerialized);
			BinaryReader binReader = new BinaryReader(buffer);
			
			string xmlSettings = ReadSerializedString(binReader);
			buffer.Close();

			if(xmlSettings != null)
			{
		
				System.IO.StringReader stringReader = new System.IO.StringReader( xmlSettings); 
				XmlTextReader  reader = new XmlTextReader(stringReader );  
				reader.XmlResolver = null;

				System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DPPALinkDTM.DTMSettings));
			

				DPPALinkDTM.DTMSettings settings= (DPPALinkDTM.DTMSettings)xmlSerializer.Deserialize(reader );

				if(settings != null)
				{
					// If deserialization yields null, the settings held before stay. Without a
					// prior InitNew() they remain null.
					m_settings = settings;
				}
		
			}
		
			// Marks the DTM as restored from storage, as opposed to new_created from InitNew().
			m_commState = CommState.existing_created;


			return ;
		}

		/// <summary>
		/// Reads a string stored in the binary serialization format without deserializing any other type.
		/// </summary>
		/// <param name="reader">The reader positioned at the start of the stream.</param>
		/// <returns>The stored string.</returns>
		private static string ReadSerializedString(BinaryReader reader)
		{
			// Parses the binary serialization stream BinaryFormatter writes for a lone string: a
			// 17-byte header record, record type byte 6, a 4-byte object id, then the string in
			// the form BinaryReader.ReadString expects (7-bit encoded length, then UTF-8 bytes).
			// The trailing end record is left unread. Any other first record after the header
			// throws, and no other type is ever materialized.
			reader.ReadBytes(17); // serialization header record
			if(reader.ReadByte() != 6) // string object record
			{
				throw new Exception("Error reading object from stream") ;
			}
			reader.ReadInt32(); // object id
			return reader.ReadString();
		}

		/// <summary>
		/// Saves the specified pstm.
		/// </summary>
		/// <param name="pstm">The pstm.</param>
		/// <param name="fClearDirty">if set to <c>true</c> [f clear dirty].</param>
		public void Save(System.Runtime.InteropServices.UCOMIStream pstm, bool fClearDirty)
		{

			System.IO.StringWriter strWriter = new System.IO.StringWriter( ); 
			System.Xml.XmlWriter writer= new System.Xml.XmlTextWriter(strWriter ); 

			System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DPPALinkDTM.DTMSettings));
			xmlSerializer.Serialize(writer, m_settings);

			writer.Close();

			strWriter.Flush();

			MemoryStream buffer = new MemoryStream();
			BinaryFormatter formatter = new BinaryFormatter();
			// The XML text is wrapped as a single serialized string, the only shape
			// ReadSerializedString accepts. Serializing any other object here would make Load
			// throw.
			formatter.Serialize(buffer, strWriter.ToString()); 
			byte[] objectSerialized = buffer.ToArray();
			buffer.Close();

			
			IntPtr written = new IntPtr() ;

			byte[] lengthBuf;
			lengthBuf = System.BitConverter.GetBytes(objectSerialized.Length);
			// Length first, then payload, in the order Load reads them. fClearDirty is ignored, in
			// line with IsDirty always reporting clean.
			pstm.Write(lengthBuf, lengthBuf.Length, written);
			pstm.Write(objectSerialized, objectSerialized.Length, written);
			
			return ;
		}

		/// <summary>
		/// Gets the size max.
		/// </summary>
		/// <param name="pcbSize">Size of the PCB.</param>
		public void GetSizeMax(out long pcbSize)
		{

			// A fixed bound reported to the host, independent of the actual settings size.
			pcbSize= 100000;
			return;
		}

		/// <summary>
		/// Inits the new.
		/// </summary>
		public void InitNew()
		{


			// Fresh defaults replace any settings held so far.
			m_settings = new DPPALinkDTM.DTMSettings();
			
			m_commState = CommState.new_created;
			return;
		}

		/// <summary>
		/// Gets the channels.
		/// </summary>
		/// <returns>the channel collection of the DTM.</returns>
		public IFdtChannelCollection GetChannels()
		{
			return m_channelCollection;
		}

		public string SystemTag
		{
			get
			{
				return m_systemTag;
			}
		}


		public string GetActiveXGuid(string functionCall)
		{
			string functionId = GetFunctionId(functionCall);

			string result = "";

			// An id not listed, or "0", gives an empty string.
			switch(functionId)
			{
				case "0":
					break;

				case "1":
					result = "4A3BA754-5A3F-4031-979B-FD04C79F5022"; //aboutwindow
					break;

				case "2":
					result = "27450A11-5A48-48ac-92EE-28E4D2457574"; //settings
					break;
				case "3":
					result = "1EE15E9E-77CB-4b10-9FE4-694D1C66A245";
					break;
			}	

			return result;

		}

		public string GetActiveXProgId(string functionCall)
		{
			string functionId = GetFunctionId(functionCall);

			string result = "";

			switch(functionId)
			{
				case "1":
					result = "DPPALinkDTM.DPPALinkDTMAbout"; //aboutwindow
					break;

				case "2":
					result = "DPPALinkDTM.DPPALinkDTMSettings"; //settings
					break;
				case "3":
					result = "DPPALinkDTM.DPPALinkDTMAdresses";
					break;
			}	

			return result;

		}
		/// <summary>
		/// Gets the function id.
		/// </summary>
		/// <param name="functionCall">Function call.</param>
		/// <returns>Return description id.</returns>
		private string GetFunctionId(string functionCall)
		{
			//Create the XmlDocument.
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(functionCall);

			XmlNode node;

			XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDoc.NameTable);

			string strXmlFunctionsSchema = "x-schema:DTMFunctionsSchema.xml";

			xnm.AddNamespace("x", "x-schema:DTMFunctionCallSchema.xml");
			xnm.AddNamespace("func", strXmlFunctionsSchema);

			node = xmlDoc.SelectSingleNode("/x:FDT/x:FDTFunctionCall", xnm);
			
			// The call must contain FDT/FDTFunctionCall with functionId in the DTMFunctionsSchema
			// namespace; otherwise a NullReferenceException escapes.
			return node.Attributes.GetNamedItem("functionId",strXmlFunctionsSchema).Value.ToString();
		}


		[ComVisible(false)]
		public void OnApplicationClosed(string invokeId) 
		{
			m_dtmEvents.OnApplicationClosed(invokeId);
		}

		[ComVisible(false)]
		public bool OpenActiveXControlRequest(string functionCall)
		{
			bool retVal = false;
			
			if(m_fdtActiveX != null)
			{
				retVal = m_fdtActiveX.OpenActiveXControlRequest(m_systemTag, functionCall);
			}

			return retVal;
		}

		[ComVisible(false)]
		public bool CloseActiveXControlRequest(string invokeId )
		{
			bool retVal = false;
			
			if(m_fdtActiveX != null)
			{
				retVal = m_fdtActiveX.CloseActiveXControlRequest(invokeId );
			}

			return retVal;
		}


		[ComVisible(false)]
		public string BusAddr
		{
			get
			{
				// Throws until InitNew() or Load has created the settings. Every ConnectRequest on
				// the channel reads this.
				return m_settings.deviceAddress;
			}
			set
			{
				m_settings.deviceAddress = value;
			}
		}


		[ComVisible(false)]
		public void OnScanResponse(string invokeId, string response) 
		{
			m_dtmEvents.OnScanResponse(invokeId, response);
		}

		[ComVisible(false)]
		public void OnProgress(string title,  short percent, bool show)  
		{
			m_dtmEvents.OnProgress(m_systemTag, title,  percent,  show);
		}

		// ********************  properties

		[ComVisible(false)]
		public DPPALinkChannel Channel
		{
			get
			{
				return m_channel;
			}
		}

		[ComVisible(false)]
		public IDtm GetDtmForSystemTag(string systemTag)
		{
			return m_fdtTopology.GetDtmForSystemTag(systemTag);
		}

		[ComVisible(false)]
		public bool ReleaseDtmForSystemTag(string systemTag)
		{	
			return m_fdtTopology.ReleaseDtmForSystemTag(systemTag);
		}

		[ComVisible(false)]
		public bool SaveRequest()
		{
			bool retVal = false;
			
			if(m_fdtContainer != null)
			{
				retVal = m_fdtContainer.SaveRequest(m_systemTag);
			}

			return retVal;
		}


		[ComVisible(false)]
		public ArrayList GetChildNodes()
		{
			ArrayList list = new ArrayList();
			

			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;

			// Requires m_fdtTopology from Environment. Children are queried under the channel
			// path, e.g. "PLC1/Profibus PA", and the result is their system tags, empty when there
			// are none.
			string childList = m_fdtTopology.GetChildNodes(m_systemTag, this.Channel.GetChannelPath());
			
			xmlDocument.LoadXml(childList);
			XmlNamespaceManager xnm = new XmlNamespaceManager(xmlDocument.NameTable);
			
			xnm.AddNamespace("x", "x-schema:DTMSystemTagListSchema.xml");

			XmlNodeList  nodeList = xmlDocument.SelectNodes("/x:FDT/x:DtmChildList/x:DtmSystemTagList/x:DtmSystemTag", xnm);
			
			foreach(XmlNode node in nodeList)
			{
				list.Add(node.Attributes["systemTag"].Value.ToString());
			}

			return list;
		}


		[ComVisible(false)]
		public CommState CommState
		{
			get
			{
				return m_commState;
			}
		}


		[ComVisible(false)]
		public static string Date
		{
			get
			{
				return m_date;
			}
		}		
		#region IFdtEvents Members

		void IFdtEvents.OnChildParameterChanged(string systemTag)
		{
		}

		void IFdtEvents.OnLockDataSet(string systemTag, string userName)
		{
		}

		void IFdtEvents.OnParameterChanged(string systemTag, string parameter)
		{
		}

		bool IFdtEvents.OnUnlockDataSet(string systemTag, string userName)
		{
			return true;
		}

		

		

		#endregion



		/// <summary>
		/// Persisted through XmlSerializer, which needs the public parameterless constructor and
		/// public get/set properties. Property names become element names in stored data, so
		/// renaming one makes previously saved values fall back to the defaults below.
		/// </summary>
		public class DTMSettings
		{
			private string _deviceTag;
			private string _deviceAddress;
			
			public DTMSettings()
			{
				// Defaults for a new DTM. The tag appears in GetParameters, and the address "0" is
				// passed to every new child connection until changed.
				_deviceTag = "DP/PA Link";
				_deviceAddress = "0";
			}
			
			public string deviceTag
			{
				set
				{
					_deviceTag = value;
				}
				get
				{
					return _deviceTag;
				}
			}
			public string deviceAddress
			{
				set
				{
					_deviceAddress = value;
				}
				get
				{
					return _deviceAddress;
				}
			}
		}
	}
}

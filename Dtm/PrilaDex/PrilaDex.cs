/*
 * Implements an FDT device type manager as a COM object that a frame container drives through
 * interface calls, plus a one-channel collection for it. The container first hands over its
 * interfaces through Environment or Environment2, which also create the network communication
 * object. InitNew or Load then supplies the settings object that Station, GetParameters,
 * SetParameters and Save read or write. SetCommunication opens a connection to the configured
 * station and stores the handle that PrepareToReleaseCommunication later closes. Most query
 * methods answer with XML text built in memory, and the lifecycle calls step m_commState through
 * its values.
 */
using System;
using System.Runtime.InteropServices;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;

namespace PrilaDex
{
    /// <summary>
    /// Guid(GUID) binds the COM class id to the same constant that GetClassID returns;
    /// ClassInterfaceType.None means COM clients reach the object only through the listed
    /// interfaces, not through a generated class interface.
    /// </summary>
    [Guid(GUID)]
    [ProgId("PrilaDex")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrilaDex : IDtm, IDtmInformation, IDtmParameter, IDtmChannel, UCOMIPersistStreamInit, UCOMIPersist, IDtmActiveXInformation, IFdtEvents
    {
        #region section "Konstruktor und Destruktor"

        /// <summary>
        /// Leaves every container interface null until Environment or Environment2 runs, and leaves
        /// m_settings null until InitNew or Load runs, so Station, GetParameters, SetParameters and
        /// Save need one of those calls first.
        /// </summary>
        public PrilaDex()
        {
            // m_date is static, so each construction rewrites it for all instances; it is the
            // creation time of the executing assembly file formatted as four-digit year, month and
            // day joined by dashes, and it feeds the date attributes of GetInformation and
            // GetParameters.
            m_date = File.GetCreationTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd");

            m_dialogEnabled = false;
            m_commState = CommState.up;
            m_fdtCommunication = null;
            m_dtmEvents = null;
            m_fdtContainer = null;
            m_fdtActiveX = null;
            // The single channel gets a reference back to this object, and the collection built
            // next is what GetChannels hands to the container.
            m_channel = new ALVOVIKNetChannel(this);
            m_channelCollection = new ALVOVIKNetChannelCollection();
            m_channelCollection.AddChannel(m_channel);
            m_ibhnetHandle = 0;
            m_settings = null;
        }

        // Guid der DTM
        public const string GUID = "4E3C8226-BF6B-4E46-B30B-F5C453960061";

        ~PrilaDex()
        {
        }

        #endregion

        #region section "IDtm - Interface Definition"
        /// <summary>
        /// Only records the user info and moves the state to configured; it accepts any string and
        /// always returns true.
        /// </summary>
        [ComVisible(true)]
        public bool Config(string userInfo)
        {
            m_userInfo = userInfo;
            m_commState = CommState.configured;
            return true;
        }

        [ComVisible(true)]
        public bool Environment(string systemTag, IFdtContainer container)
        {
            m_systemTag = systemTag;
            m_fdtContainer = container;
            // Each cast asks the COM container for another interface; if one cast throws, the
            // catch swallows it and the casts after it are skipped, so those fields keep whatever
            // value they held before.
            try
            {
                // Interfaces auf Container anfordern
                m_dtmEvents = (IDtmEvents)container;
                m_fdtActiveX = (IFdtActiveX)container;
                m_fdtTopology = (IFdtTopology)container;
                m_dtmEvents2 = (IDtmEvents2)container;
                m_fdtActiveX2 = (IFdtActiveX2)container;
            }
            catch
            {
            }

            // The communication object is created here rather than in the constructor, so
            // GetStations, Comm and SetCommunication depend on an Environment call having
            // happened.
            m_ibhnetComm = new ALVOVIKNetCommunication();

            m_commState = CommState.new_enabled;

            if (m_fdtContainer != null)
            {
                // When container is null the schema path is not queried and keeps its previous
                // value.
                m_schemaPath = m_fdtContainer.GetXmlSchemaPath();
            }

            return true;
        }

        /// <summary>
        /// Builds the function list the container shows: a standard configuration function with id
        /// 2, a GUI function with id 3 for addresses, two document entries, and a GUI info function
        /// with id 1; these ids are the ones GetActiveXGuid and GetActiveXProgId map to controls.
        /// The result does not depend on operationState.
        /// </summary>
        [ComVisible(true)]
        public string GetFunctions(string operationState)
        {
            // Generiere XML-Dokument im Stream
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);

            String dt = "x-schema:FDTDataTypesSchema.xml";
            String id = "x-schema:FDTApplicationIdSchema.xml";

            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("FDT");

            // Namespaces schreiben
            writer.WriteAttributeString("xmlns", "x-schema:DTMFunctionsSchema.xml");
            // Declares the fdt and appId prefixes on the root element so that later elements
            // written with those namespace URIs are emitted with these prefixes.
            writer.WriteAttributeString("xmlns", "fdt", null, dt);
            writer.WriteAttributeString("xmlns", "appId", null, id);


            // DTM-Funktionen im XML-Dokument speichern
            writer.WriteStartElement("Functions");
            writer.WriteAttributeString("label", "Standard functions");
            writer.WriteAttributeString("fdt:name", "");
            writer.WriteAttributeString("help", "");

            // StandardFunction Konfiguration
            writer.WriteStartElement("StandardFunction");
            writer.WriteAttributeString("fdt:name", "Configuration");
            writer.WriteAttributeString("help", "");
            writer.WriteAttributeString("functionId", "2");
            // Status
            writer.WriteStartElement("Status");
            writer.WriteAttributeString("toggle", "1");
            writer.WriteAttributeString("checked", "0");
            writer.WriteAttributeString("enabled", "1");
            writer.WriteAttributeString("hidden", "0");
            writer.WriteAttributeString("separator", "0");
            writer.WriteEndElement(); // Status

            // ApplicationId
            writer.WriteStartElement("ApplicationId", id);
            writer.WriteAttributeString("applicationId", "fdtConfiguration");
            writer.WriteEndElement(); // ApplicationId

            writer.WriteEndElement(); // StandardFunction

            // Function Socketadresse
            writer.WriteStartElement("Function");
            writer.WriteAttributeString("label", "Manage Adresses");
            writer.WriteAttributeString("fdt:name", "Manage Adresses");
            writer.WriteAttributeString("help", "");
            writer.WriteAttributeString("hasGUI", "1");
            writer.WriteAttributeString("functionId", "3");
            writer.WriteAttributeString("resizable", "1");
            writer.WriteAttributeString("printable", "0");
            // Status
            writer.WriteStartElement("Status");
            writer.WriteAttributeString("toggle", "1");
            writer.WriteAttributeString("checked", "0");
            writer.WriteAttributeString("enabled", "1");
            writer.WriteAttributeString("hidden", "0");
            writer.WriteAttributeString("separator", "0");
            writer.WriteEndElement(); // Status
            writer.WriteEndElement(); // Function

            // Document Stationsverwaltung
            writer.WriteStartElement("Document");
            writer.WriteAttributeString("label", "Manage ALVOVIKNet Stations");
            writer.WriteAttributeString("help", "Manage ALVOVIKNet Stations");
            // The document path is built from the Windows system directory plus the executable
            // name.
            writer.WriteAttributeString("path", System.Environment.SystemDirectory + "\\ALVOVIKNetSt.exe");
            // MimeType
            writer.WriteStartElement("MimeType");
            writer.WriteAttributeString("mime-type", "application/exe");
            writer.WriteEndElement(); // MimeType
            writer.WriteEndElement(); // Document


            // Document Hilfe
            writer.WriteStartElement("Document");
            writer.WriteAttributeString("label", "ALVOVIKNet Help");
            writer.WriteAttributeString("help", "ALVOVIKNet Help");
            // If a SYSWOW64 folder exists under WINDIR the help path points there, otherwise to
            // the system directory; for example with that folder present the path becomes WINDIR
            // value plus \SYSWOW64\ALVOVIKNet.chm.
            if(Directory.Exists(System.Environment.GetEnvironmentVariable("WINDIR") + "\\SYSWOW64"))
            {
                writer.WriteAttributeString("path", System.Environment.GetEnvironmentVariable("WINDIR") + "\\SYSWOW64\\ALVOVIKNet.chm");
            }
            else
            {
                writer.WriteAttributeString("path", System.Environment.SystemDirectory + "\\ALVOVIKNet.chm");
            }
            // MimeType
            writer.WriteStartElement("MimeType");
            writer.WriteAttributeString("mime-type", "application/mshelp");
            writer.WriteEndElement(); // MimeType
            writer.WriteEndElement(); // Document

            // Function Info about PrilaDex 
            writer.WriteStartElement("Function");
            writer.WriteAttributeString("label", "Info about PrilaDex");
            // Unlike the other functions, the name is written through the dt namespace URI, so the
            // writer resolves the fdt prefix itself instead of taking a literal prefixed name.
            writer.WriteAttributeString("name", dt, "Info about PrilaDex");
            writer.WriteAttributeString("help", "");
            writer.WriteAttributeString("hasGUI", "1");
            writer.WriteAttributeString("functionId", "1");
            writer.WriteAttributeString("resizable", "1");
            writer.WriteAttributeString("printable", "0");
            // Status
            writer.WriteStartElement("Status");
            writer.WriteAttributeString("toggle", "1");
            writer.WriteAttributeString("checked", "0");
            writer.WriteAttributeString("enabled", "1");
            writer.WriteAttributeString("hidden", "0");
            writer.WriteAttributeString("separator", "0");
            writer.WriteEndElement(); // Status
            writer.WriteEndElement(); // Function

            writer.WriteEndElement(); // Functions
            writer.WriteEndElement(); // FDT

            // manuell schließen
            writer.Close();
            sw.Flush();
            return sw.ToString();
        }

        /// <summary>
        /// Only moves the state to running; unlike the parameterless InitNew it does not create a
        /// settings object.
        /// </summary>
        [ComVisible(true)]
        public bool InitNew(string deviceType)
        {
            m_commState = CommState.running;
            return true;
        }

        /// <summary>
        /// Accepts every request and returns true without doing any work.
        /// </summary>
        [ComVisible(true)]
        public bool InvokeFunctionRequest(string invokeId, string functionCall)
        {
            return true;
        }

        [ComVisible(true)]
        public bool PrepareToDelete()
        {
            return true;
        }

        /// <summary>
        /// Drops the communication object, so Comm returns null afterwards, then tells the
        /// container the DTM is ready for release; m_dtmEvents must have been obtained in
        /// Environment.
        /// </summary>
        [ComVisible(true)]
        public bool PrepareToRelease()
        {
            m_ibhnetComm = null;
            m_dtmEvents.OnPreparedToRelease(m_systemTag);
            return true;
        }

        [ComVisible(true)]
        public bool PrepareToReleaseCommunication()
        {
            // A handle of zero means no connection is open; resetting it to zero after MPI_close
            // keeps a second call from closing the same handle again.
            if (m_ibhnetHandle != 0)
            {
                m_ibhnetComm.ibhnetpcom.MPI_close(m_ibhnetHandle);
                m_ibhnetHandle = 0;
            }
            m_dtmEvents.OnPreparedToReleaseCommunication(m_systemTag);
            return true;
        }

        [ComVisible(true)]
        public bool PrivateDialogEnabled(bool enabled)
        {
            m_dialogEnabled = enabled;
            return true;
        }

        /// <summary>
        /// Returns to the configured state and forgets the container's communication interface; the
        /// station handle is closed separately in PrepareToReleaseCommunication.
        /// </summary>
        [ComVisible(true)]
        public bool ReleaseCommunication()
        {
            m_commState = CommState.configured;
            m_fdtCommunication = null;
            return true;
        }

        /// <summary>
        /// Stores the communication interface, then opens a connection to the station named in the
        /// settings. Both failure paths report through OnErrorMessage, return false and leave
        /// m_commState unchanged. On success MPI_open writes the handle through the ref parameter
        /// and the state becomes communication_set.
        /// </summary>
        [ComVisible(true)]
        public bool SetCommunication(IFdtCommunication communication)
        {
            m_fdtCommunication = communication;

            // Station reads m_settings, so settings must already exist; the default station from
            // DTMSettings is empty and therefore fails here until a station is chosen.
            if (Station == "")
            {
                m_dtmEvents.OnErrorMessage(m_systemTag, "No ALVOVIKNet station selected!");
                return false;
            }

            try
            {
                m_ibhnetComm.ibhnetpcom.MPI_open(Station, ref m_ibhnetHandle);
            }
            catch
            {
                m_dtmEvents.OnErrorMessage(m_systemTag, "Connection to ALVOVIKNet station could not be established!");
                return false;
            }

            m_commState = CommState.communication_set;
            return true;
        }

        /// <summary>
        /// The id is only stored.
        /// </summary>
        [ComVisible(true)]
        public bool SetLanguage(int languageId)
        {
            m_languageId = languageId;
            return true;
        }

        #endregion

        #region section "IDtm2 - Interface Definition"

        /// <summary>
        /// Does the same work as Environment; frameInfo is not used. Changes to one of the two
        /// methods need to be made in the other as well.
        /// </summary>
        [ComVisible(true)]
        public bool Environment2(string systemTag, IFdtContainer container, string frameInfo)
        {
            m_systemTag = systemTag;
            m_fdtContainer = container;
            try
            { 
                // Interfaces auf Container anfordern
                m_dtmEvents = (IDtmEvents)container;
                m_fdtActiveX = (IFdtActiveX)container;
                m_fdtTopology = (IFdtTopology)container;
                m_dtmEvents2 = (IDtmEvents2)container;
                m_fdtActiveX2 = (IFdtActiveX2)container;
            }
            catch
            {
            }

            m_ibhnetComm = new ALVOVIKNetCommunication();

            m_commState = CommState.new_enabled;

            if (m_fdtContainer != null)
            {
                m_schemaPath = m_fdtContainer.GetXmlSchemaPath();
            }

            return true;
        }

        /// <summary>
        /// Accepts any label and returns true without storing it.
        /// </summary>
        [ComVisible(true)]
        public bool SetSystemGuiLabel(string systemGuiLabel)
        {
            return true;
        }

        #endregion

        #region section "IDtmInformation - Interface Definition"

        /// <summary>
        /// Describes the DTM to the container: FDT version 1.2, product version and date, and one
        /// device type with the same version data, one supported language, one bus category and an
        /// icon path. The version attributes come from the executing assembly's version, and the
        /// date is m_date from the constructor.
        /// </summary>
        [ComVisible(true)]
        public string GetInformation()
        {
            // Generiere XML-Dokument im Stream
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            String dt = "x-schema:FDTDataTypesSchema.xml";

            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("FDT");

            // Namespaces schreiben
            writer.WriteAttributeString("xmlns", "x-schema:DTMInformationSchema.xml");
            writer.WriteAttributeString("xmlns", "fdt", null, dt);

            // DTMInformation im XML-Dokument speichern
            writer.WriteStartElement("DtmInfo");

            writer.WriteStartElement("FDTVersion");
            writer.WriteAttributeString("major", "1");
            writer.WriteAttributeString("minor", "2");
            writer.WriteEndElement(); // FDTVersion

            // Writing with namespace dt lets the writer emit the element with the fdt prefix
            // declared on the root.
            writer.WriteStartElement("VersionInformation", dt);
            writer.WriteAttributeString("name", "PrilaDex");
            writer.WriteAttributeString("vendor", "RenneTo GmbH");
            writer.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            writer.WriteAttributeString("date", m_date);
            writer.WriteEndElement(); // Version

            writer.WriteStartElement("DtmDeviceTypes");
            writer.WriteStartElement("DtmDeviceType", dt);
            writer.WriteAttributeString("manufacturerId", "0");
            writer.WriteAttributeString("deviceTypeId", "0");
            writer.WriteAttributeString("deviceTypeInformation", "");

            writer.WriteStartElement("VersionInformation", dt);
            writer.WriteAttributeString("name", "ALVOVIK Link S7++");
            writer.WriteAttributeString("vendor", "RenneTo GmbH");
            writer.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            writer.WriteAttributeString("date", m_date);
            writer.WriteEndElement(); // Version

            writer.WriteStartElement("SupportedLanguages", dt);
            writer.WriteStartElement("LanguageId", dt); // EN
            writer.WriteAttributeString("languageId", "1033");
            writer.WriteEndElement(); // LanguageId
            writer.WriteEndElement(); // SupportedLanguages


            writer.WriteStartElement("BusCategories", dt);
            writer.WriteStartElement("BusCategory", dt);
            // The bus category is identified by this fixed GUID string plus a display name; the
            // same pair is written in GetParameters.
            writer.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
            writer.WriteAttributeString("busCategoryName", "Profibus DP/V1");

            // Communicationtype
            writer.WriteStartElement("CommunicationTypeEntry", dt);
            writer.WriteAttributeString("communicationType", "supported");
            writer.WriteEndElement();

            writer.WriteEndElement(); // BusCategory
            writer.WriteEndElement(); // BusCategories

            writer.WriteStartElement("DeviceIcon", dt);
            // The icon path is built from the PROGRAMFILES environment variable, so it follows
            // whatever that variable holds at call time.
            writer.WriteAttributeString("path", System.Environment.GetEnvironmentVariable("PROGRAMFILES") + "\\ALVOVIK belsara GmbH\\PrilaDex\\NetLink.ico");
            writer.WriteEndElement(); // DeviceIcon

            writer.WriteEndElement(); // DtmDeviceType

            writer.WriteEndElement(); // DtmDeviceTypes
            writer.WriteEndElement(); // DtmInfo
            writer.WriteEndElement(); // FDT

            // manuell schließen
            writer.Close();
            sw.Flush();
            return sw.ToString();
        }

        #endregion

        #region section "IDtmParameter - Interface Definition"

        /// <summary>
        /// Returns an empty string for every request and protocol id.
        /// </summary>
        [ComVisible(true)]
        public string GetDeviceIdentificationInformation(string request, string protocolId)
        {
            return "";
        }

        /// <summary>
        /// Repeats the device-type block of GetInformation and adds a DtmDevice element with the
        /// current device tag and one channel reference; parameterPath is not used. m_settings must
        /// have been set by InitNew or Load.
        /// </summary>
        [ComVisible(true)]
        public string GetParameters(string parameterPath)
        {
            // Generiere XML-Dokument im Stream
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            String dt = "x-schema:FDTDataTypesSchema.xml";

            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("FDT");

            // Namespaces schreiben
            writer.WriteAttributeString("xmlns", "x-schema:DTMParameterSchema.xml");
            writer.WriteAttributeString("xmlns", "fdt", null, dt);

            // Attribute schreiben
            writer.WriteAttributeString("storageState", dt, "persistent"); // Daten sollen auf der Platte gespeichert werden
            writer.WriteAttributeString("dataSetState", dt, "default");    // Es gibt Default-Werte für die Parameter

            // DTM-Parameter im XML-Dokument speichern
            writer.WriteStartElement("DtmDeviceType", dt);
            writer.WriteAttributeString("manufacturerId", "0");
            writer.WriteAttributeString("deviceTypeId", "0");
            writer.WriteAttributeString("deviceTypeInformation", "");

            writer.WriteStartElement("VersionInformation", dt);
            writer.WriteAttributeString("name", "ALVOVIK Link S7++");
            writer.WriteAttributeString("vendor", "RenneTo GmbH");
            writer.WriteAttributeString("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            writer.WriteAttributeString("date", m_date);
            writer.WriteEndElement(); // Version

            writer.WriteStartElement("SupportedLanguages", dt);
            writer.WriteStartElement("LanguageId", dt); // EN
            writer.WriteAttributeString("languageId", "1033");
            writer.WriteEndElement(); // LanguageId
            writer.WriteEndElement(); // SupportedLanguages

            writer.WriteStartElement("BusCategories", dt);
            writer.WriteStartElement("BusCategory", dt);
            writer.WriteAttributeString("busCategory", "036D1499-387B-11D4-86E1-00E0987270B9");
            writer.WriteAttributeString("busCategoryName", "Profibus DP/V1");

            // Communicationtype
            writer.WriteStartElement("CommunicationTypeEntry", dt);
            writer.WriteAttributeString("communicationType", "supported");
            writer.WriteEndElement();

            writer.WriteEndElement(); // BusCategory
            writer.WriteEndElement(); // BusCategories

            writer.WriteStartElement("DeviceIcon", dt);
            writer.WriteAttributeString("path", System.Environment.GetEnvironmentVariable("PROGRAMFILES") + "\\ALVOVIK belsara GmbH\\PrilaDex\\NetLink.ico");
            writer.WriteEndElement(); // DeviceIcon

            writer.WriteEndElement();

            writer.WriteStartElement("DtmDevice");
            // This tag attribute in the dt namespace is exactly what SetParameters reads back, so
            // the two methods form a round trip.
            writer.WriteAttributeString("tag", dt, m_settings.deviceTag);

            writer.WriteStartElement("ChannelReferences", dt);
            writer.WriteStartElement("ChannelReference", dt);
            // The channel is referenced by this fixed id string.
            writer.WriteAttributeString("idref", "Profibus");
            writer.WriteEndElement();  // ChannelReference
            writer.WriteEndElement();  // ChannelReferences

            writer.WriteEndElement(); // DtmDevice

            // manuell schließen
            writer.Close();
            sw.Flush();
            return sw.ToString();
        }


        /// <summary>
        /// Only the parameter path "FDT" is handled; any other path returns true with nothing
        /// changed. For "FDT" it reads the tag from the DtmDevice element, stores it in the
        /// settings, notifies the container and asks it to save.
        /// </summary>
        [ComVisible(true)]
        public bool SetParameters(string parameterPath, string xmlDocument)
        {
            if (parameterPath == "FDT")
            {
                // Create XMLDocument
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external resources referenced from the
                // document.
                doc.XmlResolver = null;
                doc.LoadXml(xmlDocument);

                XmlNode    node;
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

                String dt = "x-schema:FDTDataTypesSchema.xml";

                // XPath needs a prefix to match elements in a default namespace, so x is mapped to
                // the default namespace that GetParameters writes on its root.
                nsmgr.AddNamespace("x", "x-schema:DTMParameterSchema.xml");
                nsmgr.AddNamespace("fdt", dt);

                // Connect parameter
                node = doc.SelectSingleNode("/x:FDT/x:DtmDevice", nsmgr);
                // GetNamedItem with a namespace URI matches only a tag attribute in the dt
                // namespace, the form GetParameters writes as fdt:tag.
                string tag = node.Attributes.GetNamedItem("tag", dt).Value.ToString();

                // change parameter
                m_settings.deviceTag = tag;
                // The container is told about the change first and is then asked to save, which
                // calls Save and persists the new tag.
                m_dtmEvents.OnParameterChanged(m_systemTag, "");
                SaveRequest();
            }

            return true;
        }

        #endregion

        #region section "UCOMIPersist Interface Definition"

        /// <summary>
        /// Returns the same GUID as the class attribute, so the container can store and later
        /// recreate this class together with its stream.
        /// </summary>
        [ComVisible(true)]
        public void GetClassID(out Guid pClassID)
        {
            pClassID = new Guid(GUID);
        }

        /// <summary>
        /// Returning 0, the COM success code, means the object always reports changes to save.
        /// </summary>
        [ComVisible(true)]
        public int IsDirty()
        {
            return 0;
        }

        #endregion

        #region section "UCOMIPersistStreamInit Interface Definition"

        /// <summary>
        /// Reads the format Save writes: a four-byte length, then that many bytes of
        /// BinaryFormatter data holding one string, which is the XML form of DTMSettings. A null
        /// stream is treated as a new object and goes through InitNew.
        /// </summary>
        [ComVisible(true)]
        public void Load(UCOMIStream pstm)
        {
            if (pstm == null)
            {
                InitNew();
                return;
            }
            int size;
            IntPtr readSize = IntPtr.Zero;

            byte[] lenData = new byte[4];
            // Passing IntPtr.Zero means the stream does not report how many bytes it read;
            // BitConverter uses the machine's byte order, the same order Save uses when it writes
            // the length.
            pstm.Read(lenData, lenData.Length, readSize);
            size = BitConverter.ToInt32(lenData, 0);

            byte[] ddata = new byte[size];
            pstm.Read(ddata, size, readSize);
            if (ddata.Length != size)
            {
                throw new Exception("Error reading object from stream");
            }

            MemoryStream fs = new MemoryStream(ddata);
            BinaryFormatter bf = new BinaryFormatter();
            // BindToType in the binder throws for every type name, so any object in the stream
            // that needs a type lookup fails with SerializationException instead of being created.
            bf.Binder = new StringOnlyBinder();
            string xmlSettings = (string)bf.Deserialize(fs);
            fs.Close();

            if (xmlSettings != null)
            {
                StringReader sr = new StringReader(xmlSettings);
                XmlTextReader reader = new XmlTextReader(sr);
                // Prohibiting DTD processing makes the reader reject any document that contains a
                // DTD.
                reader.DtdProcessing = DtdProcessing.Prohibit;

                XmlSerializer serializeInpObj = new XmlSerializer(typeof(DTMSettings));
                DTMSettings settings = (DTMSettings)serializeInpObj.Deserialize(reader);
                // A null result leaves any earlier settings in place.
                if (settings != null)
                {
                    m_settings = settings;
                }
            }

            // The state becomes existing_created whether or not settings were replaced.
            m_commState = CommState.existing_created;
        }

        /// <summary>
        /// Serializes the settings to XML text, wraps that single string with BinaryFormatter, then
        /// writes length and bytes; fClearDirty is not used. For example a 300-byte payload is
        /// written as the four bytes of 300 followed by the 300 bytes, and Load reads four bytes,
        /// gets 300 and reads 300.
        /// </summary>
        [ComVisible(true)]
        public void Save(UCOMIStream pstm, bool fClearDirty)
        {
            StringWriter stringWriter = new StringWriter();
            XmlWriter xmlWriter = new XmlTextWriter(stringWriter);
            XmlSerializer serializeInpObj = new XmlSerializer(typeof(DTMSettings));
            serializeInpObj.Serialize(xmlWriter, m_settings);
            xmlWriter.Close();
            stringWriter.Flush();

            MemoryStream fs = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            // Only the string is serialized, never the settings object itself, which keeps the
            // stream within what the binder in Load accepts.
            bf.Serialize(fs, stringWriter.ToString());
            byte[] objData = fs.ToArray();
            fs.Close();

            IntPtr writtenSize = IntPtr.Zero;

            // First write data length
            byte[] lenData = BitConverter.GetBytes(objData.Length);
            pstm.Write(lenData, lenData.Length, writtenSize);

            // Then write binary data
            pstm.Write(objData, objData.Length, writtenSize);
        }

        /// <summary>
        /// Reports a fixed upper bound of 100000 bytes regardless of the actual settings size.
        /// </summary>
        [ComVisible(true)]
        public void GetSizeMax(out long pcbSize)
        {
            pcbSize = 100000;
        }

        /// <summary>
        /// Creates default settings, with the default device tag and an empty station, and sets the
        /// state to new_created.
        /// </summary>
        [ComVisible(true)]
        public void InitNew()
        {
            m_settings = new DTMSettings();
            m_commState = CommState.new_created;
        }

        #endregion

        #region section "IDtmChannel - Interface Definition"

        /// <summary>
        /// Returns the collection filled in the constructor, which holds the single channel.
        /// </summary>
        [ComVisible(true)]
        public IFdtChannelCollection GetChannels()
        {
            return m_channelCollection;
        }

        #endregion

        #region section "Members concerning Comm state machine"

        /// <summary>
        /// The tag given to Environment or Environment2; null before either call.
        /// </summary>
        public string SystemTag
        { get { return m_systemTag; } }

        #endregion

        #region section "IDtmActiveX2 - Interface Definition"


        /// <summary>
        /// Maps the function id from the call XML to an ActiveX control GUID: "1", "2" and "3" each
        /// get one, any other id yields an empty string. The ids match those listed by
        /// GetFunctions.
        /// </summary>
        [ComVisible(true)]
        public string GetActiveXGuid(string functionCall)
        {
            string functionId = GetFunctionId(functionCall);
            string guid = "";

            switch (functionId)
            {
                case "1":  // Info about PrilaDex
                    guid = "F3DA6DF9-5DDE-4fd6-A2ED-885B2AC1AE4A";
                    break;
                case "2":  // Settings
                    guid = "8412CB3A-CAA0-4bb1-8F3B-8A3F37336372";
                    break;
                case "3":  // Adresses
                    guid = "38D673A7-9745-4353-B7AB-7B07E9ED529A";
                    break;
             }

            return guid;
        }

        /// <summary>
        /// Uses the same ids as GetActiveXGuid to choose a ProgId; both switches need the same
        /// cases so a function's GUID and ProgId describe the same control.
        /// </summary>
        [ComVisible(true)]
        public string GetActiveXProgId(string functionCall)
        {
            string functionId = GetFunctionId(functionCall);
            string progId = "";

            switch (functionId)
            {
                case "1":  // Info about PrilaDex
                    progId = "PrilaDex.PrilaDexAbout";
                    break;
                case "2":  // Settings
                    progId = "PrilaDex.PrilaDexSettings";
                    break;
                case "3":  // Adresses
                    progId = "PrilaDex.PrilaDexAdresses";
                    break;
             }
            return progId;
        }


        /// <summary>
        /// Expects an FDT root in the function-call schema namespace with an FDTFunctionCall child
        /// whose functionId attribute lies in the functions schema namespace; dt here is a
        /// different URI from the dt used in the other methods.
        /// </summary>
        string GetFunctionId(string functionCall)
        {
            // Create XMLDocument
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(functionCall);

            XmlNode    node;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

            String dt = "x-schema:DTMFunctionsSchema.xml";

            nsmgr.AddNamespace("x", "x-schema:DTMFunctionCallSchema.xml");
            nsmgr.AddNamespace("func", dt);

            // Connect to FDTFunctionCall
            node = doc.SelectSingleNode("/x:FDT/x:FDTFunctionCall", nsmgr);
            return node.Attributes.GetNamedItem("functionId", dt).Value.ToString();
        }

        #endregion

        #region section "IFdtActiveX Interface Definition"

        /// <summary>
        /// Forwards the closing notice to the container events with only the invoke id.
        /// </summary>
        [ComVisible(false)]
        public void OnApplicationClosed(string invokeId)
        {
            m_dtmEvents.OnApplicationClosed(invokeId);
        }

        /// <summary>
        /// Asks the container to open a control for this DTM's system tag; returns false when the
        /// container did not provide IFdtActiveX.
        /// </summary>
        [ComVisible(false)]
        public bool OpenActiveXControlRequest(string functionCall)
        {
            bool ret = false;

            if (m_fdtActiveX != null)
            {
                ret = m_fdtActiveX.OpenActiveXControlRequest(m_systemTag, functionCall);
            }

            return ret;
        }

        /// <summary>
        /// Returns false when the container did not provide IFdtActiveX, otherwise the container's
        /// answer.
        /// </summary>
        [ComVisible(false)]
        public bool CloseActiveXControlRequest(string invokeId)
        {
            bool ret = false;

            if (m_fdtActiveX != null)
            {
                ret = m_fdtActiveX.CloseActiveXControlRequest(invokeId);
            }

            return ret;
        }

        #endregion

        #region section "Privat methods for Active X"
        /// <summary>
        /// Walks the station names with FirstStation and NextStation until an empty name comes back
        /// and returns them in that order; if the first name is already empty the list is empty.
        /// </summary>
        [ComVisible(false)]
        public ArrayList GetStations()
        {
            ArrayList retList = new ArrayList();

            string station = "";
            m_ibhnetComm.ibhnet.FirstStation(ref station);
            while (station != "")
            {
                retList.Add(station);
                m_ibhnetComm.ibhnet.NextStation(ref station);
            }
            return retList;
        }

        /// <summary>
        /// Null before Environment and again after PrepareToRelease.
        /// </summary>
        [ComVisible(false)]
        public ALVOVIKNetCommunication Comm
        {
            get { return m_ibhnetComm; }
        }

        /// <summary>
        /// Reads and writes the station inside m_settings, so it needs settings from InitNew or
        /// Load; SetCommunication connects to the value stored here.
        /// </summary>
        [ComVisible(false)]
        public string Station
        {
            get { return m_settings.ibhnetStation; }
            set { m_settings.ibhnetStation = value; }
        }

        /// <summary>
        /// Passes the scan answer to the container events unchanged.
        /// </summary>
        [ComVisible(false)]
        public void OnScanResponse(string invokeId, string response)
        {
            m_dtmEvents.OnScanResponse(invokeId, response);
        }

        /// <summary>
        /// Adds this DTM's system tag and forwards the progress report to the container.
        /// </summary>
        [ComVisible(false)]
        public void OnProgress(string title, short percent, bool show)
        {
            m_dtmEvents.OnProgress(m_systemTag, title, percent, show);
        }

        [ComVisible(false)]
        public ALVOVIKNetChannel Channel
        {
            get { return m_channel; }
        }

        /// <summary>
        /// Both topology helpers need the IFdtTopology interface obtained in Environment.
        /// </summary>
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

        /// <summary>
        /// Returns false when no container is set; SetParameters calls it after changing the tag.
        /// </summary>
        [ComVisible(false)]
        public bool SaveRequest()
        {
            bool ret = false;

            if (m_fdtContainer != null)
            {
                ret = m_fdtContainer.SaveRequest(m_systemTag);
            }

            return ret;
        }

        /// <summary>
        /// Asks the topology for the children below this DTM's system tag and its channel path,
        /// then collects the systemTag attribute of every listed entry in document order.
        /// </summary>
        [ComVisible(false)]
        public ArrayList GetChildNodes()
        {
            ArrayList retList = new ArrayList();
            // Create XMLDocument
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(m_fdtTopology.GetChildNodes(m_systemTag, this.Channel.GetChannelPath()));

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("x", "x-schema:DTMSystemTagListSchema.xml");

            XmlNodeList xmllist;
            xmllist = doc.SelectNodes("/x:FDT/x:DtmChildList/x:DtmSystemTagList/x:DtmSystemTag", nsmgr);
            foreach (XmlNode node in xmllist)
            {
                // The systemTag attribute is looked up by plain name, without a namespace.
                retList.Add(node.Attributes["systemTag"].Value.ToString());
            }
            return retList;
        }

        /// <summary>
        /// m_commState is set by the constructor to up, by Config and ReleaseCommunication to
        /// configured, by Environment and Environment2 to new_enabled, by InitNew to new_created,
        /// by Load to existing_created, by InitNew(string) to running and by SetCommunication to
        /// communication_set.
        /// </summary>
        [ComVisible(false)]
        public CommState CommState
        {
            get { return m_commState; }
        }

        [ComVisible(false)]
        public static string Date
        {
            get { return m_date; }
        }

        private CommState m_commState;   
        private string m_schemaPath;      // Pfad der Schema Dateien
        private string m_userInfo;        // aktueller Userinfostring
        private string m_systemTag;       // aktueller Systemtag des DTM
        private IFdtContainer m_fdtContainer;
        private IDtmEvents m_dtmEvents;
        private IDtmEvents2 m_dtmEvents2;
        private IFdtCommunication m_fdtCommunication;
        private IFdtActiveX m_fdtActiveX;
        private IFdtActiveX2 m_fdtActiveX2;
        private IFdtTopology m_fdtTopology;
       
        private int m_languageId;                           // Die LanguageId
        private bool m_dialogEnabled;                       // aktueller Dialogmodus
        private ALVOVIKNetChannelCollection m_channelCollection;
        private ALVOVIKNetChannel m_channel;

        // ALVOVIKNet communication
        private ALVOVIKNetCommunication m_ibhnetComm;
        /// <summary>
        /// Zero means no station connection is open; SetCommunication fills it and
        /// PrepareToReleaseCommunication closes and clears it.
        /// </summary>
        private int m_ibhnetHandle;

        // Settings of device
        private DTMSettings m_settings; // Settings

        // DTM creation date
        static private string m_date;

        /// <summary>
        /// The persisted state of the DTM, turned into XML by XmlSerializer in Save and Load; that
        /// serializer needs the public parameterless constructor and the public read-write
        /// properties, and those two properties are all that is stored.
        /// </summary>
        public class DTMSettings
        {
            private string _deviceTag;
            private string _ibhnetStation;

            public DTMSettings() 
            {
                // New settings start with this default device tag and an empty station, which
                // SetCommunication rejects.
                _deviceTag = "ALVOVIK Link S7++";
                _ibhnetStation = "";
            }

            public string deviceTag
            {
                get
                {
                    return _deviceTag;
                }
                set
                {
                    _deviceTag = value;
                }
            }

            public string ibhnetStation
            {
                get
                {
                    return _ibhnetStation;
                }
                set
                {
                    _ibhnetStation = value;
                }
            }
        }

        // Im Stream ist nur ein String erlaubt, keine weiteren Typen
        private sealed class StringOnlyBinder : SerializationBinder
        {
            /// <summary>
            /// Throws for every requested type, so only data that needs no type lookup can be
            /// deserialized while this binder is set.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException("Unexpected type in stream: " + typeName);
            }
        }
        #endregion

        #region section "IFdtEvents interface definition"

        /// <summary>
        /// The four IFdtEvents handlers are explicit implementations, reachable only through the
        /// interface; three ignore the event and OnUnlockDataSet always agrees by returning true.
        /// </summary>
        void IFdtEvents.OnChildParameterChanged(string systemTag)
        {
        }

        void IFdtEvents.OnLockDataSet    (string systemTag, string userName)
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
    }

    /// <summary>
    /// Holds channels in an ArrayList in the order they were added and exposes them to COM through
    /// IFdtChannelCollection and to .NET through IEnumerable.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    internal class ALVOVIKNetChannelCollection : IFdtChannelCollection, IEnumerable
    {
        private ArrayList list;

        public ALVOVIKNetChannelCollection()
        {
            list = new ArrayList();
        }

        public void AddChannel(IFdtChannel channel)
        {
            list.Add(channel);
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new ChannelEnumerator(this);
        }

        /// <summary>
        /// Always returns the entry at position 0; with the single channel added by PrilaDex that
        /// is its channel.
        /// </summary>
        public IFdtChannel get_Item(ref object pvarIndex)
        {
            return (IFdtChannel)list[0];
        }

        /// <summary>
        /// The position is zero-based; for a position outside the list ArrayList throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [ComVisible(false)]
        public ALVOVIKNetChannel GetChannel(int nr)
        {
            return (ALVOVIKNetChannel)list[nr];
        }

        // Inner class implements IEnumerator interface:
        private class ChannelEnumerator : IEnumerator
        {
            private ALVOVIKNetChannelCollection coll;
            private int index;

            /// <summary>
            /// Starting at -1 places the enumerator before the first element, as IEnumerator
            /// requires before the first MoveNext.
            /// </summary>
            public ChannelEnumerator(ALVOVIKNetChannelCollection collection)
            {
                coll = collection;
                index = -1;
            }
            /// <summary>
            /// Reads the live list, so the value at the current position reflects the list at the
            /// moment of access.
            /// </summary>
            public object Current
            {
                get { return coll.list[index]; }
            }
            /// <summary>
            /// With one channel the first call moves to position 0 and returns true, the second
            /// moves to 1 and returns false because 1 is not below Count.
            /// </summary>
            public bool MoveNext()
            {
                index++;
                if (index >= coll.list.Count)
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Going back to -1 lets the next MoveNext start again at the first element.
            /// </summary>
            public void Reset()
            {
                index = -1;
            }
        }

    }

}

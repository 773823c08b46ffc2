// Stand-in of the FDT frame application (a host program, not rebuilt here): it keeps the project
// tree of DTMs, hands them the frame's interfaces and records what they tell it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;

namespace FdtFrame
{
	public class Frame : IFdtContainer, IDtmEvents, IDtmEvents2, IFdtActiveX, IFdtActiveX2, IFdtTopology
	{
		/// <summary>
		/// A DTM in the project tree, with the channel path that it hangs on ("" at the top).
		/// </summary>
		class Node
		{
			public IDtm m_dtm;
			public string m_channelPath;
		}

		Dictionary<string, Node> m_nodes = new Dictionary<string, Node>();
		Dictionary<string, StreamStorage> m_streams = new Dictionary<string, StreamStorage>();

		public List<string> ErrorMessages = new List<string>();
		public List<string> ChangedParameters = new List<string>();
		public List<string> SaveRequests = new List<string>();
		public List<string> PreparedToRelease = new List<string>();
		public List<string> PreparedToReleaseCommunication = new List<string>();
		public List<string> ClosedApplications = new List<string>();
		public List<short> Progress = new List<short>();
		public Dictionary<string, string> ScanResponses = new Dictionary<string, string>();
		public Dictionary<string, Form> Windows = new Dictionary<string, Form>();

		/// <summary>
		/// Adds a new DTM under its system tag: at the top where parentTag is null, else on the parent's channel.
		/// </summary>
		public void AddDtm(string systemTag, IDtm dtm, string deviceType, string parentTag)
		{
			Insert(systemTag, dtm, deviceType, parentTag, null);
		}

		/// <summary>
		/// Adds a DTM whose data the frame saved under that system tag, loaded into the new instance dtm.
		/// </summary>
		public void LoadDtm(string systemTag, IDtm dtm, string deviceType, string parentTag)
		{
			StreamStorage stream = m_streams[systemTag];
			stream.Seek(0, 0, IntPtr.Zero);
			Insert(systemTag, dtm, deviceType, parentTag, stream);
		}

		void Insert(string systemTag, IDtm dtm, string deviceType, string parentTag, StreamStorage saved)
		{
			IFdtChannel channel = null;
			if (parentTag != null)
			{
				foreach (IFdtChannel parentChannel in ((IDtmChannel)m_nodes[parentTag].m_dtm).GetChannels())
				{
					channel = parentChannel;
					break;
				}
				if (!((IFdtChannelSubTopology)channel).ValidateAddChild(systemTag))
				{
					throw new InvalidOperationException(parentTag + " refuses the child " + systemTag);
				}
			}

			UCOMIPersistStreamInit persistence = dtm as UCOMIPersistStreamInit;
			if (saved == null && persistence != null)
			{
				persistence.InitNew();
			}
			else if (persistence != null)
			{
				persistence.Load(saved);
			}
			dtm.Environment(systemTag, this);
			dtm.InitNew(deviceType);

			Node node = new Node();
			node.m_dtm = dtm;
			node.m_channelPath = channel == null ? "" : channel.GetChannelPath();
			lock (this)
			{
				m_nodes[systemTag] = node;
			}

			if (channel != null)
			{
				dtm.SetCommunication((IFdtCommunication)channel);
				((IFdtChannelSubTopology)channel).OnAddChild(systemTag);
			}
		}

		/// <summary>
		/// Waits until the condition, read under the frame's lock, holds; false after the timeout.
		/// </summary>
		public bool WaitFor(Func<bool> condition, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			lock (this)
			{
				while (!condition())
				{
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0)
					{
						return false;
					}
					Monitor.Wait(this, left);
				}
			}
			return true;
		}

		void Record<T>(List<T> list, T entry)
		{
			lock (this)
			{
				list.Add(entry);
				Monitor.PulseAll(this);
			}
		}

		#region IFdtContainer

		public bool SaveRequest(string systemTag)
		{
			StreamStorage stream = new StreamStorage();
			((UCOMIPersistStreamInit)m_nodes[systemTag].m_dtm).Save(stream, true);
			lock (this)
			{
				m_streams[systemTag] = stream;
			}
			Record(SaveRequests, systemTag);
			return true;
		}

		public bool LockDataSet(string systemTag)
		{
			// Every lock request succeeds here and nothing is held, so UnlockDataSet needs no
			// state to match. A real FDT frame grants a data set to one user at a time and can
			// refuse a second lock.
			return true;
		}

		public bool UnlockDataSet(string systemTag)
		{
			return true;
		}

		public string GetXmlSchemaPath()
		{
			return "";
		}

		#endregion

		#region IDtmEvents

		public void OnPreparedToRelease(string systemTag)
		{
			Record(PreparedToRelease, systemTag);
		}

		public void OnPreparedToReleaseCommunication(string systemTag)
		{
			Record(PreparedToReleaseCommunication, systemTag);
		}

		public void OnParameterChanged(string systemTag, string parameter)
		{
			Record(ChangedParameters, systemTag);
		}

		public void OnApplicationClosed(string invokeId)
		{
			Record(ClosedApplications, invokeId);
		}

		public void OnScanResponse(string invokeId, string response)
		{
			lock (this)
			{
				ScanResponses[invokeId] = response;
				Monitor.PulseAll(this);
			}
		}

		public void OnProgress(string systemTag, string title, short percent, bool show)
		{
			Record(Progress, percent);
		}

		public void OnErrorMessage(string systemTag, string errorMessage)
		{
			Record(ErrorMessages, errorMessage);
		}

		#endregion

		#region IFdtActiveX

		/// <summary>
		/// Shows the control that the DTM maps the function to in a window: the control type of the DTM's assembly
		/// that carries the DTM's ProgId (no COM activation here).
		/// </summary>
		public bool OpenActiveXControlRequest(string systemTag, string functionCall)
		{
			IDtm dtm = GetDtmForSystemTag(systemTag);
			string progId = ((IDtmActiveXInformation)dtm).GetActiveXProgId(functionCall);
			if (progId == "")
			{
				return false;
			}
			foreach (Type type in dtm.GetType().Assembly.GetTypes())
			{
				foreach (ProgIdAttribute attribute in type.GetCustomAttributes(typeof(ProgIdAttribute), false))
				{
					if (attribute.Value == progId)
					{
						string invokeId = Guid.NewGuid().ToString();
						Control control = (Control)Activator.CreateInstance(type);
						Form window = new Form();
						window.Text = systemTag;
						window.AutoSize = true;
						window.Controls.Add(control);
						window.FormClosed += delegate { Windows.Remove(invokeId); };
						Windows[invokeId] = window;
						((IDtmActiveXControl)control).Init(dtm, invokeId);
						window.Show();
						return true;
					}
				}
			}
			return false;
		}

		public bool CloseActiveXControlRequest(string invokeId)
		{
			Form window;
			if (!Windows.TryGetValue(invokeId, out window))
			{
				return false;
			}
			window.Close();
			return true;
		}

		#endregion

		#region IFdtTopology

		public IDtm GetDtmForSystemTag(string systemTag)
		{
			lock (this)
			{
				return m_nodes[systemTag].m_dtm;
			}
		}

		public bool ReleaseDtmForSystemTag(string systemTag)
		{
			// This stub only reports whether the tag is in the tree, and it keeps the node and its
			// DTM. A real frame releases the reference to the DTM that it handed out for that tag
			// through GetDtmForSystemTag.
			return m_nodes.ContainsKey(systemTag);
		}

		public string GetChildNodes(string systemTag, string channelPath)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(sw);

			writer.WriteStartElement("FDT", "x-schema:DTMSystemTagListSchema.xml");
			writer.WriteStartElement("DtmChildList");
			writer.WriteStartElement("DtmSystemTagList");
			lock (this)
			{
				foreach (KeyValuePair<string, Node> node in m_nodes)
				{
					if (node.Value.m_channelPath == channelPath)
					{
						writer.WriteStartElement("DtmSystemTag");
						writer.WriteAttributeString("systemTag", node.Key);
						writer.WriteEndElement();
					}
				}
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.Close();
			return sw.ToString();
		}

		#endregion
	}
}

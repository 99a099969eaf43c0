/*
 * Keeps settings as name-to-string pairs in an in-memory hashtable. The table is loaded once from
 * an XML file at construction and written back whole by OnFlush, but only when a change has marked
 * it dirty. The file holds a Settings root element with one child element per setting, named after
 * the setting and holding its text value. Reads and writes touch only the table; nothing reaches
 * the disk until OnFlush.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Quatetec.Util
{
    /// Settings are stored in Xml files.
	public class SettingsProviderFile : ISettingsProvider
	{
		private Hashtable m_vSettings;
		private String m_sFileName;
		/// <summary>
		/// Set by any real change and cleared only by a successful save.
		/// </summary>
		private bool m_fSettingsDirty;

		public SettingsProviderFile(string filePath)
		{
			m_vSettings = new Hashtable();
			m_sFileName = filePath;

			// Load settings. A file that does not load is kept as .bak, so the next flush does not
			// destroy the settings that could not be read.
			if (File.Exists(m_sFileName) && !_LoadSettings(m_sFileName))
			{
				try { File.Copy(m_sFileName, m_sFileName + ".bak", true); }
				catch (Exception) { }
			}
		}

		public string OnGetValue(string sValueName, string sDefault = null)
		{
			if (!m_vSettings.ContainsKey(sValueName))
			{
				return sDefault;
			}

			return (String)m_vSettings[sValueName];
		}

		public void OnSetValue(string sValueName, string sValue)
		{
			// A missing name reads as null from the Hashtable, so setting null on a missing name
			// counts as no change. An equal value also leaves the dirty flag untouched.
			if (sValue != (String)m_vSettings[sValueName])
			{
				m_vSettings[sValueName] = sValue;
				m_fSettingsDirty = true;
			}
		}

		public void OnDeleteValue(string sValueName)
		{
			if (m_vSettings.ContainsKey(sValueName))
			{
				m_vSettings.Remove(sValueName);
				m_fSettingsDirty = true;
			}
		}

		public string[] OnGetValueNames()
		{
			String[] vNames = new string[m_vSettings.Count];
			// Returns a copy, so callers can delete values while iterating it, as
			// ClearAllViaIteration does.
			m_vSettings.Keys.CopyTo(vNames, 0);
			return vNames;
		}

		public void OnClearAll()
		{
			SettingsProviderExtensions.ClearAllViaIteration(this);
		}

		public void OnFlush()
		{
			// Nothing is written unless something changed. A failed save keeps the dirty flag, so
			// the next flush retries it.
			if (m_fSettingsDirty)
			{
				m_fSettingsDirty = !_SaveSettings(m_sFileName);
			}
		}

		private bool _LoadSettings(String sFileName)
		{
			XmlTextReader vRead = null;
			try
			{
				vRead = new XmlTextReader(sFileName);
				vRead.DtdProcessing = DtdProcessing.Prohibit;
				vRead.XmlResolver = null;
				vRead.WhitespaceHandling = WhitespaceHandling.None;
				vRead.MoveToContent();
				vRead.ReadStartElement("Settings");
				while (vRead.NodeType != XmlNodeType.EndElement)
				{
					// Read Setting
					string sName = vRead.Name;
					string sValue = null;
					// An empty element such as <Name/> is skipped and creates no entry. Entries
					// read before a parse failure stay in the table.
					if (vRead.IsEmptyElement)
					{
						vRead.Read();
					}
					else
					{
						sValue = vRead.ReadElementString();
						m_vSettings[sName] = sValue;
					}
				}
				vRead.ReadEndElement();
				vRead.Close();
				vRead = null;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (vRead != null)
				{
					vRead.Close();
					vRead = null;
				}
			}
		}

		private bool _SaveSettings(String sFileName)
		{
			XmlTextWriter vWrite = null;
			try
			{
				// Overwrites the whole file; a null encoding makes the writer use UTF-8.
				vWrite = new XmlTextWriter(sFileName, null);
				vWrite.WriteStartElement("Settings");
				foreach (DictionaryEntry vEntry in m_vSettings)
				{
					vWrite.WriteElementString((string)vEntry.Key, (string)vEntry.Value);
				}
				vWrite.WriteEndElement();
				vWrite.Flush();
				vWrite.Close();
				vWrite = null;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (vWrite != null)
				{
					vWrite.Close();
					vWrite = null;
				}
			}
		}
	}
}

/*
 * Reads and writes an XML settings file kept under the common application data folder, with an
 * AdminInfo root holding top-level settings and an AppInstances section whose per-instance
 * elements can hold their own settings plus Templates and AddInModules sections. The private oXml
 * property loads the file once and caches the tree, so every method reads and edits the same
 * in-memory document. Getters return an empty string or an empty Collection when a node on the
 * path is missing or the lookup throws. Setters first call the matching Create method to build any
 * missing path, then write the value and save the whole document back to the file.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ASPRegistration
{
	public class Settings
	{
		AdminInfo moAdminInfo = null;
		public string get_sGetSetting(string sSetting)
		{
			return sGetSetting(sSetting);
		}
		/// <summary>
		/// Looks up a direct child of the AdminInfo root: sGetSetting("Debug") returns the text of
		/// AdminInfo/Debug. The setting name is passed unchanged to selectSingleNode as a path.
		/// </summary>
		public string sGetSetting(string sSetting)
		{
			XmlNode oSection;
			try
			{
				// An exception from the lookup is swallowed and reported as an empty value rather
				// than passed to the caller.
				oSection = oXml.selectSingleNode("AdminInfo");
			}
			catch
			{
				return "";
			}
			if (oSection == null)
				return "";
			XmlNode oXmlSetting = oSection.selectSingleNode(sSetting);
			if (oXmlSetting != null)
				return oXmlSetting.text;
			else
				return "";
		}
		/// <summary>
		/// Only "-1" or any casing of "true" count as on. For example "True" lowercases to "true"
		/// and gives true, while "1", "yes" or a missing setting give false.
		/// </summary>
		public bool bDebug
		{
			get
			{
				var sDebug = sGetSetting("Debug");
				if (sDebug.bIsNullOrEmpty())
					return false;
				else if (sDebug == "-1")
					return true;
				else if (StringFunctions.LCase(sDebug) == "true")
					return true;
				else
					return false;
			}
		}
		/// <summary>
		/// Collects the element name of each child under AppInstances, each added with an empty
		/// string. Returns an empty collection when the section is absent.
		/// </summary>
		public Collection colAppInstances
		{
			get
			{
				var oRetVal = new Collection();
				var oSection = oXml.selectSingleNode("AdminInfo/AppInstances");
				if (oSection == null)
					return oRetVal;
				foreach (XmlNode oSetting in oSection.childNodes())
					oRetVal.Add(oSetting.nodeName, "");
				return oRetVal;
			}
		}
		private XmlDocument moXml;
		private string msSettingFileName;

		/// <summary>
		/// The document is loaded on first use and never reloaded. If load reports failure, for
		/// example on first run before the file exists, an empty AdminInfo root is loaded instead,
		/// so the Create methods have a documentElement to append to. The file is then first
		/// written by the first save.
		/// </summary>
		private XmlDocument oXml
		{
			get
			{
				if (moXml == null)
				{
					moXml = new XmlDocument();
					if (!moXml.load(msSettingFileName))
						moXml.loadXML("<AdminInfo></AdminInfo>");
				}
				return moXml;
			}
		}

		public string get_sGetInstanceSetting(string sInstance, string sSetting)
		{
			return sGetInstanceSetting(sInstance, sSetting);
		}
		/// <summary>
		/// The instance name is joined straight into the path. A name containing "/" would
		/// therefore address a deeper node.
		/// </summary>
		public string sGetInstanceSetting(string sInstance, string sSetting)
		{
			XmlNode oSection = null;
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance);
			}
			catch { }
			if (oSection == null)
				return "";
			var oXmlSetting = oSection.selectSingleNode(sSetting);
			if (oXmlSetting != null)
				return oXmlSetting.text;
			else
				return "";
		}
		/// <summary>
		/// Can be called repeatedly. The file is saved only when a new instance element is
		/// appended. A freshly created AppInstances section is written to disk by that same save.
		/// </summary>
		public void CreateInstance(string sName)
		{
			XmlNode oSection = null;
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances");
			}
			catch { }
			if ((oSection) == null)
			{
				oSection = oXml.createElement("AppInstances");
				oXml.documentElement.appendChild(oSection);
			}
			XmlNode oNewInstance = null;
			try
			{
				oNewInstance = oXml.selectSingleNode("AdminInfo/AppInstances/" + sName);
			}
			catch { }
			if (oNewInstance == null)
			{
				oNewInstance = oXml.createElement(sName);
				oSection.appendChild(oNewInstance);
				oXml.saveFormated(msSettingFileName);
			}
		}
		/// <summary>
		/// If the instance is missing, the failed removal is swallowed. The file is still saved
		/// whenever AppInstances exists, even when nothing was removed.
		/// </summary>
		public void DeleteInstance(string sName)
		{
			XmlNode nParent = null;
			try
			{
				nParent = oXml.selectSingleNode("AdminInfo/AppInstances");
			}
			catch { }
			if ((nParent) == null)
				return;
			try
			{
				var oInstance = oXml.selectSingleNode("AdminInfo/AppInstances/" + sName);
				nParent.removeChild(oInstance);
			}
			catch { }
			oXml.saveFormated(msSettingFileName);
		}
		/// <summary>
		/// CreateInstance runs first so the instance element exists before the lookup. That call
		/// may save once, and writing the value saves again.
		/// </summary>
		public void SetInstanceSetting(string sInstance, string sSetting, string sValue)
		{
			XmlNode oSection = null;
			CreateInstance(sInstance);
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance);
			}
			catch { }
			if ((oSection) == null)
				return;
			var oXmlSetting = oSection.selectSingleNode(sSetting);
			if (oXmlSetting == null)
			{
				oXmlSetting = oXml.createElement(sSetting);
				oSection.appendChild(oXmlSetting);
			}
			oXmlSetting.text = sValue;
			oXml.saveFormated(msSettingFileName);
		}
		public Collection get_colTemplates(string sAppInstance)
		{
			return colTemplates(sAppInstance);
		}
		/// <summary>
		/// Works like colAppInstances, but lists the children of the instance's Templates section.
		/// Returns an empty collection when the instance or section is missing.
		/// </summary>
		public Collection colTemplates(string sAppInstance)
		{
			XmlNode oSection = null;
			var oRetVal = new Collection();
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sAppInstance + "/Templates");
			}
			catch { }
			if (oSection == null)
				return oRetVal;
			foreach (XmlNode oSetting in oSection.childNodes())
				oRetVal.Add(oSetting.nodeName, "");
			return oRetVal;
		}
		public string get_sGetTemplateSetting(string sInstance, string sTemplate, string sSetting)
		{
			return sGetTemplateSetting(sInstance, sTemplate, sSetting);
		}
		public string sGetTemplateSetting(string sInstance, string sTemplate, string sSetting)
		{
			XmlNode oSection = null;
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/Templates/" + sTemplate);
			}
			catch { }
			if (oSection == null)
				return "";
			var oXmlSetting = oSection.selectSingleNode(sSetting);
			if (oXmlSetting != null)
				return oXmlSetting.text;
			else
				return "";
		}
		/// <summary>
		/// Builds the path instance, then Templates, then template one level at a time. It can save
		/// up to three times: inside CreateInstance, after adding Templates, and after adding the
		/// template.
		/// </summary>
		public void CreateTemplate(string sInstance, string sName)
		{
			XmlNode oSection = null;
			XmlNode oInnerSection = null;
			CreateInstance(sInstance);
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance);
			}
			catch { }
			if ((oSection) == null)
				return;
			try
			{
				oInnerSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/Templates");
			}
			catch { }
			if ((oInnerSection) == null)
			{
				oInnerSection = oXml.createElement("Templates");
				oSection.appendChild(oInnerSection);
				oXml.saveFormated(msSettingFileName);
			}
			// oSection is repointed at the Templates element so the new template is appended under
			// it rather than directly under the instance.
			oSection = oInnerSection;
			XmlNode oxmlNewTemplate = null;
			try
			{
				oxmlNewTemplate = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/Templates/" + sName);
			}
			catch { }
			if (oxmlNewTemplate == null)
			{
				oxmlNewTemplate = oXml.createElement(sName);
				oSection.appendChild(oxmlNewTemplate);
				oXml.saveFormated(msSettingFileName);
			}
		}
		/// <summary>
		/// For example, on an empty file SetTemplateSetting("A","T","Path","x") builds
		/// AdminInfo/AppInstances/A/Templates/T/Path with text "x". The existing text of a setting
		/// is overwritten.
		/// </summary>
		public void SetTemplateSetting(string sInstance, string sTemplate, string sSetting, string sValue)
		{
			XmlNode oSection = null;
			XmlNode oxmlTemplate = null;
			CreateTemplate(sInstance, sTemplate);
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/Templates/" + sTemplate);
			}
			catch { }
			if (oSection == null)
				return;
			oxmlTemplate = oSection.selectSingleNode(sSetting);
			if (oxmlTemplate == null)
			{
				oxmlTemplate = oXml.createElement(sSetting);
				oSection.appendChild(oxmlTemplate);
			}
			oxmlTemplate.text = sValue;
			oXml.saveFormated(msSettingFileName);
		}
		public Collection get_colAddInModules(string sAppInstance)
		{
			return colAddInModules(sAppInstance);
		}
		/// <summary>
		/// Lists the element names under the instance's AddInModules section, in the same way as
		/// colTemplates.
		/// </summary>
		public Collection colAddInModules(string sAppInstance)
		{
			XmlNode oSection = null;
			var oRetVal = new Collection();
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sAppInstance + "/AddInModules");
			}
			catch { }
			if (oSection == null)
				return oRetVal;
			foreach (XmlNode oSetting in oSection.childNodes())
				oRetVal.Add(oSetting.nodeName, "");
			return oRetVal;
		}
		public string get_sGetAddInModuleSetting(string sInstance, string sAddInModule, string sSetting)
		{
			return sGetAddInModuleSetting(sInstance, sAddInModule, sSetting);
		}
		public string sGetAddInModuleSetting(string sInstance, string sAddInModule, string sSetting)
		{
			XmlNode oSection = null;
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules/" + sAddInModule);
			}
			catch { }
			if (oSection == null)
				return "";
			var oxmlAddInModule = oSection.selectSingleNode(sSetting);
			if (oxmlAddInModule != null)
				return oxmlAddInModule.text;
			else
				return "";
		}
		/// <summary>
		/// Mirrors CreateTemplate but builds an AddInModules section. Existing elements are left
		/// untouched.
		/// </summary>
		public void CreateAddInModule(string sInstance, string sName)
		{
			XmlNode oSection = null;
			XmlNode oInnerSection = null;
			CreateInstance(sInstance);
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance);
			}
			catch { }
			if ((oSection) == null)
				return;
			try
			{
				oInnerSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules");
			}
			catch { }
			if ((oInnerSection) == null)
			{
				oInnerSection = oXml.createElement("AddInModules");
				oSection.appendChild(oInnerSection);
				oXml.saveFormated(msSettingFileName);
			}
			oSection = oInnerSection;
			XmlNode oxmlAddInModule = null;
			try
			{
				oxmlAddInModule = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules/" + sName);
			}
			catch { }
			if (oxmlAddInModule == null)
			{
				oxmlAddInModule = oXml.createElement(sName);
				oSection.appendChild(oxmlAddInModule);
				oXml.saveFormated(msSettingFileName);
			}
		}
		/// <summary>
		/// Returns without saving as soon as the instance, the AddInModules section or the module
		/// itself is missing. This differs from DeleteInstance, which still saves after a failed
		/// removal.
		/// </summary>
		public void RemoveAddInModule(string sInstance, string sName)
		{
			XmlNode oSection = null;
			XmlNode oInnerSection = null;
			XmlNode oxmlAddInModule = null;
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance);
			}
			catch { }
			if ((oSection) == null)
				return;
			try
			{
				oInnerSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules");
			}
			catch { }
			if ((oInnerSection) == null)
				return;
			oSection = oInnerSection;
			try
			{
				oxmlAddInModule = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules/" + sName);
			}
			catch { }
			if ((oxmlAddInModule) == null)
				return;
			try
			{
				oSection.removeChild(oxmlAddInModule);
			}
			catch { }
			oXml.saveFormated(msSettingFileName);
		}
		/// <summary>
		/// Ensures the module path exists through CreateAddInModule, then creates or overwrites the
		/// setting element and saves.
		/// </summary>
		public void SetAddInModuleSetting(string sInstance, string sAddInModule, string sSetting, string sValue)
		{
			XmlNode oSection = null;
			XmlNode oxmlAddInModule = null;
			CreateAddInModule(sInstance, sAddInModule);
			try
			{
				oSection = oXml.selectSingleNode("AdminInfo/AppInstances/" + sInstance + "/AddInModules/" + sAddInModule);
			}
			catch { }
			if (oSection == null)
				return;
			oxmlAddInModule = oSection.selectSingleNode(sSetting);
			if (oxmlAddInModule == null)
			{
				oxmlAddInModule = oXml.createElement(sSetting);
				oSection.appendChild(oxmlAddInModule);
			}
			oxmlAddInModule.text = sValue;
			oXml.saveFormated(msSettingFileName);
		}
		/// <summary>
		/// Only builds the file path and prepares the folder. The XML itself is not read until oXml
		/// is first used.
		/// </summary>
		public Settings(AdminInfo oAdminInfo) : base()
		{
			moAdminInfo = oAdminInfo;
			msSettingFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\dorrador\\wfAdminSettings.xml";
			dorrador.Sys.FileObjects.FileSystem.CreateFolder(dorrador.Sys.FileObjects.FileSystem.GetDirectoryName(msSettingFileName));
			try
			{
				// Clears the read-only flag so later saves can write to the file. Any exception
				// here, for example when the file does not exist yet, is ignored.
				dorrador.Sys.FileObjects.FileSystem.GetFile(msSettingFileName).bReadOnly = false;
			}
			catch { }
		}
	}
}

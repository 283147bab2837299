/*
 * Reads plugin entries from a policy XML string and, for each one that enables a request-begin or
 * request-end hook, builds an assembly display name (its manifest) from the dll name, version and
 * public key token. A later call to PopulateRequestEventMethods, given the loaded assemblies,
 * finds the assembly whose full name equals that manifest and looks up public static BeginRequest
 * and EndRequest methods on the named class. The RequestBegin and RequestEnd flags are shared
 * between both steps: parsing sets them, and resolution clears any flag whose method is missing.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace LanmeRia
{
	public class CustomPlugin
	{
		public string DllName { get; set; }
		public string ClassName { get; set; }
		public string Manifest { get; set; }

		public bool RequestBegin { get; set; }
		public bool RequestEnd { get; set; }
		public MethodInfo RequestBeginMethod { get; set; }
		public MethodInfo RequestEndMethod { get; set; }

		public static List<CustomPlugin> GetCustomPluginsFromPolicyXml(string policyXml)
		{
			List<CustomPlugin> customPlugins = new List<CustomPlugin>();

			using (XmlReader reader = DalteNo.Utilities.XmlUtils.CreateSafeXmlReader(policyXml))
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(reader);
				// Only the first customPlugins element anywhere in the document is used, and only
				// its direct plugin children are read.
				XmlNode cpNode = xmlDoc.SelectSingleNode("//customPlugins");
				if (cpNode != null)
				{
					XmlNodeList plugins = cpNode.SelectNodes("plugin");
					if (plugins != null)
					{
						foreach (XmlNode pnode in plugins)
						{
							CustomPlugin cp = new CustomPlugin();
							cp.DllName = pnode.Attributes["dll"]?.Value;
							cp.ClassName = pnode.Attributes["class"]?.Value;
							string dllVersion = pnode.Attributes["dllVersion"]?.Value;
							string dllStrongNameKey = pnode.Attributes["dllStrongNameKey"]?.Value;
							var rbAttrib = pnode.Attributes["requestBegin"];
							if (rbAttrib != null)
							{
								bool rb = false;
								// A value that does not parse leaves the flag false, so only a
								// boolean string such as "true" turns the hook on.
								bool.TryParse(rbAttrib.Value, out rb);
								if (rb)
								{
									cp.RequestBegin = true;
								}
							}
							var reAttrib = pnode.Attributes["requestEnd"];
							if (reAttrib != null)
							{
								bool re = false;
								bool.TryParse(reAttrib.Value, out re);
								if (re)
								{
									cp.RequestEnd = true;
								}
							}
							// Entries with no dll, or with neither hook enabled, are dropped
							// without logging. A missing dllVersion or dllStrongNameKey still
							// yields a manifest, with an empty value such as "Version=, ".
							if (!string.IsNullOrEmpty(cp.DllName))
							{
								if (cp.RequestBegin || cp.RequestEnd)
								{
									//Construct the manifest: "CalculatorLibrary, Version=1.3.23.0, Culture=neutral, PublicKeyToken=eba5c442f3e6b966"
									cp.Manifest = $"{cp.DllName}, Version={dllVersion}, Culture=neutral, PublicKeyToken={dllStrongNameKey}";
									customPlugins.Add(cp);
								}
							}
						}
					}
				}
			}


			return customPlugins;
		}

		public void PopulateRequestEventMethods(Assembly[] assemblies)
		{
			Assembly a = null;
			foreach (var assm in assemblies)
			{
				// The match must be an exact full-name string match; if several assemblies match,
				// the last one wins.
				if (assm.FullName == Manifest)
				{
					a = assm;
				}
			}

			if (a != null)
			{
				Type t = a.GetType(ClassName);
				if (t != null)
				{
					if (this.RequestBegin)
					{
						this.RequestBeginMethod = t.GetMethod("BeginRequest", BindingFlags.Public | BindingFlags.Static);
					}

					if (this.RequestEnd)
					{
						this.RequestEndMethod = t.GetMethod("EndRequest", BindingFlags.Public | BindingFlags.Static);
					}

					// Clearing the flags lets callers check RequestBegin or RequestEnd alone
					// before invoking the method.
					if (this.RequestBeginMethod == null)
					{
						this.RequestBegin = false;
					}
					if (this.RequestEndMethod == null)
					{
						this.RequestEnd = false;
					}
					if (!this.RequestBegin && !RequestEnd)
					{
						Logging.LogError("Unable to find BeginRequest or EndRequest methods on type:{0} for plugin:{1}", ClassName, Manifest);
						return;
					}
				}
				else
				{
					Logging.LogError("Unable to find type:{0} for plugin:{1}", ClassName, Manifest);
					return;
				}
			}
			else
			{
				// The simple names, each followed by a comma, are collected only for the error
				// log.
				string allAssemblies = string.Empty;
				foreach( var assm in assemblies)
				{
					allAssemblies += assm.GetName().Name + ",";
					
				}
				Logging.LogError("Assembly not found for CustomPlugin:{0}. Assemblies:{1}", Manifest, allAssemblies);
				return;
			}

		}
	}
}

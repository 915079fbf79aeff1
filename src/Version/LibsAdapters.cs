/*
 * Builds, from an XML node, a rule that excludes or replaces libraries whose names match a
 * pattern. Every constructed rule adds itself to the static AllLibsAdapters list, and getMatch
 * returns the first registered rule whose pattern matches the whole library name, so registration
 * order decides between overlapping patterns.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text.RegularExpressions;

namespace Launcher_vellelix.Version
{
	public class LibsAdapters
	{
		public enum ELibsAdaptersType
		{
			Replace,
			Exclude
		}

		public ELibsAdaptersType Adapter_type;
		public string Url { get; set; }
		public string Path { get; set; }
		private string libname_regex;

		public LibsAdapters(XmlNode node)
		{
			Load(node);
		}

		private void Load(XmlNode node)
		{
			// A node name other than excludelib or replacelib leaves Adapter_type at its default,
			// Replace.
			switch (node.Name)
			{
				case "excludelib":
					Adapter_type = ELibsAdaptersType.Exclude;
					break;
				case "replacelib":
					Adapter_type = ELibsAdaptersType.Replace;
					break;
			}
			// The name attribute is required; without it this line throws.
			libname_regex = node.Attributes["name"].Value;
			if (node.Attributes["url"] != null)
				Url = node.Attributes["url"].Value;
			if (node.Attributes["path"] != null)
				Path = node.Attributes["path"].Value;
			AllLibsAdapters.Add(this);
		}

		public bool Match(string libname)
		{
			if (string.IsNullOrEmpty(libname_regex) || string.IsNullOrEmpty(libname))
				return false;
			// Anchoring makes the pattern cover the whole name, so org\.lwjgl:.* does not match a
			// name that merely contains such text.
			Regex regex = new Regex("^" + libname_regex + "$");
			return regex.Match(libname).Success;
		}

		public static List<LibsAdapters> AllLibsAdapters = new List<LibsAdapters>();
		public static LibsAdapters getMatch(string libname)
		{
			foreach (LibsAdapters adapters in AllLibsAdapters)
				if (adapters.Match(libname))
					return adapters;
			return null;
		}
	}
}

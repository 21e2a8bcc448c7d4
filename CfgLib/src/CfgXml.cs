using System;
using System.Xml;

namespace CfgLib
{
	/// <summary>
	/// Reads one attribute of a document element, or gives the default when the element or the
	/// attribute is missing. A value that does not parse throws.
	/// </summary>
	internal static class CfgXml
	{
		public static XmlElement Child(XmlElement el, string name)
		{
			return el == null ? null : (XmlElement)el.SelectSingleNode(name);
		}

		public static string Str(XmlElement el, string name, string def)
		{
			if (el == null || !el.HasAttribute(name))
				return def;
			return el.GetAttribute(name);
		}

		public static bool Bool(XmlElement el, string name, bool def)
		{
			string s = Str(el, name, null);
			return s == null ? def : bool.Parse(s);
		}

		public static short Short(XmlElement el, string name, short def)
		{
			string s = Str(el, name, null);
			return s == null ? def : short.Parse(s);
		}

		public static int Int(XmlElement el, string name, int def)
		{
			string s = Str(el, name, null);
			return s == null ? def : int.Parse(s);
		}

		public static T Enum<T>(XmlElement el, string name, T def)
		{
			string s = Str(el, name, null);
			return s == null ? def : (T)System.Enum.Parse(typeof(T), s);
		}
	}
}

/*
 * Generic helpers that turn a T, or a List<T>, into XML files or strings and back with
 * XmlSerializer. All writers share the same settings and namespace set, so output carries no XML
 * declaration and no xmlns prefixes. MakeString indents and ToPlainString does not. A new
 * serializer is built on each call.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Zaldalor.Utils
{
	/// <summary>
	/// Usage: [Serializable]
	/// public class Abel : XmlSerialize&lt;Abel&gt;
	///	{
	///     public string Filename { get; set; }
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class XmlSznUtils<T>
	{
		public static List<T> ReadFileList( string path )
		{
			// Reads a root element holding a list of T, the shape that WriteFileList produces.
			XmlSerializer sz = new XmlSerializer( typeof(List<T>));
			using ( StreamReader reader = new StreamReader(path) )
			{
				return sz.Deserialize( reader ) as List<T>;
			}
		}

		public static void WriteFileList( string path, List<T> list )
		{
			XmlSerializer sz = new XmlSerializer( typeof(List<T>));
			MakeFile(true, sz, path, list );
		}
		
		public static void WriteFile( string path, T o )
		{
			XmlSerializer sz = new XmlSerializer( typeof(T) );
			MakeFile(true, sz, path, o );
		}
		
		private static void MakeFile( bool indent, XmlSerializer sz, string path, Object o )
		{
			var set = GetXmlWriterSetting(indent);
			// XmlWriter.Create on a path creates or overwrites the file, and disposing the writer
			// flushes and closes it.
			using ( XmlWriter writer = XmlWriter.Create( path, set ) )
			{
				sz.Serialize( writer, o, GetNs() );
			}
		}
		
		private static string MakeString( bool indent, T o )
		{
			XmlSerializer xs = new XmlSerializer( typeof( T ) );
			var set = GetXmlWriterSetting(indent);
			using ( StringWriter stringWriter = new StringWriter() )
			{
				using ( XmlWriter xmlWriter = XmlWriter.Create( stringWriter, set ) )
				{
					xs.Serialize( xmlWriter, o, GetNs() );
					return stringWriter.ToString();
				}
			}
		}
		
		private static XmlSerializerNamespaces GetNs()
		{
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
			// default xsi and xsd declarations to the root element.
			ns.Add( string.Empty, string.Empty );
			return ns;
		}

		private static XmlWriterSettings GetXmlWriterSetting( bool indent )
		{
			// Flag: No xml declaration <?xml version='1.0'?> and either single or double quotes are used
			return new XmlWriterSettings{ Indent = indent,  OmitXmlDeclaration= true } ;
		}

		public static String MakeString( T o )
		{
			return MakeString( true, o );
		}
		
		public static String ToPlainString( T o )
		{
			return MakeString( false, o );
		}
		
		public static T MakeObject( String xmlString )
		{
			XmlSerializer xs = new XmlSerializer( typeof( T ) );
			using ( StringReader reader = new StringReader( xmlString ) )
			{
				// Deserialize throws InvalidOperationException when the XML does not match T.
				return (T)xs.Deserialize( reader );
			}
		}
		
		/// <summary>
		/// Requires public fields
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static T ReadFile( string path )
		{
			XmlSerializer xs = new XmlSerializer( typeof( T ) );
			using ( StreamReader reader = new StreamReader( path ) )
			{
				return (T)xs.Deserialize( reader );
			}
		}
	}
	
	/// <summary>
	/// Only inherits from XmlSznUtils&lt;T&gt;, so it exposes the same static methods.
	/// </summary>
	[Serializable]
	[Obsolete("Use XmlSznUtils")]
	public class XmlSerialize<T> : XmlSznUtils<T>{}
}

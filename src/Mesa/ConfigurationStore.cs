/*
 * Reads settings from XML documents and chains them, so a lookup falls back from one store to its
 * parent. RichConfigurationStore wraps any store. It turns a setting into a stream through a URL
 * factory, or into an object through a configurator type. The configurator is created by
 * reflection and then receives the rich store and a shared context, so it can read more settings
 * or use objects already in the context.
 */
using System;
using System.IO;
using System.Xml;
using Cytera.Mesa.Io;

namespace Cytera.Mesa.ConfigurationStore
{
	using Context = Cytera.Mesa.Context.Context;

	/// <summary>
	/// A setting is an attribute of the document's root element.
	/// </summary>
	public interface IConfigurationStore
	{
		string GetValue(string name);
	}

	public interface IConfigurator
	{
		object Configure(RichConfigurationStore store, Context ctx);
	}

	public class ImmutableXmlConfigurationStore : IConfigurationStore
	{
		private XmlDocument _Document = new XmlDocument();
		private IConfigurationStore _Parent;

		public ImmutableXmlConfigurationStore(FileInfo file, IConfigurationStore parent)
		{
			_Document.Load(file.FullName);
			_Parent = parent;
		}

		public ImmutableXmlConfigurationStore(Stream stream, IConfigurationStore parent)
		{
			_Document.Load(stream);
			_Parent = parent;
		}

		public string GetValue(string name)
		{
			// Only attributes of the root element are checked. A missing one is asked of the
			// parent, and null comes back when no store in the chain has it.
			XmlAttribute attribute = _Document.DocumentElement.Attributes[name];
			if (attribute != null)
			{
				return attribute.Value;
			}

			return _Parent == null ? null : _Parent.GetValue(name);
		}
	}

	/// <summary>
	/// The user's file over the shared document: a setting in the user's file wins.
	/// </summary>
	public class DefaultConfigurationStore : ImmutableXmlConfigurationStore
	{
		public DefaultConfigurationStore(Stream stream, string path, FileInfo userFile, IUrlStreamFactory urlStreamFactory)
			: base(userFile, ReadShared(stream))
		{
		}

		private static IConfigurationStore ReadShared(Stream stream)
		{
			// The shared document is fully loaded before the stream is closed, so later lookups
			// never read from the stream.
			using (stream)
			{
				return new ImmutableXmlConfigurationStore(stream, null);
			}
		}
	}

	public class RichConfigurationStore
	{
		private IConfigurationStore _Store;
		private IUrlStreamFactory _UrlStreamFactory;

		public RichConfigurationStore(IConfigurationStore store, IUrlStreamFactory urlStreamFactory)
		{
			_Store = store;
			_UrlStreamFactory = urlStreamFactory;
		}

		public string Name
		{
			get { return GetValue("Name"); }
		}

		public string GetValue(string name)
		{
			return _Store.GetValue(name);
		}

		public Stream OpenStream(string name)
		{
			return _UrlStreamFactory.OpenStream(GetValue(name));
		}

		public object LoadObject(Type configuratorType)
		{
			return LoadObject(configuratorType, null);
		}

		public object LoadObject(Context ctx)
		{
			// Type.GetType is told to throw, so an unknown Configurator name fails here instead of
			// passing null on to Activator.
			return LoadObject(Type.GetType(GetValue("Configurator"), true), ctx);
		}

		private object LoadObject(Type configuratorType, Context ctx)
		{
			IConfigurator configurator = (IConfigurator)Activator.CreateInstance(configuratorType);
			return configurator.Configure(this, ctx);
		}
	}
}

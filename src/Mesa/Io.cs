/*
 * Opens a stream for a URL by choosing a protocol factory from the text before "://" and passing
 * that factory the rest. The factories read local files or manifest resources of a loaded
 * assembly.
 */
using System.IO;
using System.Reflection;

namespace Cytera.Mesa.Io
{
	public interface IUrlStreamFactory
	{
		Stream OpenStream(string url);
	}

	public interface IProtocolStreamFactory
	{
		string Protocol { get; }
		Stream OpenStream(string path);
	}

	public class UrlStreamFactory : IUrlStreamFactory
	{
		private const string Separator = "://";

		private IProtocolStreamFactory[] _Factories;

		public UrlStreamFactory(IProtocolStreamFactory[] factories)
		{
			_Factories = factories;
		}

		public Stream OpenStream(string url)
		{
			int i = url.IndexOf(Separator);
			string protocol = i < 0 ? null : url.Substring(0, i);
			foreach (IProtocolStreamFactory factory in _Factories)
			{
				if (factory.Protocol == protocol)
				{
					return factory.OpenStream(url.Substring(i + Separator.Length));
				}
			}

			throw new IOException("No stream factory for " + url);
		}
	}

	public class FileStreamFactory : IProtocolStreamFactory
	{
		public string Protocol
		{
			get { return "file"; }
		}

		public Stream OpenStream(string path)
		{
			return new FileStream(path, FileMode.Open, FileAccess.Read);
		}
	}

	public class ResourceStreamFactory : IProtocolStreamFactory
	{
		public string Protocol
		{
			get { return "resource"; }
		}

		/// <summary>
		/// The path is AssemblyName/ResourceName.
		/// </summary>
		public Stream OpenStream(string path)
		{
			// For "ApplicationHost/None.ico", the assembly ApplicationHost is loaded and its
			// resource None.ico is asked for. A null result becomes a FileNotFoundException.
			int i = path.IndexOf('/');
			Stream stream = Assembly.Load(path.Substring(0, i)).GetManifestResourceStream(path.Substring(i + 1));
			if (stream == null)
			{
				throw new FileNotFoundException("Resource " + path + " not found");
			}

			return stream;
		}
	}
}

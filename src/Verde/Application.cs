/*
 * Holds the window, a descriptor of names and per-user paths, and the application object that
 * titles the window from configuration. The application finds the window and the descriptor by
 * name in the shared context. Both must be stored there before Init runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Cytera.Mesa.ConfigurationStore;
using Cytera.Mesa.Context;

namespace Cytera.Verde.Application
{
	public class ApplicationAbortException : Exception
	{
		public ApplicationAbortException(string message) : base(message)
		{
		}
	}

	public class ApplicationWindow : Form
	{
		private MethodInvoker _Startup;

		public ApplicationWindow(MethodInvoker startup)
		{
			_Startup = startup;
		}

		protected override void OnLoad(EventArgs e)
		{
			// Startup runs before base.OnLoad, so handlers of the Load event see whatever it set
			// up.
			_Startup();
			base.OnLoad(e);
		}
	}

	public class ApplicationDescriptor
	{
		private string _Name;
		private string _DirectoryName;

		public ApplicationDescriptor(string name, string directoryName)
		{
			_Name = name;
			_DirectoryName = directoryName;
		}

		public string Name
		{
			get { return _Name; }
		}

		public string DirectoryName
		{
			get { return _DirectoryName; }
		}

		public string UserApplicationXmlFilePath
		{
			get { return Path.Combine(UserDirectory, "Application.xml"); }
		}

		public string LogFileNamePattern
		{
			get { return _Name + "_*.log"; }
		}

		public string DatedLogFilePath
		{
			// The stamp's digits run from year down to second, so ordinal name order is time
			// order, which is what Logger.Init relies on when it deletes old logs. The name also
			// matches LogFileNamePattern. Two starts within one second get the same path.
			get { return Path.Combine(Path.Combine(UserDirectory, "Logs"), _Name + DateTime.Now.ToString("_yyyyMMdd_HHmmss") + ".log"); }
		}

		private string UserDirectory
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _DirectoryName); }
		}
	}

	public class Application
	{
		private static Application _Instance;

		private RichConfigurationStore _Store;
		private Context _Context;

		public Application(RichConfigurationStore store, Context ctx)
		{
			_Store = store;
			_Context = ctx;
		}

		public static Application Instance
		{
			get { return _Instance; }
			set { _Instance = value; }
		}

		private ApplicationDescriptor Descriptor
		{
			get { return (ApplicationDescriptor)_Context["ApplicationDescriptor"]; }
		}

		public void Init()
		{
			Form window = (Form)_Context["ApplicationWindow"];
			// A Title from any store in the chain wins over the descriptor's Name. The Icon
			// setting is a URL given to the store's stream factory.
			window.Text = _Store.GetValue("Title") ?? Descriptor.Name;
			if (_Store.GetValue("Icon") != null)
			{
				using (Stream stream = _Store.OpenStream("Icon"))
				{
					window.Icon = new Icon(stream);
				}
			}
		}

		public void Uninit()
		{
			Console.WriteLine("Application {0} shutting down at {1}", Descriptor.Name, DateTime.Now);
		}
	}
}

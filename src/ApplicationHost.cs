/*
 * Hosts an application in a Windows Forms window. Once the window calls back into Init, it reads
 * the descriptor and config file paths from the command line, sets process-wide networking
 * defaults, and loads the descriptor. It then takes a per-user named mutex so only one copy runs,
 * starts logging, loads the configuration store and builds and initializes the application
 * instance. The order matters: the mutex name and log settings come from the descriptor, and the
 * file messages collected earlier are only printed once logging has started. Teardown goes through
 * UninitializeApplication, which runs at most once whether Start or the fatal-error path reaches
 * it first.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Cytera.Mesa.ConfigurationStore;
using Cytera.Mesa.Context;
using Cytera.Mesa.Io;
using Cytera.Mesa.Util;
using Cytera.Verde.Application;
using Cytera.Verde.ConfigurationStore;

namespace Cytera.ApplicationHost.Application
{
	public class ApplicationHost
	{
		private const int MaxLogs = 20;
		private const string ApplicationParam = "-application";
		private const string ConfigParam = "-config";

		/// <summary>
		/// Seed content for a per-user configuration file that does not exist yet: an empty
		/// Application root element.
		/// </summary>
		private const string DefaultAppXml = "<?xml version=\"1.0\" ?>\r\n<Application/>";

		private ApplicationWindow _ApplicationWindow;
		private Mutex _Mutex;
		private IUrlStreamFactory _UrlStreamFactory;
		private RichConfigurationStore _ApplicationDescriptorConfigurationStore;
		private string _ApplicationName;
		private ApplicationDescriptor _ApplicationDescriptor;
		private RichConfigurationStore _ApplicationConfigurationStore;
		private string[] _Args;
		private string _AppDescriptorXmlPath;
		private string _AppConfigXmlPath;
		private ArrayList _ConfigHistoryMessages;
		/// <summary>
		/// Set once teardown has run, so a second call to UninitializeApplication does not call
		/// Uninit or release the mutex again.
		/// </summary>
		private bool _ApplicationUninitialized;

		internal delegate void RunDelegate();

		[STAThread]
		public static void Main(string[] args)
		{
			Thread.CurrentThread.Name = "Main";

			// This must run before any window is created, so it comes ahead of constructing the
			// host.
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			System.Windows.Forms.Application.EnableVisualStyles();

			// Swapped for an empty array so ResolveConfigFiles can read _Args.Length without a
			// null check.
			if (args == null)
			{
				args = new string[0];
			}

			ApplicationHost host = new ApplicationHost(args);
			host.Start();
		}

		private ApplicationHost(string[] args)
		{
			_Args = args;
			_ConfigHistoryMessages = new ArrayList();
			_ApplicationUninitialized = false;
		}

		public void Start()
		{
			// The window gets Init as a callback, so startup work runs from the window and not
			// directly from this method.
			_ApplicationWindow = new ApplicationWindow(Init);
			System.Windows.Forms.Application.Run(_ApplicationWindow);

			UninitializeApplication();
		}

		private void Init()
		{
			try
			{
				ResolveConfigFiles();
				InitWebRequest();
				InitServicePointManager();
				InitUrlStreamFactory();
				LoadApplicationDescriptorConfigurationStore();
				LoadApplicationDescriptor();
				AcquireMutex();
				InitLog();
				LoadApplicationConfigurationStore();
				InitApplicationInstance();
			}
			catch (ApplicationAbortException aae)
			{
				// Expected stops, such as a missing file or another running copy, only print a
				// message and end the message loop, with no dialog.
				Console.WriteLine("Application execution aborted: {0}", aae.Message);
				System.Windows.Forms.Application.Exit();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				// Any other failure shows a dialog, tears down whatever was set up, and ends the
				// process with exit code 1.
				MessageBox.Show(ex.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				UninitializeApplication();
				Environment.Exit(1);
			}
		}

		private void UninitializeApplication()
		{
			if (_ApplicationUninitialized)
			{
				return;
			}

			// Instance is still null if Init failed before InitApplicationInstance, so there is
			// nothing to uninitialize.
			if (Cytera.Verde.Application.Application.Instance != null)
				Cytera.Verde.Application.Application.Instance.Uninit();


			_ApplicationUninitialized = true;
			ReleaseMutex();
		}

		/// <summary>
		/// One copy per user and application folder: the name joins the user name with the
		/// descriptor's DirectoryName. mutexCreated is true only when this process made the
		/// mutex; finding an existing one aborts the start.
		/// </summary>
		private void InitMutex()
		{
			string name = Environment.UserName + "." + _ApplicationDescriptor.DirectoryName;
			bool notExist = false;
			bool mutexCreated = false;

			try
			{
				// Failure to open it indicates that we must create it.
				_Mutex = Mutex.OpenExisting(name);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				notExist = true;
			}

			if (notExist)
			{
				// If OpenExisting succeeded, this line is skipped and mutexCreated stays false. If
				// another process creates the mutex between the two calls, mutexCreated is also
				// false, so both cases abort below.
				_Mutex = new Mutex(false, name, out mutexCreated);
			}

			// Fail if the mutex isn't created
			if (!mutexCreated)
			{
				// Cleared so ReleaseMutex skips a handle this process opened but never waited on.
				_Mutex = null;

				throw new ApplicationAbortException("Application " + _ApplicationDescriptor.Name + " is already running.");
			}
		}

		private void AcquireMutex()
		{
			InitMutex();
			// The mutex is created unowned, so this wait takes the one level of ownership that
			// ReleaseMutex gives back.
			_Mutex.WaitOne();
		}

		private void ReleaseMutex()
		{
			if (_Mutex == null)
				return;

			// ReleaseMutex throws when the calling thread does not own the mutex. The exception is
			// only logged, and the handle is still closed.
			try
			{
				_Mutex.ReleaseMutex();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
			_Mutex.Close();
		}

		private void ResolveConfigFiles()
		{
			// Example: for args "-config my.xml", the loop sets _AppConfigXmlPath to "my.xml" and
			// skips index 1. A repeated flag keeps its last value, and unknown args are ignored.
			for (int i = 0; i < _Args.Length; i++)
			{
				string arg = _Args[i];
				if ((arg.Equals(ApplicationParam) || arg.Equals(ConfigParam)) && i + 1 == _Args.Length)
				{
					throw new ApplicationAbortException(arg + " needs a file path");
				}

				if (arg.Equals(ApplicationParam))
				{
					_AppDescriptorXmlPath = _Args[++i];
				}
				else if (arg.Equals(ConfigParam))
				{
					_AppConfigXmlPath = _Args[++i];
				}
			}

			// Defaults resolve against the current working directory, with a separator appended so
			// the file name joins cleanly.
			string dir = Environment.CurrentDirectory;
			if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				dir += Path.DirectorySeparatorChar;
			}

			if (_AppDescriptorXmlPath == null)
			{
				_AppDescriptorXmlPath = dir + "ApplicationDescriptor.xml";
			}

			if (_AppConfigXmlPath == null)
			{
				_AppConfigXmlPath = dir + "Application.xml";
			}

			if (!File.Exists(_AppDescriptorXmlPath))
			{
				throw new ApplicationAbortException(string.Format("{0} not found",_AppDescriptorXmlPath));
			}

			// The path becomes absolute only after the existence check, and the full path is kept
			// for InitLog to print.
			_AppDescriptorXmlPath = new FileInfo(_AppDescriptorXmlPath).FullName;
			_ConfigHistoryMessages.Add(string.Format("Application Descriptor File: {0}", _AppDescriptorXmlPath));

			if (!File.Exists(_AppConfigXmlPath))
			{
				throw new ApplicationAbortException(string.Format("{0} not found", _AppConfigXmlPath));
			}

			_AppConfigXmlPath = new FileInfo(_AppConfigXmlPath).FullName;
			_ConfigHistoryMessages.Add(string.Format("Application Configuration File: {0}", _AppConfigXmlPath));
		}

		private void InitWebRequest()
		{
			// A null default proxy makes web requests connect directly.
			WebRequest.DefaultWebProxy = null;
		}

		private void InitServicePointManager()
		{
			// Raises the per-host concurrent connection limit and drops the Expect: 100-continue
			// handshake for POST requests.
			ServicePointManager.DefaultConnectionLimit = 100;
			ServicePointManager.Expect100Continue = false;
		}

		private void InitUrlStreamFactory()
		{
			IProtocolStreamFactory[] factories = new IProtocolStreamFactory[]
			{
				new ResourceStreamFactory(),
				new FileStreamFactory()
			};

			_UrlStreamFactory = new UrlStreamFactory(factories);
		}

		private void LoadApplicationDescriptorConfigurationStore()
		{
			FileInfo file = new FileInfo(_AppDescriptorXmlPath);

			ImmutableXmlConfigurationStore xcs = new ImmutableXmlConfigurationStore(file, null);
			_ApplicationDescriptorConfigurationStore = new RichConfigurationStore(xcs, _UrlStreamFactory);

			_ApplicationName = _ApplicationDescriptorConfigurationStore.Name;
		}

		private void LoadApplicationDescriptor()
		{
			_ApplicationDescriptor = (ApplicationDescriptor)_ApplicationDescriptorConfigurationStore.LoadObject(typeof(ApplicationDescriptorConfigurator));
		}

		private void InitLog()
		{
			Logger.Init(_ApplicationDescriptor.DatedLogFilePath, MaxLogs, _ApplicationDescriptor.LogFileNamePattern);
			Console.WriteLine("Application {0} ({1} {2}) starting up at {3}", _ApplicationDescriptor.Name, GetType().Name, TypeUtils.GetTypeVersion(GetType()), DateTime.Now);
			Console.WriteLine();
			foreach (string msg in _ConfigHistoryMessages)
			{
				Console.WriteLine(msg);
			}
			Console.WriteLine();
		}

		private void LoadApplicationConfigurationStore()
		{
			Stream istr = new FileStream(_AppConfigXmlPath, FileMode.Open, FileAccess.Read);

			string userAppPath = _ApplicationDescriptor.UserApplicationXmlFilePath;
			FileInfo ouFile = new FileInfo(userAppPath);
			// The user file may live in a folder that does not exist yet, so the folder is created
			// before the file.
			if (!ouFile.Directory.Exists) ouFile.Directory.Create();

			//create the user configuration file if it doesn't exist already
			if (!ouFile.Exists)
			{
				StreamWriter writer = ouFile.CreateText();
				writer.Write(DefaultAppXml);
				writer.Flush();
				writer.Close();
			}

			// The store is built from the shared configuration file stream together with the
			// per-user file.
			IConfigurationStore cs = new DefaultConfigurationStore(istr, _AppConfigXmlPath, ouFile, _UrlStreamFactory);
			_ApplicationConfigurationStore = new RichConfigurationStore(cs, _UrlStreamFactory);
		}

		private void InitApplicationInstance()
		{
			Context ctx = new Context();
			// The object loaded from configuration can read the descriptor, window and arguments
			// from this context under these keys.
			ctx["ApplicationDescriptor"] = _ApplicationDescriptor;
			ctx["ApplicationWindow"] = _ApplicationWindow;
			ctx["CommandLineArgs"] = _Args;

			Cytera.Verde.Application.Application iApp = (Cytera.Verde.Application.Application)_ApplicationConfigurationStore.LoadObject(ctx);
			// Instance is set before Init, so if Init throws, UninitializeApplication can still
			// call Uninit on it.
			Cytera.Verde.Application.Application.Instance = iApp;
			iApp.Init();
		}
	}
}

/*
 * Runs the application host in this process on an STA thread, or once as a child process, against
 * a temporary working folder and a unique user folder. It then checks the window title, the icon,
 * the user file and the logs. An Idle handler closes the first open form, which lets the host's
 * Main return. Console output is captured so abort messages can be asserted.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Cytera.Mesa.Io;
using Xunit;

namespace Cytera.ApplicationHost.Tests
{
	public class ApplicationHostTests : IDisposable
	{
		/// <summary>
		/// A new directory name per test instance keeps user folders, logs and the single-instance
		/// mutex name apart between tests.
		/// </summary>
		private string _DirectoryName = "ApplicationHostTest" + Guid.NewGuid().ToString("N");
		private string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private string _UserFolder;
		private string _Title;
		private Icon _Icon;

		public ApplicationHostTests()
		{
			_UserFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _DirectoryName);
			Directory.CreateDirectory(_Folder);
			File.WriteAllText(Path.Combine(_Folder, "ApplicationDescriptor.xml"), "<ApplicationDescriptor Name=\"Tested\" DirectoryName=\"" + _DirectoryName + "\"/>");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.xml"), Path.Combine(_Folder, "Application.xml"));
			// Runs without flags rely on the host reading both files from the working folder, as
			// the log assertions show.
			Environment.CurrentDirectory = _Folder;
			// The static instance survives between tests in this process, so each test starts from
			// null.
			Cytera.Verde.Application.Application.Instance = null;
		}

		public void Dispose()
		{
			Directory.Delete(_Folder, true);
			if (Directory.Exists(_UserFolder))
			{
				Directory.Delete(_UserFolder, true);
			}
		}

		/// <summary>
		/// The host run in a child process: reports and dismisses the Fatal Error box.
		/// </summary>
		private static void Main(string[] args)
		{
			// This runs in the child process started by
			// BrokenConfigurationShowsFatalErrorAndExitsOne. The form title goes to standard error
			// so the parent can read it.
			System.Windows.Forms.Application.Idle += Close;
			Cytera.ApplicationHost.Application.ApplicationHost.Main(args);
		}

		private static void Close(object sender, EventArgs e)
		{
			foreach (Form form in System.Windows.Forms.Application.OpenForms)
			{
				Console.Error.WriteLine(form.Text);
				form.Close();
				return;
			}
		}

		private string Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			// Records the first open form's title and icon, then closes it so the message loop can
			// end.
			EventHandler seen = delegate
			{
				foreach (Form form in System.Windows.Forms.Application.OpenForms)
				{
					_Title = form.Text;
					_Icon = form.Icon;
					form.Close();
					return;
				}
			};
			Thread thread = new Thread(delegate()
			{
				System.Windows.Forms.Application.Idle += seen;
				Cytera.ApplicationHost.Application.ApplicationHost.Main(args);
				System.Windows.Forms.Application.Idle -= seen;
				// An aborted start leaves its unshown window open in this process; the next start must not see it.
				while (System.Windows.Forms.Application.OpenForms.Count > 0)
				{
					System.Windows.Forms.Application.OpenForms[0].Dispose();
				}
			});
			// Windows Forms needs a single-threaded apartment. Join makes the run finish before
			// Console output is restored.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			Console.SetOut(console);
			return output.ToString();
		}

		private string ReadLog()
		{
			string[] logs = Directory.GetFiles(Path.Combine(_UserFolder, "Logs"), "Tested_*.log");
			Assert.Single(logs);
			// FileShare.ReadWrite lets the read open a file that a writer may still hold open.
			using (StreamReader reader = new StreamReader(new FileStream(logs[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				return reader.ReadToEnd();
			}
		}

		[Fact]
		public void StartFromWorkingFolderOpensWindowAndLogs()
		{
			Run();

			Assert.Equal("Application Host", _Title);
			Assert.Equal(16, _Icon.Width);
			Assert.Equal("<?xml version=\"1.0\" ?>\r\n<Application/>", File.ReadAllText(Path.Combine(_UserFolder, "Application.xml")));
			string log = ReadLog();
			Assert.Contains("Application Tested (ApplicationHost ", log);
			Assert.Contains("Application Descriptor File: " + Path.Combine(_Folder, "ApplicationDescriptor.xml"), log);
			Assert.Contains("Application Configuration File: " + Path.Combine(_Folder, "Application.xml"), log);
			Assert.Contains("Application Tested shutting down at ", log);
			// A second start in this process, a second later so that its log is a new file.
			Thread.Sleep(1000);
			Assert.DoesNotContain("already running", Run());
		}

		[Fact]
		public void FlagsNameFilesElsewhere()
		{
			string descriptor = Path.Combine(_Folder, "ApplicationDescriptor.xml");
			string config = Path.Combine(_Folder, "Application.xml");
			// With an empty working folder, the flags are the only way to find both files.
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(_Folder, "empty")).FullName;

			Run("-application", descriptor, "-config", config);

			Assert.Equal("Application Host", _Title);
		}

		[Fact]
		public void UserTitleWins()
		{
			Directory.CreateDirectory(_UserFolder);
			File.WriteAllText(Path.Combine(_UserFolder, "Application.xml"), "<Application Title=\"Mine\"/>");

			Run();

			Assert.Equal("Mine", _Title);
		}

		[Fact]
		public void TitleFallsBackToName()
		{
			// This file sets no Title, so the window falls back to the descriptor's Name.
			File.WriteAllText(Path.Combine(_Folder, "Application.xml"), "<Application Configurator=\"Cytera.Verde.ConfigurationStore.ApplicationConfigurator\"/>");

			Run();

			Assert.Equal("Tested", _Title);
		}

		[Fact]
		public void UrlWithoutFactoryOrResourceFails()
		{
			UrlStreamFactory factory = new UrlStreamFactory(new IProtocolStreamFactory[] { new ResourceStreamFactory() });

			Assert.Contains("ftp://x", Assert.Throws<IOException>(delegate { factory.OpenStream("ftp://x"); }).Message);
			Assert.Throws<FileNotFoundException>(delegate { factory.OpenStream("resource://ApplicationHost/None.ico"); });
		}

		[Fact]
		public void StartKeepsTwentyNewestLogs()
		{
			string logs = Directory.CreateDirectory(Path.Combine(_UserFolder, "Logs")).FullName;
			for (int i = 0; i < 25; i++)
			{
				// Logger.Init sees these 25 files before it creates the new log. Since the asserts
				// expect 20 kept, the loop runs i from 0 to 25 - 20 = 5 and deletes the six oldest
				// names, leaving 19 old files plus the new log.
				File.WriteAllText(Path.Combine(logs, string.Format("Tested_20200101_0000{0:00}.log", i)), "");
			}
			// This file does not match Tested_*.log, so the trimming leaves it in place.
			File.WriteAllText(Path.Combine(logs, "other.txt"), "");

			Run();

			Assert.Equal(20, Directory.GetFiles(logs, "Tested_*.log").Length);
			Assert.False(File.Exists(Path.Combine(logs, "Tested_20200101_000005.log")));
			Assert.True(File.Exists(Path.Combine(logs, "Tested_20200101_000006.log")));
			Assert.True(File.Exists(Path.Combine(logs, "other.txt")));
		}

		[Fact]
		public void StartAbortsWithoutWindow()
		{
			string missing = Path.Combine(_Folder, "none.xml");
			Assert.Contains("Application execution aborted: " + missing + " not found", Run("-config", missing));
			Assert.Contains("Application execution aborted: -config needs a file path", Run("-config"));
			// Holding a mutex under this user and directory name makes the host abort as already
			// running.
			using (new Mutex(true, Environment.UserName + "." + _DirectoryName))
			{
				Assert.Contains("Application execution aborted: Application Tested is already running.", Run());
			}

			Assert.Null(_Title);
			Assert.False(Directory.Exists(Path.Combine(_UserFolder, "Logs")));
		}

		[Fact]
		public void BrokenConfigurationShowsFatalErrorAndExitsOne()
		{
			File.WriteAllText(Path.Combine(_Folder, "Application.xml"), "<Application Configurator=\"Unknown\"/>");
			// The test assembly is itself started under mono, so its Main above runs the host in a
			// fresh process.
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplicationHost.Tests.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			Process child = Process.Start(start);
			// Standard error is read to its end before WaitForExit, so a full pipe cannot stall
			// the child.
			string error = child.StandardError.ReadToEnd();
			child.WaitForExit();

			Assert.Equal(1, child.ExitCode);
			Assert.Contains("Fatal Error", error);
			// The unresolvable Configurator type name reaches the log.
			Assert.Contains("Unknown", ReadLog());
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;
using FENRILIA.Dev.Tools.ComReg;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComReg.Tests
{
	/// <summary>
	/// A temporary folder holding copies of the built fixtures, and the registry folder all tests
	/// share (Mono reads MONO_REGISTRY_PATH once per process). Disposing it removes the typelib
	/// keys a test left.
	/// </summary>
	public sealed class Sandbox : IDisposable
	{
		public static readonly string Registry = Path.Combine(Path.GetTempPath(), "comreg-tests-registry");
		public static readonly string TypelibKeys = Path.Combine(Registry, "ClassesRoot", "typelib");
		public static readonly string SampleKey = Path.Combine(TypelibKeys, "{5d2f8e11-7c3a-4b6e-9a41-2f0c1d9e8b77}");
		public static readonly string SampleWin32Key = Path.Combine(SampleKey, "2.5", "409", "win32", "values.xml");
		static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Comreg = Path.Combine(Output, "comreg.exe");

		static Sandbox()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
		}

		public readonly string Folder = Path.Combine(Path.GetTempPath(), "comreg-tests", Guid.NewGuid().ToString("N"));

		public Sandbox()
		{
			Directory.CreateDirectory(Folder);
			foreach (string file in Directory.GetFiles(Path.Combine(Output, "fixtures")))
				File.Copy(file, In(Path.GetFileName(file)));
		}

		public string In(string name)
		{
			return Path.Combine(Folder, name);
		}

		/// <summary>
		/// Runs a command line through ExecuteOperation with the context Main builds from it.
		/// </summary>
		public static bool Execute(string cmdLine)
		{
			return TypeLibraryService.ExecuteOperation(cmdLine, new TypeLibraryService.ApplicationExecutionContext(cmdLine));
		}

		/// <summary>
		/// Starts comreg.exe under Mono, as a user would; returns what it printed.
		/// </summary>
		public static string RunComreg(string arguments, string workingFolder)
		{
			return RunProcess("mono", "\"" + Comreg + "\" " + arguments, workingFolder);
		}

		public static string RunProcess(string program, string arguments, string workingFolder)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, arguments);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = workingFolder;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			using (Process process = Process.Start(start))
			{
				Task<string> output = process.StandardOutput.ReadToEndAsync();
				if (!process.WaitForExit(120000))
				{
					process.Kill();
					throw new TimeoutException(program + " " + arguments + " did not end");
				}
				return output.Result;
			}
		}

		/// <summary>
		/// Opens the main window on a thread of its own, with the context Main gives a window start,
		/// and hands it to the action. Opening a list file moves the current folder to the file's;
		/// it is put back afterwards.
		/// </summary>
		public static void OnWindow(Action<Window> action)
		{
			string current = Environment.CurrentDirectory;
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					using (mainForm form = new mainForm())
					{
						form.ExecContext = new TypeLibraryService.ApplicationExecutionContext(string.Empty);
						form.Show();
						Application.DoEvents();
						action(new Window(form));
						form.Close();
					}
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();
			Environment.CurrentDirectory = current;
			if (error != null)
				throw new Exception("window test failed", error);
		}

		public void Dispose()
		{
			if (Directory.Exists(TypelibKeys))
				Directory.Delete(TypelibKeys, true);
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Reaches the main window's controls and handlers, as a user's clicks would.
	/// </summary>
	public sealed class Window
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;
		readonly mainForm _Form;

		public Window(mainForm form)
		{
			_Form = form;
		}

		public mainForm Form { get { return _Form; } }

		public T Control<T>(string name)
		{
			return (T)typeof(mainForm).GetField(name, Members).GetValue(_Form);
		}

		public string Text(string name)
		{
			return Control<System.Windows.Forms.Control>(name).Text;
		}

		public void Open(string path)
		{
			Control<TextBox>("txtPathname").Text = path;
			typeof(mainForm).GetMethod("LoadInputFile", Members).Invoke(_Form, new object[] { path });
		}

		/// <summary>
		/// Clicks a link (cmdCreateTypeLib, cmdRegisterTypeLib, cmdUnregisterTypeLib) and returns
		/// the operation result it shows.
		/// </summary>
		public string Click(string link)
		{
			typeof(mainForm).GetMethod(link + "_LinkClicked", Members).Invoke(_Form, new object[] { null, null });
			return Text("lblOpResult");
		}
	}
}

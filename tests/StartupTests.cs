/*
 * Tests how comreg starts: usage output for help and conflicting switches, the -nocon switch, how
 * a command line fills the execution context, and the main window's state after it opens an
 * assembly and a list file.
 */
using System.IO;
using System.Windows.Forms;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;
using Xunit;

namespace ComReg.Tests
{
	public class StartupTests
	{
		/// <summary>
		/// Both help forms print the usage text, and so does a command with both -r and -u, even
		/// though sample.tlb does not exist in the temp folder.
		/// </summary>
		[Theory]
		[InlineData("-h")]
		[InlineData("/?")]
		[InlineData("-r -u -f=sample.tlb")]
		public void HelpAndConflictingSwitchesPrintTheUsage(string arguments)
		{
			string output = Sandbox.RunComreg(arguments, Path.GetTempPath());
			Assert.Contains("Syntax:\tcomreg.exe [$parameters]", output);
		}

		[Fact]
		public void NoConsoleDetachesTheTerminalBeforeTheUsageIsPrinted()
		{
			// script -qec runs the command on a pseudo-terminal and passes on what it printed.
			// With -nocon the terminal is detached before the usage is printed, so nothing comes
			// back.
			string inTerminal = Sandbox.RunProcess("script", "-qec \"mono '" + Sandbox.Comreg + "' -h\" /dev/null", Path.GetTempPath());
			string detached = Sandbox.RunProcess("script", "-qec \"mono '" + Sandbox.Comreg + "' -nocon -h\" /dev/null", Path.GetTempPath());
			Assert.Contains("Syntax:", inTerminal);
			Assert.Equal("", detached);
		}

		[Fact]
		public void CommandLineSwitchesReachTheContext()
		{
			TypeLibraryService.ApplicationExecutionContext context =
				new TypeLibraryService.ApplicationExecutionContext("-r -codebase -gac -tlb -log=3 -f=a.dll");
			Assert.True(context.CodebaseFlag);
			Assert.True(context.GacFlag);
			Assert.True(context.TlbExtraction);
			Assert.Equal(3, context.LogLevel);
			Assert.Equal(TypeLibraryService.OperationType.Register, context.Operation);
			Assert.True(context.IsCommandLineContext);
			// An empty command line is what a window start gets, as in Sandbox.OnWindow.
			Assert.True(new TypeLibraryService.ApplicationExecutionContext("").IsWinFormContext);
		}

		[Fact]
		public void WindowShowsTheRuntimeAndTheTypeOfAnOpenedFile()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				// A file holding only the header line is enough to be typed as a list file.
				File.WriteAllText(sandbox.In("jobs.listfile"), "<listfile>\n");
				Sandbox.OnWindow(window =>
				{
					Assert.NotNull(window.Form.Icon);
					Assert.StartsWith("Executing on .NET Runtime: [", window.Control<StatusStrip>("statusBar").Items[0].Text);

					window.Open(sandbox.In("ComGreeter.dll"));
					Assert.Equal(".NET Assembly", window.Text("lblFileType"));
					Assert.Equal("File opening succeeded!", window.Text("lblOpResult"));
					Assert.True(window.Control<LinkLabel>("cmdCreateTypeLib").Enabled);
					Assert.True(window.Control<LinkLabel>("cmdRegisterTypeLib").Enabled);
					Assert.True(window.Control<CheckBox>("chkWithTypelib").Enabled);

					window.Open(sandbox.In("jobs.listfile"));
					Assert.Equal("Batch Execution List File", window.Text("lblFileType"));
					Assert.Equal("File opening succeeded!", window.Text("lblOpResult"));
					Assert.Equal("execute", window.Text("cmdCreateTypeLib"));
					Assert.True(window.Control<LinkLabel>("cmdCreateTypeLib").Enabled);
					Assert.False(window.Control<LinkLabel>("cmdRegisterTypeLib").Enabled);
				});
			}
		}
	}
}

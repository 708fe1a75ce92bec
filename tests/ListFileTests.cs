/*
 * Tests batch list files: a header line starting with <listfile>, then one command line per line,
 * run by comreg.exe or from the window. It also reads the XML diagnostic log that a -log switch or
 * the header's loglevel attribute starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace ComReg.Tests
{
	public class ListFileTests
	{
		/// <summary>
		/// The list mixes a semicolon comment, a blank line and a line that fails because
		/// missing.tlb is of an unknown type; the jobs before and after that line must still take
		/// effect.
		/// </summary>
		const string Jobs =
			"; register the sample typelib, then extract the assembly's typelib\n" +
			"-r -f=sample.tlb\n" +
			"\n" +
			"-u -f=missing.tlb\n" +
			"-tlb -f=ComGreeter.dll\n";

		static void AssertJobsDone(Sandbox sandbox)
		{
			Assert.Contains(">" + sandbox.In("sample.tlb") + "</value>", File.ReadAllText(Sandbox.SampleWin32Key));
			Assert.True(File.Exists(sandbox.In("ComGreeter.tlb")));
		}

		/// <summary>
		/// Runs comreg and returns the XML log it left, in the folder XmlDiagnosticLogger's rule gives.
		/// </summary>
		static XmlDocument RunAndReadLog(string arguments, string workingFolder)
		{
			// XmlDiagnosticLogger is not public, so GenerateLogFilePath is reached through
			// reflection; called with an empty name, its result is taken as the log folder.
			Type logger = typeof(FENRILIA.Dev.Tools.BaseUtilitiesModule.TypeLibraryService).Assembly
				.GetType("FENRILIA.Dev.Tools.BaseUtilitiesModule.XmlDiagnosticLogger");
			string folder = (string)logger.GetMethod("GenerateLogFilePath", BindingFlags.Static | BindingFlags.NonPublic)
				.Invoke(null, new object[] { "" });
			// Starting the window a second early allows for coarse file times. The newest
			// *.log.xml written since then is this run's log, and Last throws if there is none,
			// which fails the test. The log is deleted after loading so logs do not pile up.
			DateTime start = DateTime.Now.AddSeconds(-1);
			Sandbox.RunComreg(arguments, workingFolder);
			FileInfo log = new DirectoryInfo(folder).GetFiles("*.log.xml")
				.Where(f => f.LastWriteTime >= start).OrderBy(f => f.LastWriteTime).Last();
			XmlDocument document = new XmlDocument();
			document.Load(log.FullName);
			log.Delete();
			return document;
		}

		[Fact]
		public void ListFileRunsEveryLinePastAFailingOne()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				File.WriteAllText(sandbox.In("jobs.listfile"), "<listfile>\n" + Jobs);
				// The list's relative paths resolve against the working folder, which is the
				// sandbox.
				Sandbox.RunComreg("-f=jobs.listfile", sandbox.Folder);
				AssertJobsDone(sandbox);
			}
		}

		[Fact]
		public void WindowExecutesAListFile()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				File.WriteAllText(sandbox.In("jobs.listfile"), "<listfile>\n" + Jobs);
				Sandbox.OnWindow(window =>
				{
					window.Open(sandbox.In("jobs.listfile"));
					Assert.Equal("Execution of the batch list file succeeded!", window.Click("cmdCreateTypeLib"));
				});
				AssertJobsDone(sandbox);
			}
		}

		[Fact]
		public void LogSwitchWritesTheRunsXmlLog()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				XmlDocument log = RunAndReadLog("-r -f=sample.tlb -log=3", sandbox.Folder);
				string entries = log.DocumentElement.InnerText;
				Assert.Contains("Registering a Typelib Container", entries);
				Assert.Contains("The Typelib information was successfully registered", entries);
			}
		}

		[Fact]
		public void ListFileLogLevelStartsTheLog()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				File.WriteAllText(sandbox.In("jobs.listfile"), "<listfile loglevel=3/>\n" + Jobs);
				XmlDocument log = RunAndReadLog("-f=jobs.listfile", sandbox.Folder);
				string entries = log.DocumentElement.InnerText;
				Assert.Contains("Pathname: [missing.tlb] is of an unknown type", entries);
				Assert.Contains("Extracting the Typelib Information from a .NET Assembly", entries);
			}
		}
	}
}

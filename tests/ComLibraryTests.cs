/*
 * Tests the native COM fixtures: server.dll and twolibs.dll carry typelib resources, and plain.dll
 * carries none. It covers how they are classified, extracting each typelib resource, registration
 * through the server itself, and the same steps from the window.
 */
using System.IO;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;
using Xunit;

namespace ComReg.Tests
{
	public class ComLibraryTests
	{
		[Fact]
		public void NativeFilesAreToldApartByTheirTypelibs()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.Equal(TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary, TypeLibraryService.GetPathnameType(sandbox.In("server.dll")));
				// twolibs.dll counts as a COM library as well, though registering it is expected
				// to fail further down.
				Assert.Equal(TypeLibraryService.InputFileTypes.iftUnmanagedCOMLibrary, TypeLibraryService.GetPathnameType(sandbox.In("twolibs.dll")));
				Assert.Equal(TypeLibraryService.InputFileTypes.iftUnmanagedExecutable, TypeLibraryService.GetPathnameType(sandbox.In("plain.dll")));
			}
		}

		[Fact]
		public void ExtractWritesEachTypelibResource()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				// The typelib resources in both fixtures are expected to match sample.tlb byte for
				// byte, so this is the reference for every extracted file.
				byte[] typelib = File.ReadAllBytes(sandbox.In("sample.tlb"));

				Assert.True(Sandbox.Execute("-tlb -f=" + sandbox.In("server.dll")));
				Assert.Equal(typelib, File.ReadAllBytes(sandbox.In("server.tlb")));

				Assert.True(Sandbox.Execute("-tlb -f=" + sandbox.In("twolibs.dll")));
				// With two typelib resources the output files are numbered from 1, and no
				// unnumbered file is written.
				Assert.Equal(typelib, File.ReadAllBytes(sandbox.In("twolibs.1.tlb")));
				Assert.Equal(typelib, File.ReadAllBytes(sandbox.In("twolibs.2.tlb")));
				Assert.False(File.Exists(sandbox.In("twolibs.tlb")));
			}
		}

		[Fact]
		public void RegisterThenUnregisterCallsTheServer()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				// The marker appears after registration and is gone after unregistration, so its
				// presence shows that the server's own registration code ran.
				string marker = sandbox.In("libserver.so.registered");

				Assert.True(Sandbox.Execute("-r -f=" + sandbox.In("server.dll")));
				Assert.True(File.Exists(marker));

				Assert.True(Sandbox.Execute("-u -f=" + sandbox.In("server.dll")));
				Assert.False(File.Exists(marker));
				Assert.False(Sandbox.Execute("-u -f=" + sandbox.In("server.dll")));
				Assert.False(Sandbox.Execute("-r -f=" + sandbox.In("twolibs.dll")));
			}
		}

		[Fact]
		public void AnExecutableWithoutATypelibIsReportedAsDone()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.True(Sandbox.Execute("-r -f=" + sandbox.In("plain.dll")));
			}
		}

		[Fact]
		public void WindowExtractsRegistersAndUnregistersALibrary()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Sandbox.OnWindow(window =>
				{
					window.Open(sandbox.In("server.dll"));
					Assert.Equal("Unmanaged COM Library", window.Text("lblFileType"));
					Assert.Equal("COM Typelib extraction succeeded!", window.Click("cmdCreateTypeLib"));
					Assert.True(File.Exists(sandbox.In("server.tlb")));
					Assert.Equal("COM Library registration succeeded!", window.Click("cmdRegisterTypeLib"));
					Assert.Equal("COM Library unregistration succeeded!", window.Click("cmdUnregisterTypeLib"));
					// A second unregistration click shows failure, just as the command line does
					// once the server is unregistered.
					Assert.Equal("COM Library unregistration failed!", window.Click("cmdUnregisterTypeLib"));

					window.Open(sandbox.In("plain.dll"));
					Assert.Equal("Unmanaged Executable", window.Text("lblFileType"));
				});
			}
		}
	}
}

/*
 * Tests typelib container files: registering and unregistering sample.tlb, how the -f switch takes
 * its path, unregistering what is not registered, classification by content, and the window's
 * links. Registration is checked in Sandbox.SampleWin32Key, whose value holds the registered
 * file's path.
 */
using System.IO;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;
using Xunit;

namespace ComReg.Tests
{
	public class TypelibTests
	{
		[Fact]
		public void RegisterThenUnregisterATypelib()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.True(Sandbox.Execute("-r -f=" + sandbox.In("sample.tlb")));
				Assert.Contains(">" + sandbox.In("sample.tlb") + "</value>", File.ReadAllText(Sandbox.SampleWin32Key));

				// Unregistration removes the libid's whole key, its version folder included.
				Assert.True(Sandbox.Execute("-u -f=" + sandbox.In("sample.tlb")));
				Assert.False(Directory.Exists(Sandbox.SampleKey));
			}
		}

		[Fact]
		public void FileSwitchTakesAQuotedPathWithSpacesAndIsRequired()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				File.Copy(sandbox.In("sample.tlb"), sandbox.In("my lib.tlb"));
				// The quoted path keeps its space and is registered without the quotes.
				Assert.True(Sandbox.Execute("-r -f=\"" + sandbox.In("my lib.tlb") + "\""));
				Assert.Contains(">" + sandbox.In("my lib.tlb") + "</value>", File.ReadAllText(Sandbox.SampleWin32Key));

				// Without -f nothing is unregistered, so the registration made just before stays
				// in place.
				Assert.False(Sandbox.Execute("-u "));
				Assert.True(File.Exists(Sandbox.SampleWin32Key));
			}
		}

		[Fact]
		public void SwitchesCountAtTheLineEndButNotInsideAPath()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				// The name holds -h, the help switch, which must not be taken as a switch inside
				// the path.
				File.Copy(sandbox.In("sample.tlb"), sandbox.In("my-help.tlb"));
				Assert.True(Sandbox.Execute("-r -f=" + sandbox.In("my-help.tlb")));
				Assert.Contains(">" + sandbox.In("my-help.tlb") + "</value>", File.ReadAllText(Sandbox.SampleWin32Key));

				// Here the switch follows the path at the end of the line and still sets the
				// operation; the newer path replaces the one registered before.
				Assert.True(Sandbox.Execute("-f=" + sandbox.In("sample.tlb") + " -r"));
				Assert.Contains(">" + sandbox.In("sample.tlb") + "</value>", File.ReadAllText(Sandbox.SampleWin32Key));
			}
		}

		[Fact]
		public void UnregisteringATypelibThatIsNotRegisteredFails()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.False(Sandbox.Execute("-u -f=" + sandbox.In("sample.tlb")));
			}
		}

		[Fact]
		public void OnlyARealTypelibIsAContainer()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				byte[] wrongMagic = File.ReadAllBytes(sandbox.In("sample.tlb"));
				// Overwriting the first byte spoils the file's leading signature, so the copy must
				// be typed unknown despite its .tlb extension; a plain text file is unknown as
				// well.
				wrongMagic[0] = (byte)'X';
				File.WriteAllBytes(sandbox.In("wrong.tlb"), wrongMagic);
				File.WriteAllText(sandbox.In("notes.txt"), "not a typelib\n");

				Assert.Equal(TypeLibraryService.InputFileTypes.iftTypelibContainer, TypeLibraryService.GetPathnameType(sandbox.In("sample.tlb")));
				Assert.Equal(TypeLibraryService.InputFileTypes.iftUnknown, TypeLibraryService.GetPathnameType(sandbox.In("wrong.tlb")));
				Assert.Equal(TypeLibraryService.InputFileTypes.iftUnknown, TypeLibraryService.GetPathnameType(sandbox.In("notes.txt")));
			}
		}

		[Fact]
		public void WindowRegistersAndUnregistersATypelib()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Sandbox.OnWindow(window =>
				{
					window.Open(sandbox.In("sample.tlb"));
					Assert.Equal("COM Typelib Container", window.Text("lblFileType"));
					Assert.Equal("COM Typelib registration succeeded!", window.Click("cmdRegisterTypeLib"));
					Assert.True(File.Exists(Sandbox.SampleWin32Key));
					Assert.Equal("COM Typelib unregistration succeeded!", window.Click("cmdUnregisterTypeLib"));
					Assert.False(Directory.Exists(Sandbox.SampleKey));
				});
			}
		}
	}
}

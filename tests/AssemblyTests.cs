/*
 * Tests comreg against the managed fixture ComGreeter.dll: typelib export, COM registration with
 * codebase and typelib, installing into the GAC, and the window's links. Each test works in a
 * fresh Sandbox and checks the file-backed registry folder, where every key is a folder and its
 * values sit in values.xml.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ITypeLib = System.Runtime.InteropServices.ComTypes.ITypeLib;
using TYPELIBATTR = System.Runtime.InteropServices.ComTypes.TYPELIBATTR;
using System.Windows.Forms;
using FENRILIA.Dev.Tools.BaseUtilitiesModule;
using Xunit;

namespace ComReg.Tests
{
	public class AssemblyTests
	{
		/// <summary>
		/// Key folders appear in lower case, so this CLSID is written lower case here, while the
		/// ProgId key is expected to hold it in the upper-case form GetClassId produces.
		/// </summary>
		static readonly string ClassKey = Path.Combine(Sandbox.Registry, "ClassesRoot", "clsid", "{0f4e2d1c-8a7b-4c6d-9e5f-1a2b3c4d5e6f}");
		static readonly string ProgIdKey = Path.Combine(Sandbox.Registry, "ClassesRoot", "comfixtures.greeter");
		static readonly string LibraryKey = Path.Combine(Sandbox.TypelibKeys, "{6a1c3e52-9b0d-4f7e-8c21-3d5e7f9a0b14}");

		[Fact]
		public void ExtractWritesTheAssemblysTypelib()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.True(Sandbox.Execute("-tlb -f=" + sandbox.In("ComGreeter.dll")));

				ITypeLib typelib = TypeLibraryService.LoadTypeLibrary(sandbox.In("ComGreeter.tlb"));
				IntPtr attributes;
				// GetLibAttr hands back unmanaged memory, so the struct is copied out with
				// PtrToStructure before ReleaseTLibAttr frees it, and the asserts read only the
				// copy.
				typelib.GetLibAttr(out attributes);
				TYPELIBATTR attr = (TYPELIBATTR)Marshal.PtrToStructure(attributes, typeof(TYPELIBATTR));
				typelib.ReleaseTLibAttr(attributes);
				Assert.Equal(new Guid("6a1c3e52-9b0d-4f7e-8c21-3d5e7f9a0b14"), attr.guid);
				// Version 1.2 is the assembly's major and minor version, which SaveAllChanges
				// packs as Major | Minor << 16 into one header word.
				Assert.Equal(1, attr.wMajorVerNum);
				Assert.Equal(2, attr.wMinorVerNum);
			}
		}

		[Fact]
		public void RegisterThenUnregisterAnAssemblyWithItsTypelib()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Assert.True(Sandbox.Execute("-r -codebase -tlb -f=" + sandbox.In("ComGreeter.dll")));
				string server = File.ReadAllText(Path.Combine(ClassKey, "inprocserver32", "values.xml"));
				Assert.Contains(">ComFixtures.Greeter</value>", server);
				Assert.Matches("<value name=\"CodeBase\"\ntype=\"string\">file:///.*/ComGreeter.dll</value>", server);
				Assert.Contains("{0F4E2D1C-8A7B-4C6D-9E5F-1A2B3C4D5E6F}", File.ReadAllText(Path.Combine(ProgIdKey, "clsid", "values.xml")));
				Assert.True(File.Exists(Path.Combine(LibraryKey, "1.2", "0", "win32", "values.xml")));

				Assert.True(Sandbox.Execute("-u -tlb -f=" + sandbox.In("ComGreeter.dll")));
				Assert.False(Directory.Exists(ClassKey));
				Assert.False(Directory.Exists(ProgIdKey));
				Assert.False(Directory.Exists(LibraryKey));
			}
		}

		[Fact]
		public void GacSwitchInstallsAndRemovesTheAssembly()
		{
			string cached = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "gac", "ComGreeter"));
			using (Sandbox sandbox = new Sandbox())
			{
				try
				{
					Assert.True(Sandbox.Execute("-r -gac -f=" + sandbox.In("ComGreeter.dll")));
					Assert.True(Directory.Exists(cached));

					Assert.True(Sandbox.Execute("-u -gac -f=" + sandbox.In("ComGreeter.dll")));
					Assert.False(Directory.Exists(cached));
				}
				finally
				{
					// A failed assertion between install and removal would leave the assembly in
					// the GAC, which is shared across runs, so gacutil -u removes it here.
					if (Directory.Exists(cached))
						Sandbox.RunProcess("gacutil", "-u ComGreeter", sandbox.Folder);
				}
			}
		}

		[Fact]
		public void AnAssemblyWithoutComClassesDoesNotRegister()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				// RegisterAssembly returns false when no exported class is public, concrete,
				// COM-visible and has a public parameterless constructor, and the command reports
				// that as failure.
				Assert.False(Sandbox.Execute("-r -f=" + sandbox.In("NoComClasses.dll")));
			}
		}

		[Fact]
		public void WindowRegistersWithTheTypelibWhenItsBoxIsChecked()
		{
			using (Sandbox sandbox = new Sandbox())
			{
				Sandbox.OnWindow(window =>
				{
					window.Open(sandbox.In("ComGreeter.dll"));
					window.Control<CheckBox>("chkWithTypelib").Checked = true;
					Assert.Equal(".NET Assembly registration for COM Interop succeeded!", window.Click("cmdRegisterTypeLib"));
					Assert.True(Directory.Exists(ClassKey));
					Assert.True(Directory.Exists(LibraryKey));

					Assert.Equal(".NET Assembly unregistration for COM Interop succeeded!", window.Click("cmdUnregisterTypeLib"));
					Assert.False(Directory.Exists(ClassKey));
					Assert.False(Directory.Exists(LibraryKey));
				});
			}
		}
	}
}

/*
 * Classifies an input path as a list file, a .NET assembly, a type library, an unmanaged COM DLL
 * or a plain executable, and then registers it, unregisters it or extracts its type library. The
 * action is chosen by command-line switches or by the lines of a list file. ParseCommandLine and
 * ApplicationExecutionContext turn a command line into token bits, a pathname and option flags.
 * ExecuteOperation classifies the path with GetPathnameType and dispatches to RegistrationServices
 * and the type-library exporter for assemblies, to DllRegisterService for COM DLLs and to oleaut32
 * registration for type libraries, or recurses through ExecuteOperationBatch for a list file. A
 * single static logger is shared by every method, and assembly work is bracketed by
 * CreateAssemblyAppDomain and FreeAssemblyAppDomain so that dependencies resolve from the
 * assembly's own folder.
 */
namespace FENRILIA.Dev.Tools.BaseUtilitiesModule
{
	using System;
    using System.IO;
    using System.Text;
    using System.Diagnostics;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.Remoting;
    using System.Runtime.InteropServices;    
    using System.Runtime.InteropServices.ComTypes;

	/// <summary>
	/// Hidden from COM. All of its methods are static, so the only state kept between calls is the
	/// _Logger field and the static module builder inside DllRegisterService.
	/// </summary>
	[ComVisible(false)]
    public class TypeLibraryService
	{
        #region Private Static Methods & Native Interops

        /// <summary>
        /// The oleaut32 entry points return an HRESULT as an int, where 0 means success. A ref
        /// IntPtr receives a raw COM interface pointer that the caller owns and must hand to
        /// Marshal.Release.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int CreateTypeLib(
            System.Runtime.InteropServices.ComTypes.SYSKIND syskind,
            [MarshalAs(UnmanagedType.LPWStr)] string libPath,
            ref IntPtr ppctlib);

        /// <summary>
        /// LoadTypeLib accepts a .tlb path or a module that carries a TYPELIB resource. It is
        /// called by RegTypeLibrary, UnRegTypeLibrary and RegisterTypeLibrary.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int LoadTypeLib(
            [MarshalAs(UnmanagedType.LPWStr)] string libPath,
            ref IntPtr ITypLib);

        /// <summary>
        /// LoadTypeLibEx with REGKIND_NONE loads a library without writing its registration. This
        /// lets PathnameContainsTypeLib probe files, and LoadTypeLibrary read them, without
        /// touching the registry.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int LoadTypeLibEx(
            [MarshalAs(UnmanagedType.LPWStr)] string libPath,
            TypeLibraryService.REGKIND regkind,
            ref IntPtr ITypLib);

        /// <summary>
        /// RegisterTypeLib writes the registry entries for an already loaded ITypeLib pointer.
        /// libPath is recorded as the library's location and helpDir as its help folder.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int RegisterTypeLib(
            IntPtr ITypLib,
            [MarshalAs(UnmanagedType.LPWStr)] string libPath,
            [MarshalAs(UnmanagedType.LPWStr)] string helpDir);

        /// <summary>
        /// UnRegisterTypeLib removes a registration by identity (GUID, major and minor version,
        /// locale and platform), not by path. Callers therefore read these values from the
        /// library's TYPELIBATTR first.
        /// </summary>
        [DllImport("oleaut32.dll")]
        private static extern int UnRegisterTypeLib(
            ref Guid libID,
            short wVerMajor,
            short wVerMinor,
            int LCID,
            System.Runtime.InteropServices.ComTypes.SYSKIND syskind);

        /// <summary>
        /// SetErrorMode replaces the process error mode and returns the previous one, which
        /// PathnameIsUnmanagedExecutable restores after its probe.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetErrorMode(uint flags);

        /// <summary>
        /// LoadLibrary maps the module as a real image, and for a DLL its initialization code runs.
        /// PathnameIsUnmanagedExecutable uses it as a load test and frees the handle at once.
        /// </summary>
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
        public static extern IntPtr LoadLibrary( string libPath );

        /// <summary>
        /// The second parameter is reserved and is passed as IntPtr.Zero. The handle returned is
        /// released with FreeLibrary, like a normal module handle.
        /// </summary>
        [DllImport ("kernel32.Dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(
            string libPath,
            IntPtr unused,
            LoadLibraryFlags flags);
 
		/// <summary>
		/// Returns nonzero on success, and PathnameIsUnmanagedExecutable folds that value into its
		/// result.
		/// </summary>
		[DllImport("kernel32.Dll")]
		public static extern  int FreeLibrary(IntPtr libPtr);

        [DllImport("kernel32")]
        public static extern int AllocConsole();

        [DllImport("kernel32")]
        public static extern int AttachConsole(uint dwProcessId);

        [DllImport("kernel32")]
        public static extern int FreeConsole();

        [DllImport("kernel32")]
        public static extern int GetLastError();

        /// <summary>
        /// resName carries an integer resource ID as a pointer value (the MAKEINTRESOURCE
        /// convention), so (IntPtr)1 asks for resource 1. typeName is the string type "TYPELIB",
        /// and a zero handle means the resource was not found.
        /// </summary>
        [DllImport ("kernel32.Dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindResource(
            IntPtr module,
            IntPtr resName,
            string typeName);

        /// <summary>
        /// Gives the byte length of the resource located by FindResource, or 0 on failure.
        /// GetTypelibData and SaveTypelibData treat 0 as a failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SizeofResource(
            IntPtr module,
            IntPtr resHandle);

        /// <summary>
        /// LoadResource and LockResource together yield a pointer to the resource bytes inside the
        /// mapped module. That pointer is valid only while the module stays loaded, which is why
        /// the bytes are copied into a managed array before FreeLibrary.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadResource(
            IntPtr module,
            IntPtr resHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LockResource(
            IntPtr resHandle);

        /// <summary>
        /// The shared logger, or null when logging is off. It is internal so that other classes in
        /// the assembly can write through it directly.
        /// </summary>
        internal static XmlDiagnosticLogger Logger
		{
			get { return _Logger; }
		}

		/// <summary>
		/// Creates the logger once, with a generated file path and the given trace level; later
		/// calls keep the existing logger and its level. It returns true whenever a logger exists
		/// afterwards, including when one already existed, and ExecuteOperationBatch uses that
		/// value to decide whether to stop logging.
		/// </summary>
		public static bool StartLogging( int initialTraceLevel )
		{
			if ( _Logger == null )
			{
                _Logger = new XmlDiagnosticLogger(
                    "COMRegisterAssemblies.Logger",
                    XmlDiagnosticLogger.GenerateLogFilePath( XmlDiagnosticLogger.GenerateLogFileName() ),
                    "",
                    "",
                    initialTraceLevel,
                    true
                    );
			}
			return (_Logger!=null);
		}

		/// <summary>
		/// Writes the collected entries to the logger's own LogPath and then drops the logger, so a
		/// later StartLogging builds a fresh one. Does nothing when no logger exists.
		/// </summary>
		public static void StopLogging()
		{
			if ( _Logger != null )
			{
                _Logger.WriteToXmlFile( _Logger.LogPath );
				_Logger = null;
			}
		}

		/// <summary>
		/// True for any nonzero trace level. Level 0 counts as off even when a logger is present.
		/// </summary>
		public static bool LoggingEnabled
		{
			get 
			{
				if ( _Logger == null )
					return false;
				return (0 != _Logger.TraceLevel);
			}
		}

		/// <summary>
		/// Levels are cumulative: 1 is errors, 2 adds warnings, 3 adds infos and 4 adds verbose
		/// output. This property holds only for 1 through 4, so a level such as 5 or -1 enables no
		/// category even though LoggingEnabled is true.
		/// </summary>
		public static bool LoggingError
		{
			get 
			{
				if ( _Logger == null )
					return false;
				return (1 == _Logger.TraceLevel ||
						2 == _Logger.TraceLevel ||
						3 == _Logger.TraceLevel ||
                        4 == _Logger.TraceLevel);
			}
		}

		/// <summary>
		/// Example: at level 2, LoggingError and LoggingWarning are true while LoggingInfo and
		/// LoggingVerbose are false.
		/// </summary>
		public static bool LoggingWarning
		{
			get 
			{
				if ( _Logger == null )
					return false;
				return ( 2 == _Logger.TraceLevel ||
						 3 == _Logger.TraceLevel ||
                         4 == _Logger.TraceLevel);
			}
		}

		/// <summary>
		/// Info entries, including each operation's success report, appear only at level 3 or 4.
		/// </summary>
		public static bool LoggingInfo
		{
			get 
			{
				if ( _Logger == null )
					return false;
				return ( 3 == _Logger.TraceLevel ||
                         4 == _Logger.TraceLevel);
			}
		}

		public static bool LoggingVerbose
		{
			get 
			{
				if ( _Logger == null )
					return false;
                return (4 == _Logger.TraceLevel);
			}
		}

		/// <summary>
		/// Callers in this class pass this value as the entry's trace level. Every entry is
		/// therefore stamped with the configured level, and the category gate is the condition
		/// handed to WriteIf.
		/// </summary>
		public static int LogLevel
		{
			get 
			{
				if ( _Logger == null )
					return 0;
				return _Logger.TraceLevel;
			}
		}

		/// <summary>
		/// Forwards unconditionally when a logger exists; with no logger every call is dropped.
		/// </summary>
		public static void Write(
			string module,
			string stackentry,
			int tracelevel,
			string tracedata,
			bool publicvisible)
		{
			if ( _Logger != null )
				_Logger.Write( module, stackentry, tracelevel, tracedata, publicvisible );
		}

		/// <summary>
		/// The condition is normally one of the Logging... properties. The caller builds all
		/// arguments, including the message text, before this check runs, so the formatting work
		/// happens even when nothing is written.
		/// </summary>
		public static void WriteIf(
			bool condition,
			string module,
			string stackentry,
			int tracelevel,
			string tracedata,
			bool publicvisible
			)
		{
			if ( _Logger != null )
				if ( true == condition )
                    _Logger.Write( module, stackentry, tracelevel, tracedata, publicvisible );
		}

		/// <summary>
		/// Exports the assembly's type library to tlbPath with the interop exporter, saves it, then
		/// loads the saved file and registers it with an empty help folder. The assembly is loaded
		/// with Assembly.LoadFile, outside the resolver hook used by the other assembly paths.
		/// </summary>
		public static void RegTypeLibrary( string AssemblyPath, string tlbPath )
		{
			TypeLibConverter        tlbConverter    = new TypeLibConverter();
			Assembly                asm             = Assembly.LoadFile(AssemblyPath);
			ConversionEventHandler  eh              = new ConversionEventHandler();
			UCOMICreateTypeLib      ctl             = (UCOMICreateTypeLib)tlbConverter.ConvertAssemblyToTypeLib( 
				                                               asm, tlbPath, TypeLibExporterFlags.None, eh);
			
			// SaveAllChanges writes the library to disk. The LoadTypeLib call below reads that
			// file, so the save must come first.
			ctl.SaveAllChanges();

			IntPtr			pLib			= IntPtr.Zero;
			// pLib gets the ITypeLib pointer; it is released once registered.
			LoadTypeLib(tlbPath, ref pLib);
			RegisterTypeLib(pLib, tlbPath, "");
			if ( pLib != IntPtr.Zero )
				Marshal.Release(pLib);
		}

		/// <summary>
		/// Unregisters by the identity stored in the file. The library is loaded, its GUID, version
		/// and locale are copied out of TYPELIBATTR, and those values go to UnRegisterTypeLib for
		/// the SYS_WIN32 platform.
		/// </summary>
		public static void UnRegTypeLibrary( string tlbPath)
		{
			IntPtr	pLib			= IntPtr.Zero;

			LoadTypeLib(tlbPath, ref pLib);

			System.Runtime.InteropServices.ComTypes.TYPELIBATTR tAttr;
			tAttr = new System.Runtime.InteropServices.ComTypes.TYPELIBATTR();
			// Wraps the raw pointer in a runtime callable wrapper so that ITypeLib methods can be
			// called on it; the wrapper takes its own reference.
			System.Runtime.InteropServices.ComTypes.ITypeLib tLib =
				(System.Runtime.InteropServices.ComTypes.ITypeLib)
				Marshal.GetObjectForIUnknown( pLib );

			// The TYPELIBATTR block is read and handed back through ReleaseTLibAttr, and pLib is
			// released once the RCW holds its own reference.
			IntPtr	pAttr;
			tLib.GetLibAttr(out pAttr);
			// Copying into a managed struct before ReleaseTLibAttr keeps the GUID and version
			// usable after the native block is freed.
			tAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)
				Marshal.PtrToStructure( pAttr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR) );
			tLib.ReleaseTLibAttr(pAttr);
			Marshal.Release(pLib);

			UnRegisterTypeLib(
				ref tAttr.guid, 
				tAttr.wMajorVerNum, 
				tAttr.wMinorVerNum, 
				tAttr.lcid, 
				System.Runtime.InteropServices.ComTypes.SYSKIND.SYS_WIN32 );
		}

        /// <summary>
        /// Counts TYPELIB resources by probing integer IDs 1, 2, 3 and onward until FindResource
        /// fails, so only a run of consecutive IDs starting at 1 is counted. Example: resources 1,
        /// 2 and 4 give 2, and a module whose only type library is resource 2 gives 0.
        /// </summary>
        private static int GetNumberOfTypelibResources(
            IntPtr comLibrary )
        {
            IntPtr rsrcHandle   = IntPtr.Zero;
            int    resourceIdx  = 0;


            do
            {
                rsrcHandle = FindResource(
                    comLibrary,
                    (IntPtr)(resourceIdx + 1),
                    "TYPELIB");
                if ( IntPtr.Zero == rsrcHandle )
                {
                    int error = GetLastError();
                    break;
                }
                // resourceIdx is both the number found so far and, plus one, the next ID to probe.
                resourceIdx += 1;
            } while ( rsrcHandle != IntPtr.Zero );

            return resourceIdx;
        }

        /// <summary>
        /// Reads one TYPELIB resource into a new array. Returns null when the resource is missing
        /// or empty, or cannot be loaded or locked.
        /// </summary>
        private static byte[] GetTypelibData(
            IntPtr comLibrary,
            IntPtr idTypelib )
        {
            IntPtr rsrcHandle = FindResource( 
                comLibrary,
                idTypelib,
                "TYPELIB");
            if ( IntPtr.Zero == rsrcHandle )
            {
                return null;
            }

            int resourceSize = (int)SizeofResource(
                comLibrary,
                rsrcHandle);
            if ( resourceSize == 0 )
            {
                return null;
            }

            IntPtr hResource = LoadResource(
                comLibrary,
                rsrcHandle);
            if ( IntPtr.Zero == hResource )
            {
                return null;
            }

            IntPtr resPtr = LockResource(hResource);
            if ( IntPtr.Zero == resPtr )
            {
                return null;
            }

            // The copy makes the data independent of the module mapping, which ends when the
            // caller frees the library.
            byte[] resource = new byte[resourceSize];
            Marshal.Copy(
                resPtr,
                resource,
                0,
                resourceSize);

            return resource;
        }

        /// <summary>
        /// Writes the bytes to outputFile, creating the file or truncating an existing one. Returns
        /// false without logging when the stream cannot be opened or written.
        /// </summary>
        private static bool SaveTypelibData(
            byte[] typelibData,
            string outputFile )
        {
            try
            {
                FileStream fos = new FileStream(
                    outputFile,
                    System.IO.FileMode.Create);

                fos.Write(
                    typelibData,
                    0,
                    typelibData.Length);
                fos.Flush();
                fos.Close();

                return true;
            }
            catch(Exception e)
            {
				Exception inner = e.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Combines the reading steps of GetTypelibData with the writing of the byte[] overload and
        /// returns false at the first step that fails. This is the overload
        /// ExtractUnmanagedCOMTypelib calls.
        /// </summary>
        private static bool SaveTypelibData(
            IntPtr comLibrary,
            IntPtr idTypelib,
            string outputFile )
        {
            IntPtr rsrcHandle = FindResource( 
                comLibrary,
                idTypelib,
                "TYPELIB");
            if ( IntPtr.Zero == rsrcHandle )
            {
                return false;
            }

            int resourceSize = (int)SizeofResource(
                comLibrary,
                rsrcHandle);
            if ( resourceSize == 0 )
            {
                return false;
            }

            IntPtr hResource = LoadResource(
                comLibrary,
                rsrcHandle);
            if ( IntPtr.Zero == hResource )
            {
                return false;
            }

            IntPtr resPtr = LockResource(hResource);
            if ( IntPtr.Zero == resPtr )
            {
                return false;
            }

            byte[] resource = new byte[resourceSize];
            Marshal.Copy(
                resPtr,
                resource,
                0,
                resourceSize);

            // FileMode.Create overwrites an earlier extraction that has the same file name.
            try
            {
                FileStream fos = new FileStream(
                    outputFile,
                    System.IO.FileMode.Create);

                fos.Write(
                    resource,
                    0,
                    resource.Length);
                fos.Flush();
                fos.Close();

                return true;
            }
            catch(Exception e)
            {
                Exception inner = e.InnerException;
            }
            return false;
        }
		#endregion

		#region Public Static Services
        /// <summary>
        /// AssemblyName.GetAssemblyName reads the manifest without loading the assembly into the
        /// domain. Any exception, whether from a non-managed image, a missing file or a malformed
        /// path, yields false.
        /// </summary>
        public static bool PathnameIsAssembly( string pathname )
        {
            try 
            {
                string pathFull = System.IO.Path.GetFullPath(pathname);
                AssemblyName asmName = AssemblyName.GetAssemblyName(pathFull);
                return true;
            }
            catch ( Exception e )
            {
                if ( e is System.BadImageFormatException )
                    return false;
                return false;
            }
		}

		/// <summary>
		/// Loads the file as a real module, which for a DLL runs its initialization code, and
		/// reports whether the load worked; the module is freed at once. GetPathnameType asks this
		/// only after the list-file and assembly tests have failed.
		/// </summary>
		public static bool PathnameIsUnmanagedExecutable( string pathname )
		{
			try 
			{
				string pathFull = System.IO.Path.GetFullPath(pathname);

				// No critical-error, GP fault or open-file boxes, so a missing dependency makes the
				// load fail quietly instead of showing a system dialog.
				uint	previousErrorMode = SetErrorMode((uint)SetErrorModeFlags.semFlagsNoErrorBoxes);
				int		lastError;
				string	msg;

				// A load can fail because of the file itself or because of a dependency it
				// imports. Both cases are logged below as probably unresolved dependencies.
				IntPtr exeModule = LoadLibrary( pathFull );

				lastError = GetLastError();
				// A zero handle with a nonzero error code is the failure case. A valid handle with
				// a nonzero code is logged separately because the load still succeeded.
				if( exeModule == IntPtr.Zero && lastError != 0 )
				{
					msg  = "LoadLibrary failed with: [" + lastError.ToString() +"]";
					msg += " Pathname: [" + pathname + "] has probably unresolved dependancies";

					TypeLibraryService.WriteIf(
						TypeLibraryService.LoggingInfo,
						"FENRILIA.Dev.Tools.ComReg",
						"PathnameIsUnmanagedExecutable",
						TypeLibraryService.LogLevel,
						msg,
						true);
				}
				else if( lastError != 0 )
				{
					msg  = "LoadLibrary succeeded, but returned: [" + lastError.ToString() +"]";
					msg += " Pathname: [" + pathname + "] has probably unresolved dependancies";

					TypeLibraryService.WriteIf(
						TypeLibraryService.LoggingInfo,
						"FENRILIA.Dev.Tools.ComReg",
						"PathnameIsUnmanagedExecutable",
						TypeLibraryService.LogLevel,
						msg,
						true);
				}

				// Restores the caller's error mode on the normal path, before the module is freed.
				SetErrorMode(previousErrorMode);

				// True only when the module loaded and FreeLibrary succeeded. A zero handle
				// short-circuits the test, so FreeLibrary is never called with it.
				return ( (exeModule!=IntPtr.Zero) && (0 != FreeLibrary( exeModule )) );
			}
			catch(Exception e)
			{
				Exception inner = e.InnerException;
			}
			return false;
		}

        /// <summary>
        /// True when oleaut32 can load a type library from the file, which covers stand-alone .tlb
        /// files and modules that carry a TYPELIB resource. REGKIND_NONE keeps the probe out of the
        /// registry, the pointer is released at once, and any exception yields false.
        /// </summary>
        public static bool PathnameContainsTypeLib( string pathname )
        {
            try 
			{
				IntPtr pLib = IntPtr.Zero;
				string pathFull = System.IO.Path.GetFullPath(pathname);

				int hr = LoadTypeLibEx(pathFull, REGKIND.REGKIND_NONE, ref pLib);
				if ( (hr == 0) && (pLib!=IntPtr.Zero) )
				{
					Marshal.Release(pLib);
				}
				return (hr == 0);
			}
			catch(Exception e)
			{
				Exception inner = e.InnerException;
			}
            return false;
        }

        /// <summary>
        /// The type-library probe runs first, so a file without a type library is never passed to
        /// LoadLibrary by this method.
        /// </summary>
        public static bool PathnameIsUnmanagedCOMLibrary( string pathname )
        {
            return PathnameContainsTypeLib(pathname) && PathnameIsUnmanagedExecutable(pathname);
        }

        /// <summary>
        /// Only the first line is read, and the match is case-sensitive, while
        /// ExecuteOperationBatch matches the same tag ignoring case; a list file must therefore
        /// start with a lower-case "&lt;listfile". An empty file yields a null line, whose IndexOf
        /// throws inside the try, so it counts as no list file.
        /// </summary>
        public static bool PathnameIsListFile( string pathname )
        {
            try 
			{
				string line = null;
				string pathFull = System.IO.Path.GetFullPath(pathname);
				StreamReader file = new StreamReader(pathFull);
				line = file.ReadLine();
				file.Close();
                if ( -1 < line.IndexOf("<listfile") )
                    return true;
                return false;
			}
			catch(Exception e)
			{
				Exception inner = e.InnerException;
			}
            return false;
        }

        /// <summary>
        /// The order of tests decides the type. The list-file test runs first, then the assembly
        /// test, so a managed file never reaches the native probes. The rest is decided by two
        /// probes: both true gives a COM library, type library only gives a container (a .tlb file
        /// fails LoadLibrary), loadable only gives an unmanaged executable, and neither gives
        /// unknown.
        /// </summary>
        public static InputFileTypes GetPathnameType( string pathname )
        {
            // Test for a listing file
            if ( PathnameIsListFile(pathname) )
                return TypeLibraryService.InputFileTypes.iftListInputFile;

            // Test for a .NET assembly
            if ( PathnameIsAssembly(pathname) )
                return TypeLibraryService.InputFileTypes.iftDotNetAssembly;

            // Test for a typelib container or an executable
            bool containsTypeLib    = PathnameContainsTypeLib(pathname);
            // Both probes run even when the first one fails, so every file that reaches this point
            // is loaded with LoadLibrary once.
            bool isUnmanagedExe     = PathnameIsUnmanagedExecutable(pathname);

            if ( containsTypeLib )
                if ( isUnmanagedExe )
                    return InputFileTypes.iftUnmanagedCOMLibrary;

            if ( containsTypeLib )
                return InputFileTypes.iftTypelibContainer;

            if ( isUnmanagedExe )
                return TypeLibraryService.InputFileTypes.iftUnmanagedExecutable;

            return TypeLibraryService.InputFileTypes.iftUnknown;
        }

        /// <summary>
        /// Path.ChangeExtension replaces or adds the extension, so "C:\lib\a.dll" becomes
        /// "C:\lib\a.tlb".
        /// </summary>
        public static string GetTypeLibPathFromAssemblyPath( string assemblyPath )
        {
            return Path.ChangeExtension( assemblyPath, ".tlb" );
        }

        /// <summary>
        /// Puts the index before the .tlb extension. "C:\lib\a.dll" with index 2 first becomes
        /// "C:\lib\a.2" and then "C:\lib\a.2.tlb"; ExtractUnmanagedCOMTypelib passes indexes
        /// starting at 1.
        /// </summary>
        public static string GetTypeLibPathFromAssemblyPath( string assemblyPath, int idxFile )
        {
            string tlbPath = Path.ChangeExtension( assemblyPath, "." + idxFile.ToString() );
            return (tlbPath + ".tlb");
        }

        private static System.Reflection.Assembly AppDomainAssemblyResolve( 
            object sender,
            System.ResolveEventArgs args )
        {
            // Get the search path from the app domain itself.
            string[]    asmNameKeys     = args.Name.Split(",".ToCharArray());
            string      asmSearchPath   = (string)AppDomain.CurrentDomain.GetData("ASM_LOAD_PATH");

            // Search for an assembly exclusively in the given search path. If this fails it will fail when this function returns!
            string  asmName = asmNameKeys[0];
            string  asmPath = Path.Combine(asmSearchPath, asmName + ".dll");

            if ( !System.IO.File.Exists(asmPath) )
            {
                asmPath = Path.Combine(asmSearchPath, asmName + ".exe");

                if ( !System.IO.File.Exists(asmPath) )
                    return null;
            }

            // LoadFile loads exactly the file found, and any exception it raises becomes a null
            // result.
            try
            {
                return Assembly.LoadFile(asmPath);
            }
            catch(Exception asmResolveException)
            {
                Exception innerException = asmResolveException.InnerException;
                return null;
            }
        }

        /// <summary>
        /// Creates a new application domain named domainName plus a fresh GUID, so repeated calls
        /// never clash. It then instantiates objectType there by assembly and type name and returns
        /// the unwrapped object. On any exception the out domain is null and null is returned;
        /// UnloadDomain accepts either value.
        /// </summary>
        private static object CreateDomainEncapsulatedObject(
            System.Type objectType, 
            /* in */  string domainName,
            /* out */ out AppDomain encapsulatingDomain
            )
        {
            object instance;
            AppDomain applDomain;
            string applDomainName;

            try
            {
                // Create an unique domain name based on the domainName
                applDomainName = domainName + Guid.NewGuid().ToString();

                // Create a new application domain
                applDomain = AppDomain.CreateDomain(
                    applDomainName, 
                    null);

                // Create an instance of the type in that domain.
                // In this case objectType is cast into a MarshallByRefObject.
                instance = applDomain.CreateInstanceAndUnwrap(
                    System.Reflection.Assembly.GetAssembly(objectType).FullName,
                    objectType.FullName);

                encapsulatingDomain = applDomain;
                return instance;
            }
            catch ( Exception creationException )
            {
                // Catch any exception there might have been, just in case we are misusing the library
                Exception innerException = creationException.InnerException;
                encapsulatingDomain = null;
                return null;
            }
        }

        /// <summary>
        /// Null-safe, so the out value of a failed CreateDomainEncapsulatedObject can be passed
        /// straight in.
        /// </summary>
        private static void UnloadDomain( AppDomain domain )
        {
            if ( null != domain )
                AppDomain.Unload( domain );
        }

        /// <summary>
        /// Creates no new domain. It hooks the resolver onto the current domain and stores the
        /// assembly's folder and the handler as domain data under "ASM_LOAD_PATH" and
        /// "ASM_RESOLVER". Each call must be paired with FreeAssemblyAppDomain; a second call
        /// before the free replaces the stored folder and handler, and the first handler stays
        /// attached.
        /// </summary>
        private static AppDomain CreateAssemblyAppDomain(
            string assemblyPath
            )
        {
            // Get the directory part of the assembly path
            string ASM_LOAD_DIR = Path.GetDirectoryName( Path.GetFullPath(assemblyPath) );

            // Set up the assembly resolver, but first make sure we can get the search path to it
            ResolveEventHandler assemblyResolver = new ResolveEventHandler( AppDomainAssemblyResolve );

            AppDomain asmDomain = AppDomain.CurrentDomain;
            asmDomain.SetData( "ASM_LOAD_PATH", ASM_LOAD_DIR );
            asmDomain.SetData( "ASM_RESOLVER", assemblyResolver );
            asmDomain.AssemblyResolve += assemblyResolver;

            return asmDomain;
        }

        /// <summary>
        /// Reads back the handler stored by CreateAssemblyAppDomain and unhooks it. The domain
        /// stays loaded, and the "ASM_LOAD_PATH" value remains set.
        /// </summary>
        private static void FreeAssemblyAppDomain( AppDomain asmDomain )
        {
            ResolveEventHandler asmResolver = (ResolveEventHandler)asmDomain.GetData("ASM_RESOLVER");
            asmDomain.AssemblyResolve -= asmResolver;
        }

        /// <summary>
        /// Loads by identity rather than by file. The name read from the file goes through the
        /// domain's normal binding, and when that fails a handler installed by
        /// CreateAssemblyAppDomain searches the assembly's folder. Any exception is logged at error
        /// level with its stack trace and becomes null.
        /// </summary>
        private static Assembly LoadAssembly(
            string assemblyPath,
            AppDomain assemblyDomain
            )
        {
            string       pathFull   = Path.GetFullPath(assemblyPath);
            AssemblyName asmName;
            string       message    = null;

            try
            {
                asmName = AssemblyName.GetAssemblyName(pathFull);
                return assemblyDomain.Load(asmName);
            }
            catch(Exception e)
            {
                message = "Assembly load failed with exception:\r\n";
                message = message  + e.Message + "\r\n";
                message = message + e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "LoadAssembly",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return null;
            }
        }

        /// <summary>
        /// Loads the assembly and exports its type library to tlbPath, or to the assembly path with
        /// a .tlb extension when tlbPath is null or empty. It saves the library and reads the saved
        /// file back as an ITypeLib. If the load, the export or the reload fails, it writes an
        /// error-level entry and returns null.
        /// </summary>
        public static ITypeLib GetAssemblyTypeLibrary(
            string      assemblyPath,
            string      tlbPath,
            AppDomain   asmDomain)
        {
            Assembly asm = LoadAssembly(assemblyPath, asmDomain);
            string message;

            if ( null == asm )
            {
                message  = "Assembly load failed, the Assembly Resolver was unable to locate the specified assembly\r\n";
                message += "Assembly Path: [" + assemblyPath + "]";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "GetAssemblyTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);

                return null;
            }

            TypeLibConverter       tlbConverter     = new TypeLibConverter();
            ConversionEventHandler eh               = new ConversionEventHandler();
            string                 dstTlbPathname   = tlbPath;

            // Empty and null both select the default name. The result is then made absolute
            // against the current directory.
            if ( dstTlbPathname == string.Empty || dstTlbPathname == null )
                dstTlbPathname = GetTypeLibPathFromAssemblyPath(assemblyPath);

            dstTlbPathname = Path.GetFullPath(dstTlbPathname);

            UCOMICreateTypeLib cTlbLib = null;
            try
            {
                cTlbLib = (UCOMICreateTypeLib)tlbConverter.ConvertAssemblyToTypeLib( 
                    asm,
                    dstTlbPathname,
                    TypeLibExporterFlags.None,
                    eh);
                
                cTlbLib.SaveAllChanges();
            }
            catch(Exception e)
            {
                message = "Assembly Conversion process failed with an exception:\r\n";
                message += e.Message + "\r\n";
                message += e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "GetAssemblyTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);

                return null;
            }

            IntPtr tlbPtr = IntPtr.Zero;
            // The file just saved is loaded again without registration, so the caller receives a
            // library backed by the file on disk.
            int hr = LoadTypeLibEx( dstTlbPathname, REGKIND.REGKIND_NONE, ref tlbPtr);
            if ( hr != 0 )
            {
                message = "Typelib load failed with HRESULT Error " + hr.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "GetAssemblyTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return null;
            }

            // The wrapper holds its own reference, so the raw pointer from LoadTypeLibEx is
            // released right away and the returned ITypeLib stays valid.
            ITypeLib tLib = (ITypeLib)Marshal.GetObjectForIUnknown(tlbPtr);
            Marshal.Release(tlbPtr);
            return tLib;
        }

        /// <summary>
        /// Loads a library from a .tlb file, or from a module with a TYPELIB resource, without
        /// registering it. On failure it logs the HRESULT as eight hex digits and returns null.
        /// </summary>
        public static ITypeLib LoadTypeLibrary(string tlbPath)
        {
            IntPtr  tlbPtr  = IntPtr.Zero;

            int     hr      = LoadTypeLibEx( Path.GetFullPath(tlbPath), REGKIND.REGKIND_NONE, ref tlbPtr);
            if ( hr != 0 )
            {
                string message;
                message = "Typelib load failed with HRESULT Error " + hr.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "LoadTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return null;
            }

            ITypeLib tLib = (ITypeLib)Marshal.GetObjectForIUnknown(tlbPtr);
            Marshal.Release(tlbPtr);
            return tLib;
        }

        /// <summary>
        /// Used by the COM registration paths, which already hold a loaded Assembly; it exports and
        /// saves the type library at tlbPath and logs the outcome. Returns false, after an
        /// error-level entry, when the exporter yields null or throws, and true only after
        /// SaveAllChanges completes.
        /// </summary>
        private static bool ExtractAssemblyTypeLib(
            Assembly asm,
            string tlbPath)
        {
            TypeLibConverter        tlbConverter    = new TypeLibConverter();
            ConversionEventHandler  eh              = new ConversionEventHandler();
            UCOMICreateTypeLib      ctl             = null;
            string                  message;

            try
            {
                ctl = (UCOMICreateTypeLib)tlbConverter.ConvertAssemblyToTypeLib( 
                    asm,
                    Path.GetFullPath(tlbPath),
                    TypeLibExporterFlags.None,
                    eh);

                if ( ctl == null )
                {
                    message = "Assembly Conversion process failed with NULL result for the ITypeLib2 Interface";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingError,
                        "FENRILIA.Dev.Tools.ComReg",
                        "ExtractAssemblyTypeLib",
                        TypeLibraryService.LogLevel,
                        message,
                        true);
                    return false;
                }

                ctl.SaveAllChanges();
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractAssemblyTypeLib",
                    TypeLibraryService.LogLevel,
                    "Assembly Conversion process successfully extracted the Typelib information",
                    true);
                return true;
            }
            catch(Exception e)
            {
                message = "Assembly Conversion process failed with an exception:\r\n";
                message = message + e.Message + "\r\n";
                message = message + e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractAssemblyTypeLib",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }
            return false;
        }

        /// <summary>
        /// Hooks the resolver for the assembly's folder, runs the three-argument overload and
        /// unhooks again. An empty tlbPath selects the default name next to the assembly.
        /// </summary>
        public static bool ExtractAssemblyTypeLib(string assemblyPath, string tlbPath )
        {
            AppDomain  asmDomain = CreateAssemblyAppDomain(assemblyPath);
            bool       reslt     = ExtractAssemblyTypeLib(assemblyPath, tlbPath, asmDomain);

            FreeAssemblyAppDomain( asmDomain );

            return reslt;
        }

        /// <summary>
        /// Runs the same load-and-export steps as GetAssemblyTypeLibrary, but reports success as a
        /// bool and does not load the saved file again.
        /// </summary>
        public static bool ExtractAssemblyTypeLib(
            string      assemblyPath,
            string      tlbPath,
            AppDomain   asmDomain)
        {
            Assembly asm = LoadAssembly(assemblyPath, asmDomain);
            string message;

            if ( null == asm )
            {
                message  = "Assembly load failed, the Assembly Resolver was unable to locate the specified assembly\r\n";
                message += "Assembly Path: [" + assemblyPath + "]";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractAssemblyTypeLib",
                    TypeLibraryService.LogLevel,
                    message,
                    true);

                return false;
            }

            TypeLibConverter       tlbConverter     = new TypeLibConverter();
            ConversionEventHandler eh               = new ConversionEventHandler();
            string                 dstTlbPathname   = tlbPath;

            if ( dstTlbPathname == string.Empty || dstTlbPathname == null )
                dstTlbPathname = GetTypeLibPathFromAssemblyPath(assemblyPath);

            dstTlbPathname = Path.GetFullPath(dstTlbPathname);

            UCOMICreateTypeLib cTlbLib = null;
            try
            {
                cTlbLib = (UCOMICreateTypeLib)tlbConverter.ConvertAssemblyToTypeLib( 
                    asm,
                    dstTlbPathname,
                    TypeLibExporterFlags.None,
                    eh);

                if ( cTlbLib == null )
                {
                    message = "Assembly Conversion process failed with NULL result for the ITypeLib2 Interface";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingError,
                        "FENRILIA.Dev.Tools.ComReg",
                        "ExtractAssemblyTypeLib",
                        TypeLibraryService.LogLevel,
                        message,
                        true);
                    return false;
                }

                cTlbLib.SaveAllChanges();
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractAssemblyTypeLib",
                    TypeLibraryService.LogLevel,
                    "Assembly Conversion process successfully extracted the Typelib information",
                    true);
                return true;
            }
            catch(Exception e)
            {
                message = "Assembly Conversion process failed with an exception:\r\n";
                message = message + e.Message + "\r\n";
                message = message + e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractAssemblyTypeLib",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }
            return false;
        }

        /// <summary>
        /// Loads as a data file, so no DllMain runs. One TYPELIB resource is written to name.tlb;
        /// several are written to name.1.tlb, name.2.tlb and so on, and the result is true only if
        /// every write succeeds. The context parameter is not used.
        /// </summary>
        public static bool ExtractUnmanagedCOMTypelib(
            string                          dllPath,
            ApplicationExecutionContext     context)
        {
            bool    reslt       = false;

			IntPtr comLibrary = LoadLibraryEx(
                Path.GetFullPath(dllPath),
                IntPtr.Zero,
                LoadLibraryFlags.loadAsDatafile);

			if ( comLibrary == IntPtr.Zero )
            {
                string message =
                    "The attempt to load the unmanaged COM library failed with NULL result for the module's handle";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractUnmanagedCOMTypelib",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
			}

            // The count comes from consecutive IDs starting at 1, so file numbers match resource
            // IDs: resource n is written to name.n.tlb.
            int  numTypeLibResources = 
                GetNumberOfTypelibResources( comLibrary );
            if ( numTypeLibResources < 1 )
            {
                string message = 
                    "The unmanaged COM library does not contain any recognizeable Typelib information";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExtractUnmanagedCOMTypelib",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                FreeLibrary( comLibrary );
                return false;
            }

            // A single library gets the plain name.tlb, the same name that
            // GetTypeLibPathFromAssemblyPath gives assemblies.
            if ( numTypeLibResources == 1 )
            {
                string dstTlbPathname = 
                    GetTypeLibPathFromAssemblyPath( Path.GetFullPath(dllPath) );
                // (IntPtr)1 is resource ID 1, the only ID counted when the count is 1.
                reslt = SaveTypelibData( comLibrary, (IntPtr)1, dstTlbPathname );
            }
            else
            {
                // Starts true and is ANDed with each result, so every resource is still attempted
                // after one fails. Example: with three resources where the second write fails,
                // a.1.tlb and a.3.tlb are written and the result is false.
                reslt = true;
                for ( int rsrcIdx = 0; rsrcIdx < numTypeLibResources; rsrcIdx += 1 )
                {
                    string dstTlbPathname = 
                        GetTypeLibPathFromAssemblyPath( Path.GetFullPath(dllPath), rsrcIdx + 1 );
                    reslt &= SaveTypelibData( comLibrary, (IntPtr)(rsrcIdx + 1), dstTlbPathname );
                }
            }

            // Once the load has succeeded, the handle is freed on both the no-typelib path and the
            // normal path.
            FreeLibrary( comLibrary );
            return reslt;
        }

        /// <summary>
        /// Loads the library from its absolute path and registers it, with that path as its
        /// location and the library's folder as its help folder. HRESULTs are logged as eight hex
        /// digits, so -2147467259 appears as 80004005.
        /// </summary>
        public static bool RegisterTypeLibrary( string tlbPath )
        {
            IntPtr  tlbPtr  = IntPtr.Zero;
            int     hr;
            string  pathFull    = Path.GetFullPath(tlbPath);
            
            hr = LoadTypeLib(pathFull, ref tlbPtr);
            if ( hr != 0 )
            {
                string message;
                message = "Typelib load failed with HRESULT Error " + hr.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "RegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
            }

            hr = RegisterTypeLib(tlbPtr, pathFull, Path.GetDirectoryName(pathFull));
            // The pointer is released right after RegisterTypeLib, before the result is checked,
            // so it is freed on both outcomes.
            Marshal.Release(tlbPtr);
            if ( hr != 0 )
            {
                string message;
                message = "Typelib registration failed with HRESULT Error " + hr.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "RegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
            }

            TypeLibraryService.WriteIf(
                TypeLibraryService.LoggingInfo,
                "FENRILIA.Dev.Tools.ComReg",
                "RegisterTypeLibrary",
                TypeLibraryService.LogLevel,
                "The Typelib information was successfully registered",
                true);

            return true;
        }

        /// <summary>
        /// Unregistration needs the identity stored in TYPELIBATTR, so the file must still exist
        /// and load. Its GUID, version and locale, not its path, select the registry entries that
        /// are removed, and the platform is fixed to SYS_WIN32.
        /// </summary>
        public static bool UnRegisterTypeLibrary( string tlbPath )
        {
            IntPtr	tlbPtr  = IntPtr.Zero;
            string  pathFull    = Path.GetFullPath(tlbPath);

            ITypeLib tLib = LoadTypeLibrary(pathFull);
            if ( null == tLib )
            {
                string message;
                message = "Typelib load failed with NULL result for the ITypeLib2 Interface";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
            }

			// tlbPtr is reused to hold the TYPELIBATTR block. The block is handed back with
			// ReleaseTLibAttr after the unregister call, whatever that call returns.
			tLib.GetLibAttr(out tlbPtr);
            if ( IntPtr.Zero == tlbPtr )
            {
                string message;
                message = "Failed to get the Typelib Attribute, Unregistering failed";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
            }

			System.Runtime.InteropServices.ComTypes.TYPELIBATTR tAttr;
			tAttr = new System.Runtime.InteropServices.ComTypes.TYPELIBATTR();
			tAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)
				Marshal.PtrToStructure( tlbPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR) );

			int hr = UnRegisterTypeLib(
				ref tAttr.guid, 
				tAttr.wMajorVerNum, 
				tAttr.wMinorVerNum, 
				tAttr.lcid, 
				System.Runtime.InteropServices.ComTypes.SYSKIND.SYS_WIN32 );

            if ( hr != 0 )
            {
                string message;
                message = "Typelib unregistration failed with HRESULT Error " + hr.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }
            tLib.ReleaseTLibAttr(tlbPtr);
            // Dropping the reference leaves the release of the COM object to the garbage
            // collector.
            tLib = null;

            if ( hr == 0 )
            {
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    "The Typelib information was successfully unregistered",
                    true);
            }

            return (0 == hr);
		}

        /// <summary>
        /// Runs the DLL's own DllRegisterServer through DllRegisterService and logs the outcome,
        /// including the failing HRESULT in hex. Clear then drops the emitted type and the shared
        /// module builder before the method returns.
        /// </summary>
        public static bool DllRegisterCOMLibrary( string dllPath )
        {
            DllRegisterService dllSvc = new DllRegisterService(dllPath);
            bool reslt = dllSvc.Register();

            if ( reslt )
            {
                string message = "Unmanaged COM Library registration succeeded";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }
            else
            {
                string message = "Unmanaged COM Library registration failed with HRESULT " + dllSvc.LastError.ToString("X8");
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }

            dllSvc.Clear();

            return reslt;
        }

        /// <summary>
        /// Counterpart that calls DllUnregisterServer, with the same logging and cleanup.
        /// </summary>
        public static bool DllUnRegisterCOMLibrary( string dllPath )
        {
            DllRegisterService dllSvc = new DllRegisterService(dllPath);
            bool reslt = dllSvc.UnRegister();

            if ( reslt )
            {
                string message = "Unmanaged COM Library unregistration succeeded";

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }
            else
            {
                string message = "Unmanaged COM Library unregistration failed with HRESULT " + dllSvc.LastError.ToString("X8");

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterTypeLibrary",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }

            dllSvc.Clear();

            return reslt;
        }

        /// <summary>
        /// Wraps the overload below in the CreateAssemblyAppDomain and FreeAssemblyAppDomain pair,
        /// so dependencies resolve from the assembly's folder.
        /// </summary>
        public static bool RegisterAssemblyForCOMInterop( 
            string                    assemblyPath, 
            AssemblyRegistrationTypes asmRegType)
        {
            AppDomain  asmDomain = CreateAssemblyAppDomain(assemblyPath);
            bool       reslt     = RegisterAssemblyForCOMInterop(assemblyPath, asmRegType, asmDomain);

            FreeAssemblyAppDomain(asmDomain);

            return reslt;
        }

        /// <summary>
        /// Registers the assembly with RegistrationServices, then optionally installs it in the
        /// GAC, then optionally exports and registers its type library. regCodeBase adds
        /// SetCodeBase, regGAC adds the cache step and regWithTlb adds the type-library step.
        /// Example: regCodeBase | regWithTlb (0x101) registers with a code base, skips the cache
        /// and writes and registers name.tlb.
        /// </summary>
        public static bool RegisterAssemblyForCOMInterop(string assemblyPath, AssemblyRegistrationTypes asmRegType, AppDomain asmDomain)
        {
            Assembly                    asm;
            RegistrationServices        rsvc;
            string                      message;
            bool                        useCodeBase;
            bool                        putInGac;

            try
            {
                rsvc = new RegistrationServices();

                asm = LoadAssembly(assemblyPath, asmDomain);
                if ( null == asm )
                {
                    message  = "Assembly load failed, the Assembly Resolver was unable to locate the specified assembly\r\n";
                    message += "Assembly Path: [" + assemblyPath + "]";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingError,
                        "FENRILIA.Dev.Tools.ComReg",
                        "RegisterAssemblyForCOMInterop",
                        TypeLibraryService.LogLevel,
                        message,
                        true);
                    return false;
                }

                // Each bit test is true when that bit is set, whatever the other bits are.
                useCodeBase = ((asmRegType & AssemblyRegistrationTypes.regCodeBase) == 0)?false:true;
                putInGac    = ((asmRegType & AssemblyRegistrationTypes.regGAC)      == 0)?false:true;

                // A false return from RegisterAssembly counts as failure here and skips both the
                // GAC step and the type-library step.
                if ( false == rsvc.RegisterAssembly(asm,
                    useCodeBase ? AssemblyRegistrationFlags.SetCodeBase : AssemblyRegistrationFlags.None ) )
                {
                    return false;
                }

                if ( putInGac )
                {
                    // With an empty reference and forceFusionUse false, gacutil is used when it is
                    // found in the runtime folder; otherwise the fusion API is used.
                    GACSupport.RegisterAssembly(assemblyPath, "", false);
                }
            }
            catch(Exception e)
            {
                message = "Assembly registration failed with an exception:\r\n";
                message = message + e.Message + "\r\n";
                message = message + e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "RegisterAssemblyForCOMInterop",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
                return false;
            }

            bool    reslt   = false;
            bool    regTlb  = ((asmRegType & AssemblyRegistrationTypes.regWithTlb) == 0)?false:true;

            // The type library always goes to the assembly path with a .tlb extension, the same
            // path UnRegisterAssemblyForCOMInterop looks for.
            if ( regTlb )
            {
                // If we are still here, then we need to extract the assembly interface to Typelib and then register it!
                string dstTlbPathname = Path.GetFullPath(
                    GetTypeLibPathFromAssemblyPath(assemblyPath));

                if ( ! ExtractAssemblyTypeLib( asm, dstTlbPathname ) )
                {
                    return false;
                }

                reslt = RegisterTypeLibrary( dstTlbPathname );
                if ( reslt )
                {
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingInfo,
                        "FENRILIA.Dev.Tools.ComReg",
                        "RegisterAssemblyForCOMInterop",
                        TypeLibraryService.LogLevel,
                        "The .NET Assembly was successfully registered for COM Interoperation",
                        true);
                }

                return reslt;
            }

            // Without regWithTlb, a successful RegisterAssembly is enough.
            return true;
        }

        /// <summary>
        /// Wraps the overload below in the resolver hook for the assembly's folder.
        /// </summary>
        public static bool UnRegisterAssemblyForCOMInterop(
            string assemblyPath, 
            bool removeFromGAC,
            bool removeTlb)
        {
            AppDomain  asmDomain = CreateAssemblyAppDomain(assemblyPath);
            bool       reslt     = UnRegisterAssemblyForCOMInterop(assemblyPath, removeFromGAC, removeTlb, asmDomain);

            FreeAssemblyAppDomain(asmDomain);

            return reslt;
        }

        /// <summary>
        /// Removes the type-library registration first, then the assembly's COM registration, then
        /// optionally its GAC entry. The type-library step works on name.tlb next to the assembly:
        /// an existing file is unregistered directly. A missing file is exported there first so its
        /// identity can be read, and the new file is left in place.
        /// </summary>
        public static bool UnRegisterAssemblyForCOMInterop(
            string      assemblyPath, 
            bool        removeFromGAC,
            bool        removeTlb,
            AppDomain   asmDomain)
        {
            // Get to the Typelib pathname
            string tlbPath  = Path.GetFullPath(GetTypeLibPathFromAssemblyPath(assemblyPath));

            // Check for a typelib and unregister it, if it exists
            bool    tlbExists   = File.Exists(tlbPath);
            // Runs before the assembly is loaded, so an existing .tlb is unregistered even when
            // the assembly later fails to load.
            if ( tlbExists )
            {
                if ( removeTlb )
                    UnRegisterTypeLibrary(tlbPath);
            }

            Assembly                    asm;
            RegistrationServices        rsvc;
            string                      message;
 
            try
            {
                rsvc = new RegistrationServices();

                asm = LoadAssembly(assemblyPath, asmDomain);
                if ( null == asm )
                {
                    message  = "Assembly load failed, the Assembly Resolver was unable to locate the specified assembly\r\n";
                    message += "Assembly Path: [" + assemblyPath + "]";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingError,
                        "FENRILIA.Dev.Tools.ComReg",
                        "UnRegisterAssemblyForCOMInterop",
                        TypeLibraryService.LogLevel,
                        message,
                        true);
                    return false;
                }

                // Redundant work, but need to do it if the Typelib for the assembly does not exist
                if ( false == tlbExists )
                {
                    if ( removeTlb )
                    {
                        if ( false == ExtractAssemblyTypeLib( asm, tlbPath ) )
                        {
                            return false;
                        }

                        // Confirms the exporter actually wrote the file before it is loaded again
                        // for unregistration.
                        if ( false == File.Exists(tlbPath) )
                        {
                            return false;
                        }

                        if ( ! UnRegisterTypeLibrary( tlbPath ) )
                        {
                            return false;
                        }
                    }
                }

                // A false return is logged and returned before the GAC step, so a cache entry
                // stays when the COM unregistration fails.
                if ( false == rsvc.UnregisterAssembly( asm ) )
                {
                    message = "Assembly unregistration failed through the .NET Registration Services";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingError,
                        "FENRILIA.Dev.Tools.ComReg",
                        "UnRegisterAssemblyForCOMInterop",
                        TypeLibraryService.LogLevel,
                        message,
                        true);
                    return false;
                }

                if ( removeFromGAC )
                {
                    // GACSupport receives the file path and removes the assembly by the full
                    // display name read from that file.
                    GACSupport.UnRegisterAssembly(assemblyPath, "", false);
                }

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterAssemblyForCOMInterop",
                    TypeLibraryService.LogLevel,
                    "The .NET Assembly was successfully unregistered for COM Interoperation",
                    true);
                return true;
            }
            catch(Exception e)
            {
                message = "Assembly unregistration failed with an exception:\r\n";
                message = message + e.Message + "\r\n";
                message = message + e.StackTrace;
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingError,
                    "FENRILIA.Dev.Tools.ComReg",
                    "UnRegisterAssemblyForCOMInterop",
                    TypeLibraryService.LogLevel,
                    message,
                    true);
            }

            return false;
        }

        /// <summary>
        /// The match needs a trailing space, so one is added to the line first, and "-silent" is
        /// found as the last word on the line as well.
        /// </summary>
        private static bool GetSilentToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-silent "))
                ||   (-1 < cmdLine.IndexOf("/silent ")) );
        }

        /// <summary>
        /// Follows the same trailing-space rule as GetSilentToken: the switch matches when followed
        /// by a space or at the end of the line. Both the "-" and "/" prefixes are accepted, and
        /// the match is case-sensitive.
        /// </summary>
        private static bool GetCodeBaseToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-codebase "))
                ||   (-1 < cmdLine.IndexOf("/codebase ")) );
        }

        /// <summary>
        /// Example: "/r /gac" becomes "/r /gac " and matches "/gac ".
        /// </summary>
        private static bool GetGACToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-gac "))
                ||   (-1 < cmdLine.IndexOf("/gac ")) );
        }

        /// <summary>
        /// ParseCommandLine turns this switch into tknTlb, and ApplicationExecutionContext turns it
        /// into TlbExtraction.
        /// </summary>
        private static bool GetTlbToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-tlb "))
                ||   (-1 < cmdLine.IndexOf("/tlb ")) );
        }

        /// <summary>
        /// Returns the integer after the first of "-log=", "-loglevel=", "/log=" or "/loglevel="
        /// that is found. It returns -1 for an empty line, no switch, or a value that is not a
        /// base-10 integer; the value ends at the next space or the end of the line. Example: in
        /// "-r -log=3 -f=a.dll" the value starts at 8, the space is at 9, and the text "3" gives 3.
        /// </summary>
        private static int GetLogToken( string cmdLine )
        {
            string      strArg  = string.Empty;

            if ( null == cmdLine || cmdLine == string.Empty )
                return -1;

            // "-log=" is tested before "-loglevel=" but does not occur inside it, so the long form
            // still reaches its own branch.
            int logLevelArgPos = cmdLine.IndexOf("-log=");
            if ( logLevelArgPos > -1 )
            {
                logLevelArgPos += "-log=".Length;
            }
            else if ( (logLevelArgPos=cmdLine.IndexOf("-loglevel=")) > -1 )
            {
                logLevelArgPos += "-loglevel=".Length;
            }
            else if ( (logLevelArgPos=cmdLine.IndexOf("/log=")) > -1 )
            {
                logLevelArgPos += "/log=".Length;
            }
            else if ( (logLevelArgPos=cmdLine.IndexOf("/loglevel=")) > -1 )
            {
                logLevelArgPos += "/loglevel=".Length;
            }

            if ( logLevelArgPos == -1 )
            {
                return -1;
            }

            int endArgPos = cmdLine.IndexOf( " ", logLevelArgPos+1 );
            if ( endArgPos == -1 )
            {
                endArgPos = cmdLine.Length;
            }

            try
            {
                strArg = cmdLine.Substring(logLevelArgPos, (endArgPos-logLevelArgPos) );

                return Convert.ToInt32( strArg, 10 );
            }
            catch(Exception e)
            {
                Exception inner = e.InnerException;
                return -1;
            }
        }

        /// <summary>
        /// Matches "-r " or "/r " anywhere, including inside other text, and needs the trailing
        /// space like the other boolean switches, so one is added to the line first for a switch
        /// at its very end.
        /// </summary>
        private static bool GetRegisterToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-r "))
                ||   (-1 < cmdLine.IndexOf("-register "))
                ||   (-1 < cmdLine.IndexOf("/r "))
                ||   (-1 < cmdLine.IndexOf("/register "))
                );
        }

        /// <summary>
        /// Matches "-u ", "-unregister ", "/u " or "/unregister " after a space is appended. As in
        /// the register test, the short forms also match inside longer text.
        /// </summary>
        private static bool GetUnregisterToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            cmdLine += " ";
            return ( (-1 < cmdLine.IndexOf("-u "))
                ||   (-1 < cmdLine.IndexOf("-unregister "))
                ||   (-1 < cmdLine.IndexOf("/u "))
                ||   (-1 < cmdLine.IndexOf("/unregister "))
                );
        }

        /// <summary>
        /// "-?" and "/?" match anywhere in the line, without the word boundaries used for -h and
        /// -help.
        /// </summary>
        private static bool GetHelpToken( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            // -h[elp] and /h[elp] count only as whole words, so a path such as "my-header.tlb"
            // or "/home/x.dll" asks for no help.
            cmdLine = " " + cmdLine + " ";
            return ( (-1 < cmdLine.IndexOf(" -h ")) || (-1 < cmdLine.IndexOf(" -help "))
                ||   (-1 < cmdLine.IndexOf(" /h ")) || (-1 < cmdLine.IndexOf(" /help "))
                ||   (-1 < cmdLine.IndexOf("-?"))
                ||   (-1 < cmdLine.IndexOf("/?"))
                );
        }

        /// <summary>
        /// Returns the path after the first of "-f=", "-file=", "/f=" or "/file=", or an empty
        /// string. A value that starts with a double quote runs to the next quote, or to the end of
        /// the line if none follows, and the quotes are dropped; otherwise it runs to the next
        /// space. Example: -r -f="C:\My Libs\a.dll" -tlb yields C:\My Libs\a.dll, and -f=a.dll -r
        /// yields a.dll.
        /// </summary>
        private static string GetFileToken( string cmdLine )
        {
            string strArg = string.Empty;

            if ( null == cmdLine || cmdLine == string.Empty )
                return string.Empty;

            int fnArgPos = cmdLine.IndexOf("-f=");
            if ( fnArgPos > -1 )
            {
                fnArgPos += "-f=".Length;
            }
            else if ( (fnArgPos=cmdLine.IndexOf("-file=")) > -1 )
            {
                fnArgPos += "-file=".Length;
            }
            else if ( (fnArgPos=cmdLine.IndexOf("/f=")) > -1 )
            {
                fnArgPos += "/f=".Length;
            }
            else if ( (fnArgPos=cmdLine.IndexOf("/file=")) > -1 )
            {
                fnArgPos += "/file=".Length;
            }

            if ( fnArgPos == -1 )
            {
                return string.Empty;
            }

            int endArgPos = cmdLine.Length;

            // Reading cmdLine[fnArgPos] requires at least one character after the switch.
            if ( cmdLine[fnArgPos] == '"' )
            {
                endArgPos = cmdLine.IndexOf( "\"", fnArgPos+1 );
                if ( endArgPos == -1 )
                {
                    endArgPos = cmdLine.Length;
                }
                fnArgPos += 1;
            }
            else
            {
                endArgPos = cmdLine.IndexOf( " ", fnArgPos+1 );
                if ( endArgPos == -1 )
                {
                    endArgPos = cmdLine.Length;
                }
            }

            strArg = cmdLine.Substring(fnArgPos, (endArgPos-fnArgPos) );

            return strArg;
        }

        /// <summary>
        /// Builds the token bits for one command line and stores the file switch value in
        /// fileParam. An empty or blank line gives tknCmdLineEmpty and leaves fileParam untouched,
        /// and help gives tknHelp. -r together with -u gives tknUnknown; otherwise the result is
        /// one of tknRegister, tknUnregister or tknFile, plus tknTlb and tknSilent when present.
        /// Example: "-silent -r -tlb -f=a.dll" gives 0x2 | 0x80 | 0x1 = 0x83, with fileParam
        /// "a.dll".
        /// </summary>
        private static BatchScriptCommandTokens ParseCommandLine( 
            string cmdLine,
            ref string fileParam)
        {
            BatchScriptCommandTokens tokens = BatchScriptCommandTokens.tknCmdLineEmpty;

            if ( null == cmdLine || cmdLine == string.Empty )
                return tokens;
            if ( 1 > cmdLine.Trim().Length )
                return tokens;

            // Help is checked before anything else; -h[elp] and /h[elp] count only as whole
            // words.
            if ( GetHelpToken( cmdLine ) )
                return BatchScriptCommandTokens.tknHelp;

            bool reg        = GetRegisterToken( cmdLine );
            bool unreg      = GetUnregisterToken( cmdLine);
            bool silent     = GetSilentToken( cmdLine );
            bool regTlb     = GetTlbToken( cmdLine );
            fileParam       = GetFileToken( cmdLine );

            // Register and unregister together contradict each other; tknUnknown makes
            // ExecuteOperation print the usage text.
            if ( reg && unreg )
                return BatchScriptCommandTokens.tknUnknown;

            if ( reg )
                tokens = BatchScriptCommandTokens.tknRegister;
            else if ( unreg)
                tokens = BatchScriptCommandTokens.tknUnregister;
            else
                tokens = BatchScriptCommandTokens.tknFile;

            if ( regTlb )
                tokens |= BatchScriptCommandTokens.tknTlb;

            if ( silent )
                tokens |= BatchScriptCommandTokens.tknSilent;

            return tokens;
        }

        /// <summary>
        /// Writes each usage line to the console in order.
        /// </summary>
        private static void PrintUsage()
        {
            foreach ( string usageLine in arrUsageLines )
            {
                System.Console.WriteLine( usageLine );
            }
        }

        // Additional command line support
        public static bool IsCommandLineEmpty( string cmdLine )
        {
            // A whitespace-only line counts as empty, the same test ParseCommandLine applies
            // before it looks for switches.
            if ( null == cmdLine || cmdLine == string.Empty ||
                 1 > cmdLine.Trim().Length )
                return true;
            return false;
        }

        public static bool IsCommandLineRequestingHelp( string cmdLine )
        {
            return GetHelpToken( cmdLine );
        }

        public static bool IsCommandLineRequestingNoConsole( string cmdLine )
        {
            if ( null == cmdLine || cmdLine == string.Empty )
                return false;
            // A plain substring test without the trailing-space rule, so "-nocon", "-noconsole"
            // and any longer word starting with them all match.
            return ( (-1 < cmdLine.IndexOf("-nocon"))
                ||   (-1 < cmdLine.IndexOf("/nocon"))
                );
        }

        /// <summary>
        /// Returns -1 when no log switch is given, and ApplicationExecutionContext stores that
        /// value as its LogLevel.
        /// </summary>
        public static int GetLoggingLevel( string cmdLine )
        {
            return GetLogToken( cmdLine );
        }

        /// <summary>
        /// Takes the process's first parsed argument and returns the raw line from where that
        /// argument starts, cutting off the program name. For a file switch only "-f=" or "/f=" is
        /// searched, because argument parsing removes quotes and the full argument text may not
        /// occur in the raw line. Example: raw line comreg.exe -f="a b.dll" -r, whose first
        /// argument is -f=a b.dll, yields -f="a b.dll" -r. The result is empty when there is no
        /// argument or it is not found.
        /// </summary>
        public static string GetCommandLineArguments( string cmdLine )
        {
            string[] argsAry = System.Environment.GetCommandLineArgs();

            if ( argsAry.Length < 2 )
            {
                return string.Empty;
            }

            string cmdArg = argsAry[1];

            // Okay we can only cut off the command line if this is the file name switch
            int cmdSwitchIdx = cmdArg.IndexOf("-f=", StringComparison.CurrentCultureIgnoreCase );
            if ( cmdSwitchIdx > -1 )
            {
                cmdArg = "-f=";
            }
            else
            {
                cmdSwitchIdx = cmdArg.IndexOf("/f=", StringComparison.CurrentCultureIgnoreCase );
                if ( cmdSwitchIdx > -1 )
                {
                    cmdArg = "/f=";
                }
            }

            cmdSwitchIdx = cmdLine.IndexOf( cmdArg, StringComparison.CurrentCultureIgnoreCase );
            if ( cmdSwitchIdx == -1 )
            {
                return string.Empty;
            }

            return cmdLine.Substring( cmdSwitchIdx, cmdLine.Length - cmdSwitchIdx );
        }

        // Commandline Execution services
        public static bool ExecuteOperation( 
            string cmdLine,
            ApplicationExecutionContext context)
        {
            // Parses the line, logs the request and then chooses an action from the path's type.
            // For assemblies, the codebase, GAC and type-library options come from context, not
            // from the parsed tokens. Returns the result of the operation, and false when no path
            // is given or its type is unknown.
            string msg;

            // Parse the command line
            string                   param = string.Empty;
            BatchScriptCommandTokens tokens;
            tokens = ParseCommandLine( cmdLine, ref param );

            msg = "Executing operation of type: " + tokens.ToString() + "\r\n";
            msg = msg + "Pathname: [" + param + "]";
            TypeLibraryService.WriteIf(
                TypeLibraryService.LoggingInfo,
                "FENRILIA.Dev.Tools.ComReg",
                "ExecuteOperation",
                TypeLibraryService.LogLevel,
                msg,
                true);

            // A help request and a contradictory -r/-u line both print usage and count as success.
            // An empty line yields tknCmdLineEmpty and no path instead, so it falls to the next
            // check, prints usage and returns false.
            if ( BatchScriptCommandTokens.tknUnknown == tokens || BatchScriptCommandTokens.tknHelp == tokens )
            {
                // Print the usage and leave
                PrintUsage();
                return true;
            }

            if ( (param == null) || (param == string.Empty) )
            {
                PrintUsage();
                return false;
            }

            // Classification may load the file with LoadLibrary, so a DLL's initialization code
            // runs before any switch is acted on.
            InputFileTypes pathnameType = GetPathnameType( param );
            if ( (pathnameType == InputFileTypes.iftUnknown) )
            {
                msg = "Pathname: [" + param + "] is of an unknown type, no operation will be executed";
                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExecuteOperation",
                    TypeLibraryService.LogLevel,
                    msg,
                    true);
                return false;
            }

            // Operator precedence makes this "list file OR (plain -f with a type other than
            // assembly, typelib container, COM library or executable)". A bare executable given
            // with only -f is reported below, not read as a list file.
            if ( pathnameType == InputFileTypes.iftListInputFile ||
                 tokens == BatchScriptCommandTokens.tknFile &&
                 ( pathnameType != InputFileTypes.iftDotNetAssembly &&
                   pathnameType != InputFileTypes.iftTypelibContainer &&
                   pathnameType != InputFileTypes.iftUnmanagedExecutable &&
                   pathnameType != InputFileTypes.iftUnmanagedCOMLibrary ) )
            {
                return ExecuteOperationBatch( param );
            }

            // Services that require the assembly domain
            if ( pathnameType == InputFileTypes.iftDotNetAssembly )
            {
                // Hooks the resolver for the assembly's folder on the current domain;
                // FreeAssemblyAppDomain below removes it after whichever operation runs.
                AppDomain domain = CreateAssemblyAppDomain(param);

                msg    = "";
                bool reslt      = false;

                // The bits are tested in the order register, unregister, tlb, so -tlb given with
                // -r or -u only modifies those operations.
                if ( ( tokens & BatchScriptCommandTokens.tknRegister ) > 0 )
                {
                    msg = msg + "Registering .NET Assembly for COM Interoperability\r\n";
                    
                    AssemblyRegistrationTypes asmRegTypes;
                    // Codebase and GAC exclude each other here: with both set, or neither, the
                    // default registration is used. Example: "-r -codebase -gac -tlb" gives
                    // regDefault | regWithTlb = 0x100.
                    if ( context.CodebaseFlag && !context.GacFlag )
                    {
                        asmRegTypes = AssemblyRegistrationTypes.regCodeBase;
                    }
                    else if ( !context.CodebaseFlag && context.GacFlag )
                    {
                        asmRegTypes = AssemblyRegistrationTypes.regGAC;
                    }
                    else
                    {
                        asmRegTypes = AssemblyRegistrationTypes.regDefault;
                    }

                    if ( context.TlbExtraction )
                    {
                        asmRegTypes |= AssemblyRegistrationTypes.regWithTlb;
                    }

                    reslt = RegisterAssemblyForCOMInterop( param, asmRegTypes, domain );
                }
                else if ( (tokens & BatchScriptCommandTokens.tknUnregister) > 0 )
                {
                    msg = msg + "UnRegistering .NET Assembly for COM Interoperability\r\n";
                    // With the GAC flag the assembly is also removed from the cache, and with -tlb
                    // its type library is also unregistered.
                    reslt = UnRegisterAssemblyForCOMInterop( param, context.GacFlag, context.TlbExtraction, domain );
                }
                else if ( (tokens & BatchScriptCommandTokens.tknTlb) > 0 )
                {
                    msg = msg + "Extracting the Typelib Information from a .NET Assembly\r\n";
                    // The empty path selects name.tlb next to the assembly.
                    reslt = ExtractAssemblyTypeLib( param, string.Empty, domain );
                }
                else
                {
                    // An assembly given with -f alone, without -tlb, reaches this branch and
                    // succeeds without doing anything.
                    msg = msg + "Unrecognized operation request - nothing to do!\r\n";
                    reslt = true;
                }

                FreeAssemblyAppDomain( domain );
                domain = null;

                msg = msg + "Overall operation result: " + (reslt?"Success!":"Failure!");

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExecuteOperation",
                    TypeLibraryService.LogLevel,
                    msg,
                    true);

                return reslt;
            }

            // Services that require COM interop (ITypelib etc.)
            if ( pathnameType == InputFileTypes.iftUnmanagedCOMLibrary )
            {
                param = Path.GetFullPath( param ); // Very important! Converts a relative path within an application domain to an absolute path
                // DllRegisterService binds the DLL's entry points through a dynamic P/Invoke type
                // at construction, and Clear below drops that type.
                DllRegisterService dllSvc = new DllRegisterService( param );

                msg    = "";
                bool reslt      = false;

                if ( ( tokens & BatchScriptCommandTokens.tknRegister ) > 0 )
                {
                    msg = msg + "Registering an Unmanaged COM Library\r\n";
                    reslt = dllSvc.Register();
                }
                else if ( (tokens & BatchScriptCommandTokens.tknUnregister) > 0 )
                {
                    msg = msg + "UnRegistering an Unmanaged COM Library\r\n";
                    reslt = dllSvc.UnRegister();
                }
                else if ( (tokens & BatchScriptCommandTokens.tknTlb) > 0 )
                {
                    msg = msg + "Extracting the Typelib Information from an Unmanaged COM Library\r\n";
                    // The extracted files are named after the DLL: name.tlb, or name.1.tlb,
                    // name.2.tlb and so on.
                    reslt = ExtractUnmanagedCOMTypelib( param, context );
                }
                else
                {
                    msg = msg + "Unrecognized operation request - nothing to do!\r\n";
                    reslt = true;
                }

                msg = msg + "Overall operation result: " + (reslt?"Success!":"Failure!");

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExecuteOperation",
                    TypeLibraryService.LogLevel,
                    msg,
                    true);

                dllSvc.Clear();

                return reslt;
            }

            if ( pathnameType == InputFileTypes.iftTypelibContainer )
            {
                msg = "";
                bool reslt = false;

                param = Path.GetFullPath( param ); // Very important! Converts a relative path within an application domain to an absolute path

                if ( (tokens & BatchScriptCommandTokens.tknRegister) > 0 )
                {
                    msg = msg + "Registering a Typelib Container\r\n";
                    reslt = RegisterTypeLibrary( param );
                }
                else if ( (tokens & BatchScriptCommandTokens.tknUnregister) > 0 )
                {
                    msg = msg + "UnRegistering a Typelib Container\r\n";
                    reslt = UnRegisterTypeLibrary( param );
                }
                else
                {
                    // Type libraries have no extract action, so -tlb alone ends here with success.
                    msg = msg + "Unrecognized operation request - nothing to do!\r\n";
                    reslt = true;
                }

                msg = msg + "Overall operation result: " + (reslt?"Success!":"Failure!");

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExecuteOperation",
                    TypeLibraryService.LogLevel,
                    msg,
                    true);

                return reslt;
            }

            // Executables without a type library are only reported, and the call counts as
            // success.
            if ( pathnameType == InputFileTypes.iftUnmanagedExecutable )
            {
                msg = "Can not process unmanaged executables, that do not contain Typelib resources\r\n";
                bool reslt  = true;

                msg = msg + "Overall operation result: " + (reslt?"Success!":"Failure!");

                TypeLibraryService.WriteIf(
                    TypeLibraryService.LoggingInfo,
                    "FENRILIA.Dev.Tools.ComReg",
                    "ExecuteOperation",
                    TypeLibraryService.LogLevel,
                    msg,
                    true);

                return reslt;
            }

            // Reached only for a path type that no branch above handles.
            return false;
        }

        /// <summary>
        /// Runs a list file line by line. Blank lines and lines starting with ';' are skipped, and
        /// a line containing "&lt;listfile" sets the log level. Every other line runs through
        /// ExecuteOperation as its own command line. A failing line is logged at info level and the
        /// batch continues; the method returns true unless reading the file throws.
        /// </summary>
        public static bool ExecuteOperationBatch(string listFile)
        {
            StreamReader    fin;
            string          cmdLine = null;
            string          msg;
            bool            reslt;
            int             dbgLevel;
            bool            doLogging = false;

            fin = new StreamReader( listFile );
            while ( (cmdLine = fin.ReadLine()) != null )
            {
                if ( cmdLine == string.Empty )
                    continue;
                
                if ( cmdLine[0] == ';' )
                {
                    // This is a comment line
                    continue;
                }

                // Any line containing the tag, not only the first, is handled here. Example:
                // <listfile loglevel=3 > yields "3" ending at the space, and <listfile
                // loglevel=3/> ends at the slash. <listfile loglevel=3> has neither after the
                // value and is skipped without changing logging.
                if ( -1 < cmdLine.IndexOf("<listfile", StringComparison.CurrentCultureIgnoreCase) )
                {
                    // Batch processing info
                    int logLevelArgPos = cmdLine.IndexOf(
                        "loglevel=",
                        StringComparison.CurrentCultureIgnoreCase);
                    if ( logLevelArgPos == -1 )
                        continue;
                    int logLevelEndArgPos = cmdLine.IndexOf(" ", logLevelArgPos+"loglevel=".Length);
                    if ( -1 == logLevelEndArgPos )
                    {
                        logLevelEndArgPos = cmdLine.IndexOf("/", logLevelArgPos+"loglevel=".Length);
                        if ( -1 == logLevelEndArgPos )
                        {
                            continue;
                        }
                    }
                    try
                    {
                        logLevelArgPos += "loglevel=".Length;
                        dbgLevel = int.Parse( cmdLine.Substring(logLevelArgPos, (logLevelEndArgPos-logLevelArgPos)) );
                        // A level of 0 or less, or text that int.Parse rejects, leaves logging as
                        // it was.
                        if ( dbgLevel > 0 )
                        {
                            // StartLogging returns true even when a logger already existed, so the
                            // StopLogging at the end then writes and closes that logger as well.
                            doLogging = StartLogging( dbgLevel );
                        }
                    }
                    catch(Exception e)
                    {
                        Exception inner = e.InnerException;
                    }
                    continue;
                }

                if ( false == GetSilentToken( cmdLine ) )
                {
                    // Each batch line is parsed as if -silent were given, so its tokens carry
                    // tknSilent. The prefix sits before the line, so GetFileToken still finds the
                    // path.
                    cmdLine = "-silent " + cmdLine;
                }

                // A fresh context is built for each line, so codebase, GAC and -tlb flags do not
                // carry over from one line to the next.
                ApplicationExecutionContext   context = new ApplicationExecutionContext(cmdLine);

                // A line whose path is another list file runs that file through this method
                // recursively.
                reslt = ExecuteOperation( cmdLine, context );
                if ( !reslt )
                {
                    msg = "Single operation execution has failed, please check the batch file syntax";
                    TypeLibraryService.WriteIf(
                        TypeLibraryService.LoggingInfo,
                        "FENRILIA.Dev.Tools.ComReg",
                        "ExecuteOperationBatch",
                        TypeLibraryService.LogLevel,
                        msg,
                        true);
                }
            }
            fin.Close();
            
            // Logging is stopped only when a header's StartLogging call returned true in this run.
            if ( doLogging )
            {
                StopLogging();
            }

            return true;
        }
		#endregion

        #region Private Static Members
        /// <summary>
        /// Shared by all callers without locking; while it is null every logging call is skipped.
        /// </summary>
        private static XmlDiagnosticLogger  _Logger = null;
        /// <summary>
        /// Printed line by line by PrintUsage. It describes the switches that the Get...Token
        /// parsers recognize, so a switch added to the parsers belongs here as well.
        /// </summary>
        private static readonly string[]    arrUsageLines = {
                                                "",
                                                "COM Register/Unregister Utility, version v1.0.5000, Build 15005",
                                                "Copyright (C) 2007 Quaveno IT Services",
                                                "",
                                                "Syntax:\tcomreg.exe [$parameters]",
                                                "Command Line parameters and their description",
                                                "",
                                                "-silent or /silent",
                                                "\tDo not output any information on the screen/console",
                                                "-r[egister] or /r[egister]",
                                                "\tRegister an assembly for COM interop, register a type library in",
                                                "\tthe registry or register an unmanaged COM executable",
                                                "-u[nregister] or /u[nregister]",
                                                "\tUnregister an assembly for COM interop, unregister a type library",
                                                "\tfrom the registry or unregister an unmanaged COM executable",
                                                "-tlb or /tlb",
                                                "\tExtract to file the Typelib information from a .NET Assembly or",
                                                "\tfrom an unmanaged COM executable. If omited no type library",
												"\twill be extracted at all. If present together with one of the",
                                                "\t/r or /u options, will force the assembly's Typelib",
                                                "\textraction & registration (with /r) or the assembly's Typelib",
                                                "\tunregistration and deletion (with /u). This option is ignored",
                                                "\twith input files that are not .NET assemblies.",
                                                "-f[ile]=$path or /f[ile]=$path",
                                                "\tThe pathname to register or unregister. $path can be enclosed in",
                                                "\tdouble quotation marks. The pathname can be a .NET Assembly,",
                                                "\ta COM Typelib Container. an unmanaged COM executable or a Listfile.",
                                                "\tThe Listfile is a normal text file whose first line ",
                                                "\tcontains the token <listfile> and then each following line",
                                                "\tcontains set of parameters describing the requested action.",
                                                "\tThese parameters must be among the ones listed here.",
                                                "-codebase or /codebase",
                                                "\tValid only for /r mode. Register a .NET Assembly with the",
                                                "\tCodeBase switch",
                                                "-gac or /gac",
                                                "\tRegister/Unregister a .NET Assembly in/from the Global Assembly Cache",
                                                "-nocon[sole], /nocon[sole]",
                                                "\tIf present on the command line this switch will hide the",
                                                "\tapplication's console",
                                                "-log[level]=N, /log[level]=N",
                                                "\tSpecifies the logging level. 0 - Off, 1 - Errors,",
                                                "\t2 - Errors and Warnings, 3 - Errors, Warnings and Infos,",
                                                "\t4 - Verbose (Log anything). Default level is 0 (Off)",
                                                "-h[elp], /h[elp], -? or /?",
                                                "\tLists this information on the screen/console",
                                                ""};
        #endregion
        #region Internal Classes
        /// <summary>
        /// Exporter callback sink. Reports from the converter are discarded, and ResolveRef returns
        /// null for every referenced assembly, so no type library is supplied for references.
        /// </summary>
        [ComVisible(false)]
		private class ConversionEventHandler : ITypeLibExporterNotifySink 
		{
			public void ReportEvent(
				ExporterEventKind   eventKind,
				int                 eventCode,
				string              eventMsg)
			{
			}

			public object ResolveRef( Assembly asm )
			{
				return null;
			}
		}

        /// <summary>
        /// A thin layer over the fusion cache API: the IAssemblyCache returned by
        /// CreateAssemblyCache installs and removes assemblies, and GetCachePath returns a cache
        /// folder. GACSupport uses it when gacutil.exe is absent or fusion is forced.
        /// </summary>
        [ComVisible(false)]
        public class FusionServices
        {
            /// <summary>
            /// Sequential Unicode layout that mirrors the native install reference. cbSize must
            /// hold the struct's marshaled size, which the constructors compute rather than
            /// hard-code, and StructureToPtr marshals the strings as native wide-string pointers.
            /// </summary>
            [
                StructLayout( LayoutKind.Sequential, CharSet=CharSet.Unicode )
            ]
            public struct FusionInstallReference
            {
                public uint cbSize;
                public uint dwFlags;
                public Guid guidScheme;
                [MarshalAs(UnmanagedType.LPWStr)] public string szIdentifier;
                [MarshalAs(UnmanagedType.LPWStr)] public string szNonCannonicalData;

                /// <summary>
                /// A reference whose scheme is RefCountFilepathGuid, whose identifier is the
                /// referencing file path, and whose non-canonical data is empty.
                /// </summary>
                public FusionInstallReference( string referencingAssemblyPath )
                {
                    this.cbSize                 = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FusionInstallReference));
                    this.dwFlags                = 0;
                    this.guidScheme             = RefCountFilepathGuid;
                    this.szIdentifier           = referencingAssemblyPath;
                    this.szNonCannonicalData    = "";
                }

                /// <summary>
                /// A reference whose scheme is RefCountUninstallSubkeyGuid, with the application
                /// token as identifier and the extra data in szNonCannonicalData.
                /// </summary>
                public FusionInstallReference(
                    string referencingAppToken,
                    string addRemoveAppsData )
                {
                    this.cbSize                 = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(FusionInstallReference));
                    this.dwFlags                = 0;
                    this.guidScheme             = RefCountUninstallSubkeyGuid;
                    this.szIdentifier           = referencingAppToken;
                    this.szNonCannonicalData    = addRemoveAppsData;
                }

                /// <summary>
                /// Scheme identifiers for guidScheme. The constructors use only
                /// RefCountFilepathGuid and RefCountUninstallSubkeyGuid.
                /// </summary>
                public static Guid RefCountUninstallSubkeyGuid  = new Guid("{8cedc215-ac4b-488b-93c0-a50a49cb2fb8}");
                public static Guid RefCountFilepathGuid         = new Guid("{b02f9d65-fb77-4f7a-afa5-b391309f11c9}");
                public static Guid RefCountOpaqueStringGuid     = new Guid("{2ec93463-b0c3-45e1-8364-327e96aea856}");
                public static Guid RefCountMSIGuid              = new Guid("{25df0fc1-7f97-4070-add7-4b13bbfd7cb8}");
            }

            /// <summary>
            /// Calls go through the native vtable by slot, so these methods must stay declared in
            /// exactly this order. PreserveSig makes each method return its HRESULT as an Int32
            /// instead of throwing.
            /// </summary>
            [
                ComImport,
                ComVisible(false),
                InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
                Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"),
            ]
            public interface IAssemblyCache
            {
                [ PreserveSig ]
                Int32 UninstallAssembly(
                    uint dwFlags,
                    [ MarshalAs(UnmanagedType.LPWStr) ] string pszAssemblyName,
                    IntPtr uninstallReference,
                    out uint pulDisposition );

                [ PreserveSig ]
                Int32 QueryAssemblyInfo(
                    uint dwFlags,
                    [ MarshalAs(UnmanagedType.LPWStr) ] string pszAssemblyName,
                    IntPtr pAsmInfo /* not used in our case */ );

                [ PreserveSig ]
                Int32 CreateAssemblyCacheItem(
                    uint dwFlags,
                    IntPtr pvReserved,
                    out IntPtr ppAsmItem,
                    [ MarshalAs(UnmanagedType.LPWStr) ] string pszAssemblyName );

                [ PreserveSig ]
                Int32 CreateAssemblyScavenger(
                    out object ppAsmScavenger );

                [ PreserveSig ]
                Int32 InstallAssembly(
                    uint dwFlags,
                    [ MarshalAs(UnmanagedType.LPWStr) ] string pszManifestFilePath,
                    IntPtr installReference);
            }

            /// <summary>
            /// Returns the cache interface through the out parameter; dwReserved is passed as 0.
            /// </summary>
            [ DllImport("Fusion.dll", CharSet = CharSet.Auto) ]
            private static extern int CreateAssemblyCache(
                out IAssemblyCache ppAsmCache,
                uint dwReserved);

            /// <summary>
            /// Fills pwzCachePath; pcchPath passes in the buffer size in characters.
            /// </summary>
            [ DllImport("Fusion.dll", CharSet = CharSet.Auto) ]
            private static extern int GetCachePath(
                int dwCacheFlags,
                StringBuilder pwzCachePath,
                ref uint pcchPath );

            /// <summary>
            /// AddAssemblyToCache installs with Refresh.
            /// </summary>
            [
                Flags
            ]
            public enum AssemblyCacheInstallFlags : uint
            {
                Refresh							= 0x00000001,
                ForceRefresh					= 0x00000002,
            }

            /// <summary>
            /// Bit values that choose which cache folder GetCachePath returns; GetGACPath forwards
            /// them unchanged.
            /// </summary>
            [
                Flags()
            ]
            public enum AssemblyCacheFlags
            {
                acfZap				= 0x1,
                acfGac				= 0x2,
                acfDownload			= 0x4,
            }

            /// <summary>
            /// Reads the IID from the GuidAttribute on IAssemblyCache, so it always matches the
            /// interface declaration.
            /// </summary>
            public static Guid IID_IAssemblyCache
            {
                get 
                {
                    Attribute attr = Attribute.GetCustomAttribute(typeof(IAssemblyCache), typeof(GuidAttribute));
                    return new Guid(((GuidAttribute)attr).Value);
                }
            }

            /// <summary>
            /// Installs the assembly file into the cache with the Refresh flag and returns the
            /// HRESULT, where 0 means success. With a referencing path, a file-path install
            /// reference is built in unmanaged memory and passed along; with a null or empty path
            /// no reference is passed.
            /// </summary>
            public static int AddAssemblyToCache(
                string assemblyPath,
                string referencingAppPath )
            {
                IAssemblyCache asmCache = null;
                int res = 0;

                IntPtr          pRefPtr = IntPtr.Zero;
                FusionInstallReference  installRef = new FusionInstallReference();

                if ( null != referencingAppPath && referencingAppPath != string.Empty )
                {
                    installRef = new FusionInstallReference( referencingAppPath );
                    pRefPtr = Marshal.AllocHGlobal( Marshal.SizeOf(typeof(FusionInstallReference)) );
                    // StructureToPtr allocates native copies of the two strings, and
                    // DestroyStructure below frees them before the block itself is freed.
                    Marshal.StructureToPtr(installRef, pRefPtr, false);
                }

                res = CreateAssemblyCache( out asmCache, 0/*Reserved constant*/ );
                if ( 0 != res )
                    return res;

                res = asmCache.InstallAssembly(
                    (uint)AssemblyCacheInstallFlags.Refresh,
                    assemblyPath,
                    pRefPtr);

                if ( IntPtr.Zero != pRefPtr )
                {
                    Marshal.DestroyStructure(pRefPtr, typeof(FusionInstallReference) );
                    Marshal.FreeHGlobal(pRefPtr);
                    pRefPtr = IntPtr.Zero;
                }

                return res;
            }

            /// <summary>
            /// Removes the assembly named by the full display name that AssemblyName.FullName
            /// produces and returns the HRESULT. The install reference is handled as in
            /// AddAssemblyToCache, and the disposition output is not examined.
            /// </summary>
            public static int RemoveAssemblyFromCache(
                string fullAssemblyName,
                string referencingAppPath )
            {
                IAssemblyCache asmCache = null;
                uint disposition = 0;
                int res = 0;

                IntPtr          pRefPtr = IntPtr.Zero;
                FusionInstallReference  installRef = new FusionInstallReference();

                if ( null != referencingAppPath && referencingAppPath != string.Empty )
                {
                    installRef = new FusionInstallReference( referencingAppPath );
                    pRefPtr = Marshal.AllocHGlobal( Marshal.SizeOf(typeof(FusionInstallReference)) );
                    Marshal.StructureToPtr(installRef, pRefPtr, false);
                }

                res = CreateAssemblyCache( out asmCache, 0/*Reserved constant*/ );
                if ( 0 != res )
                    return res;

                res = asmCache.UninstallAssembly(
                    0,
                    fullAssemblyName,
                    pRefPtr,
                    out disposition);

                if ( IntPtr.Zero != pRefPtr )
                {
                    Marshal.DestroyStructure(pRefPtr, typeof(FusionInstallReference) );
                    Marshal.FreeHGlobal(pRefPtr);
                    pRefPtr = IntPtr.Zero;
                }

                return res;
            }

            /// <summary>
            /// Sends a buffer of 1024 characters for fusion to fill. Only the HRESULT is checked,
            /// and the returned string is the path written into the buffer.
            /// </summary>
            public static string GetAssemblyCachePath(AssemblyCacheFlags flags)
            {
                StringBuilder pwzCachePath = new StringBuilder(1024);
                uint l = (uint)pwzCachePath.Capacity;
                int result = GetCachePath((int)flags,pwzCachePath,ref l);
                if(0!=result)
                    return string.Empty;
                return pwzCachePath.ToString();
            }
        }

        /// <summary>
        /// GAC operations that prefer gacutil.exe from the runtime directory and fall back to the
        /// fusion API when the tool is absent or fusion is forced.
        /// </summary>
        [ComVisible(false)]
        public class GACSupport
        {
            /// <summary>
            /// Returns the runtime directory, which is where gacutil.exe is looked for; GetGACPath
            /// returns the actual cache folder.
            /// </summary>
            public static string GACPath
            {
                get 
                {
                    return System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
                }
            }

            public static string CurrentWorkingFolder
            {
                get
                {
                    return Directory.GetCurrentDirectory();
                }
            }

            /// <summary>
            /// Decided afresh on each call by checking for the file.
            /// </summary>
            public static bool IsGACUtilityPresent
            {
                get
                {
                    string asmbFilePath = Path.Combine( GACPath, "gacutil.exe" );
                    return System.IO.File.Exists(asmbFilePath);
                }
            }

            /// <summary>
            /// Runs gacutil hidden with the given arguments and waits for it to exit. The result
            /// says whether the process started, not what its exit code was.
            /// </summary>
            public static bool ExecuteGACOperation(
                string cmdlineParams,
                string workingFolder )
            {
                bool            reslt       = false;
                Process         prs         = new Process();

                prs.StartInfo.CreateNoWindow         = true;
                prs.StartInfo.WindowStyle            = ProcessWindowStyle.Hidden;
                prs.StartInfo.ErrorDialog            = false;
                prs.StartInfo.FileName               = Path.Combine( GACPath, "gacutil.exe" );
                prs.StartInfo.Verb                   = "open";
                prs.StartInfo.Arguments              = cmdlineParams;
                prs.StartInfo.WorkingDirectory       = workingFolder;
                reslt = prs.Start();

                prs.WaitForExit();

                return reslt;
            }

            /// <summary>
            /// referenceAssembly must not be null, because its Length is read. With a reference,
            /// gacutil receives /ir with a FILEPATH scheme; for reference C:\app\host.exe the
            /// arguments are /ir /nologo "asm" FILEPATH "C:\app\host.exe" "host". Without a
            /// reference it receives /i, and the fusion path returns true only for HRESULT 0.
            /// </summary>
            public static bool RegisterAssembly( string assemblyPath, string referenceAssembly, bool forceFusionUse )
            {
                if ( IsGACUtilityPresent && ! forceFusionUse )
                {
                    string prsArg;
                    if ( 0 < referenceAssembly.Length )
                    {
                        string fName = Path.GetFileName(referenceAssembly);
                        fName = Path.ChangeExtension( fName, null );
                        prsArg = "/ir /nologo \"" + assemblyPath + "\" FILEPATH \"" + referenceAssembly + "\" \"" + fName + "\"";
                    }
                    else
                    {
                        prsArg = "/i /nologo \"" + assemblyPath + "\"";
                    }
                
                    return ExecuteGACOperation( prsArg, "" );
                }

                int res = FusionServices.AddAssemblyToCache( assemblyPath, referenceAssembly );
                if ( 0 != res )
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Both tools remove the assembly by the full display name read from the file, so the
            /// file must still exist and be an assembly. gacutil gets /uf without a reference and
            /// /ur with a FILEPATH reference. On the gacutil path a failure to read the name throws
            /// to the caller; on the fusion path it is caught and gives false.
            /// </summary>
            public static bool UnRegisterAssembly( string assemblyPath, string referenceAssembly, bool forceFusionUse )
            {
                if ( IsGACUtilityPresent && ! forceFusionUse )
                {
                    string prsArg;
                    if ( 0 < referenceAssembly.Length )
                    {
                        string fName = Path.GetFileName(referenceAssembly);
                        fName = Path.ChangeExtension( fName, null );
                        prsArg = "/ur /nologo \"" + AssemblyName.GetAssemblyName(assemblyPath).FullName + "\" FILEPATH \"" + referenceAssembly + "\" \"" + fName + "\"";
                    }
                    else
                    {
                        prsArg = "/uf /nologo \"" + AssemblyName.GetAssemblyName(assemblyPath).FullName + "\"";
                    }
                
                    return ExecuteGACOperation( prsArg, "" );
                }

                int res;

                try 
                {
                    AssemblyName asmName = AssemblyName.GetAssemblyName(assemblyPath);
                    res = FusionServices.RemoveAssemblyFromCache( asmName.FullName, referenceAssembly );

                    if ( 0 != res )
                    {
                        return false;
                    }

                    return true;
                }
                catch(Exception e)
                {
                    Exception inner = e.InnerException;
                    return false;
                }
            }

            /// <summary>
            /// Lists the cache with the given argument appended when it is not empty. Returns false
            /// when gacutil is absent.
            /// </summary>
            public static bool ListGACContents( string assemblyPath )
            {
                if ( IsGACUtilityPresent )
                {
                    string prsArg = "/l /nologo";
                    if ( null != assemblyPath && assemblyPath != string.Empty )
                    {
                        prsArg = prsArg + " \"" + assemblyPath + "\"";
                    }
                    return ExecuteGACOperation( prsArg, "" );
                }
                return false;
            }

            /// <summary>
            /// Forwards the flags to GetAssemblyCachePath, which returns an empty string on
            /// failure.
            /// </summary>
            public static string GetGACPath(FusionServices.AssemblyCacheFlags cacheFlags)
            {
                return FusionServices.GetAssemblyCachePath(cacheFlags);
            }
        }

        /// <summary>
        /// Managed view of the native create-typelib interface, obtained by casting the exporter's
        /// result, which performs a QueryInterface for this IID. Methods are called by vtable slot,
        /// so their order must not change. Only SaveAllChanges is called here; it writes the
        /// library to the path given to the exporter.
        /// </summary>
        [
            ComImport,
            ComVisible(false),
            InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
            Guid("00020406-0000-0000-C000-000000000046")
        ]
        internal interface UCOMICreateTypeLib
        {
            void CreateTypeInfo(
                string name,
                System.Runtime.InteropServices.ComTypes.TYPEKIND typekind,
                out IntPtr ppctinfo);
            void SetName([In, MarshalAs(UnmanagedType.LPWStr)] string name);
            void SetVersion(ushort majorNum, ushort minorNum);
            void SetGuid(Guid guid);
            void SetDocString([In, MarshalAs(UnmanagedType.LPWStr)] string docString);
            void SetHelpFileName([In, MarshalAs(UnmanagedType.LPWStr)] string hlpFilename);
            void SetHelpContext(uint hlpContextId);
            void SetLcid(int lcid);
            void SetLibFlags(uint libFlags);
            void SaveAllChanges();
        }

        /// <summary>
        /// Calls a COM DLL's DllRegisterServer or DllUnregisterServer by file path. DllImport needs
        /// a constant library name, so each instance emits a type with static P/Invoke methods
        /// bound to its path at run time. All instances share one dynamic module held in a static
        /// field.
        /// </summary>
        [ComVisible(false)]
        public sealed class DllRegisterService
        {
            /// <summary>
            /// Emits no type, so Register and UnRegister return false until DllPathname is set.
            /// </summary>
            public DllRegisterService()
            {
            }

            public DllRegisterService( string dllPathname )
            {
                this._DllPathname = System.IO.Path.GetFullPath(dllPathname);
                CreateDllRegisterServiceType();
            }

            /// <summary>
            /// With throwsExceptions set, failures throw: invocation errors are rethrown, and
            /// nonzero HRESULTs are turned into exceptions.
            /// </summary>
            public DllRegisterService( string dllPathname, bool throwsExceptions )
            {
                this._DllPathname = System.IO.Path.GetFullPath(dllPathname);
                this._ThrowsExceptions = throwsExceptions;
                CreateDllRegisterServiceType();
            }

            /// <summary>
            /// The finalizer runs Clear, which also nulls the static module builder shared with
            /// other instances, so the next instance creates a new dynamic assembly.
            /// </summary>
            ~DllRegisterService()
            {
                Clear();
            }

            /// <summary>
            /// Invokes the emitted static method by name and stores its HRESULT in _LastError.
            /// Returns true only for 0.
            /// </summary>
            private bool InternalRegServer( bool fUnreg )
            {
                string strMethodName = fUnreg ? "DllUnregisterServer" : "DllRegisterServer";

                if ( null == _DllRegSrvcType )
                {
                    return false;
                }

                // InvokeMember on a static method ignores the target, but Activator.CreateInstance
                // still builds an instance of the emitted type. Because PreserveSig is set, the
                // HRESULT comes back as an int instead of an exception; a library that cannot be
                // loaded or lacks the entry point throws, and counts as failure.
                try
                {
                    _LastError = (int)(_DllRegSrvcType.InvokeMember(
                        /* Method to invoke */ strMethodName,
                        /* Invoke option    */ BindingFlags.InvokeMethod,
                        /* Binder object    */ null,
                        /* Target           */ Activator.CreateInstance(_DllRegSrvcType),
                        /* Invoke parameters*/ null)
                        );
                }
                catch(TargetInvocationException)
                {
                    if ( this._ThrowsExceptions )
                    {
                        throw;
                    }
                    return false;
                }

                // Example: a DLL whose entry point returns 0x80004005 leaves -2147467259 in
                // LastError and gives false, or throws the exception ThrowExceptionForHR maps it
                // to when exceptions are enabled.
                if ( _LastError != 0 )
                {
                    if ( this._ThrowsExceptions )
                    {
                        Marshal.ThrowExceptionForHR(_LastError);
                    }
                    return false;
                }

                return true;
            }

            private void CreateDllRegisterServiceType()
            {
                // The module builder is shared and is not recreated for each instance. It is read
                // once, so another instance's finalizer clearing it cannot null it before use.
                ModuleBuilder moduleBuilder = _ModuleBuilder;
                if ( null == moduleBuilder )
                {
                    AssemblyName    asmName = new AssemblyName();
                    asmName.Name            = "DllRegServerAssembly" + System.Guid.NewGuid().ToString("N");

                    // Run-only access keeps the dynamic assembly in memory only. The GUID in its
                    // name keeps assemblies created after each Clear distinct.
                    AssemblyBuilder asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
                    moduleBuilder = _ModuleBuilder = asmBuilder.DefineDynamicModule("DllRegServerModule" );
                }

                // A new, uniquely named type is defined per instance, because each one binds its
                // own DLL path and a created type cannot be changed.
                TypeBuilder typeBuilder = moduleBuilder.DefineType( "DllRegServerClass" + System.Guid.NewGuid().ToString("N") );

				MethodBuilder MethBuilder;

				// Each method is static, stdcall, takes no parameters and returns int, with the
				// library path as its DLL name. The DLL itself is bound only when the method is
				// first invoked.
				MethBuilder = typeBuilder.DefinePInvokeMethod( 
					"DllRegisterServer",
					_DllPathname, 
					MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.PinvokeImpl,
					CallingConventions.Standard, 
					typeof(int),
					null,
					CallingConvention.StdCall, 
					CharSet.Auto);

				// PreserveSig keeps the HRESULT as the return value instead of having the
				// marshaler turn a failure into an exception.
				MethBuilder.SetImplementationFlags(MethodImplAttributes.PreserveSig | MethBuilder.GetMethodImplementationFlags());

				MethBuilder = typeBuilder.DefinePInvokeMethod( 
					"DllUnregisterServer",
					_DllPathname, 
					MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.PinvokeImpl,
					CallingConventions.Standard, 
					typeof(int),
					null,
					CallingConvention.StdCall, 
					CharSet.Auto);

				MethBuilder.SetImplementationFlags(MethodImplAttributes.PreserveSig | MethBuilder.GetMethodImplementationFlags());

                // CreateType finalizes the type. Problems with the DLL, such as a missing file or
                // entry point, surface only when the method is invoked.
                this._DllRegSrvcType = typeBuilder.CreateType();
            }

            /// <summary>
            /// Setting a path drops the current type and the shared module builder, then emits a
            /// new type for the new full path.
            /// </summary>
            public string DllPathname
            {
                get
                {
                    return this._DllPathname;
                }
                set
                {
                    Clear();
                    this._DllPathname = System.IO.Path.GetFullPath(value);
                    CreateDllRegisterServiceType();
                }
            }

            public bool ThrowsExceptions
            {
                get
                {
                    return this._ThrowsExceptions;
                }
                set
                {
                    this._ThrowsExceptions = value;
                }
            }

            public int LastError
            {
                get
                {
                    return this._LastError;
                }
            }

            public void ClearLastError()
            {
                this._LastError = 0;
            }

            /// <summary>
            /// Drops this instance's emitted type and the shared module builder; Register and
            /// UnRegister return false until DllPathname is set again.
            /// </summary>
            public void Clear()
            {
                _ModuleBuilder  = null;
                _DllRegSrvcType = null;
            }

            public bool Register()
            {
                return InternalRegServer(false);
            }

            public bool UnRegister()
            {
                return InternalRegServer(true);
            }

            /// <summary>
            /// Shared by all instances. It is null until the first instance is built, and null
            /// again after any Clear.
            /// </summary>
            private static ModuleBuilder _ModuleBuilder;
            private Type                 _DllRegSrvcType;
            private bool                 _ThrowsExceptions;
            /// <summary>
            /// HRESULT returned by the last DllRegisterServer or DllUnregisterServer call that
            /// completed.
            /// </summary>
            private int                  _LastError;
            private string               _DllPathname = string.Empty;
        }

        /// <summary>
        /// An application context is an abstraction over the command line or programmatic environment and can be used for control flow monitoring, logging, security
        /// analysis and other analytical needs of the applications that seek to operate in a robust mannor
        /// </summary>
        [ComVisible(false)]
        public class ApplicationExecutionContext
        {
            #region Nonvisible Helper Methods
            /// <summary>
            /// Resets every field to the empty-command state: no tokens, an empty path, an unknown
            /// operation, all flags off and log level 0.
            /// </summary>
            private void Initialize()
            {
                _CmdLineTokens           = BatchScriptCommandTokens.tknUnknown;
                _Pathname                = string.Empty;
                _Operation               = OperationType.Unknown;
                _TlbExtraction           = false;
                _CodebaseFlag            = false;
                _GacFlag                 = false;
                _NoConsoleFlag           = false;
                _HelpFlag                = false;
                _LogLevel                = 0;
                _CmdLine                 = string.Empty;
            }
            #endregion
            #region Creation
            /// <summary>
            /// Constructor of application execution context
            /// </summary>
            public ApplicationExecutionContext()
            {
                Initialize();
            }

            /// <summary>
            /// Constructor of application execution context
            /// </summary>
            public ApplicationExecutionContext(
                string      cmdLine)
            {
                // Only Parse runs here, not Initialize, so any field Parse does not set keeps its
                // default; a help line, for example, leaves Pathname null rather than empty.
                Parse(cmdLine);
            }

            /// <summary>
            /// Parses to the context its execution properties, such as command line tokens, pathname for option execution, execution option type and more
            /// </summary>
            /// <param name="cmdLine">The command line arguments to be parsed for the application execution context</param>
            public void Parse(
                string cmdLine)
            {
                if ( false == IsCommandLineEmpty(cmdLine) )
                {
                    // ParseCommandLine writes the file switch value straight into _Pathname
                    // through the ref parameter.
                    _CmdLineTokens = ParseCommandLine( cmdLine, ref _Pathname );

                    // The operation follows the first bit found in the order register, unregister,
                    // file. Example: "-u -gac -f=a.dll" gives Unregister with GacFlag true, and
                    // "-f=list.txt" gives BatchProcessing. A help line or a contradictory -r/-u
                    // line sets none of these bits and gives Unknown.
                    if ( ( _CmdLineTokens & BatchScriptCommandTokens.tknRegister ) > 0 )
                    {
                        _Operation = OperationType.Register;
                    }
                    else if ( ( _CmdLineTokens & BatchScriptCommandTokens.tknUnregister ) > 0 )
                    {
                        _Operation = OperationType.Unregister;
                    }
                    else if ( ( _CmdLineTokens & BatchScriptCommandTokens.tknFile ) > 0 )
                    {
                        _Operation = OperationType.BatchProcessing;
                    }
                    else
                    {
                        _Operation = OperationType.Unknown;
                    }

                    _TlbExtraction  = GetTlbToken(cmdLine);
                    _CodebaseFlag   = GetCodeBaseToken(cmdLine);
                    _GacFlag        = GetGACToken(cmdLine);
                    _NoConsoleFlag  = IsCommandLineRequestingNoConsole(cmdLine);
                    _HelpFlag       = IsCommandLineRequestingHelp(cmdLine);
                    // This is -1 when no log switch is present, unlike the 0 that Initialize sets.
                    _LogLevel       = GetLoggingLevel(cmdLine);
                    _CmdLine        = cmdLine;
                    return;
                }

                Initialize();
            }

            /// <summary>
            /// Invokes the empty constructor of the execution context class, oriented for usage in Windows.Forms based applications
            /// </summary>
            public static ApplicationExecutionContext Empty()
            {
                return new ApplicationExecutionContext();
            }
            #endregion
            #region Properties
            /// <summary>
            /// Returns the command line application tokens enumeration value container
            /// </summary>
            /// <remarks>
            /// Set() method will not map its value into the _CmdLine member, it will just carry it through
            /// </remarks>
            public int CmdLineTokens
            {
                get 
                {
                    // Exposed as an int because the token enum is private. The setter accepts any
                    // integer, including values no parsed line would produce.
                    return (int)this._CmdLineTokens;
                }
                set 
                {
                    this._CmdLineTokens = (BatchScriptCommandTokens)value;
                }
            }

            /// <summary>
            /// Returns the pathname for the current execution context
            /// </summary>
            public string Pathname
            {
                get 
                {
                    return this._Pathname;
                }
                set 
                {
                    this._Pathname = value;
                }
            }

            /// <summary>
            /// Dependant on the current context, it will return the operation of the current call
            /// </summary>
            public OperationType Operation
            {
                get    
                {
                    return this._Operation;
                }
                set
                {
                    this._Operation = value;
                }
            }

            /// <summary>
            /// Dependant on the current context, true if the current operation if requesting a typelib extraction or registration
            /// </summary>
            public bool TlbExtraction
            {
                get 
                {
                    return this._TlbExtraction;
                }
                set
                {
                    this._TlbExtraction = value;
                }
            }

            /// <summary>
            /// Dependant on the current context, true if the current operation if requesting to work with a code base
            /// </summary>
            public bool CodebaseFlag
            {
                get 
                {
                    return this._CodebaseFlag;
                }
                set
                {
                    this._CodebaseFlag = value;
                }
            }

            /// <summary>
            /// Dependant on the current context, true if the current operation if requesting to work with the Global Assembly Cache
            /// </summary>
            public bool GacFlag
            {
                get 
                {
                    return this._GacFlag;
                }
                set
                {
                    this._GacFlag = value;
                }
            }

            /// <summary>
            /// Set when a given context is to be run under no console flag
            /// </summary>
            public bool NoConsoleFlag
            {
                get {
                        return this._NoConsoleFlag; 
                    }
                set {
                        this._NoConsoleFlag = value;
                    }
            }

            /// <summary>
            /// Set when a given execution context is intended for printing of the on-line help
            /// </summary>
            public bool HelpFlag
            {
                get {
                        return this._HelpFlag; 
                    }
                set {
                        this._HelpFlag = value;
                    }
            }

            /// <summary>
            /// Return the current logging level, set through the command line for the execution of a given context
            /// </summary>
            public int LogLevel
            {
                get { 
                        return this._LogLevel;
                    }
                set {
                        this._LogLevel = value;
                    }
            }

            /// <summary>
            /// Returns the original command line string, used to build and initialize the execution context
            /// </summary>
            public string CmdLine
            {
                get {
                        return this._CmdLine;
                    }
            }

            /// <summary>
            /// Evaluates to true if the current context is not a Windows Forms context
            /// </summary>
            public bool IsCommandLineContext
            {
                get {
                        return (!IsWinFormContext);
                    }
            }

            /// <summary>
            /// Evaluates to true if the current context has no help request and either an empty command line or no pathname
            /// </summary>
            public bool IsWinFormContext
            {
                get {
                        // Example: "-f=a.dll -r" has a path and gives false, "-h" gives false
                        // through the help flag, and an empty line gives true.
                        return (!this._HelpFlag &&
                                ( TypeLibraryService.IsCommandLineEmpty(_CmdLine) || _Pathname == null || _Pathname == string.Empty ));
                    }
            }
            #endregion
            #region Private Members
            private BatchScriptCommandTokens        _CmdLineTokens;
            private string                          _Pathname;
            private OperationType                   _Operation;
            private bool                            _TlbExtraction;
            private bool                            _CodebaseFlag;
            private bool                            _GacFlag;
            private bool                            _NoConsoleFlag;
            private bool                            _HelpFlag;
            private int                             _LogLevel;
            private string                          _CmdLine;
            #endregion

        }
        #endregion
        #region Types
        // Used mostly internally for generating the assembly typelib information
        [
            Flags()
        ] 
        public enum AssemblyRegistrationTypes
        {
            /// <summary>
            /// Flags combined by ExecuteOperation. regCodeBase and regGAC occupy the low bits and
            /// regWithTlb is 0x100, so regCodeBase | regWithTlb is 0x101, and regDefault adds
            /// nothing.
            /// </summary>
            regDefault							= 0x00000000,
            regCodeBase							= 0x00000001,
            regGAC								= 0x00000002,
            regWithTlb							= 0x00000100,
        }

        [
            ComVisible(false) 
        ]
        public enum InputFileTypes
        {
            /// <summary>
            /// Plain values returned by GetPathnameType, not flags. iftUnknown makes
            /// ExecuteOperation stop before taking any action.
            /// </summary>
            iftUnknown                          = 0x00000000,
            iftDotNetAssembly                   = 0x00000001,
            iftTypelibContainer                 = 0x00000002,
            iftListInputFile                    = 0x00000003,
            iftUnmanagedCOMLibrary              = 0x00000004,
            iftUnmanagedExecutable              = 0x00000005,
        }

        [
            ComVisible(false)
        ]
        public enum OperationType
        {
            /// <summary>
            /// Set by ApplicationExecutionContext.Parse from the token bits.
            /// </summary>
            Unknown        = 0x00000000,
            Register       = 0x00000001,
            Unregister     = 0x00000002,
            BatchProcessing= 0x00000003,
        }

        [
            Flags()
        ]
        private enum BatchScriptCommandTokens
        {
            /// <summary>
            /// Bit flags produced by ParseCommandLine. tknUnknown, with no bits set, marks a
            /// help-free line that asked for both register and unregister.
            /// </summary>
            tknUnknown                          = 0x00000000,
            tknSilent                           = 0x00000001,
            tknRegister                         = 0x00000002,
            tknUnregister                       = 0x00000004,
            tknFile                             = 0x00000008,
            tknHelp                             = 0x00000010,

            // Sub-options of the register and unregister options
            tknCodeBase                         = 0x00000020,
            /// <summary>
            /// ParseCommandLine sets neither tknCodeBase nor tknGAC; the codebase and GAC switches
            /// are read through ApplicationExecutionContext instead.
            /// </summary>
            tknGAC                              = 0x00000040,
            tknTlb                              = 0x00000080,

            /// <summary>
            /// All eight bits, 0xFF. No parsed line produces this value, because register and
            /// unregister are never both set, so it marks an empty or blank command line.
            /// </summary>
            tknCmdLineEmpty                     = (tknSilent|tknRegister|tknUnregister|tknFile|tknHelp|tknCodeBase|tknGAC|tknTlb),
        }

        /// <summary>
        /// Values of the oleaut32 REGKIND enumeration. Only REGKIND_NONE is passed here, to load
        /// without registering.
        /// </summary>
        public enum REGKIND
        {
            REGKIND_DEFAULT = 0,
            REGKIND_REGISTER = 1,
            REGKIND_NONE = 2
        }

        [
            Flags()
        ]
        public enum LoadLibraryFlags : uint
        {
            /// <summary>
            /// kernel32 LoadLibraryEx flag values. Only loadAsDatafile (0x2) is used here, for
            /// resource extraction.
            /// </summary>
            dontResolveDllReferences			= 0x00000001,
            loadAsDatafile						= 0x00000002,
            loadWithAlteredSearchPath			= 0x00000008,
            loadWithIgnoreCodeAuthz				= 0x00000010,
        }

        [
            Flags()
        ]
        public enum SetErrorModeFlags : uint
        {
            /// <summary>
            /// SetErrorMode bit values.
            /// </summary>
            semFlagNone							= 0x00000000,
            semFlagsFailCriticalErrors			= 0x00000001,
            semFlagsNoGPFaultErrorBox			= 0x00000002,
            semFlagsNoAlignmentFaultExcept		= 0x00000004,
            semFlagsNoOpenFileErrorBox			= 0x00000008,
            /// <summary>
            /// 0x1 | 0x2 | 0x8 = 0xB, the mode PathnameIsUnmanagedExecutable sets.
            /// </summary>
            semFlagsNoErrorBoxes				= ( semFlagsFailCriticalErrors | semFlagsNoGPFaultErrorBox | semFlagsNoOpenFileErrorBox ),
            /// <summary>
            /// Adds 0x4 to the mode above, giving 0xF.
            /// </summary>
            semFlagsNoErrorsAtAll				= ( semFlagsNoErrorBoxes | semFlagsNoAlignmentFaultExcept ),
        }
		#endregion
	}
}

// Stand-in for the framework's System.Runtime.InteropServices.RegistrationServices, whose
// RegisterAssembly and UnregisterAssembly throw NotImplementedException under Mono. Compiled into
// comreg.exe off Windows only. It is declared in TypeLibraryService's own namespace, so
// `new RegistrationServices()` there binds to it. Only the members comreg calls; the keys go to
// HKEY_CLASSES_ROOT through Microsoft.Win32.Registry (Mono's registry folder).
namespace FENRILIA.Dev.Tools.BaseUtilitiesModule
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    internal class RegistrationServices
    {
        /// <summary>
        /// Writes CLSID\{clsid} (with InprocServer32 and ProgId) and {progid}\CLSID for each COM
        /// class; returns whether any class was registered.
        /// </summary>
        public bool RegisterAssembly( Assembly assembly, AssemblyRegistrationFlags flags )
        {
            List<Type> classes = GetComClasses(assembly);
            foreach ( Type type in classes )
            {
                string clsid  = GetClassId(type);
                string progId = GetProgId(type);
                using ( RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid) )
                {
                    key.SetValue("", progId);
                    using ( RegistryKey server = key.CreateSubKey("InprocServer32") )
                    {
                        server.SetValue("", "mscoree.dll");
                        server.SetValue("ThreadingModel", "Both");
                        server.SetValue("Class", type.FullName);
                        server.SetValue("Assembly", assembly.FullName);
                        server.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                        if ( (flags & AssemblyRegistrationFlags.SetCodeBase) != 0 )
                            server.SetValue("CodeBase", assembly.CodeBase);
                    }
                    using ( RegistryKey progIdKey = key.CreateSubKey("ProgId") )
                        progIdKey.SetValue("", progId);
                }
                using ( RegistryKey key = Registry.ClassesRoot.CreateSubKey(progId) )
                {
                    key.SetValue("", type.FullName);
                    using ( RegistryKey clsidKey = key.CreateSubKey("CLSID") )
                        clsidKey.SetValue("", clsid);
                }
            }
            return classes.Count > 0;
        }

        /// <summary>
        /// Removes the keys RegisterAssembly writes; returns whether the assembly has any COM class.
        /// </summary>
        public bool UnregisterAssembly( Assembly assembly )
        {
            List<Type> classes = GetComClasses(assembly);
            foreach ( Type type in classes )
            {
                string clsid = GetClassId(type);
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid, false);
                Registry.ClassesRoot.DeleteSubKeyTree(GetProgId(type), false);
            }
            return classes.Count > 0;
        }

        /// <summary>
        /// Public, non-abstract classes with a public parameterless constructor that are COM-visible:
        /// their own [ComVisible], else the assembly's, else visible.
        /// </summary>
        private static List<Type> GetComClasses( Assembly assembly )
        {
            object[] asmVisible = assembly.GetCustomAttributes(typeof(ComVisibleAttribute), false);
            bool defaultVisible = asmVisible.Length == 0 || ((ComVisibleAttribute)asmVisible[0]).Value;
            List<Type> classes = new List<Type>();
            foreach ( Type type in assembly.GetExportedTypes() )
            {
                if ( !type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null )
                    continue;
                object[] visible = type.GetCustomAttributes(typeof(ComVisibleAttribute), false);
                if ( visible.Length > 0 ? ((ComVisibleAttribute)visible[0]).Value : defaultVisible )
                    classes.Add(type);
            }
            return classes;
        }

        private static string GetClassId( Type type )
        {
            return TypeLibConverter.IdentityGuid(type, type.FullName).ToString("B").ToUpperInvariant();
        }

        private static string GetProgId( Type type )
        {
            object[] progIds = type.GetCustomAttributes(typeof(ProgIdAttribute), false);
            return progIds.Length > 0 ? ((ProgIdAttribute)progIds[0]).Value : type.FullName;
        }
    }
}

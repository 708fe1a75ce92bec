// Stand-in for the framework's System.Runtime.InteropServices.TypeLibConverter, whose
// ConvertAssemblyToTypeLib throws NotImplementedException under Mono. Compiled into comreg.exe off
// Windows only. It is declared in TypeLibraryService's own namespace, so `new TypeLibConverter()`
// there binds to it. Only the member comreg calls: the typelib it hands back writes a real MSFT
// file holding the library's identity (libid, name, version, lcid 0, SYS_WIN32) and no type infos.
namespace FENRILIA.Dev.Tools.BaseUtilitiesModule
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;

    internal class TypeLibConverter
    {
        public object ConvertAssemblyToTypeLib(
            Assembly                        assembly,
            string                          typeLibName,
            TypeLibExporterFlags            flags,
            ITypeLibExporterNotifySink      notifySink)
        {
            AssemblyName name = assembly.GetName();
            return new ExportedTypeLib(
                typeLibName,
                IdentityGuid(assembly, name.Name),
                name.Name,
                name.Version);
        }

        /// <summary>
        /// The [Guid] of a type or assembly, else a GUID derived from the given name.
        /// </summary>
        internal static Guid IdentityGuid( ICustomAttributeProvider target, string name )
        {
            object[] guids = target.GetCustomAttributes(typeof(GuidAttribute), false);
            if ( guids.Length > 0 )
                return new Guid(((GuidAttribute)guids[0]).Value);
            using ( MD5 md5 = MD5.Create() )
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        private class ExportedTypeLib : TypeLibraryService.UCOMICreateTypeLib
        {
            private const int SYS_WIN32 = 1;
            private readonly string     _Path;
            private readonly Guid       _LibId;
            private readonly string     _Name;
            private readonly Version    _Version;

            public ExportedTypeLib( string path, Guid libId, string name, Version version )
            {
                _Path       = path;
                _LibId      = libId;
                _Name       = name;
                _Version    = version;
            }

            /// <summary>
            /// Header, segment directory (15 segments), then the GUID hash table, the GUID table
            /// holding the libid, the name hash table and the name table holding the library name.
            /// </summary>
            public void SaveAllChanges()
            {
                byte[] name = Encoding.ASCII.GetBytes(_Name.Length > 255 ? _Name.Substring(0, 255) : _Name);
                int nameEntryLength = 12 + (name.Length + 3) / 4 * 4;
                int[,] segments = new int[15, 2];
                for ( int i = 0; i < 15; i++ )
                {
                    segments[i, 0] = -1;
                }
                int offset = 0x54 + 15 * 16;
                int[] lengths = { 0x80, 24, 0x200, nameEntryLength };     // segments 4 to 7
                for ( int i = 0; i < lengths.Length; i++ )
                {
                    segments[4 + i, 0] = offset;
                    segments[4 + i, 1] = lengths[i];
                    offset += lengths[i];
                }

                using ( BinaryWriter w = new BinaryWriter(File.Create(_Path)) )
                {
                    w.Write(Encoding.ASCII.GetBytes("MSFT"));
                    w.Write(0x00010002);                                // format version
                    w.Write(0);                                         // libid: offset in the GUID table
                    w.Write(0);                                         // lcid
                    w.Write(0);                                         // lcid2
                    w.Write(0x40 | SYS_WIN32);                          // flags word, syskind in the low bits
                    w.Write((_Version.Major & 0xffff) | (_Version.Minor << 16));
                    w.Write(0);                                         // library flags
                    w.Write(0);                                         // type infos
                    w.Write(-1);                                        // help string
                    w.Write(0);                                         // help string context
                    w.Write(0);                                         // help context
                    w.Write(1);                                         // names
                    w.Write(name.Length);                               // name characters
                    w.Write(0);                                         // library name: offset in the name table
                    w.Write(-1);                                        // help file
                    w.Write(-1);                                        // custom data
                    w.Write(0x20);
                    w.Write(0x80);
                    w.Write(-1);                                        // IDispatch type info
                    w.Write(0);                                         // imported type infos
                    for ( int i = 0; i < 15; i++ )
                    {
                        w.Write(segments[i, 0]);
                        w.Write(segments[i, 1]);
                        w.Write(-1);
                        w.Write(0x0f);
                    }
                    for ( int i = 0; i < 0x80 / 4; i++ )
                        w.Write(-1);                                    // GUID hash: no typeinfo GUIDs
                    w.Write(_LibId.ToByteArray());
                    w.Write(-2);                                        // the libid's entry
                    w.Write(-1);
                    for ( int i = 0; i < 0x200 / 4; i++ )
                        w.Write(-1);                                    // name hash: no typeinfo names
                    w.Write(-1);
                    w.Write(-1);
                    w.Write(name.Length);
                    w.Write(name);
                    for ( int i = name.Length; i < nameEntryLength - 12; i++ )
                        w.Write((byte)'W');
                }
            }

            public void CreateTypeInfo( string name, System.Runtime.InteropServices.ComTypes.TYPEKIND typekind, out IntPtr ppctinfo ) { throw new NotImplementedException(); }
            public void SetName( string name ) { throw new NotImplementedException(); }
            public void SetVersion( ushort majorNum, ushort minorNum ) { throw new NotImplementedException(); }
            public void SetGuid( Guid guid ) { throw new NotImplementedException(); }
            public void SetDocString( string docString ) { throw new NotImplementedException(); }
            public void SetHelpFileName( string hlpFilename ) { throw new NotImplementedException(); }
            public void SetHelpContext( uint hlpContextId ) { throw new NotImplementedException(); }
            public void SetLcid( int lcid ) { throw new NotImplementedException(); }
            public void SetLibFlags( uint libFlags ) { throw new NotImplementedException(); }
        }
    }
}

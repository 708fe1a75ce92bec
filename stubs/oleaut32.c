/*
 * Stand-in for oleaut32.dll, for running comreg under Mono on Linux.
 *
 * Mono binds comreg's [DllImport("oleaut32.dll")] to liboleaut32.so beside comreg.exe. This file
 * holds only the members comreg calls: LoadTypeLib, LoadTypeLibEx, RegisterTypeLib and
 * UnRegisterTypeLib, and the ITypeLib object they hand out (QueryInterface, AddRef, Release,
 * GetLibAttr and ReleaseTLibAttr; the other slots answer E_NOTIMPL). It reads the library
 * attributes of a real MSFT typelib, from a .tlb file or from TYPELIB resource 1 of a PE file
 * (through the kernel32 stand-in's resource reader), and registers them in Mono's registry folder
 * for HKEY_CLASSES_ROOT ($MONO_REGISTRY_PATH, else /etc/mono/registry).
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct {
	GUID guid;
	int32_t lcid;
	int32_t syskind;
	uint16_t major, minor, flags;
} TLIBATTR;

#define S_OK                    0
#define E_NOTIMPL               ((HRESULT)0x80004001)
#define E_NOINTERFACE           ((HRESULT)0x80004002)
#define E_POINTER               ((HRESULT)0x80004003)
#define E_OUTOFMEMORY           ((HRESULT)0x8007000E)
#define E_INVALIDARG            ((HRESULT)0x80070057)
#define TYPE_E_REGISTRYACCESS   ((HRESULT)0x8002801C)
#define TYPE_E_CANTLOADLIBRARY  ((HRESULT)0x80029C4A)

/* The kernel32 stand-in's loader and resource reader. */
extern char *utf16_to_utf8(const WCHAR *s);
extern void *LoadLibraryEx(const WCHAR *path, void *reserved, unsigned int flags);
extern int FreeLibrary(void *module);
extern void *FindResource(void *module, const WCHAR *name, const WCHAR *type);
extern unsigned int SizeofResource(void *module, void *resource);
extern void *LoadResource(void *module, void *resource);

typedef struct typelib typelib;
struct typelib {
	const void *vtbl;
	int refs;
	TLIBATTR attr;
};

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_ITypeLib = { 0x00020402, 0, 0, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };

static HRESULT QueryInterface(typelib *self, const GUID *iid, void **out)
{
	if (!out) return E_POINTER;
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_ITypeLib, sizeof(GUID))) {
		*out = NULL;
		return E_NOINTERFACE;
	}
	self->refs++;
	*out = self;
	return S_OK;
}

static uint32_t AddRef(typelib *self) { return ++self->refs; }

static uint32_t Release(typelib *self)
{
	int refs = --self->refs;
	if (refs == 0) free(self);
	return refs;
}

static HRESULT GetLibAttr(typelib *self, TLIBATTR **out)
{
	if (!out) return E_INVALIDARG;
	*out = malloc(sizeof(TLIBATTR));
	if (!*out) return E_OUTOFMEMORY;
	**out = self->attr;
	return S_OK;
}

static void ReleaseTLibAttr(typelib *self, TLIBATTR *attr) { free(attr); }

static HRESULT NotImplemented(typelib *self) { return E_NOTIMPL; }

/* ITypeLib's slots in vtable order: IUnknown, GetTypeInfoCount, GetTypeInfo, GetTypeInfoType,
 * GetTypeInfoOfGuid, GetLibAttr, GetTypeComp, GetDocumentation, IsName, FindName,
 * ReleaseTLibAttr. */
static const void *typelib_vtbl[] = {
	QueryInterface, AddRef, Release,
	NotImplemented, NotImplemented, NotImplemented, NotImplemented,
	GetLibAttr,
	NotImplemented, NotImplemented, NotImplemented, NotImplemented,
	ReleaseTLibAttr,
};

static int32_t i32(const unsigned char *p) { return (int32_t)(p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24); }

/* Reads the library attributes of an MSFT typelib: the header, then the libid through the
 * GUID table, whose place the segment directory after the typeinfo offsets gives. */
static int read_msft(const unsigned char *p, size_t size, TLIBATTR *attr)
{
	if (size < 0x54 || memcmp(p, "MSFT", 4) || i32(p + 4) != 0x00010002) return 0;
	int32_t posguid = i32(p + 8), varflags = i32(p + 20), version = i32(p + 24);
	int32_t ntypeinfos = i32(p + 32);
	if (ntypeinfos < 0 || ntypeinfos > 0xffff) return 0;
	size_t segdir = 0x54 + 4 * (size_t)ntypeinfos + ((varflags & 0x100) ? 4 : 0);
	if (segdir + 15 * 16 > size) return 0;
	int32_t guids = i32(p + segdir + 5 * 16), guids_length = i32(p + segdir + 5 * 16 + 4);
	if (guids < 0 || posguid < 0 || posguid + 16 > guids_length || (size_t)guids + guids_length > size) return 0;
	memcpy(&attr->guid, p + guids + posguid, sizeof(GUID));
	attr->lcid = i32(p + 12);
	attr->syskind = varflags & 0xf;
	attr->major = version & 0xffff;
	attr->minor = (uint32_t)version >> 16;
	attr->flags = i32(p + 28) & 0xffff;
	return 1;
}

static int read_file(const char *path, TLIBATTR *attr)
{
	FILE *f = fopen(path, "rb");
	if (!f) return 0;
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	fseek(f, 0, SEEK_SET);
	unsigned char *p = size > 0 ? malloc(size) : NULL;
	int ok = p && fread(p, 1, size, f) == (size_t)size && read_msft(p, size, attr);
	free(p);
	fclose(f);
	return ok;
}

static int read_resource(const WCHAR *path, TLIBATTR *attr)
{
	static const WCHAR typelib_type[] = { 'T', 'Y', 'P', 'E', 'L', 'I', 'B', 0 };
	void *module = LoadLibraryEx(path, NULL, 0x2 /* LOAD_LIBRARY_AS_DATAFILE */);
	if (!module) return 0;
	void *resource = FindResource(module, (const WCHAR *)(uintptr_t)1, typelib_type);
	void *data = resource ? LoadResource(module, resource) : NULL;
	int ok = data && read_msft(data, SizeofResource(module, resource), attr);
	FreeLibrary(module);
	return ok;
}

HRESULT LoadTypeLibEx(const WCHAR *path, int regkind, typelib **out)
{
	if (!path || !out) return E_INVALIDARG;
	*out = NULL;
	char *file = utf16_to_utf8(path);
	TLIBATTR attr;
	memset(&attr, 0, sizeof attr);
	int ok = file && (read_file(file, &attr) || read_resource(path, &attr));
	free(file);
	if (!ok) return TYPE_E_CANTLOADLIBRARY;
	typelib *lib = calloc(1, sizeof *lib);
	if (!lib) return E_OUTOFMEMORY;
	lib->vtbl = typelib_vtbl;
	lib->refs = 1;
	lib->attr = attr;
	*out = lib;
	return S_OK;
}

HRESULT LoadTypeLib(const WCHAR *path, typelib **out) { return LoadTypeLibEx(path, 2 /* REGKIND_NONE */, out); }

/* The folder of HKCR\TypeLib\{libid}\{major.minor}, as Mono stores keys: lowercased names. */
static void version_key(char *out, size_t size, const GUID *g, unsigned major, unsigned minor)
{
	const char *root = getenv("MONO_REGISTRY_PATH");
	snprintf(out, size, "%s/ClassesRoot/typelib/{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}/%x.%x",
		root && *root ? root : "/etc/mono/registry", g->d1, g->d2, g->d3, g->d4[0], g->d4[1],
		g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7], major, minor);
}

static const char *platform_name(int syskind)
{
	static const char *names[] = { "win16", "win32", "mac", "win64" };
	return syskind >= 0 && syskind < 4 ? names[syskind] : NULL;
}

static int make_folders(char *path)
{
	for (char *p = path + 1; *p; p++) {
		if (*p != '/') continue;
		*p = 0;
		int ok = mkdir(path, 0755) == 0 || errno == EEXIST;
		*p = '/';
		if (!ok) return 0;
	}
	return mkdir(path, 0755) == 0 || errno == EEXIST;
}

/* Writes a key's default value as Mono's values.xml holds it. */
static int write_default_value(const char *key, const char *value)
{
	char path[4096];
	snprintf(path, sizeof path, "%s", key);
	if (!make_folders(path)) return 0;
	snprintf(path, sizeof path, "%s/values.xml", key);
	FILE *f = fopen(path, "w");
	if (!f) return 0;
	fputs("<values>\n<value name=\"\"\ntype=\"string\">", f);
	for (const char *c = value; *c; c++) {
		switch (*c) {
		case '&': fputs("&amp;", f); break;
		case '<': fputs("&lt;", f); break;
		case '>': fputs("&gt;", f); break;
		case '"': fputs("&quot;", f); break;
		case '\'': fputs("&apos;", f); break;
		default: fputc(*c, f);
		}
	}
	fputs("</value>\n</values>\n", f);
	return fclose(f) == 0;
}

HRESULT RegisterTypeLib(typelib *lib, const WCHAR *path, const WCHAR *helpdir)
{
	if (!lib || !path) return E_INVALIDARG;
	const TLIBATTR *attr = &lib->attr;   /* the ITypeLib is one LoadTypeLib handed out */
	const char *platform = platform_name(attr->syskind);
	char version[4096], key[4200], number[16];
	version_key(version, sizeof version, &attr->guid, attr->major, attr->minor);
	snprintf(key, sizeof key, "%s/%x/%s", version, (unsigned)attr->lcid, platform ? platform : "");
	snprintf(number, sizeof number, "%u", attr->flags);
	char *file = utf16_to_utf8(path), *help = helpdir ? utf16_to_utf8(helpdir) : NULL;
	int ok = platform && file && write_default_value(key, file);
	snprintf(key, sizeof key, "%s/flags", version);
	ok = ok && write_default_value(key, number);
	snprintf(key, sizeof key, "%s/helpdir", version);
	ok = ok && (!help || write_default_value(key, help));
	free(file);
	free(help);
	return ok ? S_OK : TYPE_E_REGISTRYACCESS;
}

static int remove_tree(const char *path)
{
	DIR *dir = opendir(path);
	if (!dir) return unlink(path) == 0;
	struct dirent *e;
	char child[4096];
	while ((e = readdir(dir))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
		snprintf(child, sizeof child, "%s/%s", path, e->d_name);
		remove_tree(child);
	}
	closedir(dir);
	return rmdir(path) == 0;
}

/* True when the folder holds no subkey other than those named (a key's values.xml aside). */
static int holds_no_key_but(const char *path, const char *a, const char *b)
{
	DIR *dir = opendir(path);
	if (!dir) return 0;
	struct dirent *e;
	int empty = 1;
	while (empty && (e = readdir(dir))) {
		const char *n = e->d_name;
		empty = !strcmp(n, ".") || !strcmp(n, "..") || !strcmp(n, "values.xml")
			|| (a && !strcmp(n, a)) || (b && !strcmp(n, b));
	}
	closedir(dir);
	return empty;
}

HRESULT UnRegisterTypeLib(const GUID *libid, uint16_t major, uint16_t minor, int32_t lcid, int syskind)
{
	const char *platform = platform_name(syskind);
	if (!libid || !platform) return E_INVALIDARG;
	char version[4096], lcid_key[4200], key[4300];
	version_key(version, sizeof version, libid, major, minor);
	snprintf(lcid_key, sizeof lcid_key, "%s/%x", version, (unsigned)lcid);
	snprintf(key, sizeof key, "%s/%s", lcid_key, platform);
	struct stat st;
	if (stat(key, &st) != 0 || !S_ISDIR(st.st_mode) || !remove_tree(key)) return TYPE_E_REGISTRYACCESS;
	if (holds_no_key_but(lcid_key, NULL, NULL)) remove_tree(lcid_key);
	if (holds_no_key_but(version, "flags", "helpdir")) remove_tree(version);
	char *slash = strrchr(version, '/');
	*slash = 0;
	if (holds_no_key_but(version, NULL, NULL)) remove_tree(version);
	return S_OK;
}

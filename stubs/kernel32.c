/*
 * Stand-in for kernel32.dll, for running comreg under Mono on Linux.
 *
 * Mono binds comreg's [DllImport("kernel32...")] to libkernel32.so beside comreg.exe. This file
 * holds only the members comreg calls: FreeConsole, SetErrorMode, LoadLibrary, LoadLibraryEx,
 * FreeLibrary, GetLastError, and the resource reader FindResource, SizeofResource, LoadResource
 * and LockResource. No PE loader exists here: a PE image is read into memory as data and its code
 * never runs; an ELF shared object is dlopen'ed. The resource reader walks the PE resource
 * directory for real; the oleaut32 stand-in reads typelib resources through it.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND            2
#define ERROR_INVALID_HANDLE            6
#define ERROR_MOD_NOT_FOUND             126
#define ERROR_BAD_EXE_FORMAT            193
#define ERROR_RESOURCE_DATA_NOT_FOUND   1812
#define ERROR_RESOURCE_TYPE_NOT_FOUND   1813
#define ERROR_RESOURCE_NAME_NOT_FOUND   1814
#define ERROR_RESOURCE_LANG_NOT_FOUND   1815
#define LOAD_LIBRARY_AS_DATAFILE        0x2
#define MODULE_MAGIC                    0x4d4f444cu

typedef uint16_t WCHAR;

typedef struct module {
	uint32_t magic;
	void *dl;               /* dlopen handle of an ELF shared object, or NULL */
	unsigned char *image;   /* the bytes of a PE file, or NULL */
	size_t size;
	uint32_t rsrc_rva;      /* resource directory, from the data directories */
	uint32_t rsrc_size;
	uint32_t sections;      /* file offset and count of the section table */
	uint32_t nsections;
} module;

static __thread int last_error;
static unsigned int error_mode;

int GetLastError(void) { return last_error; }

static void *fail(int error) { last_error = error; return NULL; }

/* Windows detaches the process from its console; here each standard handle that is a terminal
 * is pointed at /dev/null, and a redirected one stays as it is. */
int FreeConsole(void)
{
	for (int fd = 0; fd <= 2; fd++) {
		if (isatty(fd)) {
			int null = open("/dev/null", O_RDWR);
			if (null >= 0) {
				dup2(null, fd);
				close(null);
			}
		}
	}
	return 1;
}

unsigned int SetErrorMode(unsigned int mode)
{
	unsigned int previous = error_mode;
	error_mode = mode;
	return previous;
}

/* UTF-16 (as Mono hands CharSet.Unicode strings) to a malloc'ed UTF-8 string. */
char *utf16_to_utf8(const WCHAR *s)
{
	size_t n = 0;
	while (s[n]) n++;
	char *out = malloc(n * 3 + 1), *p = out;
	if (!out) return NULL;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xd800 && c < 0xdc00 && i + 1 < n && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
			c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xc0 | c >> 6; *p++ = 0x80 | (c & 0x3f); }
		else if (c < 0x10000) { *p++ = 0xe0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3f); *p++ = 0x80 | (c & 0x3f); }
		else { *p++ = 0xf0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3f); *p++ = 0x80 | (c >> 6 & 0x3f); *p++ = 0x80 | (c & 0x3f); }
	}
	*p = 0;
	return out;
}

static uint16_t u16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static int fits(const module *m, uint64_t offset, uint64_t length) { return offset + length <= m->size; }

/* Checks the MZ and PE headers and notes where the section table and resource directory are. */
static int parse_pe(module *m)
{
	if (m->size < 0x40 || m->image[0] != 'M' || m->image[1] != 'Z') return 0;
	uint32_t pe = u32(m->image + 0x3c);
	if (!fits(m, pe, 24) || memcmp(m->image + pe, "PE\0\0", 4)) return 0;
	uint32_t opt = pe + 24, optsize = u16(m->image + pe + 20);
	m->nsections = u16(m->image + pe + 6);
	m->sections = opt + optsize;
	if (!fits(m, opt, optsize) || !fits(m, m->sections, m->nsections * 40ull) || optsize < 2) return 0;
	uint16_t magic = u16(m->image + opt);
	uint32_t count_at = magic == 0x10b ? 92 : magic == 0x20b ? 108 : 0;
	if (!count_at) return 0;
	if (optsize >= count_at + 4 + 3 * 8 && u32(m->image + opt + count_at) > 2) {
		m->rsrc_rva = u32(m->image + opt + count_at + 4 + 2 * 8);
		m->rsrc_size = u32(m->image + opt + count_at + 4 + 2 * 8 + 4);
	}
	return 1;
}

/* Turns an RVA into a file offset through the section table; 0 when no section holds it. */
static uint32_t rva_to_offset(const module *m, uint32_t rva, uint32_t length)
{
	for (uint32_t i = 0; i < m->nsections; i++) {
		const unsigned char *s = m->image + m->sections + i * 40;
		uint32_t va = u32(s + 12), raw_size = u32(s + 16), raw = u32(s + 20);
		if (rva >= va && (uint64_t)rva + length <= (uint64_t)va + raw_size && fits(m, raw + (uint64_t)(rva - va), length))
			return raw + (rva - va);
	}
	return 0;
}

static module *load(const WCHAR *path16, unsigned int flags)
{
	char *path = path16 ? utf16_to_utf8(path16) : NULL;
	if (!path) return fail(ERROR_FILE_NOT_FOUND);
	FILE *f = fopen(path, "rb");
	if (!f) { free(path); return fail(ERROR_FILE_NOT_FOUND); }
	module *m = calloc(1, sizeof *m);
	fseek(f, 0, SEEK_END);
	long size = ftell(f);
	fseek(f, 0, SEEK_SET);
	m->magic = MODULE_MAGIC;
	m->size = size > 0 ? (size_t)size : 0;
	m->image = malloc(m->size + 1);
	if (!m->image || fread(m->image, 1, m->size, f) != m->size) m->size = 0;
	fclose(f);
	if (parse_pe(m)) { free(path); return m; }
	int elf = m->size >= 4 && !memcmp(m->image, "\x7f" "ELF", 4);
	free(m->image);
	m->image = NULL;
	if (elf && !(flags & LOAD_LIBRARY_AS_DATAFILE)) {
		m->dl = dlopen(path, RTLD_NOW | RTLD_LOCAL);
		free(path);
		if (m->dl) return m;
		free(m);
		return fail(ERROR_MOD_NOT_FOUND);
	}
	free(path);
	free(m);
	return fail(ERROR_BAD_EXE_FORMAT);
}

void *LoadLibraryEx(const WCHAR *path, void *reserved, unsigned int flags) { return load(path, flags); }

void *LoadLibrary(const WCHAR *path) { return load(path, 0); }

int FreeLibrary(module *m)
{
	if (!m || m->magic != MODULE_MAGIC) { last_error = ERROR_INVALID_HANDLE; return 0; }
	m->magic = 0;
	if (m->dl) dlclose(m->dl);
	free(m->image);
	free(m);
	return 1;
}

/* Finds the entry for a name or integer id (a pointer value below 0x10000, or "#123") in one
 * resource directory; returns its offset within the resource section, or -1. */
static int64_t find_entry(const module *m, uint32_t base, uint32_t dir, const WCHAR *name)
{
	if (!fits(m, base + (uint64_t)dir, 16)) return -1;
	const unsigned char *d = m->image + base + dir;
	uint32_t count = u16(d + 12) + u16(d + 14);
	uintptr_t id = (uintptr_t)name;
	if (id >= 0x10000 && name[0] == '#') {
		id = 0;
		for (const WCHAR *c = name + 1; *c >= '0' && *c <= '9'; c++) id = id * 10 + (*c - '0');
	}
	for (uint32_t i = 0; i < count; i++) {
		if (!fits(m, base + (uint64_t)dir + 16 + i * 8 + 8, 0)) return -1;
		const unsigned char *e = d + 16 + i * 8;
		uint32_t ename = u32(e), target = u32(e + 4);
		int match;
		if (id < 0x10000) {
			match = name == NULL || (!(ename & 0x80000000u) && ename == id);
		} else if (ename & 0x80000000u) {
			uint32_t s = base + (ename & 0x7fffffffu);
			if (!fits(m, s, 2) || !fits(m, s + 2ull, u16(m->image + s) * 2ull)) continue;
			uint32_t len = u16(m->image + s), k = 0;
			for (; k < len && name[k]; k++) {
				WCHAR a = u16(m->image + s + 2 + k * 2), b = name[k];
				if (a >= 'a' && a <= 'z') a -= 32;
				if (b >= 'a' && b <= 'z') b -= 32;
				if (a != b) break;
			}
			match = k == len && name[k] == 0;
		} else {
			match = 0;
		}
		if (match) return target;
	}
	return -1;
}

/* The type, then the resource id, then the first language; the result points at the resource's
 * data entry inside the module's image. */
void *FindResource(module *m, const WCHAR *name, const WCHAR *type)
{
	if (!m || m->magic != MODULE_MAGIC) return fail(ERROR_INVALID_HANDLE);
	if (!m->image || !m->rsrc_rva) return fail(ERROR_RESOURCE_DATA_NOT_FOUND);
	uint32_t base = rva_to_offset(m, m->rsrc_rva, 16);
	if (!base) return fail(ERROR_RESOURCE_DATA_NOT_FOUND);
	int64_t types = find_entry(m, base, 0, type);
	if (types < 0 || !(types & 0x80000000u)) return fail(ERROR_RESOURCE_TYPE_NOT_FOUND);
	int64_t names = find_entry(m, base, types & 0x7fffffffu, name);
	if (names < 0 || !(names & 0x80000000u)) return fail(ERROR_RESOURCE_NAME_NOT_FOUND);
	int64_t lang = find_entry(m, base, names & 0x7fffffffu, NULL);
	if (lang < 0 || (lang & 0x80000000u) || !fits(m, base + (uint64_t)lang, 16))
		return fail(ERROR_RESOURCE_LANG_NOT_FOUND);
	return m->image + base + lang;
}

static int is_data_entry(const module *m, const unsigned char *entry)
{
	return m && m->magic == MODULE_MAGIC && m->image && entry >= m->image
		&& fits(m, (uint64_t)(entry - m->image), 16);
}

unsigned int SizeofResource(module *m, const unsigned char *entry)
{
	if (!is_data_entry(m, entry)) { last_error = ERROR_INVALID_HANDLE; return 0; }
	return u32(entry + 4);
}

void *LoadResource(module *m, const unsigned char *entry)
{
	if (!is_data_entry(m, entry)) return fail(ERROR_INVALID_HANDLE);
	uint32_t offset = rva_to_offset(m, u32(entry), u32(entry + 4));
	if (!offset) return fail(ERROR_RESOURCE_DATA_NOT_FOUND);
	return m->image + offset;
}

void *LockResource(void *data) { return data; }

/*
 * Stand-in for the Windows shell's link object, for Mono on Linux, where ole32.dll doesn't exist.
 * Mono loads this library (libole32.so, found through LD_LIBRARY_PATH) for ole32.dll. Only
 * CoCreateInstance is exported, and it makes only the shell link (CLSID 00021401-...): an object
 * with IShellLinkW and IPersistFile. The members Shortcuts calls keep their values; Save writes
 * them to the named file and Load reads them back. Every other slot returns E_NOTIMPL. Strings
 * are UTF-16 both ways; file names are converted to UTF-8 for the file system.
 * The saved file is this stand-in's own: a 4-byte magic, then the path, arguments, working
 * folder, icon and description as NUL-terminated UTF-16 strings, then the icon index.
 */
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK ((HRESULT)0)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID CLSID_ShellLink = {0x00021401, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IUnknown = {0x00000000, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010b, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};

enum { PATH, ARGS, DIR, ICON, DESC, FIELDS };
static const char MAGIC[4] = {'L', 'N', 'K', '1'};

typedef struct Link {
    void **shell_vtbl;   /* IShellLinkW (also IUnknown) */
    void **persist_vtbl; /* IPersistFile */
    int refs;
    WCHAR *field[FIELDS];
    int icon_index;
} Link;

static Link *from_persist(void *self) { return (Link *)((char *)self - offsetof(Link, persist_vtbl)); }

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s) {
    size_t n = wlen(s);
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    if (d) { if (n) memcpy(d, s, n * sizeof(WCHAR)); d[n] = 0; }
    return d;
}

static HRESULT keep(Link *l, int which, const WCHAR *value) {
    WCHAR *copy = wdup(value);
    if (!copy) return E_OUTOFMEMORY;
    free(l->field[which]);
    l->field[which] = copy;
    return S_OK;
}

/* Copies a stored string into the caller's buffer of n characters, cut to fit. */
static HRESULT give(const WCHAR *value, WCHAR *buffer, int n) {
    size_t len = wlen(value);
    if (!buffer || n <= 0) return E_POINTER;
    if (len > (size_t)n - 1) len = (size_t)n - 1;
    if (len) memcpy(buffer, value, len * sizeof(WCHAR));
    buffer[len] = 0;
    return S_OK;
}

static char *utf8_name(const WCHAR *name) {
    size_t in = wlen(name) * sizeof(WCHAR), out = in * 2 + 1;
    char *result = calloc(out, 1), *src = (char *)name, *dst = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (cd == (iconv_t)-1 || !result) { free(result); return NULL; }
    size_t done = iconv(cd, &src, &in, &dst, &out);
    iconv_close(cd);
    if (done == (size_t)-1) { free(result); return NULL; }
    return result;
}

static FILE *open_named(const WCHAR *name, const char *mode) {
    char *path = utf8_name(name);
    FILE *f = path ? fopen(path, mode) : NULL;
    free(path);
    return f;
}

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* IUnknown */
static uint32_t AddRef(void *self) { return ++((Link *)self)->refs; }
static uint32_t Release(void *self) {
    Link *l = self;
    if (--l->refs) return l->refs;
    for (int i = 0; i < FIELDS; i++) free(l->field[i]);
    free(l);
    return 0;
}
static HRESULT QueryInterface(void *self, const GUID *iid, void **out) {
    Link *l = self;
    if (!out) return E_POINTER;
    if (same(iid, &IID_IUnknown) || same(iid, &IID_IShellLinkW)) *out = &l->shell_vtbl;
    else if (same(iid, &IID_IPersistFile)) *out = &l->persist_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    AddRef(l);
    return S_OK;
}
static HRESULT P_QueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(from_persist(self), iid, out); }
static uint32_t P_AddRef(void *self) { return AddRef(from_persist(self)); }
static uint32_t P_Release(void *self) { return Release(from_persist(self)); }

static HRESULT NotImpl(void) { return E_NOTIMPL; }

/* IShellLinkW */
static HRESULT GetPath(void *self, WCHAR *file, int n, void *data, uint32_t flags) { return give(((Link *)self)->field[PATH], file, n); }
static HRESULT SetDescription(void *self, const WCHAR *s) { return keep(self, DESC, s); }
static HRESULT SetWorkingDirectory(void *self, const WCHAR *s) { return keep(self, DIR, s); }
static HRESULT SetArguments(void *self, const WCHAR *s) { return keep(self, ARGS, s); }
static HRESULT SetIconLocation(void *self, const WCHAR *s, int index) { ((Link *)self)->icon_index = index; return keep(self, ICON, s); }
static HRESULT SetPath(void *self, const WCHAR *s) { return keep(self, PATH, s); }

/* IPersistFile */
static HRESULT Load(void *self, const WCHAR *name, uint32_t mode) {
    Link *l = from_persist(self);
    FILE *f = open_named(name, "rb");
    if (!f) return E_FILE_NOT_FOUND;
    char magic[4];
    HRESULT hr = fread(magic, 1, 4, f) == 4 && !memcmp(magic, MAGIC, 4) ? S_OK : E_FAIL;
    for (int i = 0; i < FIELDS && hr == S_OK; i++) {
        WCHAR buffer[32768];
        size_t n = 0;
        while (n < 32767 && fread(&buffer[n], sizeof(WCHAR), 1, f) == 1 && buffer[n]) n++;
        buffer[n] = 0;
        hr = keep(l, i, buffer);
    }
    if (hr == S_OK && fread(&l->icon_index, sizeof(int32_t), 1, f) != 1) hr = E_FAIL;
    fclose(f);
    return hr;
}
static HRESULT Save(void *self, const WCHAR *name, int remember) {
    Link *l = from_persist(self);
    FILE *f = open_named(name, "wb");
    if (!f) return E_FAIL;
    static const WCHAR empty = 0;
    int ok = fwrite(MAGIC, 1, 4, f) == 4;
    for (int i = 0; i < FIELDS; i++) {
        const WCHAR *s = l->field[i] ? l->field[i] : &empty;
        ok = ok && fwrite(s, sizeof(WCHAR), wlen(s) + 1, f) == wlen(s) + 1;
    }
    ok = ok && fwrite(&l->icon_index, sizeof(int32_t), 1, f) == 1;
    return fclose(f) == 0 && ok ? S_OK : E_FAIL;
}

/* Slots in the declared order: IUnknown, then IShellLinkW from GetPath to SetPath. */
static void *shell_vtbl[] = {
    QueryInterface, AddRef, Release,
    GetPath, NotImpl, NotImpl,             /* GetPath, GetIDList, SetIDList */
    NotImpl, SetDescription,               /* GetDescription, SetDescription */
    NotImpl, SetWorkingDirectory,          /* GetWorkingDirectory, SetWorkingDirectory */
    NotImpl, SetArguments,                 /* GetArguments, SetArguments */
    NotImpl, NotImpl, NotImpl, NotImpl,    /* GetHotkey, SetHotkey, GetShowCmd, SetShowCmd */
    NotImpl, SetIconLocation,              /* GetIconLocation, SetIconLocation */
    NotImpl, NotImpl, SetPath};            /* SetRelativePath, Resolve, SetPath */
/* IUnknown, IPersist.GetClassID, then IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persist_vtbl[] = {P_QueryInterface, P_AddRef, P_Release, NotImpl, NotImpl, Load, Save, NotImpl, NotImpl};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    Link *l = calloc(1, sizeof(Link));
    if (!l) return E_OUTOFMEMORY;
    l->shell_vtbl = shell_vtbl;
    l->persist_vtbl = persist_vtbl;
    l->refs = 1;
    HRESULT hr = QueryInterface(l, iid, out);
    Release(l);
    return hr;
}

/*
 * Stand-in for IconsExtractor.dll's GetIcons, for the portal's DllImport under Mono on Linux.
 *
 * GetIcons(file, iconIndex, cx, cy, phicon, piconid, maxIcons, flags) reads the icons of a file:
 * each image of an .ico file is one icon; in a PE file (.exe, .dll; PE32 and PE32+) each
 * RT_GROUP_ICON resource is one icon, whose images are the RT_ICON resources it names. Any other
 * file holds no icons. With phicon NULL or maxIcons 0 it returns how many icons the file holds.
 * Otherwise it fills phicon with up to maxIcons icons from iconIndex on and returns how many
 * entries it filled (NULL for an icon whose image cannot be read; piconid, when given, gets 0 for
 * each; flags are ignored). For each icon the image closest to cx x cy is taken (the smallest at
 * least that size, else the largest), written as a one-image .ico (or, for a PNG image, as the
 * .png) to a temporary file in $TMPDIR or /tmp and loaded by libgdiplus (the file is then deleted):
 * under Mono on Linux an HICON is a libgdiplus GpBitmap*, which Icon.FromHandle wraps (by
 * GdipCreateBitmapFromHICON, a copy) and Icon.Save writes as a 32-bit .ico. DestroyIcon, user32.dll's
 * on Windows, frees such a handle. Bad or unreadable files give 0.
 * The file name arrives as UTF-8 (Mono marshals LPTStr with CharSet.Auto as char* on Linux); as the
 * DLL takes Windows paths, its backslashes are read as slashes.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { const uint8_t *d; uint32_t n; } Buf;               /* the whole file */
typedef struct { const uint8_t *p; uint32_t n; int w, h, bits, colors; } Img;

static uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static int in(const Buf *f, uint32_t off, uint32_t len) { return off <= f->n && len <= f->n - off; }

/* The file offset of an RVA, by the section table; 0 if none holds it. */
static uint32_t rva_off(const Buf *f, uint32_t sec, int nsec, uint32_t rva)
{
    for (int i = 0; i < nsec && in(f, sec + 40 * i, 40); i++) {
        const uint8_t *s = f->d + sec + 40 * i;
        uint32_t va = u32(s + 12), size = u32(s + 8) > u32(s + 16) ? u32(s + 8) : u32(s + 16);
        if (rva >= va && rva - va < size)
            return rva - va + u32(s + 20);
    }
    return 0;
}

typedef struct { uint32_t base, sec; int nsec; } Res;              /* the resource section */

/* The number of entries of the resource directory at dir (offset from the resource section). */
static int dir_count(const Buf *f, const Res *r, uint32_t dir)
{
    if (!in(f, r->base + dir, 16)) return 0;
    int n = u16(f->d + r->base + dir + 12) + u16(f->d + r->base + dir + 14);
    return in(f, r->base + dir + 16, 8 * n) ? n : 0;
}

/* Entry i of the directory at dir: its id (or name) word and its target. */
static uint32_t dir_entry(const Buf *f, const Res *r, uint32_t dir, int i, uint32_t *target)
{
    const uint8_t *e = f->d + r->base + dir + 16 + 8 * i;
    *target = u32(e + 4);
    return u32(e);
}

/* The data of the resource whose name directory entry points at target (its first language). */
static int res_data(const Buf *f, const Res *r, uint32_t target, Img *img)
{
    if (target & 0x80000000u) {
        if (!dir_count(f, r, target & 0x7fffffff)) return 0;
        dir_entry(f, r, target & 0x7fffffff, 0, &target);
        if (target & 0x80000000u) return 0;
    }
    if (!in(f, r->base + target, 8)) return 0;
    uint32_t off = rva_off(f, r->sec, r->nsec, u32(f->d + r->base + target)), n = u32(f->d + r->base + target + 4);
    if (!off || !in(f, off, n)) return 0;
    img->p = f->d + off, img->n = n;
    return 1;
}

/* The subdirectory of resource type type (RT_ICON 3, RT_GROUP_ICON 14), or 0. */
static uint32_t type_dir(const Buf *f, const Res *r, uint32_t type)
{
    uint32_t t;
    for (int i = 0, n = dir_count(f, r, 0); i < n; i++)
        if (dir_entry(f, r, 0, i, &t) == type && (t & 0x80000000u))
            return t & 0x7fffffff;
    return 0;
}

/* How closely an image fits cx x cy: lower is better, any image at least that size first. */
static long fit(const Img *m, int cx, int cy)
{
    long d = labs((long)m->w - cx) + labs((long)m->h - cy);
    return (m->w >= cx && m->h >= cy ? 0 : 100000) + d * 64 - m->bits;
}

/* Finds icon index of the file (or, index < 0, only counts). Returns the number of icons. */
static int find_icon(const Buf *f, int index, int cx, int cy, Img *best)
{
    const uint8_t *d = f->d;
    best->p = NULL;
    if (in(f, 0, 6) && u16(d) == 0 && u16(d + 2) == 1) {          /* .ico */
        int n = u16(d + 4);
        if (!in(f, 6, 16 * n)) return 0;
        if (index >= 0 && index < n) {
            const uint8_t *e = d + 6 + 16 * index;
            Img m = { NULL, u32(e + 8), e[0] ? e[0] : 256, e[1] ? e[1] : 256, u16(e + 6), e[2] };
            if (in(f, u32(e + 12), m.n)) *best = m, best->p = d + u32(e + 12);
        }
        return n;
    }
    if (!in(f, 0, 64) || d[0] != 'M' || d[1] != 'Z') return 0;       /* PE */
    uint32_t pe = u32(d + 60), opt = pe + 24, dirs;
    if (!in(f, pe, 24) || memcmp(d + pe, "PE\0\0", 4)) return 0;
    uint32_t magic = in(f, opt, 2) ? u16(d + opt) : 0;
    if (magic == 0x10b) dirs = opt + 96; else if (magic == 0x20b) dirs = opt + 112; else return 0;
    if (!in(f, dirs - 4, 4) || u32(d + dirs - 4) < 3 || !in(f, dirs + 16, 8)) return 0;
    Res r = { 0, opt + u16(d + pe + 20), u16(d + pe + 6) };
    if (!u32(d + dirs + 16) || !(r.base = rva_off(f, r.sec, r.nsec, u32(d + dirs + 16)))) return 0;
    uint32_t groups = type_dir(f, &r, 14), icons = type_dir(f, &r, 3), t;
    int n = groups ? dir_count(f, &r, groups) : 0;
    Img g;
    if (index < 0 || index >= n) return n;
    dir_entry(f, &r, groups, index, &t);
    if (!res_data(f, &r, t, &g) || g.n < 6) return n;
    for (uint32_t i = 0; i < u16(g.p + 4) && 6 + 14 * (i + 1) <= g.n; i++) {
        const uint8_t *e = g.p + 6 + 14 * i;
        Img m = { NULL, 0, e[0] ? e[0] : 256, e[1] ? e[1] : 256, u16(e + 6), e[2] };
        for (int j = 0, k = icons ? dir_count(f, &r, icons) : 0; j < k; j++)
            if (dir_entry(f, &r, icons, j, &t) == u16(e + 12)) {
                if (res_data(f, &r, t, &m) && (!best->p || fit(&m, cx, cy) < fit(best, cx, cy)))
                    *best = m;
                break;
            }
    }
    return n;
}

/* libgdiplus, the one Mono's System.Drawing uses in this process. */
static int (*startup)(uintptr_t *, const void *, void *);
static int (*from_file)(const uint16_t *, void **);
static int (*dispose)(void *);
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void load_gdiplus(void)
{
    void *h = dlopen("libgdiplus.so.0", RTLD_NOW);
    if (!h) h = dlopen("libgdiplus.so", RTLD_NOW);
    if (!h) return;
    startup = (int (*)(uintptr_t *, const void *, void *))dlsym(h, "GdiplusStartup");
    from_file = (int (*)(const uint16_t *, void **))dlsym(h, "GdipCreateBitmapFromFile");
    dispose = (int (*)(void *))dlsym(h, "GdipDisposeImage");
    struct { uint32_t version; void *debug; int no_thread, no_codecs; } input = { 1, NULL, 0, 0 };
    uintptr_t token;
    if (!startup || !from_file || startup(&token, &input, NULL) != 0)
        from_file = NULL;
}

/* The image as a GpBitmap*, by a temporary .ico (or .png) file; NULL on failure. */
static void *make_hicon(const Img *m)
{
    pthread_once(&once, load_gdiplus);
    if (!from_file || m->n < 8) return NULL;
    const char *dir = getenv("TMPDIR");
    for (const char *c = dir; c && *c; c++)
        if (*c & 0x80) dir = NULL;                                    /* an ASCII path only */
    char path[512];
    uint16_t wpath[512];
    snprintf(path, sizeof path, "%s/iconsextractor.XXXXXX", dir && *dir ? dir : "/tmp");
    int fd = mkstemp(path);
    if (fd < 0) return NULL;
    FILE *out = fdopen(fd, "wb");
    uint8_t h[22] = { 0, 0, 1, 0, 1, 0, m->w & 255, m->h & 255, m->colors, 0, 1, 0, m->bits, m->bits >> 8,
                      m->n, m->n >> 8, m->n >> 16, m->n >> 24, 22, 0, 0, 0 };
    int ok = out && (!memcmp(m->p, "\x89PNG", 4) || fwrite(h, 22, 1, out) == 1) && fwrite(m->p, m->n, 1, out) == 1;
    if (out) ok = fclose(out) == 0 && ok; else close(fd);
    void *bitmap = NULL;
    size_t i;
    for (i = 0; path[i] && i < 511; i++) wpath[i] = (uint8_t)path[i];   /* UTF-16 for libgdiplus */
    wpath[i] = 0;
    if (ok && from_file(wpath, &bitmap) != 0) bitmap = NULL;
    unlink(path);
    return bitmap;
}

int GetIcons(const char *fileName, int iconIndex, int cxIcon, int cyIcon,
             void **phicon, uintptr_t *piconid, unsigned maxIcons, unsigned flags)
{
    (void)flags;
    char *name = fileName ? strdup(fileName) : NULL, *c;
    for (c = name; c && *c; c++) if (*c == '\\') *c = '/';
    FILE *in_file = name ? fopen(name, "rb") : NULL;
    free(name);
    if (!in_file) return 0;
    Buf f = { NULL, 0 };
    long size = fseek(in_file, 0, SEEK_END) == 0 ? ftell(in_file) : -1;
    uint8_t *data = size > 0 && size < 0x7fffffff ? malloc(size) : NULL;
    if (data && fseek(in_file, 0, SEEK_SET) == 0 && fread(data, size, 1, in_file) == 1)
        f.d = data, f.n = (uint32_t)size;
    fclose(in_file);
    Img m;
    int count = f.d ? find_icon(&f, -1, cxIcon, cyIcon, &m) : 0, filled = 0;
    if (phicon && maxIcons > 0) {
        for (int i = iconIndex < 0 ? 0 : iconIndex; i < count && (unsigned)filled < maxIcons; i++) {
            find_icon(&f, i, cxIcon, cyIcon, &m);
            if (piconid) piconid[filled] = 0;
            phicon[filled++] = m.p ? make_hicon(&m) : NULL;   /* NULL for an image that cannot be read */
        }
        count = filled;
    }
    free(data);
    return count;
}

/* Frees an icon handle of GetIcons; nonzero on success. */
int DestroyIcon(void *hicon)
{
    pthread_once(&once, load_gdiplus);
    return hicon && dispose && dispose(hicon) == 0;
}

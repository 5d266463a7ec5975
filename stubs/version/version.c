/* Stand-in for Windows' version.dll, which Mono lacks. Built as libversion.so beside the program,
 * where Mono's DllImport("version.dll") finds it. It reads the RT_VERSION resource of a PE file
 * and walks its VS_VERSIONINFO blocks, for the three calls that Win32Imports declares. */
#include <ctype.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned rd16(const unsigned char *p) { return p[0] | p[1] << 8; }
static unsigned rd32(const unsigned char *p) { return rd16(p) | rd16(p + 2) << 16; }

/* The whole file, for the caller to free; a Windows path's backslashes are read as slashes. */
static unsigned char *read_file(const char *name, long *size)
{
    char *path = strdup(name), *c;
    unsigned char *data = NULL;
    FILE *f;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    f = fopen(path, "rb");
    free(path);
    if (!f)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) > 0 && fseek(f, 0, SEEK_SET) == 0)
    {
        data = malloc(*size);
        if (data && fread(data, 1, *size, f) != (size_t)*size)
        {
            free(data);
            data = NULL;
        }
    }
    fclose(f);
    return data;
}

#define IN(o, l) ((o) >= 0 && (o) + (long)(l) <= n)

/* The file offset of a relative virtual address, through the section table; -1 outside it. */
static long file_offset(const unsigned char *d, long table, unsigned sections, unsigned rva)
{
    unsigned i;
    for (i = 0; i < sections; i++)
    {
        const unsigned char *s = d + table + i * 40;
        unsigned va = rd32(s + 12), size = rd32(s + 8) > rd32(s + 16) ? rd32(s + 8) : rd32(s + 16);
        if (rva >= va && rva < va + size)
            return (long)rva - va + rd32(s + 20);
    }
    return -1;
}

/* The target of a resource directory's entry with the given id (the first entry for -1). */
static long resource_entry(const unsigned char *d, long n, long root, long dir, long id)
{
    unsigned i, count;
    if (!IN(dir, 16))
        return -1;
    count = rd16(d + dir + 12) + rd16(d + dir + 14);
    for (i = 0; i < count && IN(dir + 16 + i * 8L, 8); i++)
        if (id < 0 || rd32(d + dir + 16 + i * 8) == id)
            return root + (rd32(d + dir + 20 + i * 8) & 0x7fffffff);
    return -1;
}

/* The file offset and size of the RT_VERSION resource of a PE file; 0 when it has none. */
static long find_version(const unsigned char *d, long n, long *size)
{
    long pe, opt, table, dirs, root, leaf, offset;
    unsigned sections;
    if (!IN(0, 64) || d[0] != 'M' || d[1] != 'Z')
        return 0;
    pe = rd32(d + 0x3c);
    if (!IN(pe, 24) || memcmp(d + pe, "PE\0\0", 4))
        return 0;
    sections = rd16(d + pe + 6);
    opt = pe + 24;
    table = opt + rd16(d + pe + 20);
    if (!IN(opt, 2) || !IN(table, sections * 40L))
        return 0;
    dirs = opt + (rd16(d + opt) == 0x20b ? 112 : 96);
    if (!IN(dirs + 16, 8) || rd32(d + dirs + 16) == 0)
        return 0;
    root = file_offset(d, table, sections, rd32(d + dirs + 16));
    leaf = resource_entry(d, n, root, root, 16); /* RT_VERSION */
    leaf = resource_entry(d, n, root, leaf, -1); /* its name */
    leaf = resource_entry(d, n, root, leaf, -1); /* its language */
    if (!IN(leaf, 8))
        return 0;
    offset = file_offset(d, table, sections, rd32(d + leaf));
    *size = rd32(d + leaf + 4);
    return offset > 0 && IN(offset, *size) ? offset : 0;
}

/* Three times the resource: the text values that VerQueryValue hands out as UTF-8 are written
 * after it, inside the caller's buffer. */
int GetFileVersionInfoSize(const char *name, int *handle)
{
    long n, size = 0, offset = 0;
    unsigned char *d = read_file(name, &n);
    if (d)
        offset = find_version(d, n, &size);
    free(d);
    *handle = 0;
    return offset ? 3 * (int)size : 0;
}

int GetFileVersionInfo(const char *name, int handle, int length, unsigned char *buffer)
{
    long n, size = 0, offset = 0;
    unsigned char *d = read_file(name, &n);
    if (d)
        offset = find_version(d, n, &size);
    if (offset)
        memcpy(buffer, d + offset, size < length ? size : length);
    free(d);
    return offset != 0;
}

/* A block is wLength, wValueLength, wType, a UTF-16 key, then its value and its children, each
 * starting on a 4-byte boundary from the start of the whole resource. */
#define ALIGN(p) (base + ((p) - base + 3) / 4 * 4)

static const unsigned char *after_key(const unsigned char *b, const unsigned char *end)
{
    const unsigned char *p = b + 6;
    while (p + 2 <= end && rd16(p))
        p += 2;
    return p + 2;
}

static int key_is(const unsigned char *b, const unsigned char *end, const char *name, size_t length)
{
    size_t i;
    for (i = 0; i < length; i++)
        if (b + 8 + 2 * i > end || rd16(b + 6 + 2 * i) > 127 ||
            tolower(b[6 + 2 * i]) != tolower((unsigned char)name[i]))
            return 0;
    return b + 8 + 2 * length <= end && rd16(b + 6 + 2 * length) == 0;
}

/* A value comes back as a pointer into the caller's buffer: a text value as a UTF-8 copy past the
 * end of the resource, at twice its own offset, so that no two copies overlap. An empty text value,
 * which may end the resource and so have no room there, comes back as a static empty string. */
int VerQueryValue(unsigned char *base, const char *path, void **value, unsigned *length)
{
    const unsigned char *b = base, *end = base + rd16(base), *child, *text;
    char *in, *out;
    size_t n, in_left, out_left;
    iconv_t cd;
    *value = NULL;
    *length = 0;
    while (*(path += strspn(path, "\\")))
    {
        n = strcspn(path, "\\");
        for (child = ALIGN(ALIGN(after_key(b, end)) + rd16(b + 2) * (rd16(b + 4) == 1 ? 2 : 1));
             child + 6 <= end && rd16(child) && !key_is(child, end, path, n);
             child = ALIGN(child + rd16(child)))
            ;
        if (child + 6 > end || !rd16(child))
            return 0;
        b = child;
        end = child + rd16(child);
        path += n;
    }
    text = ALIGN(after_key(b, end));
    if (rd16(b + 4) != 1)
    {
        *value = (void *)text;
        *length = rd16(b + 2);
        return 1;
    }
    for (n = 0; rd16(b + 2) && text + 2 * n + 2 <= end && rd16(text + 2 * n); n++)
        ;
    if (!n)
    {
        *value = "";
        return 1;
    }
    in = (char *)text;
    in_left = 2 * n;
    out = *value = memset(base + rd16(base) + 2 * (text - base), 0, 3 * n + 1);
    out_left = 3 * n;
    cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    *length = n;
    return 1;
}

/* Stand-in for tlwinhid.dll, the power unit maker's HID library (built as libtlwinhid.so, which
   Mono loads for DllImport("tlwinhid.dll") from LD_LIBRARY_PATH). It computes nothing: the unit
   is the text file named by TLWINHID_USAGES, one "page,id value" line per usage (page and id in
   hex as TrippLite.Commands writes them, the value in decimal), read again on every call.
   HID_Open gives a handle while that file exists; HID_GetUsage puts the value of the page and
   usage id into the first four data bytes, little-endian, sets the size to 4 and returns 1, or
   returns 0 when the file has no such line;
   HID_Close lets the handle go.
   Build: gcc -shared -fPIC -o libtlwinhid.so tlwinhid.c */
#include <stdio.h>
#include <stdlib.h>

static int unit;

static const char *usages(void)
{
    const char *path = getenv("TLWINHID_USAGES");
    return path ? path : "/tmp/tlwinhid.usages";
}

void *HID_Open(void)
{
    FILE *file = fopen(usages(), "r");
    if (!file)
        return NULL;
    fclose(file);
    return &unit;
}

int HID_GetUsage(void *port, unsigned short linkpage, unsigned short linkid, unsigned short usagepage,
                 unsigned short usageid, unsigned char *data, unsigned long *size)
{
    unsigned int page, id, value;
    int found = 0;
    FILE *file;
    char line[256];
    if (port != &unit || !(file = fopen(usages(), "r")))
        return 0;
    while (!found && fgets(line, sizeof line, file))
        if (sscanf(line, "%x,%x %u", &page, &id, &value) == 3 && page == usagepage && id == usageid) {
            for (*size = 0; *size < 4; ++*size)
                data[*size] = (unsigned char)(value >> (8 * *size));
            found = 1;
        }
    fclose(file);
    return found;
}

void HID_Close(void *port)
{
}

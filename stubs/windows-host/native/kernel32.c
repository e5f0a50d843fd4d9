/* Stands in for kernel32.dll on Linux (.NET loads it as kernel32.dll.so): the global-memory calls
 * that hand data to the clipboard. A handle is the block itself, so locking returns it as is. */
#include <stdint.h>
#include <stdlib.h>

#define GMEM_ZEROINIT 0x40

void *GlobalAlloc(uint32_t flags, size_t bytes)
{
    return flags & GMEM_ZEROINIT ? calloc(1, bytes ? bytes : 1) : malloc(bytes ? bytes : 1);
}

void *GlobalLock(void *mem) { return mem; }

int GlobalUnlock(void *mem) { (void)mem; return 0; }

void *GlobalFree(void *mem) { free(mem); return NULL; }

/*
 * Stand-in for Windows' kernel32.dll: LocalFree, as TokenProtector.cs declares it, built as
 * libkernel32.so for Mono. Releases the buffers libcrypt32.so hands out (malloc'd).
 */
#include <stdlib.h>

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}

/* Stand-in for Windows kernel32.dll LocalFree, freeing what crypt32.dll.so (stubs/dpapi) allocates. */
#include <stdlib.h>
void *LocalFree(void *memory) { free(memory); return NULL; }

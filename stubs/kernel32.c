/* Stand-in for Windows' kernel32.dll GetModuleHandle (built as libkernel32.so and preloaded, since
 * Mono maps kernel32.dll onto its own executable): returns the main program's handle. */
#include <dlfcn.h>
#include <stddef.h>

void *GetModuleHandle(const char *name) { return dlopen(NULL, RTLD_LAZY); }

/* Stand-in for the sound card behind Windows' winmm.dll waveOut calls (built as libwinmm.so):
 * each written buffer is marked done at once and its bytes are appended to the file named by
 * WAVEOUT_FILE, as raw samples in the format given to waveOutOpen; without WAVEOUT_FILE they are
 * dropped. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } WaveHeader;
enum { Done = 1, Prepared = 2, InQueue = 0x10 };

int waveOutOpen(void **handle, uintptr_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    *handle = (void *)1;
    return 0;
}

int waveOutPrepareHeader(void *handle, WaveHeader *header, int size) { header->flags |= Prepared; return 0; }

int waveOutUnprepareHeader(void *handle, WaveHeader *header, int size) { header->flags &= ~Prepared; return 0; }

int waveOutWrite(void *handle, WaveHeader *header, int size)
{
    const char *name = getenv("WAVEOUT_FILE");
    FILE *f = name && *name ? fopen(name, "ab") : NULL;
    if (f) { fwrite(header->data, 1, header->length, f); fclose(f); }
    header->flags = (header->flags | Done) & ~InQueue;
    return 0;
}

int waveOutReset(void *handle) { return 0; }
int waveOutClose(void *handle) { return 0; }

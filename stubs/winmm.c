/* Stand-in for Windows' winmm.dll, the sound device that NAudio's WaveOut opens. Every waveOut
   call succeeds; when NICO_AUDIO_OUT names a file, each written buffer's bytes are appended to
   it, so a run can see what would have been heard. No buffer is handed back as played. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    char *data;
    uint32_t length;
} WaveHeader; /* the leading fields of WAVEHDR */

int waveOutOpen(void **device, uintptr_t id, void *format, void *callback, void *instance, uint32_t flags)
{
    *device = (void *)1;
    return 0;
}

int waveOutWrite(void *device, WaveHeader *header, uint32_t size)
{
    const char *path = getenv("NICO_AUDIO_OUT");
    FILE *out;
    if (path && *path && (out = fopen(path, "ab")))
    {
        fwrite(header->data, 1, header->length, out);
        fclose(out);
    }
    return 0;
}

int waveOutPrepareHeader(void *device, void *header, uint32_t size) { return 0; }
int waveOutUnprepareHeader(void *device, void *header, uint32_t size) { return 0; }
int waveOutPause(void *device) { return 0; }
int waveOutRestart(void *device) { return 0; }
int waveOutReset(void *device) { return 0; }
int waveOutClose(void *device) { return 0; }

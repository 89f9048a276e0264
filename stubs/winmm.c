/* Stand-in for Windows' waveOut audio device (winmm.dll), which this machine lacks. Every call
   succeeds; waveOutWrite saves each buffer as a complete .wav file, in the format given to
   waveOutOpen, in the folder named by WINMM_OUT when that is set. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#pragma pack(push, 1)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSec; uint16_t align, bits, extra; } Format;
typedef struct { const char *data; uint32_t length; } Header; /* the leading fields of WAVEHDR */
#pragma pack(pop)

int waveOutOpen(Format **device, uint32_t id, const Format *format, void *callback, void *instance, uint32_t flags)
{
    *device = malloc(sizeof(Format));
    **device = *format;
    return 0;
}

int waveOutPrepareHeader(Format *device, Header *header, uint32_t size) { return 0; }
int waveOutUnprepareHeader(Format *device, Header *header, uint32_t size) { return 0; }
int waveOutReset(Format *device) { return 0; }
int waveOutClose(Format *device) { free(device); return 0; }

int waveOutWrite(Format *device, Header *header, uint32_t size)
{
    static int written;
    const char *dir = getenv("WINMM_OUT");
    char path[4096];
    FILE *f;
    uint32_t fmtSize = 16, riffSize = 36 + header->length;
    if (!dir) return 0;
    snprintf(path, sizeof path, "%s/%d_%d.wav", dir, (int)getpid(), ++written);
    if (!(f = fopen(path, "wb"))) return 0;
    fwrite("RIFF", 1, 4, f);
    fwrite(&riffSize, 4, 1, f);
    fwrite("WAVEfmt ", 1, 8, f);
    fwrite(&fmtSize, 4, 1, f);
    fwrite(device, 1, fmtSize, f);
    fwrite("data", 1, 4, f);
    fwrite(&header->length, 4, 1, f);
    fwrite(header->data, 1, header->length, f);
    fclose(f);
    return 0;
}

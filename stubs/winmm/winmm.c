/*
 * Stand-in for the Windows sound device (winmm.dll's waveOut calls), built as a shared library
 * named winmm.dll so the runtime finds it beside the program. Nothing is heard: each opened
 * voice gets a handle, each written buffer is marked done at once, and where the environment
 * setting WINMM_STANDIN_OUTPUT names a file, every write is appended to it as given: the
 * 18-byte PCM format, a 4-byte little-endian length, then the samples.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define WAVERR_BADFORMAT 32
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2

#pragma pack(push, 1)
typedef struct {
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WaveFormat;
#pragma pack(pop)

typedef struct {
    char *lpData;
    int32_t dwBufferLength;
    int32_t dwBytesRecorded;
    void *dwUser;
    int32_t dwFlags;
    int32_t dwLoops;
    void *lpNext;
    void *reserved;
} WaveHeader;

typedef struct {
    WaveFormat format;
} Voice;

int waveOutOpen(Voice **handle, int deviceId, const WaveFormat *format, void *callback, void *instance, int flags)
{
    if (!handle || !format)
        return MMSYSERR_INVALHANDLE;
    if (format->wFormatTag != 1)
        return WAVERR_BADFORMAT;
    *handle = calloc(1, sizeof(Voice));
    (*handle)->format = *format;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Voice *handle, WaveHeader *header, int size)
{
    if (!handle || !header)
        return MMSYSERR_INVALHANDLE;
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Voice *handle, WaveHeader *header, int size)
{
    if (!handle || !header)
        return MMSYSERR_INVALHANDLE;
    const char *path = getenv("WINMM_STANDIN_OUTPUT");
    FILE *file = path && *path ? fopen(path, "ab") : NULL;
    if (file) {
        uint32_t length = (uint32_t)header->dwBufferLength;
        fwrite(&handle->format, sizeof(WaveFormat), 1, file);
        fwrite(&length, sizeof length, 1, file);
        fwrite(header->lpData, 1, length, file);
        fclose(file);
    }
    header->dwFlags |= WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Voice *handle, WaveHeader *header, int size)
{
    if (!handle || !header)
        return MMSYSERR_INVALHANDLE;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutReset(Voice *handle)
{
    return handle ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

int waveOutClose(Voice *handle)
{
    if (!handle)
        return MMSYSERR_INVALHANDLE;
    free(handle);
    return MMSYSERR_NOERROR;
}

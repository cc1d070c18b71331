/* Stand-in for Windows' msacm32.dll, the audio codec manager (ACM) through which NAudio's
   Mp3FileReader decodes MP3 frames. The stream calls hand the decoding to libmpg123, to 16-bit
   PCM at the source's rate and channels; any other conversion answers ACMERR_NOTPOSSIBLE. */
#include <mpg123.h>
#include <stdint.h>
#include <stdlib.h>

#define ACMERR_NOTPOSSIBLE 512
#define WAVE_FORMAT_PCM 1
#define WAVE_FORMAT_MPEGLAYER3 0x55
#define ACM_STREAMCONVERTF_START 0x10
#define ACMSTREAMHEADER_STATUSF_DONE 0x10000

typedef struct
{
    uint16_t tag, channels;
    uint32_t rate, bytesPerSecond;
    uint16_t blockAlign, bits, extraSize;
} WaveFormat;

typedef struct
{
    uint32_t size, status;
    uintptr_t user;
    unsigned char *source;
    uint32_t sourceLength, sourceUsed;
    uintptr_t sourceUser;
    unsigned char *dest;
    uint32_t destLength, destUsed;
    uintptr_t destUser;
} StreamHeader;

typedef struct
{
    mpg123_handle *decoder;
    uint32_t sourceRate, destRate, destAlign;
} Stream;

int acmFormatSuggest(void *driver, WaveFormat *source, WaveFormat *dest, uint32_t size, uint32_t flags)
{
    if (source->tag != WAVE_FORMAT_MPEGLAYER3) return ACMERR_NOTPOSSIBLE;
    dest->tag = WAVE_FORMAT_PCM;
    dest->channels = source->channels;
    dest->rate = source->rate;
    dest->bits = 16;
    dest->blockAlign = 2 * source->channels;
    dest->bytesPerSecond = dest->rate * dest->blockAlign;
    dest->extraSize = 0;
    return 0;
}

int acmStreamOpen(Stream **stream, void *driver, WaveFormat *source, WaveFormat *dest, void *filter,
                  uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    mpg123_handle *decoder;
    if (source->tag != WAVE_FORMAT_MPEGLAYER3 || dest->tag != WAVE_FORMAT_PCM || dest->bits != 16
        || dest->rate != source->rate || dest->channels != source->channels) return ACMERR_NOTPOSSIBLE;
    mpg123_init();
    decoder = mpg123_new(NULL, NULL);
    if (decoder == NULL) return ACMERR_NOTPOSSIBLE;
    mpg123_param(decoder, MPG123_ADD_FLAGS, MPG123_QUIET, 0);
    mpg123_format_none(decoder);
    mpg123_format(decoder, source->rate, source->channels == 1 ? MPG123_MONO : MPG123_STEREO, MPG123_ENC_SIGNED_16);
    mpg123_open_feed(decoder);
    *stream = malloc(sizeof(Stream));
    (*stream)->decoder = decoder;
    (*stream)->sourceRate = source->bytesPerSecond;
    (*stream)->destRate = dest->bytesPerSecond;
    (*stream)->destAlign = dest->blockAlign;
    return 0;
}

/* The room that decoding the given number of source bytes needs: NAudio only asks this way. */
int acmStreamSize(Stream *stream, uint32_t input, uint32_t *output, uint32_t flags)
{
    *output = (uint32_t)((uint64_t)input * stream->destRate / stream->sourceRate) + 2 * 1152 * stream->destAlign;
    return 0;
}

int acmStreamPrepareHeader(Stream *stream, StreamHeader *header, uint32_t flags) { return 0; }
int acmStreamUnprepareHeader(Stream *stream, StreamHeader *header, uint32_t flags) { return 0; }

/* Feeds the source bytes to the decoder and takes out all the PCM it can give now. */
int acmStreamConvert(Stream *stream, StreamHeader *header, uint32_t flags)
{
    size_t done = 0, got;
    int result;
    if (flags & ACM_STREAMCONVERTF_START) mpg123_open_feed(stream->decoder);
    mpg123_feed(stream->decoder, header->source, header->sourceLength);
    do
    {
        result = mpg123_read(stream->decoder, header->dest + done, header->destLength - done, &got);
        done += got;
    } while ((result == MPG123_OK || result == MPG123_NEW_FORMAT) && done < header->destLength);
    header->sourceUsed = header->sourceLength;
    header->destUsed = done;
    header->status |= ACMSTREAMHEADER_STATUSF_DONE;
    return 0;
}

int acmStreamReset(Stream *stream, uint32_t flags)
{
    mpg123_open_feed(stream->decoder);
    return 0;
}

int acmStreamClose(Stream *stream, uint32_t flags)
{
    mpg123_delete(stream->decoder);
    free(stream);
    return 0;
}

/* Stand-in for the NDI runtime (Processing.NDI.Lib.x64.dll): only the four functions BaseCam
   imports. It does not send anything over a network: it keeps the sender's name, counts the frames
   it is sent and writes the last one as a binary PPM (<name>.ppm, with a "# frame N" comment) to
   the folder named by NDI_STANDIN_DIR, or the current folder. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { const char *name; const char *groups; bool clock_video; bool clock_audio; } send_create_t;
typedef struct {
    int xres, yres, fourcc, rate_n, rate_d;
    float aspect;
    int format;
    int64_t timecode;
    const uint8_t *data;
    int stride;
    const char *metadata;
    int64_t timestamp;
} video_frame_t;
typedef struct { char name[256]; long frames; } sender_t;

bool NDIlib_initialize(void) { return true; }

void *NDIlib_send_create(const send_create_t *settings)
{
    sender_t *sender = calloc(1, sizeof(sender_t));
    if (sender == NULL) return NULL;
    snprintf(sender->name, sizeof sender->name, "%s", settings && settings->name ? settings->name : "NDI");
    return sender;
}

void NDIlib_send_send_video_v2(void *instance, const video_frame_t *frame)
{
    sender_t *sender = instance;
    if (sender == NULL || frame == NULL || frame->data == NULL || frame->xres <= 0 || frame->yres <= 0) return;
    sender->frames++;
    const char *dir = getenv("NDI_STANDIN_DIR");
    char path[1024], staging[1040];
    snprintf(path, sizeof path, "%s/%s.ppm", dir && *dir ? dir : ".", sender->name);
    snprintf(staging, sizeof staging, "%s.tmp", path);
    FILE *file = fopen(staging, "wb");
    if (file == NULL) return;
    fprintf(file, "P6\n# frame %ld\n%d %d\n255\n", sender->frames, frame->xres, frame->yres);
    /* BGRX/BGRA rows (fourcc 'BGRX' or 'BGRA') become RGB; anything else is taken as RGBA. */
    bool bgr = frame->fourcc == 0x58524742 || frame->fourcc == 0x41524742;
    uint8_t *row = malloc((size_t)frame->xres * 3);
    for (int y = 0; row != NULL && y < frame->yres; y++) {
        const uint8_t *in = frame->data + (size_t)y * frame->stride;
        for (int x = 0; x < frame->xres; x++) {
            row[x * 3] = in[x * 4 + (bgr ? 2 : 0)];
            row[x * 3 + 1] = in[x * 4 + 1];
            row[x * 3 + 2] = in[x * 4 + (bgr ? 0 : 2)];
        }
        fwrite(row, 3, (size_t)frame->xres, file);
    }
    free(row);
    fclose(file);
    rename(staging, path);
}

void NDIlib_send_destroy(void *instance) { free(instance); }

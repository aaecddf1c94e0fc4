/* Stand-in for VIEW_SIGN.dll, the signature pad and its driver, which cannot be had here.
   getDeviceInfo answers 1 with BOOL false (the pad is free), 2 / 3 with the AXIS of X / Y;
   getPackets gives the next pen packet "btn X Y Press" from the text file named by the
   environment variable VIEW_SIGN_PACKETS: 1 when it gave one, 0 when there is none. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int btn, X, Y, Press; } PACKETS;
typedef struct { int axMin, axMax; } AXIS;

static FILE *packets;
static char packetsName[4096];

int getDeviceInfo(unsigned int index, void *output)
{
    if (index == 1) {
        *(int *)output = 0;
        return 1;
    }
    if (index == 2 || index == 3) {
        AXIS *axis = output;
        axis->axMin = 0;
        axis->axMax = index == 2 ? 10000 : 6000;
        return 1;
    }
    return 0;
}

int getPackets(PACKETS *packet)
{
    const char *name = getenv("VIEW_SIGN_PACKETS");
    if (name == NULL)
        return 0;
    if (strcmp(name, packetsName) != 0) {    /* another file: start reading it from its beginning */
        if (packets != NULL)
            fclose(packets);
        snprintf(packetsName, sizeof packetsName, "%s", name);
        packets = fopen(name, "r");
    }
    if (packets == NULL)
        return 0;
    return fscanf(packets, "%d %d %d %d", &packet->btn, &packet->X, &packet->Y, &packet->Press) == 4;
}

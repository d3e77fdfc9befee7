/* Stands in for the LAIKE USB-CAN card's library CanCmd.dll: opening and starting always
   succeed; frames sent are recorded per channel and frames to receive are injected with
   CAN_StandInInject. CAN_StandInTakeSent hands the recorded frames to a test or the host. */
#include "canqueue.h"

typedef struct {
    unsigned uTimeFlag;
    unsigned char nSendType, bRemoteFlag, bExternFlag, nDataLen;
    unsigned uID;
    unsigned char arryData[8];
} CAN_DataFrame;

unsigned CAN_DeviceOpen(unsigned type, unsigned index, char *description) { return 1; }

unsigned CAN_ChannelStart(unsigned handle, unsigned channel, void *config) { return channel < CHANNELS; }

unsigned CAN_ChannelSend(unsigned handle, unsigned channel, const CAN_DataFrame *frames, unsigned len)
{
    if (channel >= CHANNELS) return 0xFFFFFFFF;
    for (unsigned i = 0; i < len; i++) queue_push(&sent[channel], &frames[i], sizeof(CAN_DataFrame));
    return len;
}

unsigned CAN_GetReceiveCount(unsigned handle, unsigned channel)
{
    return channel < CHANNELS ? queue_count(&received[channel]) : 0;
}

unsigned CAN_ChannelReceive(unsigned handle, unsigned channel, CAN_DataFrame *frames, unsigned len, int wait)
{
    return channel < CHANNELS ? queue_pop(&received[channel], frames, sizeof(CAN_DataFrame), len) : 0;
}

unsigned CAN_GetErrorInfo(unsigned handle, unsigned channel, void *info) { return 0; }

void CAN_StandInInject(unsigned channel, const CAN_DataFrame *frame)
{
    if (channel < CHANNELS) queue_push(&received[channel], frame, sizeof(CAN_DataFrame));
}

unsigned CAN_StandInTakeSent(unsigned channel, CAN_DataFrame *frame)
{
    return channel < CHANNELS ? queue_pop(&sent[channel], frame, sizeof(CAN_DataFrame), 1) : 0;
}

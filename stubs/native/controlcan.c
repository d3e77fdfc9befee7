/* Stands in for the ZLG USB-CAN card's library controlcan.dll: opening, init and start always
   succeed; frames sent are recorded per channel and frames to receive are injected with
   VCI_StandInInject. VCI_StandInTakeSent hands the recorded frames to a test or the host. */
#include "canqueue.h"

typedef struct {
    unsigned ID, TimeStamp;
    unsigned char TimeFlag, SendType, RemoteFlag, ExternFlag, DataLen;
    unsigned char Data[8];
    unsigned char Reserved[3];
} VCI_CAN_OBJ;

unsigned VCI_OpenDevice(unsigned type, unsigned index, unsigned reserved) { return 1; }

unsigned VCI_CloseDevice(unsigned type, unsigned index) { return 1; }

unsigned VCI_InitCAN(unsigned type, unsigned index, unsigned channel, void *config) { return channel < CHANNELS; }

unsigned VCI_StartCAN(unsigned type, unsigned index, unsigned channel) { return channel < CHANNELS; }

unsigned VCI_Transmit(unsigned type, unsigned index, unsigned channel, const VCI_CAN_OBJ *frames, unsigned len)
{
    if (channel >= CHANNELS) return 0;
    for (unsigned i = 0; i < len; i++) queue_push(&sent[channel], &frames[i], sizeof(VCI_CAN_OBJ));
    return len;
}

unsigned VCI_Receive(unsigned type, unsigned index, unsigned channel, VCI_CAN_OBJ *frames, unsigned len, int wait)
{
    return channel < CHANNELS ? queue_pop(&received[channel], frames, sizeof(VCI_CAN_OBJ), len) : 0;
}

void VCI_StandInInject(unsigned channel, const VCI_CAN_OBJ *frame)
{
    if (channel < CHANNELS) queue_push(&received[channel], frame, sizeof(VCI_CAN_OBJ));
}

unsigned VCI_StandInTakeSent(unsigned channel, VCI_CAN_OBJ *frame)
{
    return channel < CHANNELS ? queue_pop(&sent[channel], frame, sizeof(VCI_CAN_OBJ), 1) : 0;
}

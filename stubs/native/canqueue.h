/* Stand-in CAN card helpers shared by CanCmd.c and controlcan.c: two channels, each with a queue
   of frames to receive (filled by the inject function) and a record of frames sent. A queue keeps
   at most QUEUE_LEN frames; a full queue drops its oldest frame. */
#include <pthread.h>
#include <string.h>

#define CHANNELS 2
#define QUEUE_LEN 1000
#define MAX_FRAME 32

typedef struct {
    unsigned char frames[QUEUE_LEN][MAX_FRAME];
    unsigned head, count;
} queue_t;

static queue_t received[CHANNELS], sent[CHANNELS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void queue_push(queue_t *q, const void *frame, unsigned size)
{
    pthread_mutex_lock(&lock);
    if (q->count == QUEUE_LEN) {
        q->head = (q->head + 1) % QUEUE_LEN;
        q->count--;
    }
    memcpy(q->frames[(q->head + q->count) % QUEUE_LEN], frame, size);
    q->count++;
    pthread_mutex_unlock(&lock);
}

/* Moves up to max frames into out; returns how many. */
static unsigned queue_pop(queue_t *q, void *out, unsigned size, unsigned max)
{
    unsigned n = 0;
    pthread_mutex_lock(&lock);
    for (; n < max && q->count > 0; n++) {
        memcpy((unsigned char *)out + n * size, q->frames[q->head], size);
        q->head = (q->head + 1) % QUEUE_LEN;
        q->count--;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

static unsigned queue_count(queue_t *q)
{
    pthread_mutex_lock(&lock);
    unsigned n = q->count;
    pthread_mutex_unlock(&lock);
    return n;
}

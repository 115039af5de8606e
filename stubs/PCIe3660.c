/*
 * Stand-in for the PCIe3660 board and its driver PCIe3660.dll, written for this machine, which has
 * neither. It exports the functions that PCIe3660_NET.DllImport names. What a user feeds the board
 * from outside comes from environment settings, read each time they are used:
 *   PCIE3660_BOARDS  number of boards (default 1)
 *   PCIE3660_DIGIN   the 16 digital input lines, decimal or 0x hex (default 0)
 *   PCIE3660_AIN     raw 24-bit values at the analog inputs of modules 0 to 3, comma-separated
 * Returns 0 for success and a negative code when it refuses.
 */
#include <pthread.h>
#include <stdatomic.h>
#include <stdlib.h>
#include <time.h>

#define NBR_MODULES 4

typedef void (*int_routine)(void *handle, unsigned int source, unsigned int mask, void *args, unsigned int argsSize);

struct board
{
    unsigned short digOut;
    unsigned char initialised[NBR_MODULES];
    unsigned char seqMask; /* 0: no sequence set */
    unsigned char seqMode;
    unsigned int compareValue;
    int_routine routine;
    pthread_t thread;
    int threadStarted;
    atomic_int stop;
};

static struct board boards[256];

static unsigned long setting(const char *name, unsigned long fallback)
{
    const char *text = getenv(name);
    return text && *text ? strtoul(text, NULL, 0) : fallback;
}

/* The PCIE3660_AIN value of one module; missing ones are 0. */
static unsigned long analog_input(int module)
{
    const char *text = getenv("PCIE3660_AIN");
    char *end;
    unsigned long value = 0;

    for (int i = 0; text && *text; i++)
    {
        value = strtoul(text, &end, 0);
        if (i == module)
            return value;
        text = *end == ',' ? end + 1 : NULL;
    }
    return 0;
}

static void *sequence_thread(void *arg)
{
    struct board *b = arg;
    struct timespec period = { 0, 10 * 1000 * 1000 };

    while (!atomic_load(&b->stop))
    {
        nanosleep(&period, NULL);
        if (atomic_load(&b->stop))
            break;
        b->routine(b, b->seqMask, 1, NULL, 1);
        if (b->seqMode == 0)
            break;
    }
    return NULL;
}

static void stop_thread(struct board *b)
{
    if (b->threadStarted)
    {
        atomic_store(&b->stop, 1);
        pthread_join(b->thread, NULL);
        b->threadStarted = 0;
    }
}

short i_PCIe3660_GetNumberOfBoards(unsigned char *boardNumber)
{
    *boardNumber = (unsigned char)setting("PCIE3660_BOARDS", 1);
    return 0;
}

short i_PCIe3660_OpenBoardViaIndex(unsigned char index, struct board **deviceHandle)
{
    if (index >= setting("PCIE3660_BOARDS", 1))
        return -1;
    *deviceHandle = &boards[index];
    return 0;
}

short i_PCIe3660_CloseBoard(struct board *b)
{
    return 0;
}

short i_PCIe3660_SetBoardIntRoutine(struct board *b, int_routine interruptFunction)
{
    b->routine = interruptFunction;
    return 0;
}

short i_PCIe3660_ResetBoardIntRoutine(struct board *b)
{
    stop_thread(b);
    b->routine = NULL;
    return 0;
}

short i_PCIe3660_ReadDigIn(struct board *b, unsigned short *value)
{
    *value = (unsigned short)setting("PCIE3660_DIGIN", 0);
    return 0;
}

short i_PCIe3660_ReadDigOut(struct board *b, unsigned short *value)
{
    *value = b->digOut;
    return 0;
}

short i_PCIe3660_WriteDigOut(struct board *b, unsigned short value)
{
    b->digOut = value;
    return 0;
}

short i_PCIe3660_InitAnalogInputModule(struct board *b, unsigned char moduleIndex, unsigned char singleDiffMode,
    unsigned char coupling, unsigned char enableCurrentSource, unsigned char gainSelection, unsigned char dataRate)
{
    if (moduleIndex >= NBR_MODULES)
        return -1;
    b->initialised[moduleIndex] = 1;
    return 0;
}

short i_PCIe3660_ReleaseAnalogInputModule(struct board *b, unsigned char moduleIndex)
{
    if (moduleIndex >= NBR_MODULES)
        return -1;
    b->initialised[moduleIndex] = 0;
    return 0;
}

short i_PCIe3660_Read1AnalogInputModule(struct board *b, unsigned char moduleIndex, unsigned long long *value)
{
    if (moduleIndex >= NBR_MODULES || !b->initialised[moduleIndex])
        return -1;
    *value = analog_input(moduleIndex);
    return 0;
}

short i_PCIe3660_InitAnalogInputModuleSequenceAcquisition(struct board *b, unsigned char moduleMask, unsigned char mode,
    unsigned int compareValue, unsigned char dataCounterMode, unsigned char gateMode)
{
    if (moduleMask == 0 || moduleMask >> NBR_MODULES)
        return -1;
    for (int module = 0; module < NBR_MODULES; module++)
        if ((moduleMask >> module & 1) && !b->initialised[module])
            return -2;
    b->seqMask = moduleMask;
    b->seqMode = mode;
    b->compareValue = compareValue;
    return 0;
}

short i_PCIe3660_ReleaseSequenceAcquisition(struct board *b, unsigned char moduleMask)
{
    b->seqMask = 0;
    return 0;
}

short i_PCIe3660_ReleaseAnalogInputModuleSequenceAcquisition(struct board *b, unsigned char moduleMask)
{
    return i_PCIe3660_ReleaseSequenceAcquisition(b, moduleMask);
}

short i_PCIe3660_StartSequenceAcquisition(struct board *b, unsigned char moduleMask)
{
    if (b->seqMask == 0 || b->routine == NULL)
        return -1;
    stop_thread(b);
    atomic_store(&b->stop, 0);
    if (pthread_create(&b->thread, NULL, sequence_thread, b) != 0)
        return -2;
    b->threadStarted = 1;
    return 0;
}

short i_PCIe3660_StopSequenceAcquisition(struct board *b, unsigned char moduleMask)
{
    stop_thread(b);
    return 0;
}

int l_PCIe3660_ReadSequenceData(struct board *b, unsigned int size, unsigned char *data)
{
    unsigned long values[NBR_MODULES];
    unsigned long long count = (unsigned long long)b->compareValue * 4 < size ? b->compareValue : size / 4;
    int module = 0;

    if (b->seqMask == 0)
        return -1;
    for (int m = 0; m < NBR_MODULES; m++)
        values[m] = analog_input(m);
    for (unsigned long long i = 0; i < count; i++)
    {
        while (!(b->seqMask >> module & 1))
            module = (module + 1) % NBR_MODULES;
        unsigned long value = (unsigned long)module << 24 | (values[module] & 0xFFFFFF);
        for (int byte = 0; byte < 4; byte++)
            data[i * 4 + byte] = (unsigned char)(value >> (8 * byte));
        module = (module + 1) % NBR_MODULES;
    }
    return (int)(count * 4);
}

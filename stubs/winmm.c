/*
 * Stand-in for winmm.dll, mapped by dllmap (CommonToolLibrary.dll.config): the timer resolution
 * calls of HighResolutionTimer. Linux timers already resolve below a millisecond, so a period of
 * 1 ms or more is granted as it is asked for.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#define TIMERR_NOERROR 0
#define TIMERR_NOCANDO 97
#define TIMERR_STRUCT 129

struct timecaps {
    uint32_t periodMin;
    uint32_t periodMax;
};

EXPORT uint32_t timeGetDevCaps(struct timecaps *caps, int size)
{
    if (caps == 0 || size < (int)sizeof(struct timecaps))
        return TIMERR_STRUCT;
    caps->periodMin = 1;
    caps->periodMax = 1000000;
    return TIMERR_NOERROR;
}

EXPORT uint32_t timeBeginPeriod(uint32_t period)
{
    return period >= 1 ? TIMERR_NOERROR : TIMERR_NOCANDO;
}

EXPORT uint32_t timeEndPeriod(uint32_t period)
{
    return period >= 1 ? TIMERR_NOERROR : TIMERR_NOCANDO;
}

/* Stand-in for the Windows display configuration API (user32.dll's SetDisplayConfig), a device
 * this machine lacks. Built as libuser32.so, which Mono loads for DllImport("user32.dll"). Like
 * Windows it accepts SDC_APPLY together with one topology flag: it writes the topology it was set
 * to in the log named by STUB_LOG (stdout when unset) and returns 0. Any other flag set returns
 * ERROR_INVALID_PARAMETER. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define SDC_TOPOLOGY_INTERNAL 0x00000001
#define SDC_TOPOLOGY_CLONE 0x00000002
#define SDC_TOPOLOGY_EXTEND 0x00000004
#define SDC_TOPOLOGY_EXTERNAL 0x00000008
#define SDC_APPLY 0x00000080
#define ERROR_INVALID_PARAMETER 87

int32_t SetDisplayConfig(uint32_t numPathArrayElements, void *pathArray, uint32_t numModeInfoArrayElements, void *modeInfoArray, uint32_t flags)
{
    const char *topology;
    const char *logPath = getenv("STUB_LOG");
    FILE *log;

    switch (flags)
    {
    case SDC_APPLY | SDC_TOPOLOGY_INTERNAL:
        topology = "internal";
        break;
    case SDC_APPLY | SDC_TOPOLOGY_CLONE:
        topology = "clone";
        break;
    case SDC_APPLY | SDC_TOPOLOGY_EXTEND:
        topology = "extend";
        break;
    case SDC_APPLY | SDC_TOPOLOGY_EXTERNAL:
        topology = "external";
        break;
    default:
        return ERROR_INVALID_PARAMETER;
    }

    log = logPath != NULL ? fopen(logPath, "a") : stdout;
    if (log != NULL)
    {
        fprintf(log, "SetDisplayConfig %s\n", topology);
        fflush(log);
        if (log != stdout)
        {
            fclose(log);
        }
    }
    return 0;
}

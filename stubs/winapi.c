/* Stand-in for the Windows calls of live mode (kernel32, user32, powrprof), for the Mono run only:
 * stubs/KantanBroadcast.exe.config maps those libraries here. It changes nothing on this machine;
 * it keeps the power values and the execution state in memory, finds no taskbar windows, and
 * prints each call to standard error so a run shows what the program changed and put back. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { GUID scheme, subgroup, setting; int ac; uint32_t value; } PowerValue;

static uint32_t executionState = 0x80000000u;
static PowerValue values[64];
static int valueCount;

static const char *Text(const GUID *g)
{
    static char buffers[3][40]; static int next;
    char *b = buffers[next++ % 3];
    snprintf(b, 40, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->data1, g->data2, g->data3,
        g->data4[0], g->data4[1], g->data4[2], g->data4[3], g->data4[4], g->data4[5], g->data4[6], g->data4[7]);
    return b;
}

/* Unseen settings start as a Windows machine's would: the button shuts down on AC, sleeps on DC. */
static PowerValue *Find(const GUID *scheme, const GUID *subgroup, const GUID *setting, int ac)
{
    for (int i = 0; i < valueCount; i++)
        if (values[i].ac == ac && !memcmp(&values[i].scheme, scheme, sizeof(GUID))
            && !memcmp(&values[i].subgroup, subgroup, sizeof(GUID)) && !memcmp(&values[i].setting, setting, sizeof(GUID)))
            return &values[i];
    if (valueCount == 64) return NULL;
    PowerValue *v = &values[valueCount++];
    v->scheme = *scheme; v->subgroup = *subgroup; v->setting = *setting; v->ac = ac; v->value = ac ? 3 : 1;
    return v;
}

static uint32_t Read(const GUID *scheme, const GUID *subgroup, const GUID *setting, int ac, uint32_t *value)
{
    PowerValue *v = Find(scheme, subgroup, setting, ac);
    if (!v) return 1;
    *value = v->value;
    fprintf(stderr, "winapi: PowerRead%sValueIndex(%s, %s) = %u\n", ac ? "AC" : "DC", Text(subgroup), Text(setting), *value);
    return 0;
}

static uint32_t Write(const GUID *scheme, const GUID *subgroup, const GUID *setting, int ac, uint32_t value)
{
    PowerValue *v = Find(scheme, subgroup, setting, ac);
    if (!v) return 1;
    fprintf(stderr, "winapi: PowerWrite%sValueIndex(%s, %s, %u) was %u\n", ac ? "AC" : "DC", Text(subgroup), Text(setting), value, v->value);
    v->value = value;
    return 0;
}

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = executionState;
    executionState = flags;
    fprintf(stderr, "winapi: SetThreadExecutionState(0x%08x) was 0x%08x\n", flags, before);
    return before;
}

void *LocalFree(void *memory) { free(memory); return NULL; }

uint32_t PowerGetActiveScheme(void *root, GUID **scheme)
{
    static const GUID balanced = { 0x381b4222, 0xf694, 0x41f0, { 0x96, 0x85, 0xff, 0x5b, 0xb2, 0x60, 0xdf, 0x2e } };
    *scheme = malloc(sizeof(GUID));
    if (!*scheme) return 8;
    **scheme = balanced;
    fprintf(stderr, "winapi: PowerGetActiveScheme() = %s\n", Text(*scheme));
    return 0;
}

uint32_t PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint32_t *value) { return Read(scheme, subgroup, setting, 1, value); }
uint32_t PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint32_t *value) { return Read(scheme, subgroup, setting, 0, value); }
uint32_t PowerWriteACValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint32_t value) { return Write(scheme, subgroup, setting, 1, value); }
uint32_t PowerWriteDCValueIndex(void *root, const GUID *scheme, const GUID *subgroup, const GUID *setting, uint32_t value) { return Write(scheme, subgroup, setting, 0, value); }

uint32_t PowerSetActiveScheme(void *root, const GUID *scheme)
{
    fprintf(stderr, "winapi: PowerSetActiveScheme(%s)\n", Text(scheme));
    return 0;
}

void *FindWindow(const char *className, const char *windowName)
{
    fprintf(stderr, "winapi: FindWindow(%s) = none\n", className ? className : "");
    return NULL;
}

void *FindWindowEx(void *parent, void *childAfter, const char *className, const char *windowName)
{
    fprintf(stderr, "winapi: FindWindowEx(%s) = none\n", className ? className : "");
    return NULL;
}

int ShowWindow(void *window, int command)
{
    fprintf(stderr, "winapi: ShowWindow(%p, %d)\n", window, command);
    return 0;
}

int SetWindowPos(void *window, void *insertAfter, int x, int y, int width, int height, uint32_t flags)
{
    fprintf(stderr, "winapi: SetWindowPos(%p, %p, flags 0x%x)\n", window, insertAfter, flags);
    return 1;
}

/* Stand-in for the scale vendor's ZQEBSDK.dll (PC scale SDK used by ZhiQi_PC).
 * The scale's state lives in a small text file that a test or a person edits:
 * $ZQEBSDK_STATE, else zqebsdk_state.txt in the working folder. Keys:
 *   weight=1.250   gross load on the platter (kg), set by a person/test
 *   stable=1       1 steady, 0 moving
 *   zero=0.000     zero offset (set by EB_SetZero)
 *   tare=0.000     tare (set by EB_SetNetWeight)
 *   connected=0    set by EB_Connect / EB_Disconnect
 * Net weight = weight - zero - tare. Overload above 30 kg. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

typedef struct { double weight, zero, tare; int stable, connected; } scale_t;

static const char *state_path(void)
{
    const char *p = getenv("ZQEBSDK_STATE");
    return p && *p ? p : "zqebsdk_state.txt";
}

static scale_t load(void)
{
    scale_t s = { 0, 0, 0, 1, 0 };
    char line[128];
    FILE *f = fopen(state_path(), "r");
    if (!f) return s;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        double v = atof(eq + 1);
        if (!strcmp(line, "weight")) s.weight = v;
        else if (!strcmp(line, "zero")) s.zero = v;
        else if (!strcmp(line, "tare")) s.tare = v;
        else if (!strcmp(line, "stable")) s.stable = (int)v;
        else if (!strcmp(line, "connected")) s.connected = (int)v;
    }
    fclose(f);
    return s;
}

static void save(scale_t s)
{
    FILE *f = fopen(state_path(), "w");
    if (!f) return;
    fprintf(f, "weight=%.3f\nstable=%d\nzero=%.3f\ntare=%.3f\nconnected=%d\n", s.weight, s.stable, s.zero, s.tare, s.connected);
    fclose(f);
}

/* 1 = connected. Needs a port name like COMn and a positive baud rate. */
int EB_Connect(const char *comm, int baud)
{
    if (!comm || strncmp(comm, "COM", 3) != 0 || baud <= 0) return 0;
    scale_t s = load();
    s.connected = 1;
    save(s);
    return 1;
}

int EB_Disconnect(void)
{
    scale_t s = load();
    s.connected = 0;
    save(s);
    return 1;
}

/* Writes net and tare as text; returns flags: 0x80 overload, 0x40 not at zero, 0x08 stable; -1 when not connected. */
int EB_GetWeight2(char *weight, char *tare)
{
    scale_t s = load();
    if (!s.connected) return -1;
    double net = s.weight - s.zero - s.tare;
    snprintf(weight, 10, "%.3f", net);
    snprintf(tare, 10, "%.3f", s.tare);
    int flags = 0;
    if (s.weight - s.zero > 30.0) flags |= 0x80;
    if (fabs(net) >= 0.0005) flags |= 0x40;
    if (s.stable) flags |= 0x08;
    return flags;
}

/* Zero: only when connected, steady, no tare and within 4% of 30 kg.
 * Returns 0 when done and 1 when refused, as ZhiQi_PC.SendZero reads it. */
int EB_SetZero(void)
{
    scale_t s = load();
    if (!s.connected || !s.stable || s.tare != 0 || fabs(s.weight) > 1.2) return 1;
    s.zero = s.weight;
    save(s);
    return 0;
}

/* Tare key: the current load becomes the tare (an empty platter clears it); only when connected and steady.
 * Returns 0 when done and 1 when refused, as ZhiQi_PC.SendTare reads it. */
int EB_SetNetWeight(void)
{
    scale_t s = load();
    double gross = s.weight - s.zero;
    if (!s.connected || !s.stable || gross < 0) return 1;
    s.tare = gross;
    save(s);
    return 0;
}

/* Stand-in for the Windows CE device's toolhelp.dll, with only the functions that src/Process.cs
 * calls: a snapshot of the running processes, read from /proc on Linux. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include "utf16.h"

#define MAX_SNAPSHOTS 64
#define ENTRY_SIZE 564
#define MAX_PATH 260

typedef struct { uint32_t pid, threads, parent, base; char name[64]; } Entry;
typedef struct { Entry *entries; int count, next; } Snapshot;

static Snapshot *snapshots[MAX_SNAPSHOTS];

/* Reads /proc/PID/stat; 0 when the process is gone, or has ended and is not yet waited for. */
static int ReadEntry(const char *pid, Entry *entry)
{
    char path[64], stat[1024], *open, *close, state;
    unsigned long long base;
    size_t length;
    FILE *file;

    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    if (!(file = fopen(path, "r")))
        return 0;
    length = fread(stat, 1, sizeof stat - 1, file);
    fclose(file);
    stat[length] = 0;
    open = strchr(stat, '(');
    close = strrchr(stat, ')');
    if (!open || !close)
        return 0;
    *close = 0;
    snprintf(entry->name, sizeof entry->name, "%s", open + 1);
    /* After the name: state, ppid, 15 fields, num_threads, 5 fields, startcode. */
    if (sscanf(close + 2, "%c %u %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %u"
               " %*s %*s %*s %*s %*s %llu", &state, &entry->parent, &entry->threads, &base) != 4
        || state == 'Z')
        return 0;
    entry->pid = (uint32_t)atoi(pid);
    entry->base = (uint32_t)base;
    return 1;
}

/* The handle is the slot number plus one: small and positive, or -1 when none can be made. */
intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
    Snapshot *snapshot;
    struct dirent *item;
    int slot = 0, capacity = 0;
    DIR *proc;

    while (slot < MAX_SNAPSHOTS && snapshots[slot])
        slot++;
    if (slot == MAX_SNAPSHOTS || !(proc = opendir("/proc")))
        return -1;
    snapshot = calloc(1, sizeof *snapshot);
    while ((item = readdir(proc)))
    {
        if (!isdigit((unsigned char)item->d_name[0]))
            continue;
        if (snapshot->count == capacity)
            snapshot->entries = realloc(snapshot->entries, (capacity = capacity * 2 + 64) * sizeof(Entry));
        snapshot->count += ReadEntry(item->d_name, &snapshot->entries[snapshot->count]);
    }
    closedir(proc);
    snapshots[slot] = snapshot;
    return slot + 1;
}

static Snapshot *Find(intptr_t handle)
{
    return handle > 0 && handle <= MAX_SNAPSHOTS ? snapshots[handle - 1] : NULL;
}

/* Fills the next entry at the offsets of PROCESSENTRY32, once its size field holds 564. */
static int Fill(Snapshot *snapshot, uint8_t *pe)
{
    uint32_t size;
    Entry *entry;

    if (!snapshot || (memcpy(&size, pe, 4), size < ENTRY_SIZE) || snapshot->next >= snapshot->count)
        return 0;
    entry = &snapshot->entries[snapshot->next++];
    memset(pe + 4, 0, ENTRY_SIZE - 4);
    memcpy(pe + 8, &entry->pid, 4);
    memcpy(pe + 20, &entry->threads, 4);
    memcpy(pe + 24, &entry->parent, 4);
    ToUtf16(entry->name, (uint16_t *)(pe + 36), MAX_PATH);
    memcpy(pe + 556, &entry->base, 4);
    return 1;
}

int Process32First(intptr_t handle, uint8_t *pe)
{
    Snapshot *snapshot = Find(handle);

    if (snapshot)
        snapshot->next = 0;
    return Fill(snapshot, pe);
}

int Process32Next(intptr_t handle, uint8_t *pe)
{
    return Fill(Find(handle), pe);
}

int CloseToolhelp32Snapshot(intptr_t handle)
{
    Snapshot *snapshot = Find(handle);

    if (!snapshot)
        return 0;
    free(snapshot->entries);
    free(snapshot);
    snapshots[handle - 1] = NULL;
    return 1;
}

/*
 * Stand-in for the file search calls of Windows' kernel32.dll (FindFirstFile, FindNextFile,
 * FindClose), for FileSystemEnumerator under Mono on Linux. It searches a directory with opendir
 * and fnmatch and fills the WIN32_FIND_DATA layout that Mono marshals here (ANSI strings).
 * Built as libkernel32.so; the assembly's Mono config maps kernel32.dll to it.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FILE_ATTRIBUTE_READONLY 0x01
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    char cFileName[260];
    char cAlternateFileName[14];
} WIN32_FIND_DATA;

typedef struct {
    DIR *dir;
    char path[4096];
    char pattern[260];
} SEARCH;

static FILETIME to_filetime(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FILETIME ft = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return ft;
}

/* Fills data with the next entry that matches the search's pattern; 0 when there is none. */
static int next_match(SEARCH *s, WIN32_FIND_DATA *data)
{
    struct dirent *entry;
    while ((entry = readdir(s->dir)) != NULL) {
        char full[4096 + 260];
        struct stat st;
        if (fnmatch(s->pattern, entry->d_name, FNM_CASEFOLD) != 0)
            continue;
        snprintf(full, sizeof full, "%s/%s", s->path, entry->d_name);
        if (stat(full, &st) != 0)
            continue;
        memset(data, 0, sizeof *data);
        data->dwFileAttributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
        if (!(st.st_mode & S_IWUSR))
            data->dwFileAttributes |= FILE_ATTRIBUTE_READONLY;
        data->ftCreationTime = to_filetime(st.st_ctim);
        data->ftLastAccessTime = to_filetime(st.st_atim);
        data->ftLastWriteTime = to_filetime(st.st_mtim);
        if (!S_ISDIR(st.st_mode)) {
            data->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
            data->nFileSizeLow = (uint32_t)st.st_size;
        }
        strncpy(data->cFileName, entry->d_name, sizeof data->cFileName - 1);
        return 1;
    }
    return 0;
}

void *FindFirstFile(const char *fileName, WIN32_FIND_DATA *data)
{
    SEARCH *s = calloc(1, sizeof *s);
    char *slash;
    strncpy(s->path, fileName, sizeof s->path - 1);
    for (char *p = s->path; *p; p++)
        if (*p == '\\')
            *p = '/';
    slash = strrchr(s->path, '/');
    if (slash) {
        strncpy(s->pattern, slash + 1, sizeof s->pattern - 1);
        *slash = '\0';
        if (s->path[0] == '\0')
            strcpy(s->path, "/");
    } else {
        strncpy(s->pattern, s->path, sizeof s->pattern - 1);
        strcpy(s->path, ".");
    }
    if (strcmp(s->pattern, "*.*") == 0)
        strcpy(s->pattern, "*");
    s->dir = opendir(s->path);
    if (s->dir == NULL || !next_match(s, data)) {
        if (s->dir)
            closedir(s->dir);
        free(s);
        return INVALID_HANDLE_VALUE;
    }
    return s;
}

int FindNextFile(void *handle, WIN32_FIND_DATA *data)
{
    return next_match((SEARCH *)handle, data);
}

int FindClose(void *handle)
{
    SEARCH *s = (SEARCH *)handle;
    closedir(s->dir);
    free(s);
    return 1;
}

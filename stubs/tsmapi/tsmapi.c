/*
 * Stand-in for the TSM client API library (tsmapi64.dll) for the entry points the product calls:
 * tsmQueryApiVersionEx, tsmSetUp, tsmInitEx, tsmQuerySessInfo, tsmTerminate and tsmRCMsg, with the
 * struct layouts of the C# declarations in src/Tape/TSM. It talks to no TSM server: it opens
 * numbered sessions for the node given (an empty password for a named node is refused with
 * RC 137), takes the server address and port from the options string or the options file, and
 * reports them in the session info. Built as libtsmapi64.so; the assembly's Mono config maps
 * tsmapi64.dll to it.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define RC_OK 0
#define RC_AUTH_FAILURE 137
#define RC_INVALID_SESSION 2014
#define RC_WRONG_ENCODING 2015
#define RC_NO_OPTIONS_FILE 2016
#define MAX_SESSIONS 64
#define NAME_LENGTH 65

typedef struct {
    uint16_t stVersion, version, release, level, subLevel;
    uint8_t unicode;
} ApiVersion;

typedef struct {
    uint16_t release;
    const char *options;
} TsmEnvInit;

typedef struct {
    uint16_t version;
    ApiVersion *versionPtr;
    const char *applicationType;
    int32_t useUnicode;
    uint16_t useOtherLibLocale, dirSepChar;
    const char *clientName, *ownerPass, *optionsString, *optionFile;
} TsmInit;

typedef struct {
    uint16_t stVersion, commMethod;
    char serverHostName[NAME_LENGTH];
    uint32_t serverTcpPort;
    char serverNameRaw[NAME_LENGTH];
    uint16_t serverVersion, serverRelease, serverLevel, serverSubLevel;
    char clientNode[NAME_LENGTH];
} TsmSessionInfo;

static TsmSessionInfo sessions[MAX_SESSIONS + 1];
static int open_sessions[MAX_SESSIONS + 1];
static uint32_t last_session;

void tsmQueryApiVersionEx(ApiVersion *version)
{
    version->stVersion = 4;
    version->version = 5;
    version->release = 5;
    version->level = 0;
    version->subLevel = 0;
    version->unicode = 1;
}

int16_t tsmSetUp(int init, TsmEnvInit *envInit)
{
    return envInit->options == NULL || access(envInit->options, R_OK) != 0 ? RC_NO_OPTIONS_FILE : RC_OK;
}

/* Copies the value of an option "-name=value" of an options string. */
static void option_from_string(const char *options, const char *name, char *value)
{
    char key[64];
    const char *p;
    snprintf(key, sizeof key, "-%s=", name);
    if (options == NULL || (p = strcasestr(options, key)) == NULL)
        return;
    p += strlen(key);
    size_t n = strcspn(p, " ");
    if (n >= NAME_LENGTH)
        n = NAME_LENGTH - 1;
    memcpy(value, p, n);
    value[n] = '\0';
}

/* Copies the value of a line "NAME value" of an options file. */
static void option_from_file(const char *file, const char *name, char *value)
{
    char line[1024];
    FILE *f = file ? fopen(file, "r") : NULL;
    if (f == NULL)
        return;
    while (fgets(line, sizeof line, f)) {
        char *p = line, *v;
        while (isspace((unsigned char)*p))
            p++;
        if (strncasecmp(p, name, strlen(name)) != 0 || !isspace((unsigned char)p[strlen(name)]))
            continue;
        v = p + strlen(name);
        while (isspace((unsigned char)*v))
            v++;
        v[strcspn(v, " \t\r\n")] = '\0';
        snprintf(value, NAME_LENGTH, "%s", v);
    }
    fclose(f);
}

int16_t tsmInitEx(uint32_t *sessionHandle, TsmInit *init, void *setup)
{
    TsmSessionInfo info;
    /* In Unicode mode the strings must be UTF-16: an ASCII character is followed by a zero byte. */
    int wide = init->applicationType != NULL && init->applicationType[0] != 0 && init->applicationType[1] == 0;
    if ((init->useUnicode != 0) != wide)
        return RC_WRONG_ENCODING;
    if (init->clientName != NULL && init->clientName[0] != '\0' && (init->ownerPass == NULL || init->ownerPass[0] == '\0'))
        return RC_AUTH_FAILURE;
    if (last_session >= MAX_SESSIONS)
        return RC_INVALID_SESSION;

    memset(&info, 0, sizeof info);
    info.stVersion = 3;
    info.commMethod = 1;
    strcpy(info.serverHostName, "localhost");
    info.serverTcpPort = 1500;
    char port[NAME_LENGTH] = "";
    option_from_file(init->optionFile, "TCPSERVERADDRESS", info.serverHostName);
    option_from_file(init->optionFile, "TCPPORT", port);
    option_from_file(init->optionFile, "NODENAME", info.clientNode);
    option_from_string(init->optionsString, "tcpserveraddress", info.serverHostName);
    option_from_string(init->optionsString, "tcpport", port);
    if (port[0])
        info.serverTcpPort = (uint32_t)atoi(port);
    if (init->clientName != NULL && init->clientName[0] != '\0')
        snprintf(info.clientNode, NAME_LENGTH, "%s", init->clientName);
    if (info.clientNode[0] == '\0')
        gethostname(info.clientNode, NAME_LENGTH - 1);
    for (char *c = info.clientNode; *c; c++)
        *c = (char)toupper((unsigned char)*c);
    snprintf(info.serverNameRaw, NAME_LENGTH, "TSM_%s", info.serverHostName);
    info.serverVersion = 5;
    info.serverRelease = 5;

    *sessionHandle = ++last_session;
    sessions[*sessionHandle] = info;
    open_sessions[*sessionHandle] = 1;
    return RC_OK;
}

int16_t tsmQuerySessInfo(uint32_t sessionHandle, TsmSessionInfo *info)
{
    if (sessionHandle == 0 || sessionHandle > last_session || !open_sessions[sessionHandle])
        return RC_INVALID_SESSION;
    uint16_t version = info->stVersion;
    *info = sessions[sessionHandle];
    info->stVersion = version;
    return RC_OK;
}

int16_t tsmTerminate(uint32_t sessionHandle)
{
    if (sessionHandle == 0 || sessionHandle > last_session || !open_sessions[sessionHandle])
        return RC_INVALID_SESSION;
    open_sessions[sessionHandle] = 0;
    return RC_OK;
}

/* Writes the text of a return code into a UTF-16 buffer of 256 characters. */
int16_t tsmRCMsg(uint32_t sessionHandle, int16_t rc, uint16_t *buffer)
{
    const char *text;
    switch (rc) {
    case RC_OK: text = "The operation completed successfully."; break;
    case RC_AUTH_FAILURE: text = "Authentication failure: the node's password is missing or wrong."; break;
    case RC_INVALID_SESSION: text = "The session handle is not valid."; break;
    case RC_WRONG_ENCODING: text = "The strings passed do not match the Unicode setting of the session."; break;
    case RC_NO_OPTIONS_FILE: text = "The options file cannot be read."; break;
    default: text = "Unknown return code."; break;
    }
    size_t i;
    for (i = 0; text[i] && i < 255; i++)
        buffer[i] = (uint16_t)(unsigned char)text[i];
    buffer[i] = 0;
    return RC_OK;
}

/*
 * Plain stand-in for the process monitor (RzProcessManager.dll) that the game scanner imports.
 * It watches no process: it keeps the callbacks that it is handed, answers success, and passes on
 * the game starts and stops that PM_ReportGameStart and PM_ReportGameStop report to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2; uint16_t data3; uint8_t data4[8]; } guid_t;

/* The per-PID callbacks get one of these, as the scanner's PM_Callback_Data_T. */
typedef struct { guid_t gameGuid; const char *gamePathPtr; int32_t gamePathLength; uint32_t gamePID; } callback_data_t;

typedef void (*game_callback_t)(guid_t gameGuid, const char *exePath, int32_t exePathLength);
typedef void (*pid_callback_t)(callback_data_t *data);

enum { GAME_START_CB, GAME_STOP_CB };

static game_callback_t game_start, game_stop, launcher_start, launcher_stop;
static pid_callback_t pid_callbacks[2];
static void *child_start, *patcher_ux_finish;

int PM_Init(const char *mglPath, game_callback_t gameStart, game_callback_t gameStop)
{
    game_start = gameStart;
    game_stop = gameStop;
    return 1;
}

int PM_Init_WMI(const char *mglPath, game_callback_t gameStart, game_callback_t gameStop)
{
    return PM_Init(mglPath, gameStart, gameStop);
}

int PM_RegisterCallback(int callbackType, pid_callback_t callback)
{
    if (callbackType != GAME_START_CB && callbackType != GAME_STOP_CB)
        return 0;
    pid_callbacks[callbackType] = callback;
    return 1;
}

int PM_RegisterChildStart(void *callback)
{
    child_start = callback;
    return 1;
}

int PM_RegisterLoLPatcherUxFinish(void *callback)
{
    patcher_ux_finish = callback;
    return 1;
}

int PM_RegisterLoLLauncher(game_callback_t launcherStart, game_callback_t launcherStop)
{
    launcher_start = launcherStart;
    launcher_stop = launcherStop;
    return 1;
}

/* Succeeds for a list file that exists; a Windows path's backslashes are taken as separators. */
int PM_RefreshGameList(int listChanged, const char *listPath)
{
    if (listPath == NULL)
        return 0;
    char *path = strdup(listPath);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(path, "rb");
    free(path);
    if (file == NULL)
        return 0;
    fclose(file);
    return 1;
}

int PM_Term(void)
{
    game_start = game_stop = launcher_start = launcher_stop = NULL;
    pid_callbacks[GAME_START_CB] = pid_callbacks[GAME_STOP_CB] = NULL;
    child_start = patcher_ux_finish = NULL;
    return 1;
}

static void report(int callbackType, game_callback_t callback, guid_t gameGuid, const char *exePath, uint32_t pid)
{
    int32_t length = (int32_t)strlen(exePath);
    if (callback != NULL)
        callback(gameGuid, exePath, length);
    if (pid_callbacks[callbackType] != NULL)
    {
        callback_data_t data = { gameGuid, exePath, length, pid };
        pid_callbacks[callbackType](&data);
    }
}

/* What the monitor would do on seeing a game process start: both start callbacks. */
void PM_ReportGameStart(guid_t gameGuid, const char *exePath, uint32_t pid)
{
    report(GAME_START_CB, game_start, gameGuid, exePath, pid);
}

void PM_ReportGameStop(guid_t gameGuid, const char *exePath, uint32_t pid)
{
    report(GAME_STOP_CB, game_stop, gameGuid, exePath, pid);
}

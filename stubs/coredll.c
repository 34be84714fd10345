/* Stand-in for the Windows CE device's coredll.dll, with only the functions that src/Process.cs
 * calls, doing their work on Linux: programs start and are waited for through POSIX calls, and
 * windows are the X11 windows of the display that DISPLAY names. The build loads a copy of this
 * library under each name that src/Process.cs imports, so no state is kept between calls: a
 * process or thread handle is the process ID itself. */
#include <errno.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include "utf16.h"

#define WAIT_OBJECT_0 0u
#define WAIT_FAILED 0xFFFFFFFFu
#define STILL_ACTIVE 259

extern char **environ;

typedef struct { intptr_t hProcess, hThread, ProcessID, ThreadID; } PROCESS_INFORMATION;

/* The device path, with WINCE_ROOT in front and '\' turned into '/', starts with cmdLine split
 * at spaces as its arguments. */
int CreateProcess(const char *imageName, const char *cmdLine, void *processAttributes,
                  void *threadAttributes, int inheritHandles, int creationFlags, void *environment,
                  void *currentDir, void *startupInfo, PROCESS_INFORMATION *pi)
{
    const char *root = getenv("WINCE_ROOT");
    char *path, *args, **argv, *rest;
    int argc = 0, error;
    pid_t pid;

    if (!root)
        root = "";
    path = malloc(strlen(root) + strlen(imageName) + 1);
    strcat(strcpy(path, root), imageName);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    args = strdup(cmdLine ? cmdLine : "");
    argv = malloc((strlen(args) / 2 + 3) * sizeof *argv);
    argv[argc++] = path;
    for (char *arg = strtok_r(args, " ", &rest); arg; arg = strtok_r(NULL, " ", &rest))
        argv[argc++] = arg;
    argv[argc] = NULL;
    error = posix_spawn(&pid, path, NULL, NULL, argv, environ);
    free(argv);
    free(args);
    free(path);
    if (error)
        return 0;
    pi->hProcess = pi->hThread = pi->ProcessID = pi->ThreadID = pid;
    return 1;
}

/* Every timeout is taken as INFINITE, the one that src/Process.cs passes. The ended process is
 * left unreaped, so that GetExitCodeProcess can still read its exit code. */
uint32_t WaitForSingleObject(intptr_t handle, uint32_t milliseconds)
{
    siginfo_t info;
    int result;

    do
        result = waitid(P_PID, (id_t)handle, &info, WEXITED | WNOWAIT);
    while (result < 0 && errno == EINTR);
    return result < 0 ? WAIT_FAILED : WAIT_OBJECT_0;
}

int GetExitCodeProcess(intptr_t handle, int *exitCode)
{
    int status;
    pid_t result;

    do
        result = waitpid((pid_t)handle, &status, WNOHANG);
    while (result < 0 && errno == EINTR);
    if (result < 0)
        return 0;
    *exitCode = result == 0 ? STILL_ACTIVE
              : WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return handle != 0;
}

intptr_t OpenProcess(int access, int inherit, int pid)
{
    return pid > 0 && kill(pid, 0) == 0 ? pid : 0;
}

/* Waits for the process where it is a child of the caller, so that it is gone on return. */
int TerminateProcess(intptr_t handle, uint32_t exitCode)
{
    if (handle <= 0 || kill((pid_t)handle, SIGKILL) < 0)
        return 0;
    while (waitpid((pid_t)handle, NULL, 0) < 0 && errno == EINTR)
        ;
    return 1;
}

/* A window may be gone between two requests; its errors are dropped instead of ending the process. */
static int IgnoreXError(Display *display, XErrorEvent *error)
{
    return 0;
}

/* Only the title is compared: src/Process.cs passes a null class name, which matches any class. */
intptr_t FindWindow(const char *className, const char *windowName)
{
    Display *display = XOpenDisplay(NULL);
    Window root, parent, *children, found = 0;
    unsigned int count;

    if (!display)
        return 0;
    XSetErrorHandler(IgnoreXError);
    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
    {
        for (unsigned int i = 0; i < count && !found; i++)
        {
            char *title = NULL;

            if (XFetchName(display, children[i], &title) && strcmp(title, windowName) == 0)
                found = children[i];
            XFree(title);
        }
        XFree(children);
    }
    XCloseDisplay(display);
    return (intptr_t)found;
}

int SetForegroundWindow(intptr_t handle)
{
    Display *display;

    if (!handle || !(display = XOpenDisplay(NULL)))
        return 0;
    XSetErrorHandler(IgnoreXError);
    XRaiseWindow(display, (Window)handle);
    XSetInputFocus(display, (Window)handle, RevertToParent, CurrentTime);
    XSync(display, False);
    XCloseDisplay(display);
    return 1;
}

/* For a null module, the full path of the running executable; nSize counts UTF-16 characters. */
int GetModuleFileName(intptr_t module, uint16_t *fileName, int size)
{
    char path[4096];
    ssize_t length;

    if (module || (length = readlink("/proc/self/exe", path, sizeof path - 1)) < 0)
        return 0;
    path[length] = 0;
    return ToUtf16(path, fileName, size);
}

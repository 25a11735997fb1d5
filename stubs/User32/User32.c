/*
 * Stand-in for User32.dll, which Linux does not have: libUser32.so, found by Mono's
 * DllImport("User32.dll") beside the assemblies that call it. Only the functions that the code
 * calls are here.
 *
 * A window is a loopback TCP port that its owner serves; the port is the window's handle. It is
 * listed in the folder User32 under the system's temporary folder as a file named after the
 * handle, holding the owner's process id, the class and the title, one per line. The file
 * "foreground" there holds the handle of the window opened, or brought to front, last, which
 * handle 0 reaches. Registered message names are kept in the file "messages", one per line.
 *
 * A message goes to the window's port as: int32 Msg, int64 wParam, int64 lParam and, for
 * WM_COPYDATA, int64 dwData, int32 cbData and the cbData bytes at lpData. The owner answers with
 * an int32 result once it has handled the message.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <limits.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>
#include <dirent.h>

#define WM_COPYDATA 0x004A

typedef struct
{
    intptr_t dwData;
    int32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

/* The path of name in the window folder, which is made when missing. */
static void window_path(char *path, const char *name)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, PATH_MAX, "%s/User32", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strncat(path, "/", PATH_MAX - strlen(path) - 1);
    strncat(path, name, PATH_MAX - strlen(path) - 1);
}

/* Reads the listing of window hWnd; 1 when it is open, that is listed and its owner alive. */
static int read_window(int hWnd, char *className, char *title)
{
    char path[PATH_MAX], name[16];
    snprintf(name, sizeof name, "%d", hWnd);
    window_path(path, name);
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 0;
    int pid = 0;
    int ok = fscanf(f, "%d\n", &pid) == 1 && fgets(className, 256, f) != NULL && fgets(title, 256, f) != NULL;
    fclose(f);
    className[strcspn(className, "\n")] = 0;
    title[strcspn(title, "\n")] = 0;
    return ok && (kill(pid, 0) == 0 || errno == EPERM);
}

static int window_open(int hWnd)
{
    char className[256], title[256];
    return hWnd > 0 && read_window(hWnd, className, title);
}

static int foreground(void)
{
    char path[PATH_MAX];
    int hWnd = 0;
    window_path(path, "foreground");
    FILE *f = fopen(path, "r");
    if (f != NULL)
    {
        if (fscanf(f, "%d", &hWnd) != 1)
            hWnd = 0;
        fclose(f);
    }
    return hWnd;
}

int RegisterWindowMessage(const char *lpString)
{
    char path[PATH_MAX], line[1024];
    window_path(path, "messages");
    FILE *f = fopen(path, "a+");
    if (f == NULL)
        return 0;
    flock(fileno(f), LOCK_EX);
    int index = 0;
    while (fgets(line, sizeof line, f) != NULL)
    {
        line[strcspn(line, "\n")] = 0;
        if (strcasecmp(line, lpString) == 0)
            break;
        index++;
    }
    if (feof(f))
    {
        fseek(f, 0, SEEK_END);
        fprintf(f, "%s\n", lpString);
        fflush(f);
    }
    flock(fileno(f), LOCK_UN);
    fclose(f);
    return 0xC000 + index;
}

int FindWindow(const char *lpClassName, const char *lpWindowName)
{
    char path[PATH_MAX], className[256], title[256];
    window_path(path, "");
    DIR *dir = opendir(path);
    if (dir == NULL)
        return 0;
    int found = 0;
    struct dirent *entry;
    while (found == 0 && (entry = readdir(dir)) != NULL)
    {
        int hWnd = atoi(entry->d_name);
        if (hWnd > 0 && read_window(hWnd, className, title) &&
            (lpClassName == NULL || strcmp(lpClassName, className) == 0) &&
            (lpWindowName == NULL || strcmp(lpWindowName, title) == 0))
            found = hWnd;
    }
    closedir(dir);
    return found;
}

int SetForegroundWindow(int hWnd)
{
    char path[PATH_MAX];
    if (!window_open(hWnd))
        return 0;
    window_path(path, "foreground");
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return 0;
    fprintf(f, "%d\n", hWnd);
    fclose(f);
    return 1;
}

static int send_all(int s, const void *data, size_t length)
{
    const char *p = data;
    while (length > 0)
    {
        ssize_t n = send(s, p, length, MSG_NOSIGNAL);
        if (n <= 0)
            return 0;
        p += n;
        length -= n;
    }
    return 1;
}

int SendMessage(intptr_t hWnd, int Msg, intptr_t wParam, intptr_t lParam)
{
    int handle = hWnd != 0 ? (int)hWnd : foreground();
    if (!window_open(handle))
        return 0;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in address = { 0 };
    address.sin_family = AF_INET;
    address.sin_port = htons(handle);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    int32_t result = 0;
    int64_t head[2] = { wParam, lParam };
    int ok = connect(s, (struct sockaddr *)&address, sizeof address) == 0 &&
        send_all(s, &Msg, 4) && send_all(s, head, sizeof head);
    if (ok && Msg == WM_COPYDATA)
    {
        const COPYDATASTRUCT *cds = (const COPYDATASTRUCT *)lParam;
        int64_t dwData = cds->dwData;
        ok = send_all(s, &dwData, 8) && send_all(s, &cds->cbData, 4) && send_all(s, cds->lpData, cds->cbData);
    }
    if (ok && recv(s, &result, 4, MSG_WAITALL) != 4)
        result = 0;
    close(s);
    return result;
}

/*
 * Stand-in for Windows-only DLLs that nbasic calls through DllImport:
 *   ZIP32J.DLL  Zip                      (Unzip32.cs)  -> Debian's zip
 *   UNZIP32.DLL UnZip                    (Unzip32.cs)  -> Debian's unzip
 *   UNLHA32     Unlha, UnlhaGetVersion,
 *               UnlhaGetFileCount        (Unlha32.cs)  -> lha (jlha-utils)
 *   User32.dll  MessageBox               (Win32API.cs) -> question and answer on the terminal
 *   Kernel32.dll GetSystemDirectory      (Win32API.cs) -> folder of the C library
 * nbasic.exe.config maps those DLL names here (Mono dllmap). Built by nbasic.csproj with gcc.
 * The archive entries take the command strings as the callers write them ("archive file",
 * "archive wildcard", "-o archive", "-l archive", "e archive dir\", "l archive"), run the
 * program, copy its output into szOutput and return 0 on success.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <glob.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define MAXARGS 256

/* Splits a command line on blanks ("..." keeps blanks); backslashes become slashes. */
static int split(const char *cmd, char *buf, char **tok)
{
    int n = 0;
    strncpy(buf, cmd, 4095);
    buf[4095] = 0;
    for (char *p = buf; *p && n < MAXARGS - 1;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *q = p;
        int quoted = (*p == '"');
        if (quoted) q = ++p;
        tok[n++] = q;
        while (*p && (quoted ? *p != '"' : (*p != ' ' && *p != '\t'))) {
            if (*p == '\\') *p = '/';
            p++;
        }
        if (*p) *p++ = 0;
    }
    tok[n] = NULL;
    return n;
}

/* Adds file names to argv, expanding wildcards as the Windows DLLs do themselves. */
static int add_files(char **argv, int argc, char **files, int n, glob_t *g)
{
    int flags = GLOB_NOCHECK;
    for (int i = 0; i < n; i++, flags |= GLOB_APPEND) glob(files[i], flags, NULL, g);
    for (size_t i = 0; i < g->gl_pathc && argc < MAXARGS - 1; i++) argv[argc++] = g->gl_pathv[i];
    argv[argc] = NULL;
    return argc;
}

/* Runs argv with stdin from /dev/null, stdout and stderr into out (NUL-ended); returns the exit code. */
static int run(char **argv, char *out, int size)
{
    int fd[2], len = 0, st = -1;
    if (pipe(fd) != 0) return -1;
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_RDONLY);
        dup2(null, 0);
        dup2(fd[1], 1);
        dup2(fd[1], 2);
        close(fd[0]);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(fd[1]);
    char tmp[4096];
    ssize_t r;
    while ((r = read(fd[0], tmp, sizeof tmp)) > 0) {
        int k = out && size - 1 - len < r ? size - 1 - len : (int)r;
        if (out && k > 0) { memcpy(out + len, tmp, k); len += k; }
    }
    close(fd[0]);
    if (out && size > 0) out[len] = 0;
    if (pid < 0 || waitpid(pid, &st, 0) < 0) return -1;
    return WIFEXITED(st) ? WEXITSTATUS(st) : -1;
}

/* ZIP32J: "archive file" or "archive wildcard", zip options ("-r") passed on. */
int Zip(int hwnd, const char *szCmdLine, char *szOutput, int dwSize)
{
    char buf[4096], *tok[MAXARGS], *argv[MAXARGS] = { "zip" };
    glob_t g = { 0 };
    int n = split(szCmdLine, buf, tok), i = 0, argc = 1;
    while (i < n && tok[i][0] == '-') argv[argc++] = tok[i++];
    if (i >= n - 1) return -1;
    argv[argc++] = tok[i++];
    argc = add_files(argv, argc, tok + i, n - i, &g);
    int ret = run(argv, szOutput, dwSize);
    globfree(&g);
    return ret;
}

/* UNZIP32: unzip's own syntax ("-o archive" extracts into the current folder, "-l archive" lists). */
int UnZip(int hwnd, const char *szCmdLine, char *szOutput, int dwSize)
{
    char buf[4096], *argv[MAXARGS + 1] = { "unzip" };
    split(szCmdLine, buf, argv + 1);
    return run(argv, szOutput, dwSize);
}

/* UNLHA32: "command [-switches] archive [dir\] [files]"; a/e/x/l/... go to lha, a folder ending
   in a slash becomes lha's w=dir, "e" extracts without stored paths. */
int Unlha(int hwnd, const char *szCmdLine, char *szOutput, int dwSize)
{
    char buf[4096], *tok[MAXARGS], *argv[MAXARGS + 2] = { "lha" }, *files[MAXARGS], command[4200];
    glob_t g = { 0 };
    int n = split(szCmdLine, buf, tok), nf = 0, argc = 2;
    if (n < 2) return -1;
    snprintf(command, sizeof command, "%s", tok[0]);
    for (int i = 1; i < n; i++) {
        size_t l = strlen(tok[i]);
        if (tok[i][0] == '-') continue;  /* UNLHA32 switches have no lha equivalent here */
        if (argc == 2) argv[argc++] = tok[i];
        else if (l > 1 && tok[i][l - 1] == '/' && tok[0][0] != 'a')
            snprintf(command, sizeof command, "%s%sw=%s", tok[0], strcmp(tok[0], "e") == 0 ? "i" : "", tok[i]);
        else files[nf++] = tok[i];
    }
    argv[1] = command;
    if (tok[0][0] == 'a') argc = add_files(argv, argc, files, nf, &g);
    else { memcpy(argv + argc, files, nf * sizeof *files); argv[argc + nf] = NULL; }
    int ret = run(argv, szOutput, dwSize);
    globfree(&g);
    /* lha reports a bad archive or a missing file on its output yet exits with 0 */
    if (ret == 0 && szOutput && (strstr(szOutput, "Fatal error") || strstr(szOutput, "Cannot access"))) ret = 1;
    return ret;
}

/* Version of this stand-in, as UNLHA32 gives it: 100 is 1.00. */
short UnlhaGetVersion(void)
{
    return 100;
}

/* Number of files in an archive, from lha's listing ("Total N files"); -1 when it can't be read. */
int UnlhaGetFileCount(const char *szLzhFile)
{
    char out[65536], *argv[] = { "lha", "l", (char *)szLzhFile, NULL }, *p;
    int count = -1;
    if (run(argv, out, sizeof out) == 0 && (p = strstr(out, " Total ")) != NULL) sscanf(p, " Total %d", &count);
    return count;
}

#define MB_OKCANCEL 1
#define IDOK 1
#define IDCANCEL 2

/* Shows the title and message on the terminal (stderr and stdin without one) and reads the answer:
   Enter is OK; with MB_OKCANCEL "c"/"n" or end of input is Cancel. */
int MessageBox(int hWnd, const char *lpText, const char *lpCaption, unsigned int uType)
{
    int fd = open("/dev/tty", O_RDWR), in = fd >= 0 ? fd : 0, outfd = fd >= 0 ? fd : 2;
    int okcancel = (uType & 0xF) == MB_OKCANCEL, n = 0;
    char line[256], c;
    dprintf(outfd, "[%s] %s\n%s", lpCaption ? lpCaption : "", lpText ? lpText : "",
            okcancel ? "OK or Cancel? [O/c] " : "OK [Enter] ");
    ssize_t r;
    while ((r = read(in, &c, 1)) == 1 && c != '\n' && c != '\r')
        if (n < (int)sizeof line - 1) line[n++] = c;
    line[n] = 0;
    if (fd >= 0) close(fd);
    if (!okcancel) return IDOK;
    if (r != 1 && n == 0) return IDCANCEL;
    return (line[0] == 'c' || line[0] == 'C' || line[0] == 'n' || line[0] == 'N') ? IDCANCEL : IDOK;
}

/* The system's library folder: where the C library is loaded from. Returns the length written,
   or the size needed (with the NUL) when uSize is too small. */
unsigned int GetSystemDirectory(char *lpBuffer, unsigned int uSize)
{
    Dl_info info;
    char dir[PATH_MAX] = "/usr/lib", path[PATH_MAX];
    if (dladdr((void *)printf, &info) && info.dli_fname && realpath(info.dli_fname, path)) {
        *strrchr(path, '/') = 0;
        strcpy(dir, path);
    }
    unsigned int len = strlen(dir);
    if (len + 1 > uSize) return len + 1;
    memcpy(lpBuffer, dir, len + 1);
    return len;
}

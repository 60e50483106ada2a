/*
 * Stand-in for Locale Emulator's LoaderDll.dll (LeCreateProcess), built as a shared object under
 * that file name by stubs/install-stubs. It starts the program in its folder with the arguments
 * that follow the quoted exe, under the locale for the code page in the settings block (950 is
 * Big5, 936 GBK) through LANG and LC_ALL. The command line reaches the program in the system's
 * code page, as on Windows.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <langinfo.h>
#include <locale.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef struct { void *process, *thread; int32_t processId, threadId; } ProcessInformation;

/* The charset of the code page that Windows' GetACP would report for this locale. */
static const char *systemCharset(void)
{
    setlocale(LC_CTYPE, "");
    const char *cs = nl_langinfo(CODESET);
    if (strcasecmp(cs, "UTF-8") && strcasecmp(cs, "BIG5") && strcasecmp(cs, "GBK") && strcasecmp(cs, "GB2312") && strcasecmp(cs, "GB18030"))
        return "CP1252";
    return cs;
}

/* UTF-16 to the charset cs; the caller frees it. */
static char *narrow(const uint16_t *w, const char *cs)
{
    size_t n = 0;
    while (w[n]) n++;
    iconv_t cd = iconv_open(cs, "UTF-16LE");
    if (cd == (iconv_t)-1) return NULL;
    size_t inLeft = 2 * n, outLeft = 4 * n + 1;
    char *s = calloc(outLeft, 1), *in = (char *)w, *out = s;
    if (iconv(cd, &in, &inLeft, &out, &outLeft) == (size_t)-1) { free(s); s = NULL; }
    iconv_close(cd);
    return s;
}

/* Splits a command line as Windows does: white space separates, quotes group, and backslashes
   escape a quote only when they stand before one. */
static char **split(const char *s, int *count)
{
    char **argv = calloc(strlen(s) + 2, sizeof *argv);
    int n = 0;
    while (*s)
    {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        char *a = malloc(strlen(s) + 1), *o = a;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t')))
        {
            size_t slashes = 0;
            while (s[slashes] == '\\') slashes++;
            if (s[slashes] == '"')
            {
                for (size_t i = 0; i < slashes / 2; i++) *o++ = '\\';
                if (slashes % 2) *o++ = '"'; else quoted = !quoted;
                s += slashes + 1;
            }
            else if (slashes) { memset(o, '\\', slashes); o += slashes; s += slashes; }
            else *o++ = *s++;
        }
        *o = 0;
        argv[n++] = a;
    }
    *count = n;
    return argv;
}

uint32_t LeCreateProcess(void *leb, const uint16_t *application, const uint16_t *commandLine, const uint16_t *directory,
    uint32_t flags, void *startup, ProcessInformation *info, void *pa, void *ta, void *environment, void *token)
{
    (void)flags; (void)startup; (void)pa; (void)ta; (void)environment; (void)token;
    char *app = narrow(application, "UTF-8"), *line = narrow(commandLine, systemCharset()), *dir = narrow(directory, "UTF-8");
    if (!app || !line || !dir) return 0x80070057; /* E_INVALIDARG */
    int count;
    char **argv = split(line, &count);
    /* The first argument is the quoted exe; the program itself is started by its full path. */
    if (count > 0) argv[0] = app; else argv[count++] = app;
    int32_t cp = *(int32_t *)leb;
    const char *locale = cp == 950 ? "zh_TW.BIG5" : cp == 936 ? "zh_CN.GBK" : NULL;

    /* The pipe closes on a successful exec; otherwise the child writes its errno into it. */
    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) return 0x80070000 | errno;
    pid_t pid = fork();
    if (pid < 0)
    {
        int e = errno;
        close(fds[0]);
        close(fds[1]);
        return 0x80070000 | e;
    }
    if (pid == 0)
    {
        close(fds[0]);
        if (locale) { setenv("LANG", locale, 1); setenv("LC_ALL", locale, 1); }
        if (chdir(dir) == 0) execv(app, argv);
        int e = errno;
        if (write(fds[1], &e, sizeof e) < 0) _exit(126);
        _exit(127);
    }
    close(fds[1]);
    int e = 0;
    ssize_t got = read(fds[0], &e, sizeof e);
    close(fds[0]);
    if (got != 0) return 0x80070000 | (e & 0xFFFF);
    memset(info, 0, sizeof *info);
    info->processId = pid;
    return 0;
}

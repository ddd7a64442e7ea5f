/*
 * Stand-in for the label scales' vendor libraries: Dibal's commL.dll and Dibalscop.dll, and SAT's
 * rtslabelscale.dll. Those drive a real scale and cannot be had here. This one library is built by
 * Lanverex.ScaleHost's csproj with the machine's C compiler and copied beside Lanverex.ScaleHost under
 * all three names; it exports only the functions ScaleHost calls, with the signatures of its
 * P/Invoke declarations (DibalNative.cs, SatNative.cs).
 *
 * It plays the scale's side on this machine:
 *  - A scale "answers" at any IP address of this machine (127.0.0.1, ...); any other address is
 *    unreachable (CONN_ERROR, or a negative rtscaleConnect).
 *  - What a scale receives is written to its memory files in $LANVEREX_SCALE_STUB_DIR (default:
 *    the working directory, which ScaleHost sets to its --dir):
 *      dibal-IP-PORT.txt    the product lines of the last DataSend2
 *      sat-IP-plu.txt       one JSON pack per line, from rtscaleDownLoadPLU (pack 0 starts afresh)
 *      sat-IP-hotkeys.txt   one line of 84 numbers per page, from rtscaleDownLoadHotkey
 *  - ReadRegister listens on TCP PC-IP:PORT (the --pc-ip/--port of `receive`) as the PC does for a
 *    Dibal scale; a "scale" connects and writes its records, one per line, e.g. from bash:
 *      printf '%s\n' "$FRAME" > /dev/tcp/127.0.0.1/3001
 *    Each line is handed out as one record (1); the scale closing the connection gives -2; no
 *    connection or no line within the timeout gives 0.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* The declarations say StdCall; on x64 there is one calling convention, the C one used here. */
#define API __attribute__((visibility("default")))

/* ---------------- common ---------------- */

/* A scale exists at an address of this machine: binding to it succeeds only there. */
static int reachable(const char *ip)
{
    struct sockaddr_in a = {0};
    a.sin_family = AF_INET;
    if (ip == NULL || inet_pton(AF_INET, ip, &a.sin_addr) != 1) return 0;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return 0;
    int ok = bind(s, (struct sockaddr *)&a, sizeof a) == 0;
    close(s);
    return ok;
}

static FILE *memory_file(const char *name, const char *mode)
{
    const char *dir = getenv("LANVEREX_SCALE_STUB_DIR");
    char path[1024];
    snprintf(path, sizeof path, "%s/%s", dir && *dir ? dir : ".", name);
    return fopen(path, mode);
}

static void log_line(const char *path, const char *what)
{
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    if (f) { fprintf(f, "%s\n", what); fclose(f); }
}

/* ---------------- Dibal: DataSend2 ---------------- */

/* Value of KEY= in the ini file ScaleHost writes (dibalscopScales.ini), or "" if missing. */
static void ini_value(const char *file, const char *key, char *out, size_t size)
{
    char line[512];
    size_t n = strlen(key);
    out[0] = 0;
    FILE *f = fopen(file, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == '=') {
            snprintf(out, size, "%s", line + n + 1);
            out[strcspn(out, "\r\n")] = 0;
            break;
        }
    fclose(f);
}

static char dibal_result[128];

static const char *dibal_finish(const char *result)
{
    snprintf(dibal_result, sizeof dibal_result, "%s", result);
    FILE *f = fopen("dibalscopResults.txt", "w");
    if (f) { fputs(dibal_result, f); fclose(f); }
    return dibal_result;
}

/*
 * Sends dibalscopItems2.txt to the scale of dibalscopScales.ini, both in the working directory.
 * Each line is a product "A|PLU(6 digits)|key|price|name|...". Answers OK, CONN_ERROR, SEND_ERROR
 * (no items file) or RECORD_ERROR n (line n is not a product line); the answer is also written to
 * dibalscopResults.txt.
 */
API const char *DataSend2(void)
{
    char ip[64], port[16], name[128], line[1024];
    ini_value("dibalscopScales.ini", "IpAddress", ip, sizeof ip);
    ini_value("dibalscopScales.ini", "RxPort", port, sizeof port);
    if (!reachable(ip)) return dibal_finish("CONN_ERROR");

    FILE *in = fopen("dibalscopItems2.txt", "r");
    if (!in) return dibal_finish("SEND_ERROR");
    snprintf(name, sizeof name, "dibal-%s-%s.txt", ip, port);
    FILE *out = memory_file(name, "w");
    int n = 0, bad = 0;
    while (!bad && fgets(line, sizeof line, in)) {
        line[strcspn(line, "\r\n")] = 0;
        n++;
        int fields = 1;
        for (const char *c = line; *c; c++) fields += *c == '|';
        int pluDigits = (int)strspn(line + 2, "0123456789");
        if (strncmp(line, "A|", 2) != 0 || pluDigits != 6 || line[8] != '|' || fields < 7) bad = n;
        else if (out) fprintf(out, "%s\n", line);
    }
    fclose(in);
    if (out) fclose(out);
    if (bad) {
        char r[64];
        snprintf(r, sizeof r, "RECORD_ERROR %d", bad);
        return dibal_finish(r);
    }
    return dibal_finish("OK");
}

/* ---------------- Dibal: ReadRegister ---------------- */

static int conn_fd = -1;
static char rbuf[8192];
static size_t rlen;

/* Hands out the next whole line of rbuf (without CR/LF) into out; 0 if none yet. */
static int next_line(char *out)
{
    char *nl = memchr(rbuf, '\n', rlen);
    if (!nl) return 0;
    size_t n = (size_t)(nl - rbuf), keep = n < 4095 ? n : 4095;
    memcpy(out, rbuf, keep);
    out[keep] = 0;
    out[strcspn(out, "\r")] = 0;
    rlen -= n + 1;
    memmove(rbuf, nl + 1, rlen);
    return 1;
}

/*
 * serverHandle: 4 bytes the caller owns; nonzero while a scale connection is open.
 * registerBuffer: the caller's 4096 bytes; the record is written NUL-terminated.
 */
API int ReadRegister(int *serverHandle, char *registerBuffer, const char *scaleIpAddress,
                          int scalePortTx, const char *pcIpAddress, int pcPortRx, int timeOut,
                          const char *pathLogs)
{
    (void)scaleIpAddress; (void)scalePortTx;
    if (conn_fd < 0) {
        struct sockaddr_in a = {0};
        a.sin_family = AF_INET;
        a.sin_port = htons((unsigned short)pcPortRx);
        if (inet_pton(AF_INET, pcIpAddress, &a.sin_addr) != 1) return -1;
        int l = socket(AF_INET, SOCK_STREAM, 0), one = 1;
        setsockopt(l, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        if (bind(l, (struct sockaddr *)&a, sizeof a) != 0 || listen(l, 1) != 0) {
            close(l);
            log_line(pathLogs, "ReadRegister: cannot listen on the PC port");
            return -1;
        }
        struct pollfd p = { l, POLLIN, 0 };
        if (poll(&p, 1, timeOut * 1000) <= 0) { close(l); return 0; }
        conn_fd = accept(l, NULL, NULL);
        close(l);
        if (conn_fd < 0) return -1;
        rlen = 0;
        *serverHandle = 1;
        log_line(pathLogs, "ReadRegister: scale connected");
    }
    for (;;) {
        if (next_line(registerBuffer)) {
            if (registerBuffer[0]) return 1;
            continue;
        }
        struct pollfd p = { conn_fd, POLLIN, 0 };
        if (poll(&p, 1, timeOut * 1000) <= 0) return 0;
        ssize_t n = rlen < sizeof rbuf ? recv(conn_fd, rbuf + rlen, sizeof rbuf - rlen, 0) : 0;
        if (n <= 0) {
            /* The scale closed: a last record without a line break is still handed out. */
            if (rlen > 0 && rlen < sizeof rbuf) { rbuf[rlen++] = '\n'; continue; }
            log_line(pathLogs, "ReadRegister: scale closed the connection");
            return -2;
        }
        rlen += (size_t)n;
    }
}

API int CancelReadRegister(int *serverHandle, const char *pathLogs)
{
    if (conn_fd >= 0) close(conn_fd);
    conn_fd = -1;
    rlen = 0;
    *serverHandle = 0;
    log_line(pathLogs, "CancelReadRegister");
    return 0;
}

/* ---------------- SAT: rtslabelscale ---------------- */

typedef unsigned char (*IsCancel)(void);
static IsCancel is_cancel;
static char sat_ip[8][64];   /* connection id n uses slot n-1; "" is a free slot */

API int rtscaleLoadIniFile(const char *cfgFileName)
{
    FILE *f = fopen(cfgFileName, "r");
    if (!f) return -1;
    fclose(f);
    return 0;
}

API void rtscaleSetIsCancelCallback(IsCancel callback) { is_cancel = callback; }

API int rtscaleConnect(const char *addr, int baudRate, int *connid)
{
    (void)baudRate;
    if (!reachable(addr)) return -1;
    for (int i = 0; i < 8; i++)
        if (!sat_ip[i][0]) {
            snprintf(sat_ip[i], sizeof sat_ip[i], "%s", addr);
            *connid = i + 1;
            return 0;
        }
    return -2;
}

API int rtscaleDisConnect(int connid)
{
    if (connid < 1 || connid > 8 || !sat_ip[connid - 1][0]) return -1;
    sat_ip[connid - 1][0] = 0;
    return 0;
}

/* Opens the memory file NAME of connection connid: "w" for the first page, else "a". */
static FILE *sat_file(int connid, const char *name, int first)
{
    char path[128];
    if (connid < 1 || connid > 8 || !sat_ip[connid - 1][0]) return NULL;
    if (is_cancel && is_cancel()) return NULL;
    snprintf(path, sizeof path, "sat-%s-%s.txt", sat_ip[connid - 1], name);
    return memory_file(path, first ? "w" : "a");
}

/* A pack is a JSON list of up to four products; anything else is refused with 1. */
API int rtscaleDownLoadPLU(int connid, const char *pluJson, int ipack)
{
    size_t n = pluJson ? strlen(pluJson) : 0;
    if (n < 2 || pluJson[0] != '[' || pluJson[n - 1] != ']') return 1;
    FILE *f = sat_file(connid, "plu", ipack == 0);
    if (!f) return -1;
    fprintf(f, "%s\n", pluJson);
    fclose(f);
    return 0;
}

/* One page of 84 keys; pages 0 to 2. */
API int rtscaleDownLoadHotkey(int connid, const int *hotkeyTable, int tableIndex)
{
    if (tableIndex < 0 || tableIndex > 2) return 1;
    FILE *f = sat_file(connid, "hotkeys", tableIndex == 0);
    if (!f) return -1;
    for (int i = 0; i < 84; i++) fprintf(f, i ? " %d" : "%d", hotkeyTable[i]);
    fputc('\n', f);
    fclose(f);
    return 0;
}

/* Stand-in for the native local proxy engine `sdp_proxy` (Proxy/SdpProxy.cs) on Linux: an HTTP proxy (CONNECT and
   absolute-URI requests) and a PAC server on the listen host, each at the first free port of its range. A request
   whose host (IPv4 literal, or resolved on this machine) lies in a route of a registered gateway and in none of its
   excluded routes goes through that gateway's tunnel (a libshim handle) as a stream of 0xfb frames (OPEN, DATA,
   CLOSE); other requests go direct, or to the default proxy unless a no-proxy pattern matches. A reader thread per
   gateway hands the 0xfa control frames to the client's callback. It carries no IP packets (no TCP/IP stack), does
   not run the PAC script itself and does not rewrite DNS: DNS servers, search domains and the rewriter set-up are
   kept and logged only. Built by Shared.csproj with cmake beside libshim.so; Mono loads it as libsdp_proxy.so. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <sys/time.h>

typedef void (*proxy_error_cb)(const char *message, void *param);
typedef void (*proxy_log_cb)(const char *message, int level);
typedef void (*proxy_pac_cb)(const char *pacurl);
typedef void (*vpn_ctrl_cb)(int64_t id, const uint8_t *buf, int len, void *param);
typedef void (*vpn_close_cb)(int64_t id, void *param);

/* libshim */
int32_t shim_read(void *ctx, uint8_t *buf, int32_t len, int32_t timeout);
int32_t shim_write(void *ctx, const uint8_t *buf, int32_t len, int32_t timeout);

/* Shared.Debug.LogLevel */
enum { LOG_DUMP, LOG_TRACE, LOG_DEBUG, LOG_INFO, LOG_WARN, LOG_ERROR, LOG_FATAL };

#define TYPE_CTRL 0xfa
#define TYPE_DATA 0xfb
#define SUB_OPEN 1
#define SUB_DATA 2
#define SUB_CLOSE 3
#define FRAME_MAX (4 + 65535)
#define DATA_MAX (65535 - 4)  /* bytes of one DATA frame after the stream id */
#define HEAD_MAX 65536        /* largest request head */
#define WRITE_TIMEOUT 10      /* seconds one tunnel write may take */
#define CONNECT_TIMEOUT 10    /* seconds for a direct TCP connect */
#define IDLE_TIMEOUT 30       /* seconds a client may take to send its request head */

typedef struct route
{
    uint32_t net;   /* host order */
    uint32_t mask;
    int prefix;
    int excluded;
    int64_t gw;
    struct route *next;
} route;

typedef struct stream
{
    uint32_t id;
    int fd;         /* a dup of the client socket, closed with the last reference */
    int refs;
    int closed;     /* CLOSE came from the gateway, or the gateway went away */
    int data;       /* DATA came from the gateway */
    struct stream *next;
} stream;

struct proxy;

typedef struct gateway
{
    struct proxy *p;
    int64_t id;
    char *name;
    void *tun;
    vpn_ctrl_cb ctrl_cb;
    void *ctrl_param;
    vpn_close_cb close_cb;
    void *close_param;
    int refs;       /* the list, the reader, each stream's client thread */
    int stopping;   /* deleted: nobody may touch tun any more once reading and writers are 0 */
    int reading;    /* the reader is inside shim_read */
    int writers;    /* threads inside shim_write */
    uint32_t next_stream;
    stream *streams;
    struct gateway *next;
} gateway;

typedef struct proxy
{
    pthread_mutex_t lock;
    pthread_cond_t cond;
    proxy_log_cb log_cb;
    int log_level;
    proxy_error_cb error_cb;
    void *error_param;
    proxy_pac_cb pac_cb;
    char pac_url[300];      /* announced when the PAC server is up and again for each new gateway */
    char *listen_host;
    char *pac_host;
    uint16_t port;
    uint16_t pac_port;
    int nports;
    int npac_ports;
    int bound_port;
    int64_t next_gw;
    gateway *gateways;
    route *routes;
    char *dns_servers;      /* kept and logged; names are resolved on this machine */
    char *search_domains;
    char *rewriter;
    char *default_proxy;
    char *noproxy;          /* patterns, one a line */
    char *pac_script;
    int stop;
    int clients;            /* live client threads */
    int wake[2];
} proxy;

typedef struct
{
    proxy *p;
    int fd;
    int pac;
} client;

typedef struct
{
    char *s;
    size_t len;
    size_t cap;
} strbuf;

static const char *nz(const char *s)
{
    return s ? s : "";
}

static void plog(proxy *p, int level, const char *fmt, ...)
{
    char text[1024];
    va_list ap;

    if (!p->log_cb || level < p->log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    p->log_cb(text, level);
}

static int stopped(proxy *p)
{
    int stop;

    pthread_mutex_lock(&p->lock);
    stop = p->stop;
    pthread_mutex_unlock(&p->lock);
    return stop;
}

static void sb_addn(strbuf *b, const char *s, size_t n)
{
    if (b->len + n + 1 > b->cap)
    {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    memcpy(b->s + b->len, s, n);
    b->len += n;
    b->s[b->len] = 0;
}

static void sb_add(strbuf *b, const char *fmt, ...)
{
    char small[512], *s = small;
    va_list ap;
    int n;

    va_start(ap, fmt);
    n = vsnprintf(small, sizeof small, fmt, ap);
    va_end(ap);
    if (n >= (int)sizeof small)
    {
        s = malloc(n + 1);
        va_start(ap, fmt);
        vsnprintf(s, n + 1, fmt, ap);
        va_end(ap);
    }
    sb_addn(b, s, n);
    if (s != small)
        free(s);
}

/* Appends item to a list kept as one string, items separated by sep. */
static void list_add(char **list, const char *item, char sep)
{
    size_t len = *list ? strlen(*list) : 0;
    char *s = realloc(*list, len + strlen(item) + 2);

    if (!s)
        return;
    if (len)
        s[len++] = sep;
    strcpy(s + len, item);
    *list = s;
}

static void replace(char **field, const char *value)
{
    free(*field);
    *field = value ? strdup(value) : NULL;
}

/* ---- sockets ---- */

static int send_all(int fd, const void *buf, size_t len)
{
    const char *s = buf;
    ssize_t n;

    while (len > 0)
    {
        n = send(fd, s, len, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        s += n;
        len -= n;
    }
    return 0;
}

static void answer(int fd, const char *status)
{
    char buf[256];

    snprintf(buf, sizeof buf, "HTTP/1.1 %s\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", status);
    send_all(fd, buf, strlen(buf));
}

/* IPv4 address of host ("localhost" is 127.0.0.1); 0 when there is none. */
static int resolve4(const char *host, struct in_addr *addr)
{
    struct addrinfo hints, *res;

    if (strcasecmp(host, "localhost") == 0)
        return inet_pton(AF_INET, "127.0.0.1", addr) == 1;
    if (inet_pton(AF_INET, host, addr) == 1)
        return 1;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, NULL, &hints, &res) != 0)
        return 0;
    *addr = ((struct sockaddr_in *)res->ai_addr)->sin_addr;
    freeaddrinfo(res);
    return 1;
}

/* TCP connection to host:port within CONNECT_TIMEOUT; -1 when it fails. */
static int tcp_open(const char *host, int port)
{
    struct addrinfo hints, *res, *ai;
    struct pollfd pfd;
    char service[16];
    socklen_t len = sizeof(int);
    int fd = -1, soerr;

    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &res) != 0)
        return -1;
    for (ai = res; ai; ai = ai->ai_next)
    {
        fd = socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC | SOCK_NONBLOCK, 0);
        if (fd < 0)
            continue;
        soerr = 0;
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) != 0)
        {
            soerr = errno;
            pfd.fd = fd;
            pfd.events = POLLOUT;
            if (soerr == EINPROGRESS
                && (poll(&pfd, 1, CONNECT_TIMEOUT * 1000) != 1 || getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &len) != 0))
                soerr = ETIMEDOUT;
        }
        if (soerr == 0)
            break;
        close(fd);
        fd = -1;
    }
    freeaddrinfo(res);
    if (fd >= 0)
        fcntl(fd, F_SETFL, fcntl(fd, F_GETFL) & ~O_NONBLOCK);
    return fd;
}

/* Copies bytes both ways between a and b until both sides are done, one fails, or the engine stops. */
static void relay(proxy *p, int a, int b)
{
    char buf[16384];
    struct pollfd pfd[2];
    int from[2] = { a, b }, to[2] = { b, a }, open[2] = { 1, 1 };
    int i, n, k;
    ssize_t r;

    while ((open[0] || open[1]) && !stopped(p))
    {
        for (i = 0, n = 0; i < 2; i++)
            if (open[i])
            {
                pfd[n].fd = from[i];
                pfd[n].events = POLLIN;
                pfd[n].revents = 0;
                n++;
            }
        if (poll(pfd, n, 1000) < 0 && errno != EINTR)
            return;
        for (i = 0, k = 0; i < 2; i++)
        {
            if (!open[i])
                continue;
            if (pfd[k++].revents == 0)
                continue;
            r = recv(from[i], buf, sizeof buf, 0);
            if (r > 0 && send_all(to[i], buf, r) == 0)
                continue;
            if (r > 0 || (r < 0 && errno != EINTR))
                return;
            if (r == 0)
            {
                shutdown(to[i], SHUT_WR);
                open[i] = 0;
            }
        }
    }
}

/* Reads a request head through its empty line into buf (NUL-terminated): the head's length, with *got bytes read in
   all; -1 on end of stream, error, stop, idle timeout or a head too large. */
static int read_head(proxy *p, int fd, char *buf, int size, int *got)
{
    struct pollfd pfd;
    char *end;
    int idle = 0;
    ssize_t n;

    *got = 0;
    buf[0] = 0;
    while (*got < size - 1)
    {
        if (stopped(p) || idle >= IDLE_TIMEOUT)
            return -1;
        pfd.fd = fd;
        pfd.events = POLLIN;
        n = poll(&pfd, 1, 1000);
        if (n <= 0)
        {
            idle += n == 0;
            continue;
        }
        n = recv(fd, buf + *got, size - 1 - *got, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        *got += n;
        buf[*got] = 0;
        end = strstr(buf, "\r\n\r\n");
        if (end)
            return (int)(end - buf) + 4;
    }
    return -1;
}

/* ---- routes and patterns ---- */

static int parse_route(const char *ip, const char *prefixlen, uint32_t *net, uint32_t *mask, int *prefix)
{
    struct in_addr a;
    char *end;
    long n;

    if (!ip || !prefixlen || inet_pton(AF_INET, ip, &a) != 1)
        return 0;
    n = strtol(prefixlen, &end, 10);
    if (end == prefixlen || *end || n < 0 || n > 32)
        return 0;
    *prefix = (int)n;
    *mask = n == 0 ? 0 : 0xffffffffu << (32 - n);
    *net = ntohl(a.s_addr) & *mask;
    return 1;
}

/* The gateway for addr (host order), under p->lock: the longest route prefix of a gateway whose excluded routes do
   not hold addr; NULL when none. */
static gateway *route_lookup(proxy *p, uint32_t addr)
{
    route *r, *x;
    gateway *gw;
    int64_t best = -1;
    int prefix = -1, out;

    for (r = p->routes; r; r = r->next)
    {
        if (r->excluded || (addr & r->mask) != r->net || r->prefix <= prefix)
            continue;
        for (x = p->routes, out = 0; x && !out; x = x->next)
            out = x->excluded && x->gw == r->gw && (addr & x->mask) == x->net;
        if (!out)
        {
            best = r->gw;
            prefix = r->prefix;
        }
    }
    for (gw = p->gateways; gw; gw = gw->next)
        if (gw->id == best)
            return gw;
    return NULL;
}

/* Windows ProxyOverride wildcard: '*' is any run of characters; case does not count. */
static int wildcard(const char *pat, const char *s)
{
    for (; *pat; pat++, s++)
    {
        if (*pat == '*')
        {
            for (; *s; s++)
                if (wildcard(pat + 1, s))
                    return 1;
            return wildcard(pat + 1, s);
        }
        if (!*s || (*pat | 0x20) != (*s | 0x20))
            return 0;
    }
    return *s == 0;
}

static int noproxy_match(proxy *p, const char *host)
{
    char *list, *pat, *save = NULL;
    int match = 0;

    pthread_mutex_lock(&p->lock);
    list = p->noproxy ? strdup(p->noproxy) : NULL;
    pthread_mutex_unlock(&p->lock);
    for (pat = list ? strtok_r(list, "\n", &save) : NULL; pat && !match; pat = strtok_r(NULL, "\n", &save))
        match = wildcard(pat, host);
    free(list);
    return match;
}

/* ---- gateways and streams ---- */

static void gw_unref(gateway *gw)
{
    proxy *p = gw->p;
    int last;

    pthread_mutex_lock(&p->lock);
    last = --gw->refs == 0;
    pthread_mutex_unlock(&p->lock);
    if (last)
    {
        free(gw->name);
        free(gw);
    }
}

static void stream_unref(proxy *p, stream *s)
{
    int last;

    pthread_mutex_lock(&p->lock);
    last = --s->refs == 0;
    pthread_mutex_unlock(&p->lock);
    if (last)
    {
        close(s->fd);
        free(s);
    }
}

/* Under p->lock: marks s closed, takes it off the gateway's list (dropping the list's reference) and wakes its client
   thread (which still may answer its client). The caller drops that reference after unlocking. Returns 1 when s was
   still open. */
static int stream_close_locked(gateway *gw, stream *s)
{
    stream **pp;

    if (s->closed)
        return 0;
    s->closed = 1;
    for (pp = &gw->streams; *pp; pp = &(*pp)->next)
        if (*pp == s)
        {
            *pp = s->next;
            break;
        }
    shutdown(s->fd, SHUT_RD);
    return 1;
}

/* Under p->lock: closes every stream of gw; the list's references are handed back in *dropped. */
static stream *streams_close_locked(gateway *gw)
{
    stream *dropped = NULL, *s;

    while ((s = gw->streams) != NULL)
    {
        stream_close_locked(gw, s);
        s->next = dropped;
        dropped = s;
    }
    return dropped;
}

static void streams_unref(proxy *p, stream *list)
{
    stream *next;

    for (; list; list = next)
    {
        next = list->next;
        stream_unref(p, list);
    }
}

static stream *stream_find(gateway *gw, uint32_t id)
{
    stream *s;

    for (s = gw->streams; s && s->id != id; s = s->next)
        ;
    return s;
}

/* Writes one 0xfb frame [sub][stream id][data] on the tunnel: 0, or -1 (also when the gateway was deleted). */
static int gw_send(gateway *gw, int sub, uint32_t id, const void *data, size_t len)
{
    proxy *p = gw->p;
    uint8_t frame[FRAME_MAX];
    size_t n = 8 + len;
    int32_t r;

    if (len > DATA_MAX)
        return -1;
    pthread_mutex_lock(&p->lock);
    if (gw->stopping)
    {
        pthread_mutex_unlock(&p->lock);
        return -1;
    }
    gw->writers++;
    pthread_mutex_unlock(&p->lock);

    frame[0] = TYPE_DATA;
    frame[1] = (uint8_t)sub;
    frame[2] = (uint8_t)((n - 4) >> 8);
    frame[3] = (uint8_t)(n - 4);
    frame[4] = (uint8_t)(id >> 24);
    frame[5] = (uint8_t)(id >> 16);
    frame[6] = (uint8_t)(id >> 8);
    frame[7] = (uint8_t)id;
    if (len)
        memcpy(frame + 8, data, len);
    r = shim_write(gw->tun, frame, (int32_t)n, WRITE_TIMEOUT);

    pthread_mutex_lock(&p->lock);
    gw->writers--;
    pthread_cond_broadcast(&p->cond);
    pthread_mutex_unlock(&p->lock);
    return r == (int32_t)n ? 0 : -1;
}

/* DATA frames for len bytes (split at DATA_MAX). */
static int gw_send_data(gateway *gw, uint32_t id, const char *data, size_t len)
{
    size_t n;

    for (; len > 0; data += n, len -= n)
    {
        n = len > DATA_MAX ? DATA_MAX : len;
        if (gw_send(gw, SUB_DATA, id, data, n) != 0)
            return -1;
    }
    return 0;
}

/* A 0xfb frame from the gateway: DATA goes to the stream's client, CLOSE ends the stream. */
static void data_frame(proxy *p, gateway *gw, const uint8_t *f, size_t len)
{
    stream *s;
    uint32_t id;
    int dropped = 0;

    if (len < 8)
        return;
    id = (uint32_t)f[4] << 24 | (uint32_t)f[5] << 16 | (uint32_t)f[6] << 8 | f[7];
    pthread_mutex_lock(&p->lock);
    s = stream_find(gw, id);
    if (s && f[1] == SUB_CLOSE)
        dropped = stream_close_locked(gw, s);
    else if (s && f[1] == SUB_DATA)
    {
        s->refs++;
        s->data = 1;
    }
    pthread_mutex_unlock(&p->lock);
    if (!s)
    {
        plog(p, LOG_DUMP, "gateway %lld: frame %d for unknown stream %u", (long long)gw->id, f[1], id);
        return;
    }
    if (f[1] == SUB_CLOSE)
    {
        plog(p, LOG_DEBUG, "gateway %lld: stream %u closed by the gateway", (long long)gw->id, id);
        if (dropped)
            stream_unref(p, s);
        return;
    }
    if (f[1] != SUB_DATA)
        return;
    if (send_all(s->fd, f + 8, len - 8) != 0)
    {
        pthread_mutex_lock(&p->lock);
        dropped = stream_close_locked(gw, s);
        pthread_mutex_unlock(&p->lock);
        if (dropped)
        {
            gw_send(gw, SUB_CLOSE, id, NULL, 0);
            stream_unref(p, s);
        }
    }
    stream_unref(p, s);
}

/* Reads the tunnel: 0xfa frames to the control callback, 0xfb frames to the streams. The end of the tunnel calls the
   close callback, unless the gateway was deleted. */
static void *reader_thread(void *arg)
{
    gateway *gw = arg;
    proxy *p = gw->p;
    size_t size = 2 * FRAME_MAX, have = 0, off, len;
    uint8_t *buf = malloc(size);
    stream *dropped;
    int32_t n;
    int stop = 0;

    while (buf && !stop)
    {
        pthread_mutex_lock(&p->lock);
        stop = gw->stopping;
        gw->reading = !stop;
        pthread_mutex_unlock(&p->lock);
        if (stop)
            break;
        n = shim_read(gw->tun, buf + have, (int32_t)(size - have), 1);
        pthread_mutex_lock(&p->lock);
        gw->reading = 0;
        stop = gw->stopping;
        pthread_cond_broadcast(&p->cond);
        pthread_mutex_unlock(&p->lock);
        if (stop || n == 0)
            continue;
        if (n < 0)
        {
            plog(p, LOG_INFO, "gateway %lld (%s): tunnel closed", (long long)gw->id, gw->name);
            pthread_mutex_lock(&p->lock);
            dropped = streams_close_locked(gw);
            pthread_mutex_unlock(&p->lock);
            streams_unref(p, dropped);
            if (gw->close_cb)
                gw->close_cb(gw->id, gw->close_param);
            break;
        }
        have += n;
        for (off = 0; !stop && have - off >= 4; off += len)
        {
            len = 4 + ((size_t)buf[off + 2] << 8 | buf[off + 3]);
            if (have - off < len)
                break;
            if (buf[off] == TYPE_CTRL && gw->ctrl_cb)
            {
                gw->ctrl_cb(gw->id, buf + off, (int)len, gw->ctrl_param);
                pthread_mutex_lock(&p->lock);
                stop = gw->stopping;
                pthread_mutex_unlock(&p->lock);
            }
            else if (buf[off] == TYPE_DATA)
                data_frame(p, gw, buf + off, len);
            else
                plog(p, LOG_DUMP, "gateway %lld: frame of type 0x%02x ignored", (long long)gw->id, buf[off]);
        }
        memmove(buf, buf + off, have - off);
        have -= off;
    }
    free(buf);
    gw_unref(gw);
    return NULL;
}

/* ---- requests ---- */

typedef struct
{
    char method[16];
    char version[16];
    char host[256];
    int port;
    int is_connect;
    int hlen;       /* length of the head, through its empty line */
    char *target;   /* as the client wrote it */
    char *path;     /* origin form of an absolute URI */
} request;

/* Splits "host:port" or "[v6]:port" (port `def` when absent); 0 when it is not that. */
static int split_host_port(const char *s, size_t len, char *host, size_t hostsize, int *port, int def)
{
    const char *colon = NULL, *h = s, *end = s + len, *close;
    size_t hl;
    char *stop;
    long n;

    if (len && *s == '[')
    {
        close = memchr(s, ']', len);
        if (!close || (close + 1 < end && close[1] != ':'))
            return 0;
        h = s + 1;
        hl = close - h;
        colon = close + 1 < end ? close + 1 : NULL;
    }
    else
    {
        colon = memchr(s, ':', len);
        hl = colon ? (size_t)(colon - s) : len;
    }
    if (hl == 0 || hl >= hostsize)
        return 0;
    memcpy(host, h, hl);
    host[hl] = 0;
    *port = def;
    if (colon)
    {
        n = strtol(colon + 1, &stop, 10);
        if (stop != end || n <= 0 || n > 65535)
            return 0;
        *port = (int)n;
    }
    return 1;
}

/* CONNECT host:port, or an absolute URI http://host[:port]/path; 0 for anything else. */
static int parse_request(const char *head, int hlen, request *rq)
{
    const char *eol = strstr(head, "\r\n"), *sp1, *sp2, *auth;
    size_t tlen, alen;

    rq->hlen = hlen;
    sp1 = memchr(head, ' ', eol - head);
    sp2 = sp1 ? memchr(sp1 + 1, ' ', eol - sp1 - 1) : NULL;
    if (!sp2 || sp1 - head >= (long)sizeof rq->method || eol - sp2 - 1 >= (long)sizeof rq->version)
        return 0;
    memcpy(rq->method, head, sp1 - head);
    rq->method[sp1 - head] = 0;
    memcpy(rq->version, sp2 + 1, eol - sp2 - 1);
    rq->version[eol - sp2 - 1] = 0;
    tlen = sp2 - sp1 - 1;
    rq->target = strndup(sp1 + 1, tlen);
    if (!rq->target)
        return 0;
    rq->is_connect = strcasecmp(rq->method, "CONNECT") == 0;
    if (rq->is_connect)
        return split_host_port(rq->target, tlen, rq->host, sizeof rq->host, &rq->port, 443);
    if (strncasecmp(rq->target, "http://", 7) != 0)
        return 0;
    auth = rq->target + 7;
    alen = strcspn(auth, "/?");
    if (!split_host_port(auth, alen, rq->host, sizeof rq->host, &rq->port, 80))
        return 0;
    rq->path = malloc(strlen(auth + alen) + 2);
    if (!rq->path)
        return 0;
    sprintf(rq->path, "%s%s", auth[alen] == '/' ? "" : "/", auth + alen);
    return 1;
}

/* The request head with `target`, without the hop-by-hop headers (and Proxy-Authorization unless keep_auth), with
   Connection: close, since the engine relays one request per connection. */
static void rewrite_head(strbuf *out, const char *head, const request *rq, const char *target, int keep_auth)
{
    const char *line = strstr(head, "\r\n") + 2, *end;

    sb_add(out, "%s %s %s\r\n", rq->method, target, rq->version);
    for (; (end = strstr(line, "\r\n")) != NULL && end != line; line = end + 2)
    {
        if (strncasecmp(line, "Proxy-Connection:", 17) == 0 || strncasecmp(line, "Connection:", 11) == 0
            || strncasecmp(line, "Keep-Alive:", 11) == 0
            || (!keep_auth && strncasecmp(line, "Proxy-Authorization:", 20) == 0))
            continue;
        sb_addn(out, line, end + 2 - line);
    }
    sb_add(out, "Connection: close\r\n\r\n");
}

/* The gateway whose routes hold host (with a reference), or NULL. */
static gateway *pick_gateway(proxy *p, const char *host)
{
    struct in_addr addr;
    gateway *gw;
    int any;

    pthread_mutex_lock(&p->lock);
    any = p->routes != NULL;
    pthread_mutex_unlock(&p->lock);
    if (!any || !resolve4(host, &addr))
        return NULL;
    pthread_mutex_lock(&p->lock);
    gw = route_lookup(p, ntohl(addr.s_addr));
    if (gw)
        gw->refs++;
    pthread_mutex_unlock(&p->lock);
    return gw;
}

/* Through a gateway: OPEN, then 200 to the client (CONNECT) or the request in origin form (absolute URI), then the
   client's bytes as DATA until either side closes; the gateway's DATA reaches the client through the reader. */
static void via_tunnel(proxy *p, gateway *gw, int fd, const request *rq, const strbuf *head, const char *rest,
                       size_t restlen)
{
    char target[300], *buf = NULL;
    struct pollfd pfd;
    stream *s = calloc(1, sizeof *s);
    int closed = 0, linked = 0, data;
    ssize_t n;

    if (s && (s->fd = dup(fd)) >= 0)
    {
        pthread_mutex_lock(&p->lock);
        if (!gw->stopping)
        {
            s->id = gw->next_stream++;
            s->refs = 2;
            s->next = gw->streams;
            gw->streams = s;
            linked = 1;
        }
        pthread_mutex_unlock(&p->lock);
        if (!linked)
            close(s->fd);
    }
    if (!linked)
    {
        free(s);
        answer(fd, "502 Bad Gateway");
        return;
    }
    snprintf(target, sizeof target, "%s:%d", rq->host, rq->port);
    plog(p, LOG_DEBUG, "stream %u: %s %s through gateway %lld (%s)", s->id, rq->method, target, (long long)gw->id,
         gw->name);
    if (gw_send(gw, SUB_OPEN, s->id, target, strlen(target)) != 0)
        answer(fd, "502 Bad Gateway");
    else if ((rq->is_connect ? send_all(fd, "HTTP/1.1 200 Connection established\r\n\r\n", 39)
                             : gw_send_data(gw, s->id, head->s, head->len)) == 0
             && gw_send_data(gw, s->id, rest, restlen) == 0)
        buf = malloc(DATA_MAX);
    while (buf && !stopped(p))
    {
        pthread_mutex_lock(&p->lock);
        closed = s->closed;
        pthread_mutex_unlock(&p->lock);
        if (closed)
            break;
        pfd.fd = fd;
        pfd.events = POLLIN;
        if (poll(&pfd, 1, 1000) <= 0)
            continue;
        n = recv(fd, buf, DATA_MAX, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0 || gw_send(gw, SUB_DATA, s->id, buf, n) != 0)
            break;
    }
    free(buf);
    pthread_mutex_lock(&p->lock);
    data = s->data;
    closed = stream_close_locked(gw, s);
    pthread_mutex_unlock(&p->lock);
    if (closed)
    {
        gw_send(gw, SUB_CLOSE, s->id, NULL, 0);
        stream_unref(p, s);
    }
    else if (!data && !rq->is_connect)
        answer(fd, "502 Bad Gateway");
    plog(p, LOG_DEBUG, "stream %u: done", s->id);
    stream_unref(p, s);
}

/* One proxy client: its request goes through a gateway, direct, or to the default proxy. */
static void serve_proxy(proxy *p, int fd)
{
    char *head = malloc(HEAD_MAX), *upstream = NULL, uphost[256];
    request rq;
    strbuf out = { 0 };
    gateway *gw;
    int hlen, got, up = -1, upport;

    memset(&rq, 0, sizeof rq);
    if (!head || (hlen = read_head(p, fd, head, HEAD_MAX, &got)) < 0)
        goto done;
    if (!parse_request(head, hlen, &rq))
    {
        answer(fd, "400 Bad Request");
        goto done;
    }
    gw = pick_gateway(p, rq.host);
    if (gw)
    {
        if (!rq.is_connect)
            rewrite_head(&out, head, &rq, rq.path, 0);
        via_tunnel(p, gw, fd, &rq, &out, head + hlen, got - hlen);
        gw_unref(gw);
        goto done;
    }
    pthread_mutex_lock(&p->lock);
    upstream = p->default_proxy ? strdup(p->default_proxy) : NULL;
    pthread_mutex_unlock(&p->lock);
    if (upstream && !noproxy_match(p, rq.host))
    {
        plog(p, LOG_DEBUG, "%s %s:%d through the default proxy %s", rq.method, rq.host, rq.port, upstream);
        if (!split_host_port(upstream, strlen(upstream), uphost, sizeof uphost, &upport, 80)
            || (up = tcp_open(uphost, upport)) < 0)
        {
            answer(fd, "502 Bad Gateway");
            goto done;
        }
        if (rq.is_connect)
            sb_addn(&out, head, hlen);
        else
            rewrite_head(&out, head, &rq, rq.target, 1);
    }
    else
    {
        plog(p, LOG_DEBUG, "%s %s:%d direct", rq.method, rq.host, rq.port);
        if ((up = tcp_open(rq.host, rq.port)) < 0)
        {
            answer(fd, "502 Bad Gateway");
            goto done;
        }
        if (rq.is_connect)
            send_all(fd, "HTTP/1.1 200 Connection established\r\n\r\n", 39);
        else
            rewrite_head(&out, head, &rq, rq.path, 0);
    }
    if (send_all(up, out.s, out.len) == 0 && send_all(up, head + hlen, got - hlen) == 0)
        relay(p, fd, up);
done:
    if (up >= 0)
        close(up);
    free(upstream);
    free(rq.target);
    free(rq.path);
    free(out.s);
    free(head);
}

/* ---- PAC ---- */

static int ident_char(char c)
{
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '$';
}

/* The PAC file, built under p->lock: PROXY for hosts in a gateway route, else the current PAC script (its
   FindProxyForURL renamed sdpUserFindProxyForURL), else DIRECT. */
static void pac_file(proxy *p, strbuf *b)
{
    static const char *const name = "FindProxyForURL";
    const char *s, *hit;
    char net[INET_ADDRSTRLEN], mask[INET_ADDRSTRLEN];
    struct in_addr a;
    gateway *gw;
    route *r;
    int excluded, first;

    sb_add(b, "/* Local proxy PAC: hosts in a gateway's routes go through the proxy, the rest as the current PAC script"
              " says, else DIRECT. */\n");
    sb_add(b, "var sdpProxy = \"PROXY %s:%d\";\n", p->listen_host, p->bound_port);
    for (excluded = 0; excluded < 2; excluded++)
    {
        sb_add(b, "var %s = [", excluded ? "sdpExcluded" : "sdpRoutes");
        for (r = p->routes, first = 1; r; r = r->next)
        {
            for (gw = p->gateways; gw && gw->id != r->gw; gw = gw->next)
                ;
            if (r->excluded != excluded || !gw)
                continue;
            a.s_addr = htonl(r->net);
            inet_ntop(AF_INET, &a, net, sizeof net);
            a.s_addr = htonl(r->mask);
            inet_ntop(AF_INET, &a, mask, sizeof mask);
            sb_add(b, "%s\n    [\"%s\", \"%s\", %lld]", first ? "" : ",", net, mask, (long long)r->gw);
            first = 0;
        }
        sb_add(b, "\n];\n");
    }
    sb_add(b, "function sdpTunnelled(host) {\n"
              "    if (sdpRoutes.length == 0)\n"
              "        return false;\n"
              "    var ip = /^\\d+\\.\\d+\\.\\d+\\.\\d+$/.test(host) ? host : dnsResolve(host);\n"
              "    if (!ip)\n"
              "        return false;\n"
              "    for (var i = 0; i < sdpRoutes.length; i++) {\n"
              "        if (!isInNet(ip, sdpRoutes[i][0], sdpRoutes[i][1]))\n"
              "            continue;\n"
              "        var out = false;\n"
              "        for (var j = 0; j < sdpExcluded.length; j++)\n"
              "            if (sdpExcluded[j][2] == sdpRoutes[i][2] && isInNet(ip, sdpExcluded[j][0], sdpExcluded[j][1]))\n"
              "                out = true;\n"
              "        if (!out)\n"
              "            return true;\n"
              "    }\n"
              "    return false;\n"
              "}\n");
    if (p->pac_script && *p->pac_script)
    {
        sb_add(b, "/* the current PAC script */\n");
        for (s = p->pac_script; (hit = strstr(s, name)) != NULL; s = hit + strlen(name))
        {
            sb_addn(b, s, hit - s);
            if ((hit == p->pac_script || !ident_char(hit[-1])) && !ident_char(hit[strlen(name)]))
                sb_add(b, "sdpUser");
            sb_add(b, "%s", name);
        }
        sb_add(b, "%s\n", s);
    }
    sb_add(b, "function FindProxyForURL(url, host) {\n"
              "    if (sdpTunnelled(host))\n"
              "        return sdpProxy;\n"
              "    if (typeof sdpUserFindProxyForURL == \"function\")\n"
              "        return sdpUserFindProxyForURL(url, host);\n"
              "    return \"DIRECT\";\n"
              "}\n");
}

/* One PAC client: GET /proxy.pac answers the PAC file, anything else 404. */
static void serve_pac(proxy *p, int fd)
{
    char head[8192];
    strbuf body = { 0 }, out = { 0 };
    int got;
    size_t n;

    if (read_head(p, fd, head, sizeof head, &got) < 0)
        return;
    n = strncmp(head, "GET ", 4) == 0 ? 4 : strncmp(head, "HEAD ", 5) == 0 ? 5 : 0;
    if (!n || strncmp(head + n, "/proxy.pac", 10) != 0 || (head[n + 10] != ' ' && head[n + 10] != '?'))
    {
        answer(fd, "404 Not Found");
        return;
    }
    pthread_mutex_lock(&p->lock);
    pac_file(p, &body);
    pthread_mutex_unlock(&p->lock);
    sb_add(&out, "HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\nContent-Length: %zu\r\n"
                 "Cache-Control: no-cache\r\nConnection: close\r\n\r\n", body.len);
    if (n == 4)
        sb_addn(&out, body.s, body.len);
    send_all(fd, out.s, out.len);
    plog(p, LOG_DEBUG, "PAC file served");
    free(body.s);
    free(out.s);
}

static void *client_thread(void *arg)
{
    client *c = arg;
    proxy *p = c->p;

    if (c->pac)
        serve_pac(p, c->fd);
    else
        serve_proxy(p, c->fd);
    close(c->fd);
    free(c);
    pthread_mutex_lock(&p->lock);
    p->clients--;
    pthread_cond_broadcast(&p->cond);
    pthread_mutex_unlock(&p->lock);
    return NULL;
}

/* Listening socket on host at the first free port of port..port+count-1; -1 when none. */
static int bind_range(const char *host, uint16_t port, int count, int *bound)
{
    struct sockaddr_in sa;
    int fd, i, one = 1;

    memset(&sa, 0, sizeof sa);
    sa.sin_family = AF_INET;
    if (!resolve4(host, &sa.sin_addr))
        return -1;
    for (i = 0; i < (count < 1 ? 1 : count) && port + i <= 65535; i++)
    {
        fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
        if (fd < 0)
            return -1;
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        sa.sin_port = htons(port + i);
        if (bind(fd, (struct sockaddr *)&sa, sizeof sa) == 0 && listen(fd, 64) == 0)
        {
            *bound = port + i;
            return fd;
        }
        close(fd);
    }
    return -1;
}

/* ---- exports ---- */

void *sdp_proxy_new(void)
{
    proxy *p = calloc(1, sizeof *p);

    if (!p)
        return NULL;
    if (pipe2(p->wake, O_NONBLOCK | O_CLOEXEC) != 0)
    {
        free(p);
        return NULL;
    }
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->cond, NULL);
    p->log_level = LOG_INFO;
    p->listen_host = strdup("localhost");
    p->pac_host = strdup("localhost");
    p->port = 3128;
    p->pac_port = 3198;
    p->nports = 10;
    p->npac_ports = 10;
    p->next_gw = 1;
    return p;
}

/* level: the lowest Shared.Debug.LogLevel passed on. */
int64_t sdp_proxy_set_logcallback(void *ptr, proxy_log_cb cb, int level)
{
    proxy *p = ptr;

    p->log_cb = cb;
    p->log_level = level;
    return 0;
}

int64_t sdp_proxy_set_errorcallback(void *ptr, proxy_error_cb cb, void *param)
{
    proxy *p = ptr;

    p->error_cb = cb;
    p->error_param = param;
    return 0;
}

void sdp_proxy_set_paccallback(void *ptr, proxy_pac_cb cb)
{
    ((proxy *)ptr)->pac_cb = cb;
}

void sdp_proxy_set_listen_port_range(void *ptr, uint16_t port, int8_t num)
{
    proxy *p = ptr;

    p->port = port;
    p->nports = num;
}

void sdp_proxy_set_pac_listen_port_range(void *ptr, uint16_t port, int8_t num)
{
    proxy *p = ptr;

    p->pac_port = port;
    p->npac_ports = num;
}

void sdp_proxy_set_listen_host(void *ptr, const char *host)
{
    if (host && *host)
        replace(&((proxy *)ptr)->listen_host, host);
}

void sdp_proxy_set_pac_listen_host(void *ptr, const char *host)
{
    if (host && *host)
        replace(&((proxy *)ptr)->pac_host, host);
}

/* Serves the proxy and the PAC until sdp_proxy_stop: 0, or 1 when a port range had no free port. */
int sdp_proxy_run(void *ptr)
{
    proxy *p = ptr;
    struct pollfd pfd[3];
    pthread_attr_t attr;
    pthread_t thread;
    char text[300];
    client *c;
    int lfd, pacfd = -1, port = 0, pac_port = 0, i, fd;
    struct timeval tv = { 30, 0 };

    lfd = bind_range(p->listen_host, p->port, p->nports, &port);
    if (lfd >= 0)
        pacfd = bind_range(p->pac_host, p->pac_port, p->npac_ports, &pac_port);
    if (lfd < 0 || pacfd < 0)
    {
        snprintf(text, sizeof text, "cannot listen for the %s on %s, ports %d to %d", lfd < 0 ? "proxy" : "PAC server",
                 lfd < 0 ? p->listen_host : p->pac_host, lfd < 0 ? p->port : p->pac_port,
                 (lfd < 0 ? p->port + p->nports : p->pac_port + p->npac_ports) - 1);
        plog(p, LOG_ERROR, "%s", text);
        if (p->error_cb)
            p->error_cb(text, p->error_param);
        if (lfd >= 0)
            close(lfd);
        return 1;
    }
    pthread_mutex_lock(&p->lock);
    p->bound_port = port;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "proxy on %s:%d, PAC on %s:%d", p->listen_host, port, p->pac_host, pac_port);
    pthread_mutex_lock(&p->lock);
    snprintf(p->pac_url, sizeof p->pac_url, "http://%s:%d/proxy.pac", p->pac_host, pac_port);
    pthread_mutex_unlock(&p->lock);
    if (p->pac_cb)
        p->pac_cb(p->pac_url);

    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    while (!stopped(p))
    {
        pfd[0].fd = lfd;
        pfd[1].fd = pacfd;
        pfd[2].fd = p->wake[0];
        for (i = 0; i < 3; i++)
        {
            pfd[i].events = POLLIN;
            pfd[i].revents = 0;
        }
        if (poll(pfd, 3, -1) < 0 && errno != EINTR)
            break;
        for (i = 0; i < 2; i++)
        {
            if (!(pfd[i].revents & POLLIN) || (fd = accept4(pfd[i].fd, NULL, NULL, SOCK_CLOEXEC)) < 0)
                continue;
            setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
            c = malloc(sizeof *c);
            if (c)
            {
                c->p = p;
                c->fd = fd;
                c->pac = i == 1;
                pthread_mutex_lock(&p->lock);
                p->clients++;
                pthread_mutex_unlock(&p->lock);
                if (pthread_create(&thread, &attr, client_thread, c) == 0)
                    continue;
                pthread_mutex_lock(&p->lock);
                p->clients--;
                pthread_mutex_unlock(&p->lock);
                free(c);
            }
            close(fd);
        }
    }
    pthread_attr_destroy(&attr);
    close(lfd);
    close(pacfd);
    pthread_mutex_lock(&p->lock);
    while (p->clients > 0)
        pthread_cond_wait(&p->cond, &p->lock);
    p->stop = 0;
    pthread_mutex_unlock(&p->lock);
    while (read(p->wake[0], text, sizeof text) > 0)
        ;
    plog(p, LOG_INFO, "proxy stopped");
    return 0;
}

void sdp_proxy_stop(void *ptr)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    p->stop = 1;
    pthread_mutex_unlock(&p->lock);
    if (write(p->wake[1], "x", 1) < 0)
        plog(p, LOG_WARN, "cannot wake the proxy loop");
}

/* Registers a tunnel (shim handle) and starts its reader: the gateway id (1, 2, ...), or -1. */
int64_t sdp_proxy_add_gateway(void *ptr, const char *name, const char *ipv4, const char *ipv6, void *tunnel,
                              vpn_ctrl_cb ctrl_cb, void *ctrlparam, vpn_close_cb close_cb, void *closeparam)
{
    proxy *p = ptr;
    gateway *gw = calloc(1, sizeof *gw), **pp;
    pthread_attr_t attr;
    pthread_t thread;
    int ok;

    if (!gw || !tunnel)
    {
        free(gw);
        plog(p, LOG_ERROR, "add_gateway %s: no tunnel", nz(name));
        return -1;
    }
    gw->p = p;
    gw->name = strdup(nz(name));
    gw->tun = tunnel;
    gw->ctrl_cb = ctrl_cb;
    gw->ctrl_param = ctrlparam;
    gw->close_cb = close_cb;
    gw->close_param = closeparam;
    gw->refs = 2;
    gw->next_stream = 1;
    pthread_mutex_lock(&p->lock);
    gw->id = p->next_gw++;
    gw->next = p->gateways;
    p->gateways = gw;
    pthread_mutex_unlock(&p->lock);

    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    ok = pthread_create(&thread, &attr, reader_thread, gw) == 0;
    pthread_attr_destroy(&attr);
    if (!ok)
    {
        pthread_mutex_lock(&p->lock);
        for (pp = &p->gateways; *pp != gw; pp = &(*pp)->next)
            ;
        *pp = gw->next;
        pthread_mutex_unlock(&p->lock);
        plog(p, LOG_ERROR, "add_gateway %s: cannot start its reader", gw->name);
        free(gw->name);
        free(gw);
        return -1;
    }
    plog(p, LOG_INFO, "gateway %lld (%s) added, site addresses '%s' '%s'", (long long)gw->id, gw->name, nz(ipv4),
         nz(ipv6));
    /* A sign-in after a logout (which restored the user's proxy settings) points them at the PAC file again. */
    if (p->pac_cb && p->pac_url[0])
        p->pac_cb(p->pac_url);
    return gw->id;
}

/* Under p->lock: drops the routes of gateway id (all routes when id is -1). */
static void routes_drop_locked(proxy *p, int64_t id)
{
    route **pp = &p->routes, *r;

    while ((r = *pp) != NULL)
    {
        if (id == -1 || r->gw == id)
        {
            *pp = r->next;
            free(r);
        }
        else
            pp = &r->next;
    }
}

/* Unlinks gateways (id, or all when -1), stops them, closes their streams and drops their routes; returns once no
   thread uses their tunnels, which the client closes afterwards. */
static void gateways_stop(proxy *p, int64_t id)
{
    gateway **pp, *gw, *stopped_list = NULL;
    stream *dropped = NULL, *d;

    pthread_mutex_lock(&p->lock);
    pp = &p->gateways;
    while ((gw = *pp) != NULL)
    {
        if (id != -1 && gw->id != id)
        {
            pp = &gw->next;
            continue;
        }
        *pp = gw->next;
        gw->next = stopped_list;
        stopped_list = gw;
        gw->stopping = 1;
        d = streams_close_locked(gw);
        while (d)
        {
            stream *next = d->next;

            d->next = dropped;
            dropped = d;
            d = next;
        }
        routes_drop_locked(p, gw->id);
    }
    for (gw = stopped_list; gw; gw = gw->next)
        while (gw->reading || gw->writers)
            pthread_cond_wait(&p->cond, &p->lock);
    pthread_mutex_unlock(&p->lock);
    streams_unref(p, dropped);
    while ((gw = stopped_list) != NULL)
    {
        stopped_list = gw->next;
        plog(p, LOG_INFO, "gateway %lld (%s) removed", (long long)gw->id, gw->name);
        gw_unref(gw);
    }
}

void sdp_proxy_del_gateway(void *ptr, int64_t id)
{
    if (id >= 0)
        gateways_stop(ptr, id);
}

static void route_change(proxy *p, const char *ip, const char *prefixlen, int64_t id, int excluded, int add)
{
    uint32_t net, mask;
    route *r, **pp;
    int prefix;

    if (!parse_route(ip, prefixlen, &net, &mask, &prefix))
    {
        plog(p, LOG_DEBUG, "route %s/%s ignored: the engine routes IPv4 only", nz(ip), nz(prefixlen));
        return;
    }
    pthread_mutex_lock(&p->lock);
    if (add && (r = calloc(1, sizeof *r)) != NULL)
    {
        r->net = net;
        r->mask = mask;
        r->prefix = prefix;
        r->excluded = excluded;
        r->gw = id;
        r->next = p->routes;
        p->routes = r;
    }
    for (pp = &p->routes; !add && (r = *pp) != NULL; pp = &r->next)
        if (r->net == net && r->prefix == prefix && r->gw == id && r->excluded == excluded)
        {
            *pp = r->next;
            free(r);
            break;
        }
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_DEBUG, "%s %sroute %s/%s, gateway %lld", add ? "added" : "removed", excluded ? "excluded " : "", ip,
         prefixlen, (long long)id);
}

void sdp_proxy_add_route(void *ptr, const char *ip, const char *prefixlen, int64_t id)
{
    route_change(ptr, ip, prefixlen, id, 0, 1);
}

void sdp_proxy_del_route(void *ptr, const char *ip, const char *prefixlen, int64_t id)
{
    route_change(ptr, ip, prefixlen, id, 0, 0);
}

void sdp_proxy_add_excluded_route(void *ptr, const char *ip, const char *prefixlen, int64_t id)
{
    route_change(ptr, ip, prefixlen, id, 1, 1);
}

void sdp_proxy_del_excluded_route(void *ptr, const char *ip, const char *prefixlen, int64_t id)
{
    route_change(ptr, ip, prefixlen, id, 1, 0);
}

void sdp_proxy_add_dns_server(void *ptr, const char *dns)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    list_add(&p->dns_servers, nz(dns), ',');
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "DNS server %s kept (names are resolved on this machine)", nz(dns));
}

void sdp_proxy_add_dns_search_domain(void *ptr, const char *search)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    list_add(&p->search_domains, nz(search), ',');
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "DNS search domain %s kept (names are resolved on this machine)", nz(search));
}

void sdp_proxy_setup_dns_rewriter(void *ptr, const char *servers, const char *domains)
{
    proxy *p = ptr;
    strbuf b = { 0 };

    sb_add(&b, "servers %s; domains %s", nz(servers), nz(domains));
    pthread_mutex_lock(&p->lock);
    free(p->rewriter);
    p->rewriter = b.s;
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "DNS rewriter set-up kept, not applied: %s", b.s);
}

void sdp_proxy_set_default_proxy(void *ptr, const char *host_port)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    replace(&p->default_proxy, host_port && *host_port ? host_port : NULL);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "default proxy: %s", host_port && *host_port ? host_port : "none");
}

/* A Windows ProxyOverride entry ("*.corp", "10.*"): matching hosts skip the default proxy. */
void sdp_proxy_add_noproxy_regexp(void *ptr, const char *pattern)
{
    proxy *p = ptr;
    char *pat;
    size_t n;

    if (!pattern)
        return;
    pat = strdup(pattern + strspn(pattern, " \t"));
    if (!pat)
        return;
    for (n = strlen(pat); n > 0 && (pat[n - 1] == ' ' || pat[n - 1] == '\t'); n--)
        pat[n - 1] = 0;
    if (*pat && !strchr(pat, '\n'))
    {
        pthread_mutex_lock(&p->lock);
        list_add(&p->noproxy, pat, '\n');
        pthread_mutex_unlock(&p->lock);
        plog(p, LOG_INFO, "no proxy for %s", pat);
    }
    free(pat);
}

void sdp_proxy_set_current_pac_script(void *ptr, const char *js)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    replace(&p->pac_script, js);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "current PAC script set (%zu bytes)", js ? strlen(js) : (size_t)0);
}

void sdp_proxy_update_current_pac_script(void *ptr, const char *js)
{
    proxy *p = ptr;

    pthread_mutex_lock(&p->lock);
    replace(&p->pac_script, js);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "current PAC script replaced (%zu bytes)", js ? strlen(js) : (size_t)0);
}

/* Drops every gateway, route, DNS server, search domain and the rewriter set-up, before a redeploy. */
void sdp_proxy_reset(void *ptr)
{
    proxy *p = ptr;

    gateways_stop(p, -1);
    pthread_mutex_lock(&p->lock);
    routes_drop_locked(p, -1);
    replace(&p->dns_servers, NULL);
    replace(&p->search_domains, NULL);
    replace(&p->rewriter, NULL);
    pthread_mutex_unlock(&p->lock);
    plog(p, LOG_INFO, "reset");
}

/* After sdp_proxy_run has returned. */
void sdp_proxy_free(void *ptr)
{
    proxy *p = ptr;

    if (!p)
        return;
    sdp_proxy_reset(p);
    close(p->wake[0]);
    close(p->wake[1]);
    free(p->listen_host);
    free(p->pac_host);
    free(p->default_proxy);
    free(p->noproxy);
    free(p->pac_script);
    pthread_cond_destroy(&p->cond);
    pthread_mutex_destroy(&p->lock);
    free(p);
}

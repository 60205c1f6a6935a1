/* Stand-in for the native `shim` library (Ssl/SslWrapper.cs) on Linux, built on OpenSSL 3 and zlib: a TCP + TLS 1.2
   or later client with a client certificate from a PKCS#12 and the server checked against the given CA only, reads
   and writes on that link (one lock per handle around every SSL_* call, waits outside it), RSA key generation,
   PKCS#12 creation with the legacy algorithms Mono can import, zlib pack/unpack and the log callback. It does not
   speak DTLS or SPA, checks no CRL, and has only the exports the client calls (libsdp_proxy.so uses shim_read and
   shim_write). Built by Shared.csproj with cmake; Mono loads it as libshim.so. */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <fcntl.h>
#include <sys/socket.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#include <zlib.h>

/* SslErrorCode */
#define ERR_CONNECT_GENERIC 1
#define ERR_CONNECT_DECODE 2
#define ERR_CONNECT_SSL 3
#define ERR_CONNECT_CLIENT_CERT 4
#define ERR_CONNECT_CA_CERT 5
#define ERR_CONNECT_NAME 6
#define ERR_CONNECT_TIMEOUT 7

#define ALG_ZLIB 2

/* SslWrapper.ConnectArgs: tunnel and dtls are 4-byte BOOLs, no_crl one byte, then padding to the pointer. */
typedef struct
{
    const char *id;
    const char *hostname;
    const char *ip;
    int32_t port;
    int32_t timeout;
    int32_t tunnel;
    int32_t dtls;
    uint8_t no_crl;
    const char *p12;
    const char *ca;
    const char *realip;
    const char *client_version;
} shim_connect_args;

/* SslWrapper.SpaArgs: not used, SPA is not spoken. */
typedef struct
{
    const char *mode;
    const char *name;
    const char *key;
} shim_spa_args;

#pragma pack(push, 1)
typedef struct
{
    int32_t error_code;
    char error_text[512];
} shim_error;
#pragma pack(pop)

typedef void (*shim_log_cb)(const char *text);

typedef struct
{
    int fd;
    SSL_CTX *ctx;
    SSL *ssl;
    pthread_mutex_t lock;   /* around every SSL_* call on this handle */
    pthread_mutex_t wlock;  /* one shim_write at a time, so that frames do not mix */
    int dead;               /* closed by the peer, or broken by an error */
    int alert;              /* last fatal alert received, -1 none */
    int ticket;             /* a TLS 1.3 session ticket arrived */
    shim_error last;
} shim_conn;

static shim_log_cb log_cb;
static int32_t log_level = -1;

static const char *nz(const char *s)
{
    return s ? s : "";
}

/* level 1 info, 2 debug; sent when the level given to set_log_callback is at least that. */
static void shim_log(int level, const char *fmt, ...)
{
    char text[1024];
    va_list ap;
    shim_log_cb cb = log_cb;

    if (!cb || log_level < level)
        return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    cb(text);
}

static void set_error(shim_error *err, int32_t code, const char *fmt, ...)
{
    va_list ap;

    if (!err)
        return;
    err->error_code = code;
    va_start(ap, fmt);
    vsnprintf(err->error_text, sizeof err->error_text, fmt, ap);
    va_end(ap);
}

/* The last OpenSSL error of this thread as text, or `fallback`. */
static const char *ssl_text(char *buf, size_t len, const char *fallback)
{
    unsigned long e = ERR_peek_last_error();

    if (!e)
        return fallback;
    ERR_error_string_n(e, buf, len);
    return buf;
}

/* level: -1 no log, 1 info, 2 debug. */
void set_log_callback(shim_log_cb cb, int32_t level)
{
    log_cb = cb;
    log_level = level;
    shim_log(2, "shim: log level %d", level);
}

/* 0 when the global MAC un-masquerade rule was applied (multi-user host); there is no such rule here. */
int32_t shim_mum_enable(void)
{
    return -1;
}

void shim_log_device(const char *msg)
{
    shim_log(1, "%s", msg ? msg : "");
}

/* ---- base64, certificates and keys ---- */

/* Decodes base64 (line breaks allowed) into a malloc'd buffer; NULL when it is not base64. */
static unsigned char *b64_decode(const char *text, int *outlen)
{
    EVP_ENCODE_CTX *ctx;
    unsigned char *out;
    int len = (int)strlen(text), n = 0, m = 0;

    out = malloc(len / 4 * 3 + 4);
    ctx = EVP_ENCODE_CTX_new();
    if (!out || !ctx)
    {
        free(out);
        EVP_ENCODE_CTX_free(ctx);
        return NULL;
    }
    EVP_DecodeInit(ctx);
    if (EVP_DecodeUpdate(ctx, out, &n, (const unsigned char *)text, len) < 0 || EVP_DecodeFinal(ctx, out + n, &m) < 0
        || n + m == 0)
    {
        free(out);
        out = NULL;
    }
    EVP_ENCODE_CTX_free(ctx);
    *outlen = n + m;
    return out;
}

/* Certificates from PEM (one or more) or base64 DER (one); NULL when none could be read. */
static STACK_OF(X509) *read_certs(const char *text)
{
    STACK_OF(X509) *certs = sk_X509_new_null();
    X509 *x;

    if (!certs || !text)
    {
        sk_X509_free(certs);
        return NULL;
    }
    if (strstr(text, "-----BEGIN"))
    {
        BIO *bio = BIO_new_mem_buf(text, -1);

        while (bio && (x = PEM_read_bio_X509(bio, NULL, NULL, NULL)) != NULL)
            sk_X509_push(certs, x);
        BIO_free(bio);
    }
    else
    {
        int len = 0;
        unsigned char *der = b64_decode(text, &len);
        const unsigned char *p = der;

        if (der && (x = d2i_X509(NULL, &p, len)) != NULL)
            sk_X509_push(certs, x);
        free(der);
    }
    ERR_clear_error();
    if (sk_X509_num(certs) == 0)
    {
        sk_X509_free(certs);
        return NULL;
    }
    return certs;
}

/* Copies a memory BIO's bytes into a malloc'd string. */
static char *bio_string(BIO *bio)
{
    char *data, *s;
    long len = BIO_get_mem_data(bio, &data);

    s = malloc(len + 1);
    if (s)
    {
        memcpy(s, data, len);
        s[len] = 0;
    }
    return s;
}

/* "<PKCS#8 private key PEM>,<SubjectPublicKeyInfo public key PEM>" of a new RSA key, malloc'd; NULL on failure. */
char *shim_rsa_keygen(int32_t bits)
{
    EVP_PKEY *key;
    BIO *bio;
    char *s = NULL;

    if (bits < 1024)
        return NULL;
    key = EVP_RSA_gen((unsigned int)bits);
    bio = BIO_new(BIO_s_mem());
    if (key && bio && PEM_write_bio_PrivateKey(bio, key, NULL, NULL, 0, NULL, NULL) && BIO_write(bio, ",", 1) == 1
        && PEM_write_bio_PUBKEY(bio, key))
        s = bio_string(bio);
    else
        shim_log(1, "shim: RSA key generation failed");
    BIO_free(bio);
    EVP_PKEY_free(key);
    return s;
}

/* Base64 of a PKCS#12 (empty password) holding `cert` (base64 DER or PEM) and `key` (private key PEM), malloc'd;
   NULL on failure. Key and certificate are encrypted with PBE-SHA1-3DES and the MAC is SHA1, which Mono can read. */
char *shim_pkcs12_create(const char *cert, const char *key)
{
    STACK_OF(X509) *certs = read_certs(cert);
    EVP_PKEY *pkey = NULL;
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    char *out = NULL;
    BIO *bio;
    int len;

    if (key && (bio = BIO_new_mem_buf(key, -1)) != NULL)
    {
        pkey = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
        BIO_free(bio);
    }
    if (!certs || !pkey)
    {
        shim_log(1, "shim: pkcs12_create: unreadable %s", certs ? "private key" : "certificate");
        goto done;
    }
    if (!X509_check_private_key(sk_X509_value(certs, 0), pkey))
    {
        shim_log(1, "shim: pkcs12_create: the certificate is not for this key");
        goto done;
    }
    p12 = PKCS12_create("", NULL, pkey, sk_X509_value(certs, 0), NULL, NID_pbe_WithSHA1And3_Key_TripleDES_CBC,
                        NID_pbe_WithSHA1And3_Key_TripleDES_CBC, PKCS12_DEFAULT_ITER, -1, 0);
    if (!p12 || !PKCS12_set_mac(p12, "", -1, NULL, 0, PKCS12_DEFAULT_ITER, EVP_sha1()))
    {
        shim_log(1, "shim: pkcs12_create failed");
        goto done;
    }
    len = i2d_PKCS12(p12, &der);
    if (len > 0 && (out = malloc(len / 3 * 4 + 5)) != NULL)
        EVP_EncodeBlock((unsigned char *)out, der, len);
done:
    ERR_clear_error();
    OPENSSL_free(der);
    PKCS12_free(p12);
    EVP_PKEY_free(pkey);
    sk_X509_pop_free(certs, X509_free);
    return out;
}

/* ---- zlib ---- */

/* zlib-compresses in[0..inlen) into out[outpos..outpos+outlen); returns the size, or -1 (out untouched). */
int32_t shim_pack(uint8_t alg, const uint8_t *in, int32_t inlen, uint8_t *out, int32_t outpos, int32_t outlen)
{
    uLongf len;
    Bytef *tmp;
    int32_t ret = -1;

    if (alg != ALG_ZLIB || !in || !out || inlen < 0 || outpos < 0 || outlen <= 0)
        return -1;
    len = compressBound(inlen);
    tmp = malloc(len);
    if (tmp && compress(tmp, &len, in, inlen) == Z_OK && len <= (uLongf)outlen)
    {
        memcpy(out + outpos, tmp, len);
        ret = (int32_t)len;
    }
    free(tmp);
    return ret;
}

/* zlib-inflates in[inpos..inpos+inlen) into out[0..outlen); returns the size, or -1. */
int32_t shim_unpack(uint8_t alg, const uint8_t *in, int32_t inpos, int32_t inlen, uint8_t *out, int32_t outlen)
{
    uLongf len = outlen;

    if (alg != ALG_ZLIB || !in || !out || inpos < 0 || inlen <= 0 || outlen <= 0)
        return -1;
    if (uncompress(out, &len, in + inpos, inlen) != Z_OK)
        return -1;
    return (int32_t)len;
}

/* ---- TLS connection ---- */

static void deadline_set(struct timespec *deadline, int32_t seconds)
{
    if (seconds <= 0)
    {
        deadline->tv_sec = 0;
        deadline->tv_nsec = 0;
        return;
    }
    clock_gettime(CLOCK_MONOTONIC, deadline);
    deadline->tv_sec += seconds;
}

/* Milliseconds left before the deadline (at most `cap` when cap >= 0); -1 waits for ever. */
static int deadline_ms(const struct timespec *deadline, int cap)
{
    struct timespec now;
    long long ms;

    if (deadline->tv_sec == 0)
        return cap;
    clock_gettime(CLOCK_MONOTONIC, &now);
    ms = (long long)(deadline->tv_sec - now.tv_sec) * 1000 + (deadline->tv_nsec - now.tv_nsec) / 1000000;
    if (ms < 0)
        ms = 0;
    if (cap >= 0 && ms > cap)
        ms = cap;
    return (int)ms;
}

/* Waits until fd is ready for `events`: 1 ready, 0 time is up, -1 error. */
static int wait_fd(int fd, short events, const struct timespec *deadline, int cap)
{
    struct pollfd pfd;
    int r;

    for (;;)
    {
        pfd.fd = fd;
        pfd.events = events;
        pfd.revents = 0;
        r = poll(&pfd, 1, deadline_ms(deadline, cap));
        if (r >= 0)
            return r > 0 ? 1 : 0;
        if (errno != EINTR)
            return -1;
    }
}

static void info_callback(const SSL *ssl, int where, int ret)
{
    shim_conn *c = SSL_get_app_data(ssl);

    if ((where & SSL_CB_READ_ALERT) && (ret >> 8) == SSL3_AL_FATAL)
        c->alert = ret & 0xff;
}

static int new_session_callback(SSL *ssl, SSL_SESSION *session)
{
    shim_conn *c = SSL_get_app_data(ssl);

    c->ticket = 1;
    return 0;
}

static int is_ip_literal(const char *s)
{
    unsigned char buf[16];

    return inet_pton(AF_INET, s, buf) == 1 || inet_pton(AF_INET6, s, buf) == 1;
}

/* TCP connect with a deadline: 0, or an SslErrorCode with err filled. */
static int tcp_connect(shim_conn *c, const shim_connect_args *a, const struct timespec *deadline, shim_error *err)
{
    struct addrinfo hints, *res = NULL, *src = NULL;
    char port[16];
    socklen_t len = sizeof(int);
    int r, soerr = 0;
    const char *host = a->ip && *a->ip ? a->ip : a->hostname;

    if (!host || !*host)
    {
        set_error(err, ERR_CONNECT_GENERIC, "no address to connect to");
        return ERR_CONNECT_GENERIC;
    }
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    snprintf(port, sizeof port, "%d", (int)a->port);
    r = getaddrinfo(host, port, &hints, &res);
    if (r != 0)
    {
        set_error(err, ERR_CONNECT_GENERIC, "cannot resolve %s: %s", host, gai_strerror(r));
        return ERR_CONNECT_GENERIC;
    }
    c->fd = socket(res->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (c->fd < 0)
    {
        set_error(err, ERR_CONNECT_GENERIC, "socket: %s", strerror(errno));
        freeaddrinfo(res);
        return ERR_CONNECT_GENERIC;
    }
    if (a->realip && *a->realip)
    {
        hints.ai_flags = AI_NUMERICHOST;
        if (getaddrinfo(a->realip, NULL, &hints, &src) != 0 || bind(c->fd, src->ai_addr, src->ai_addrlen) != 0)
        {
            set_error(err, ERR_CONNECT_GENERIC, "cannot bind the source address %s", a->realip);
            if (src)
                freeaddrinfo(src);
            freeaddrinfo(res);
            return ERR_CONNECT_GENERIC;
        }
        freeaddrinfo(src);
    }
    fcntl(c->fd, F_SETFL, fcntl(c->fd, F_GETFL) | O_NONBLOCK);
    r = connect(c->fd, res->ai_addr, res->ai_addrlen);
    freeaddrinfo(res);
    if (r != 0 && errno != EINPROGRESS)
        soerr = errno;
    else if (r != 0)
    {
        r = wait_fd(c->fd, POLLOUT, deadline, -1);
        if (r == 0)
        {
            set_error(err, ERR_CONNECT_TIMEOUT, "timeout connecting to %s:%d", host, (int)a->port);
            return ERR_CONNECT_TIMEOUT;
        }
        if (r < 0 || getsockopt(c->fd, SOL_SOCKET, SO_ERROR, &soerr, &len) != 0)
            soerr = errno;
    }
    if (soerr)
    {
        set_error(err, ERR_CONNECT_GENERIC, "cannot connect to %s:%d: %s", host, (int)a->port, strerror(soerr));
        return ERR_CONNECT_GENERIC;
    }
    return 0;
}

/* Sets up the SSL_CTX and SSL: TLS 1.2+, client certificate from p12, trust in `ca` only, SNI and name check. */
static int tls_setup(shim_conn *c, const shim_connect_args *a, shim_error *err)
{
    STACK_OF(X509) *cas = NULL, *chain = NULL;
    X509_STORE *store;
    X509 *cert = NULL;
    EVP_PKEY *key = NULL;
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    const unsigned char *p;
    int i, len = 0, ret = ERR_CONNECT_DECODE;

    if (a->p12 && *a->p12)
    {
        der = b64_decode(a->p12, &len);
        p = der;
        if (!der || (p12 = d2i_PKCS12(NULL, &p, len)) == NULL || !PKCS12_parse(p12, "", &key, &cert, &chain)
            || !cert || !key)
        {
            set_error(err, ERR_CONNECT_DECODE, "unreadable client PKCS#12");
            goto done;
        }
    }
    cas = read_certs(a->ca);
    if (!cas)
    {
        set_error(err, ERR_CONNECT_DECODE, "unreadable CA certificate");
        goto done;
    }

    ret = ERR_CONNECT_SSL;
    c->ctx = SSL_CTX_new(TLS_client_method());
    if (!c->ctx || !SSL_CTX_set_min_proto_version(c->ctx, TLS1_2_VERSION))
    {
        set_error(err, ERR_CONNECT_SSL, "cannot set up TLS");
        goto done;
    }
    store = SSL_CTX_get_cert_store(c->ctx);
    for (i = 0; i < sk_X509_num(cas); i++)
        X509_STORE_add_cert(store, sk_X509_value(cas, i));
    X509_STORE_set_flags(store, X509_V_FLAG_PARTIAL_CHAIN);
    SSL_CTX_set_verify(c->ctx, SSL_VERIFY_PEER, NULL);
    SSL_CTX_set_session_cache_mode(c->ctx, SSL_SESS_CACHE_CLIENT | SSL_SESS_CACHE_NO_INTERNAL_STORE);
    SSL_CTX_sess_set_new_cb(c->ctx, new_session_callback);
    if (cert && (!SSL_CTX_use_certificate(c->ctx, cert) || !SSL_CTX_use_PrivateKey(c->ctx, key)
                 || !SSL_CTX_check_private_key(c->ctx)))
    {
        set_error(err, ERR_CONNECT_DECODE, "the client certificate does not fit its key");
        ret = ERR_CONNECT_DECODE;
        goto done;
    }
    for (i = 0; chain && i < sk_X509_num(chain); i++)
        if (SSL_CTX_add1_chain_cert(c->ctx, sk_X509_value(chain, i)) != 1)
            break;

    c->ssl = SSL_new(c->ctx);
    if (!c->ssl)
    {
        set_error(err, ERR_CONNECT_SSL, "cannot set up TLS");
        goto done;
    }
    SSL_set_app_data(c->ssl, c);
    SSL_set_info_callback(c->ssl, info_callback);
    if (a->hostname && *a->hostname)
    {
        X509_VERIFY_PARAM *param = SSL_get0_param(c->ssl);

        if (is_ip_literal(a->hostname))
            i = X509_VERIFY_PARAM_set1_ip_asc(param, a->hostname);
        else
        {
            X509_VERIFY_PARAM_set_hostflags(param, X509_CHECK_FLAG_NO_PARTIAL_WILDCARDS);
            i = X509_VERIFY_PARAM_set1_host(param, a->hostname, 0) && SSL_set_tlsext_host_name(c->ssl, a->hostname);
        }
        if (!i)
        {
            set_error(err, ERR_CONNECT_SSL, "cannot use the host name %s", a->hostname);
            goto done;
        }
    }
    ret = 0;
done:
    ERR_clear_error();
    free(der);
    PKCS12_free(p12);
    X509_free(cert);
    EVP_PKEY_free(key);
    sk_X509_pop_free(chain, X509_free);
    sk_X509_pop_free(cas, X509_free);
    return ret;
}

/* The SslErrorCode of a failed handshake, with err filled. */
static int tls_failure(shim_conn *c, const shim_connect_args *a, shim_error *err)
{
    char buf[256];
    long v = SSL_get_verify_result(c->ssl);

    if (v == X509_V_ERR_HOSTNAME_MISMATCH || v == X509_V_ERR_IP_ADDRESS_MISMATCH)
    {
        set_error(err, ERR_CONNECT_NAME, "server certificate does not match %s: %s", nz(a->hostname),
                  X509_verify_cert_error_string(v));
        return ERR_CONNECT_NAME;
    }
    if (v != X509_V_OK)
    {
        set_error(err, ERR_CONNECT_CA_CERT, "server certificate not issued by the CA: %s",
                  X509_verify_cert_error_string(v));
        return ERR_CONNECT_CA_CERT;
    }
    if (c->alert == SSL3_AD_HANDSHAKE_FAILURE && !SSL_get_certificate(c->ssl))
        c->alert = TLS13_AD_CERTIFICATE_REQUIRED; /* TLS 1.2 server that wanted a certificate and got none */
    switch (c->alert)
    {
    case SSL3_AD_BAD_CERTIFICATE:
    case SSL3_AD_UNSUPPORTED_CERTIFICATE:
    case SSL3_AD_CERTIFICATE_REVOKED:
    case SSL3_AD_CERTIFICATE_EXPIRED:
    case SSL3_AD_CERTIFICATE_UNKNOWN:
    case TLS1_AD_UNKNOWN_CA:
    case TLS1_AD_ACCESS_DENIED:
    case TLS13_AD_CERTIFICATE_REQUIRED:
        set_error(err, ERR_CONNECT_CLIENT_CERT, "server refused the client certificate: %s",
                  c->alert == TLS13_AD_CERTIFICATE_REQUIRED ? "certificate required" : SSL_alert_desc_string_long(c->alert));
        return ERR_CONNECT_CLIENT_CERT;
    }
    set_error(err, ERR_CONNECT_SSL, "TLS handshake failed: %s", ssl_text(buf, sizeof buf, "connection closed"));
    return ERR_CONNECT_SSL;
}

/* Handshake, then (TLS 1.3) up to 2 s for the server's verdict on the client certificate: an alert, or its session
   ticket or data, both of which it sends only once it accepted the certificate. 0 or an SslErrorCode. */
static int tls_handshake(shim_conn *c, const shim_connect_args *a, const struct timespec *deadline, shim_error *err)
{
    struct timespec verdict;
    unsigned char byte;
    size_t n;
    int r, e;

    if (!SSL_set_fd(c->ssl, c->fd))
    {
        set_error(err, ERR_CONNECT_SSL, "cannot set up TLS");
        return ERR_CONNECT_SSL;
    }
    for (;;)
    {
        ERR_clear_error();
        r = SSL_connect(c->ssl);
        if (r == 1)
            break;
        e = SSL_get_error(c->ssl, r);
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            return tls_failure(c, a, err);
        r = wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline, -1);
        if (r == 0)
        {
            set_error(err, ERR_CONNECT_TIMEOUT, "timeout in the TLS handshake with %s:%d", nz(a->ip), (int)a->port);
            return ERR_CONNECT_TIMEOUT;
        }
        if (r < 0)
        {
            set_error(err, ERR_CONNECT_GENERIC, "poll: %s", strerror(errno));
            return ERR_CONNECT_GENERIC;
        }
    }
    if (SSL_version(c->ssl) < TLS1_3_VERSION)
        return 0;
    deadline_set(&verdict, 2);
    while (!c->ticket)
    {
        ERR_clear_error();
        if (SSL_peek_ex(c->ssl, &byte, 1, &n))
            break;
        e = SSL_get_error(c->ssl, 0);
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            return tls_failure(c, a, err);
        if (wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, &verdict, deadline_ms(deadline, -1)) == 0)
            break;
    }
    return 0;
}

static void conn_free(shim_conn *c)
{
    SSL_free(c->ssl);
    SSL_CTX_free(c->ctx);
    if (c->fd >= 0)
        close(c->fd);
    pthread_mutex_destroy(&c->lock);
    pthread_mutex_destroy(&c->wlock);
    free(c);
}

/* TCP + TLS to ip:port; the handle, or NULL with err filled (SslErrorCode). SPA fields are ignored. */
void *shim_connect(shim_connect_args *a, shim_spa_args *spa, shim_error *err)
{
    struct timespec deadline;
    shim_conn *c;

    set_error(err, 0, "%s", "");
    if (!a)
    {
        set_error(err, ERR_CONNECT_GENERIC, "no connect arguments");
        return NULL;
    }
    if (a->dtls)
    {
        set_error(err, ERR_CONNECT_SSL, "DTLS is not spoken by the shim stand-in (TLS only)");
        shim_log(1, "shim: %s: DTLS is not spoken by the shim stand-in (TLS only)", nz(a->id));
        return NULL;
    }
    c = calloc(1, sizeof *c);
    if (!c)
    {
        set_error(err, ERR_CONNECT_GENERIC, "out of memory");
        return NULL;
    }
    c->fd = -1;
    c->alert = -1;
    pthread_mutex_init(&c->lock, NULL);
    pthread_mutex_init(&c->wlock, NULL);
    deadline_set(&deadline, a->timeout);
    shim_log(2, "shim: connecting %s to %s:%d (host name '%s')", nz(a->id), nz(a->ip), (int)a->port,
             nz(a->hostname));
    if (tls_setup(c, a, err) || tcp_connect(c, a, &deadline, err) || tls_handshake(c, a, &deadline, err))
    {
        shim_log(1, "shim: connect %s failed (%d): %s", nz(a->id), (int)err->error_code, err->error_text);
        conn_free(c);
        return NULL;
    }
    shim_log(1, "shim: connected %s to %s:%d with %s", nz(a->id), nz(a->ip), (int)a->port,
             SSL_get_version(c->ssl));
    return c;
}

void shim_disconnect(void *ctx)
{
    shim_conn *c = ctx;

    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    if (!c->dead)
        SSL_shutdown(c->ssl);
    ERR_clear_error();
    pthread_mutex_unlock(&c->lock);
    conn_free(c);
}

void shim_get_last_error(void *ctx, shim_error *err)
{
    shim_conn *c = ctx;

    if (!err)
        return;
    if (!c)
    {
        set_error(err, ERR_CONNECT_GENERIC, "no connection");
        return;
    }
    pthread_mutex_lock(&c->lock);
    memcpy(err, &c->last, sizeof *err);
    pthread_mutex_unlock(&c->lock);
}

int32_t shim_get_protocol_version(void *ctx)
{
    shim_conn *c = ctx;
    int32_t v;

    if (!c)
        return 0;
    pthread_mutex_lock(&c->lock);
    v = SSL_version(c->ssl);
    pthread_mutex_unlock(&c->lock);
    return v;
}

/* Records why the link ended (under c->lock); e is the SSL_get_error value. */
static void conn_broken(shim_conn *c, int e, const char *what)
{
    char buf[256];

    c->dead = 1;
    if (e == SSL_ERROR_ZERO_RETURN || (e == SSL_ERROR_SYSCALL && ERR_peek_last_error() == 0))
        set_error(&c->last, ERR_CONNECT_GENERIC, "%s: connection closed", what);
    else
        set_error(&c->last, ERR_CONNECT_SSL, "%s: %s", what, ssl_text(buf, sizeof buf, strerror(errno)));
    ERR_clear_error();
}

/* Reads up to len bytes: the count, 0 when nothing came within timeout seconds (0 = wait), -1 when closed. */
int32_t shim_read(void *ctx, uint8_t *buf, int32_t len, int32_t timeout)
{
    shim_conn *c = ctx;
    struct timespec deadline;
    size_t n = 0;
    int r, e;

    if (!c || !buf || len <= 0)
        return -1;
    deadline_set(&deadline, timeout);
    for (;;)
    {
        pthread_mutex_lock(&c->lock);
        if (c->dead)
        {
            pthread_mutex_unlock(&c->lock);
            return -1;
        }
        ERR_clear_error();
        r = SSL_read_ex(c->ssl, buf, len, &n);
        e = r ? SSL_ERROR_NONE : SSL_get_error(c->ssl, r);
        if (!r && e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            conn_broken(c, e, "read");
        pthread_mutex_unlock(&c->lock);
        if (r)
            return (int32_t)n;
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            return -1;
        r = wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, &deadline, -1);
        if (r <= 0)
            return r;
    }
}

/* Writes all len bytes within timeout seconds (0 = wait): len, or -1. */
int32_t shim_write(void *ctx, const uint8_t *buf, int32_t len, int32_t timeout)
{
    shim_conn *c = ctx;
    struct timespec deadline;
    size_t n = 0;
    int r = 0, e;

    if (!c || !buf || len < 0)
        return -1;
    if (len == 0)
        return 0;
    deadline_set(&deadline, timeout);
    pthread_mutex_lock(&c->wlock);
    for (;;)
    {
        pthread_mutex_lock(&c->lock);
        if (c->dead)
        {
            pthread_mutex_unlock(&c->lock);
            break;
        }
        ERR_clear_error();
        r = SSL_write_ex(c->ssl, buf, len, &n);
        e = r ? SSL_ERROR_NONE : SSL_get_error(c->ssl, r);
        if (!r && e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            conn_broken(c, e, "write");
        pthread_mutex_unlock(&c->lock);
        if (r || (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE))
            break;
        if (wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, &deadline, -1) <= 0)
        {
            /* a write left half done cannot be resumed with other bytes: the link is unusable now */
            pthread_mutex_lock(&c->lock);
            c->dead = 1;
            set_error(&c->last, ERR_CONNECT_TIMEOUT, "write: timeout");
            pthread_mutex_unlock(&c->lock);
            break;
        }
    }
    pthread_mutex_unlock(&c->wlock);
    return r ? (int32_t)n : -1;
}

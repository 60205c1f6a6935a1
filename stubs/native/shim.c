/* Stand-in for the native `shim` library (Ssl/SslWrapper.cs) on Linux: the exports the client calls while it
   starts and runs its UI link. Built by Shared.csproj with cmake; Mono loads it as libshim.so. */
#include <stdint.h>
#include <stdio.h>
#include <stdarg.h>

typedef void (*shim_log_cb)(const char *text);

static shim_log_cb log_cb;
static int32_t log_level = -1;

static void shim_log(int32_t level, const char *fmt, ...)
{
    char text[1024];
    va_list ap;
    if (!log_cb || log_level < level)
        return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    log_cb(text);
}

/* level: -1 no log, 1 info, 2 debug */
void set_log_callback(shim_log_cb cb, int32_t level)
{
    log_cb = cb;
    log_level = level;
    shim_log(2, "shim: log level %d", level);
}

void shim_log_device(const char *msg)
{
    shim_log(1, "%s", msg);
}

/* 0 when the global MAC un-masquerade rule was applied (multi-user host); there is no such rule here. */
int32_t shim_mum_enable(void)
{
    return -1;
}

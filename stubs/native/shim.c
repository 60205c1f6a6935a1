/* Stand-in for the native `shim` library (Ssl/SslWrapper.cs) on Linux: the exports the client calls while it
   starts and runs its UI link. Built by Shared.csproj with cmake; Mono loads it as libshim.so. */
#include <stdint.h>
#include <stdio.h>

typedef void (*shim_log_cb)(const char *text);

/* level: -1 no log, 1 info, 2 debug. This stand-in has no messages of its own but the level it was given. */
void set_log_callback(shim_log_cb cb, int32_t level)
{
    char text[64];
    if (cb && level >= 2)
    {
        snprintf(text, sizeof text, "shim: log level %d", level);
        cb(text);
    }
}

/* 0 when the global MAC un-masquerade rule was applied (multi-user host); there is no such rule here. */
int32_t shim_mum_enable(void)
{
    return -1;
}

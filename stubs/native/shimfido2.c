/* Stand-in for the native `shimfido2` library (FIDO2/FIDO2Wrapper.cs) on Linux: FIDO2 over USB needs a security
   key, and there is none here, so both calls answer as a host without a device would: NULL, with error FidoErrTx
   (-1) and the text "no FIDO2 device found". Built by Shared.csproj with cmake; Mono loads it as libshimfido2.so. */
#include <stdint.h>
#include <stdio.h>

#define FIDO_ERR_TX -1

#pragma pack(push, 1)
typedef struct
{
    int32_t error_code;
    char error_text[256];
} fido2_error;
#pragma pack(pop)

static char *no_device(fido2_error *err)
{
    if (err)
    {
        err->error_code = FIDO_ERR_TX;
        snprintf(err->error_text, sizeof err->error_text, "no FIDO2 device found");
    }
    return NULL;
}

/* request: the registration options (JSON); would return the attestation (JSON, malloc'd). */
char *shim_fido2_register(const char *request, fido2_error *err)
{
    return no_device(err);
}

/* request: the assertion options (JSON, may carry "pin"); would return the assertion (JSON, malloc'd). */
char *shim_fido2_authenticate(const char *request, fido2_error *err)
{
    return no_device(err);
}

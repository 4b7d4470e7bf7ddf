/* Stand-in for Windows' winhttp.dll: the four functions that Win32Api declares, strings as
 * UTF-8. The user's settings come from the environment: WINHTTP_AUTODETECT (not empty: auto-detect),
 * WINHTTP_AUTOCONFIG_URL (the script's URL), WINHTTP_WPAD_URL (the auto-detected script's URL,
 * else http://wpad/wpad.dat). libcurl fetches the script and Duktape runs it. */
#include <curl/curl.h>
#include <duktape.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { BOOL fAutoDetect; char *lpszAutoConfigUrl, *lpszProxy, *lpszProxyBypass; } IE_PROXY_CONFIG;
typedef struct { unsigned dwFlags, dwAutoDetectFlags; const char *lpszAutoConfigUrl; } AUTOPROXY_OPTIONS;
typedef struct { unsigned dwAccessType; char *lpszProxy, *lpszProxyBypass; } PROXY_INFO;

static const char *setting(const char *name) {
    const char *value = getenv(name);
    return value && *value ? value : NULL;
}

/* Strings are malloc'd: the marshaller frees them. */
BOOL WinHttpGetIEProxyConfigForCurrentUser(IE_PROXY_CONFIG *config) {
    const char *url = setting("WINHTTP_AUTOCONFIG_URL");
    config->fAutoDetect = setting("WINHTTP_AUTODETECT") != NULL;
    config->lpszAutoConfigUrl = url ? strdup(url) : NULL;
    config->lpszProxy = config->lpszProxyBypass = NULL;
    return 1;
}

void *WinHttpOpen(const char *agent, int accessType, void *proxy, void *bypass, int flags) {
    return malloc(1);
}

BOOL WinHttpCloseHandle(void *handle) {
    free(handle);
    return 1;
}

static char *fetch(const char *url) {
    char *script = NULL;
    size_t length;
    FILE *out = open_memstream(&script, &length);
    CURL *curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, out);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    CURLcode code = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    fclose(out);
    if (code == CURLE_OK)
        return script;
    free(script);
    return NULL;
}

BOOL WinHttpGetProxyForUrl(void *session, const char *url, AUTOPROXY_OPTIONS *options, PROXY_INFO *info) {
    const char *wpad = setting("WINHTTP_WPAD_URL");
    char *script = fetch(options->dwFlags & 1 ? (wpad ? wpad : "http://wpad/wpad.dat") : options->lpszAutoConfigUrl);
    char *answer = NULL, *host = NULL;
    if (!script) {
        errno = 12167; /* ERROR_WINHTTP_UNABLE_TO_DOWNLOAD_SCRIPT */
        return 0;
    }
    CURLU *parts = curl_url();
    curl_url_set(parts, CURLUPART_URL, url, 0);
    curl_url_get(parts, CURLUPART_HOST, &host, 0);
    curl_url_cleanup(parts);
    duk_context *ctx = duk_create_heap_default();
    if (duk_peval_string(ctx, script) == 0) {
        duk_get_global_string(ctx, "FindProxyForURL");
        duk_push_string(ctx, url);
        duk_push_string(ctx, host ? host : "");
        if (duk_pcall(ctx, 2) == 0 && duk_is_string(ctx, -1))
            answer = strdup(duk_get_string(ctx, -1));
    }
    duk_destroy_heap(ctx);
    curl_free(host);
    free(script);
    if (!answer) {
        errno = 12166; /* ERROR_WINHTTP_BAD_AUTO_PROXY_SCRIPT */
        return 0;
    }
    /* Each "PROXY host:port" entry, in order; DIRECT and the rest are left out. */
    char *list = calloc(strlen(answer) + 1, 1), *save, proxy[256];
    for (char *entry = strtok_r(answer, ";", &save); entry; entry = strtok_r(NULL, ";", &save))
        if (sscanf(entry, " PROXY %255s", proxy) == 1)
            strcat(strcat(list, *list ? ";" : ""), proxy);
    free(answer);
    if (!*list) {
        free(list);
        list = NULL;
    }
    info->dwAccessType = list ? 3 : 1; /* WINHTTP_ACCESS_TYPE_NAMED_PROXY, else _NO_PROXY */
    info->lpszProxy = list;
    return 1;
}

/*
 * Profiler stand-in: the exports of the native CLR profiler library.
 *
 * The agent is loaded by a native CLR profiler (TelrarioProfiler.so / .dll) that is not in the
 * first commit and cannot be had. This small C library stands in for the exports the agent loads
 * from it with dlopen/dlsym (LanlaTra.Instrumentation.Profiler.ExportsHelper), written from the
 * callers: PolicyExporter, GetLibrariesFromProfilerJob and AgentStartupMetricsFetcher. It does
 * no IL rewriting; in examples/netcore the calls that the rewritten methods would make are made
 * by the example itself (stubs/Profiler/InstrumentationContainer.cs).
 *
 * Built by stubs/Profiler/Profiler.StandIn.csproj with gcc into
 * build/native/TelrarioProfiler.so and copied to runtimes/linux-<arch>/native/, where
 * ProfilerPathProvider looks for it.
 *
 * Contract (strings are UTF-16 as .NET marshals LPWStr; BSTRs are laid out as the runtime's
 * Marshal.FreeBSTR frees them: the byte length in the 4 bytes before the characters, in a
 * pointer-sized header under .NET on Unix and a 4-byte one under Mono, which frees bstr - 4)
 *   - [Core]ClrInitializeRejitProfiler(policyXml): keeps the instrumentation XML (and the config
 *     XML after it) it is handed, notes the time of the call (the sensors' initialization) and
 *     returns true for a text, false for an empty one.
 *   - [Core]ClrGetInstrumentationXml(): that text again, or NULL before the call. The agent does
 *     not ask for it: the stand-in's managed part reads it to find the actionId of each watched
 *     method, as the real profiler does when it rewrites the method.
 *   - [Core]ClrGetLibraryInfo(appDomainName): an <Assemblies> document listing the managed
 *     assemblies (*.dll) mapped into this process (read from /proc/self/maps), one <Assembly> per
 *     file with its name, the given app domain name and the file as its module.
 *   - [Core]ClrGetStartupTimings(): milliseconds from the library's load to the policy call
 *     (ProfilerStartupTime is 0: the library is loaded when the agent starts); the first request
 *     is not seen here, so ValidFirstRequestTime is false.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>

typedef uint16_t wchar16;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static wchar16 *policy_xml = NULL;
static size_t policy_len = 0;
static long long load_ms = 0;
static long long init_ms = -1;
/* The BSTR header's size: Mono's own exports are in the process when Mono loads this library. */
static size_t bstr_header = sizeof(void *);

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

__attribute__((constructor)) static void on_load(void)
{
    load_ms = now_ms();
    if (dlsym(RTLD_DEFAULT, "mono_free_bstr")) bstr_header = 4;
}

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* A BSTR block: a header whose last 4 bytes hold the byte length, then the UTF-16 characters and
 * a NUL; the BSTR points past the header (as the runtime allocates and frees it). */
static wchar16 *alloc_bstr(size_t chars)
{
    uint32_t bytes = (uint32_t)(chars * 2);
    char *mem = malloc(bstr_header + bytes + 2);
    if (!mem) return NULL;
    memcpy(mem + bstr_header - 4, &bytes, 4);
    return (wchar16 *)(mem + bstr_header);
}

/* A BSTR from ASCII text. */
static void *make_bstr(const char *text)
{
    size_t n = strlen(text);
    wchar16 *w = alloc_bstr(n);
    if (!w) return NULL;
    for (size_t i = 0; i < n; i++) w[i] = (unsigned char)text[i];
    w[n] = 0;
    return w;
}

static int initialize_rejit(const wchar16 *xml)
{
    size_t n = wlen(xml);
    wchar16 *copy = malloc((n + 1) * 2);
    if (!copy) return 0;
    memcpy(copy, xml, n * 2);
    copy[n] = 0;
    pthread_mutex_lock(&lock);
    free(policy_xml);
    policy_xml = copy;
    policy_len = n;
    init_ms = now_ms();
    pthread_mutex_unlock(&lock);
    return n > 0;
}

int CoreClrInitializeRejitProfiler(const wchar16 *xml) { return initialize_rejit(xml); }
int ClrInitializeRejitProfiler(const wchar16 *xml) { return initialize_rejit(xml); }

/* The text last handed to [Core]ClrInitializeRejitProfiler, or NULL before it. */
static void *instrumentation_xml(void)
{
    pthread_mutex_lock(&lock);
    void *result = NULL;
    if (policy_xml)
    {
        wchar16 *w = alloc_bstr(policy_len);
        if (w) memcpy(w, policy_xml, (policy_len + 1) * 2);
        result = w;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

void *CoreClrGetInstrumentationXml(void) { return instrumentation_xml(); }
void *ClrGetInstrumentationXml(void) { return instrumentation_xml(); }

/* Appends text to a growing buffer, escaping XML where asked. */
static int append(char **buf, size_t *len, size_t *cap, const char *text, int escape)
{
    for (const char *p = text; *p; p++)
    {
        const char *piece;
        char one[2] = {*p, 0};
        if (escape && *p == '&') piece = "&amp;";
        else if (escape && *p == '<') piece = "&lt;";
        else if (escape && *p == '"') piece = "&quot;";
        else piece = one;
        size_t m = strlen(piece);
        if (*len + m + 1 > *cap)
        {
            size_t ncap = (*cap ? *cap * 2 : 4096) + m;
            char *nb = realloc(*buf, ncap);
            if (!nb) return 0;
            *buf = nb;
            *cap = ncap;
        }
        memcpy(*buf + *len, piece, m);
        *len += m;
        (*buf)[*len] = 0;
    }
    return 1;
}

static void *library_info(const wchar16 *app_domain)
{
    char domain[512];
    size_t dn = wlen(app_domain);
    size_t k = 0;
    for (size_t i = 0; i < dn && k + 1 < sizeof domain; i++)
        domain[k++] = app_domain[i] < 128 ? (char)app_domain[i] : '?';
    domain[k] = 0;

    FILE *maps = fopen("/proc/self/maps", "r");
    if (!maps) return NULL;
    char *buf = NULL, line[4096], seen[4096] = "";
    size_t len = 0, cap = 0;
    unsigned long id = 0;
    append(&buf, &len, &cap, "<Assemblies>", 0);
    while (fgets(line, sizeof line, maps))
    {
        char *path = strchr(line, '/');
        if (!path) continue;
        path[strcspn(path, "\n")] = 0;
        size_t pl = strlen(path);
        if (pl < 5 || strcmp(path + pl - 4, ".dll") != 0) continue;
        /* a file is mapped in several regions; /proc lists them together */
        if (strcmp(seen, path) == 0) continue;
        snprintf(seen, sizeof seen, "%s", path);
        const char *base = strrchr(path, '/') + 1;
        char name[1024];
        snprintf(name, sizeof name, "%.*s", (int)(strlen(base) - 4), base);
        char num[32];
        snprintf(num, sizeof num, "%lu", ++id);
        append(&buf, &len, &cap, "<Assembly Id=\"", 0);
        append(&buf, &len, &cap, num, 0);
        append(&buf, &len, &cap, "\" Name=\"", 0);
        append(&buf, &len, &cap, name, 1);
        append(&buf, &len, &cap, "\" AppDomainName=\"", 0);
        append(&buf, &len, &cap, domain, 1);
        append(&buf, &len, &cap, "\"><Version></Version><TotalClasses>0</TotalClasses><UsedClasses /><Modules><Module Id=\"", 0);
        append(&buf, &len, &cap, num, 0);
        append(&buf, &len, &cap, "\" Path=\"", 0);
        append(&buf, &len, &cap, path, 1);
        append(&buf, &len, &cap, "\" /></Modules></Assembly>", 0);
    }
    fclose(maps);
    append(&buf, &len, &cap, "</Assemblies>", 0);
    void *result = buf ? make_bstr(buf) : NULL;
    free(buf);
    return result;
}

void *CoreClrGetLibraryInfo(const wchar16 *app_domain) { return library_info(app_domain); }
void *ClrGetLibraryInfo(const wchar16 *app_domain) { return library_info(app_domain); }

static void *startup_timings(void)
{
    char xml[512];
    pthread_mutex_lock(&lock);
    long long init = init_ms;
    pthread_mutex_unlock(&lock);
    snprintf(xml, sizeof xml,
             "<StartupTimings><ProfilerStartupTime>0</ProfilerStartupTime><ValidProfilerStartupTime>true</ValidProfilerStartupTime>"
             "<SensorInitializationTime>%lld</SensorInitializationTime><ValidSensorInitializationTime>%s</ValidSensorInitializationTime>"
             "<FirstRequestTime>0</FirstRequestTime><ValidFirstRequestTime>false</ValidFirstRequestTime></StartupTimings>",
             init < 0 ? 0 : init - load_ms, init < 0 ? "false" : "true");
    return make_bstr(xml);
}

void *CoreClrGetStartupTimings(void) { return startup_timings(); }
void *ClrGetStartupTimings(void) { return startup_timings(); }

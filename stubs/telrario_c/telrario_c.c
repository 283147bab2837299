/*
 * telrario_c stand-in.
 *
 * This file stands in for the native rules engine `telrario_c` (libtelrario_c.so /
 * telrario_c.dll) that Telrario.AgentLib calls. The real engine cannot be had; this is a
 * small working replacement written from the callers (001_TelrarioAgentLib/src/NativeExports.cs,
 * 007_LanlaTra/src/Telrario/AgentLib/NativeDelegates.cs and Bindings.cs), built by
 * build/native.targets with gcc into build/native/libtelrario_c.so.
 * It is not the real engine and knows only the simple rules below. Every answer is computed
 * from the input it is given.
 *
 * Contract
 *   - Strings are NUL-terminated UTF-8. Every export that returns int returns 0 on success and
 *     -1 on error; on error the message and a stack text are kept per thread and read back with
 *     last_error_message_length / last_error_stack_length / last_error_message (which copies at
 *     most the given lengths and returns the number of message bytes copied). A successful call
 *     clears the last error.
 *   - evaluate_input / evaluate_header_input hand back an array of CEvalResult
 *     {u64 ruleId, u64 inputType, double score, char matchedIds[64]} (88 bytes each; matchedIds is
 *     the id of what matched, NUL-padded) and its count; the caller frees it once with
 *     free_eval_result.
 *   - evaluate_input_batch / evaluate_grouped_batch read FlatBuffers input and hand back a
 *     FlatBuffers buffer and its size, freed with free_batch_result (tables: see the batch section
 *     at the end of this file).
 *   - The check_*_query exports hand back one record of 4 x u64 {start, end, boundaryOverrun,
 *     inputBoundary}, or NULL when the input stays in its token; it is freed with
 *     free_check_query_sink_result. Every free accepts NULL.
 *
 * Logging (init_with_options / change_log_settings)
 *   - The level must be one of ERROR, WARN, INFO, DEBUG, TRACE; any other name is an error.
 *   - With logging enabled, lines go to <logDir>/telrario_c.log (logDir NULL: current directory)
 *     when their level is at or above the set one (an INFO line is written at INFO, DEBUG, TRACE).
 *
 * Rules of evaluate_input (each requested rule bit is checked on its own; ASCII case ignored)
 *   A rule that trips scores 90 (an attack); a weaker sign scores 50 (worth watching) and is
 *   reported only with the PreferWorthWatching option (0x1). A rule that does not trip gives no
 *   record.
 *   - UnsafeFileUpload 0x01: the input ends in a server-executable extension (.aspx .asp .ashx
 *     .asmx .axd .config .cshtml .dll .exe .bat .cmd .ps1 .php .jsp).
 *   - PathTraversal 0x02: the input holds "../" or "..\" (also URL-encoded "%2e%2e"), or names a
 *     system file (/etc/passwd, /etc/shadow, win.ini, boot.ini, \windows\system32).
 *   - ReflectedXss 0x04: the input holds "<script", "javascript:", or an "on...=" event handler
 *     after a "<"; a bare tag ("<" then a letter) is worth watching.
 *   - SqlInjection 0x08: the input holds a quote (' or ") followed later by a SQL keyword word
 *     (or, and, union, select, insert, update, delete, drop, exec, sleep, waitfor, having) or by a
 *     comment ("--", "#", slash-star); "union" followed by "select" without a quote is worth watching.
 *   - CmdInjection 0x10: the input holds a chaining operator (";", "|", "&&", "||", "`", "$(")
 *     followed, after optional spaces, by a command word (a letter, "/" or ".").
 *   - NosqlInjectionMongo 0x20: the input holds a Mongo operator: "$" then one of where, ne, gt,
 *     gte, lt, lte, regex, in, nin, or, and, exists, expr.
 *   - BotBlocker 0x40: the input holds a known scanner name (sqlmap, nikto, nmap, masscan, zgrab,
 *     dirbuster, gobuster, wpscan, acunetix, nessus, havij, w3af).
 *   evaluate_header_input evaluates the header value as a HeaderValue (4) input; BotBlocker trips
 *   only when the header is User-Agent.
 *
 * Query checks
 *   - check_sql_injection_query cuts the query into tokens: string literals ('...' with '' as an
 *     escaped quote, plus backslash escapes for MySQL), quoted names ("...", `...` for MySQL,
 *     [...] for SQL Server), comments (-- to end of line, slash-star to star-slash), numbers, words, runs of
 *     spaces, and single punctuation characters. check_cmd_injection_query cuts a command into
 *     words (runs of non-space text, where '...' and "..." are kept in one word), runs of spaces
 *     and the operators ; | & < > ( ) `.
 *   - The check reports whether the input at [index, index+length) leaves the token it starts in.
 *     If it stays inside, the result pointer is NULL. If it leaves, the record is
 *     start = start of that token, end = index+length, boundaryOverrun = end of that token (where
 *     the input leaves it), inputBoundary = end of the token holding the input's last character.
 *     A negative index or length, or one past the text, is an error.
 *   - get_index_of_chained_command: the index of the first chaining operator outside quotes
 *     (";", "|", "&", newline, "`", "$("), or -1.
 *   - does_command_contain_dangerous_path: the command holds "../" or "..\" or a system path
 *     (/etc/passwd, /etc/shadow, /etc/hosts, /proc/self, \windows\system32, win.ini, boot.ini)
 *     once its quotes are dropped (so 'c':\windows\system32 counts).
 *   - does_file_path_bypass_security: a path segment ends in "." or " " (e.g. "web.config."),
 *     the path holds an NTFS stream ("::$DATA" or any "::$"), or an 8.3 short name ("~" then a
 *     digit); with isCustomCode it is also true for a dangerous path as above.
 *   NULL text makes the int exports fail with -1; the long/bool exports set the last error and
 *   return -1/false.
 */

#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#if defined(_WIN32)
#define TC_EXPORT __declspec(dllexport)
#define TC_THREAD __declspec(thread)
#else
#define TC_EXPORT __attribute__((visibility("default")))
#define TC_THREAD __thread
#endif

/* ---- records shared with the managed side ------------------------------------------------ */

typedef struct
{
    uint64_t rule_id;
    uint64_t input_type;
    double score;
    char matched_ids[64]; /* UTF-8, NUL-padded */
} CEvalResult;

typedef struct
{
    uint64_t start_index;
    uint64_t end_index;
    uint64_t boundary_overrun_index;
    uint64_t input_boundary_index;
} CCheckQuerySinkResult;

enum
{
    RULE_UNSAFE_FILE_UPLOAD = 0x1,
    RULE_PATH_TRAVERSAL = 0x2,
    RULE_REFLECTED_XSS = 0x4,
    RULE_SQL_INJECTION = 0x8,
    RULE_CMD_INJECTION = 0x10,
    RULE_NOSQL_MONGO = 0x20,
    RULE_BOT_BLOCKER = 0x40
};

enum
{
    INPUT_HEADER_VALUE = 4
};

#define OPT_PREFER_WORTH_WATCHING 0x1
#define SCORE_ATTACK 90.0
#define SCORE_WORTH_WATCHING 50.0

/* ---- last error (per thread) ------------------------------------------------------------- */

static TC_THREAD char g_error_message[512];
static TC_THREAD char g_error_stack[256];

static void clear_error(void)
{
    g_error_message[0] = '\0';
    g_error_stack[0] = '\0';
}

static int set_error(const char *function, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(g_error_message, sizeof g_error_message, format, args);
    va_end(args);
    snprintf(g_error_stack, sizeof g_error_stack, "\n   at telrario_c::%s (stand-in)", function);
    return -1;
}

TC_EXPORT int last_error_message_length(void)
{
    return (int)strlen(g_error_message);
}

TC_EXPORT int last_error_stack_length(void)
{
    return (int)strlen(g_error_stack);
}

TC_EXPORT int last_error_message(uint8_t *message, int message_length, uint8_t *stack, int stack_length)
{
    int copied = (int)strlen(g_error_message);
    int stack_copied = (int)strlen(g_error_stack);
    if (message == NULL || message_length <= 0)
    {
        return 0;
    }
    if (copied > message_length)
    {
        copied = message_length;
    }
    memcpy(message, g_error_message, (size_t)copied);
    if (stack != NULL && stack_length > 0)
    {
        if (stack_copied > stack_length)
        {
            stack_copied = stack_length;
        }
        memcpy(stack, g_error_stack, (size_t)stack_copied);
    }
    return copied;
}

/* ---- logging ----------------------------------------------------------------------------- */

static const char *const LEVEL_NAMES[] = {"ERROR", "WARN", "INFO", "DEBUG", "TRACE"};
enum { LEVEL_ERROR, LEVEL_WARN, LEVEL_INFO, LEVEL_DEBUG, LEVEL_TRACE, LEVEL_COUNT };

static int g_initialized;
static int g_log_enabled;
static int g_log_level = LEVEL_WARN;
static char g_log_dir[1024] = ".";
static FILE *g_log_file;

static int parse_level(const char *name)
{
    int i;
    if (name == NULL)
    {
        return -1;
    }
    for (i = 0; i < LEVEL_COUNT; i++)
    {
        if (strcmp(name, LEVEL_NAMES[i]) == 0)
        {
            return i;
        }
    }
    return -1;
}

static void log_line(int level, const char *format, ...)
{
    va_list args;
    if (!g_log_enabled || g_log_file == NULL || level > g_log_level)
    {
        return;
    }
    fprintf(g_log_file, "[%s] ", LEVEL_NAMES[level]);
    va_start(args, format);
    vfprintf(g_log_file, format, args);
    va_end(args);
    fputc('\n', g_log_file);
    fflush(g_log_file);
}

static int apply_log_settings(const char *function, int enable, const char *level_name)
{
    int level = parse_level(level_name);
    if (level < 0)
    {
        return set_error(function, "unknown log level '%s' (expected ERROR, WARN, INFO, DEBUG or TRACE)",
                         level_name == NULL ? "(null)" : level_name);
    }
    if (enable && g_log_file == NULL)
    {
        char path[1100];
        snprintf(path, sizeof path, "%s/telrario_c.log", g_log_dir);
        g_log_file = fopen(path, "a");
        if (g_log_file == NULL)
        {
            return set_error(function, "cannot open log file '%s'", path);
        }
    }
    else if (!enable && g_log_file != NULL)
    {
        fclose(g_log_file);
        g_log_file = NULL;
    }
    g_log_enabled = enable;
    g_log_level = level;
    return 0;
}

TC_EXPORT int init(void)
{
    clear_error();
    g_initialized = 1;
    return 0;
}

TC_EXPORT int init_with_options(int enable_logging, const char *log_dir, const char *log_level)
{
    int ret;
    clear_error();
    if (parse_level(log_level) < 0)
    {
        return apply_log_settings("init_with_options", enable_logging, log_level);
    }
    if (g_log_file != NULL)
    {
        fclose(g_log_file);
        g_log_file = NULL;
    }
    snprintf(g_log_dir, sizeof g_log_dir, "%s", log_dir == NULL || log_dir[0] == '\0' ? "." : log_dir);
    ret = apply_log_settings("init_with_options", enable_logging, log_level);
    if (ret < 0)
    {
        return ret;
    }
    g_initialized = 1;
    log_line(LEVEL_INFO, "initialized, log level %s", log_level);
    return 0;
}

TC_EXPORT int change_log_settings(int enable_logging, const char *log_level)
{
    int ret;
    clear_error();
    ret = apply_log_settings("change_log_settings", enable_logging, log_level);
    if (ret == 0)
    {
        log_line(LEVEL_INFO, "log settings changed, log level %s", log_level);
    }
    return ret;
}

/* ---- text helpers ------------------------------------------------------------------------ */

static int lower(int c)
{
    return tolower((unsigned char)c);
}

/* Case-insensitive search; returns the match or NULL. */
static const char *find_ci(const char *text, const char *needle)
{
    size_t n = strlen(needle);
    for (; *text != '\0'; text++)
    {
        size_t i = 0;
        while (i < n && text[i] != '\0' && lower(text[i]) == lower(needle[i]))
        {
            i++;
        }
        if (i == n)
        {
            return text;
        }
    }
    return NULL;
}

static int equals_ci(const char *a, const char *b)
{
    while (*a != '\0' && lower(*a) == lower(*b))
    {
        a++;
        b++;
    }
    return *a == '\0' && *b == '\0';
}

static int is_word_char(int c)
{
    return isalnum((unsigned char)c) || c == '_';
}

/* Case-insensitive search for needle as a whole word, at or after text. */
static const char *find_word_ci(const char *text, const char *start, const char *needle)
{
    size_t n = strlen(needle);
    const char *p = start;
    while ((p = find_ci(p, needle)) != NULL)
    {
        if ((p == text || !is_word_char(p[-1])) && !is_word_char(p[n]))
        {
            return p;
        }
        p++;
    }
    return NULL;
}

static int ends_with_ci(const char *text, const char *suffix)
{
    size_t t = strlen(text), s = strlen(suffix);
    return t >= s && find_ci(text + t - s, suffix) == text + t - s;
}

static int contains_any_ci(const char *text, const char *const *needles, size_t count)
{
    size_t i;
    for (i = 0; i < count; i++)
    {
        if (find_ci(text, needles[i]) != NULL)
        {
            return 1;
        }
    }
    return 0;
}

#define COUNT_OF(a) (sizeof(a) / sizeof((a)[0]))

/* ---- the rules --------------------------------------------------------------------------- */

static const char *const UPLOAD_EXTENSIONS[] = {".aspx", ".asp", ".ashx", ".asmx", ".axd", ".config", ".cshtml",
                                                ".dll", ".exe", ".bat", ".cmd", ".ps1", ".php", ".jsp"};
static const char *const SYSTEM_FILES[] = {"/etc/passwd", "/etc/shadow", "win.ini", "boot.ini", "\\windows\\system32"};
static const char *const DANGEROUS_PATHS[] = {"../", "..\\", "/etc/passwd", "/etc/shadow", "/etc/hosts", "/proc/self",
                                              "\\windows\\system32", "win.ini", "boot.ini"};
static const char *const SQL_KEYWORDS[] = {"or", "and", "union", "select", "insert", "update", "delete", "drop",
                                           "exec", "sleep", "waitfor", "having"};
static const char *const MONGO_OPERATORS[] = {"where", "ne", "gt", "gte", "lt", "lte", "regex", "in", "nin", "or",
                                              "and", "exists", "expr"};
static const char *const BOT_NAMES[] = {"sqlmap", "nikto", "nmap", "masscan", "zgrab", "dirbuster", "gobuster",
                                        "wpscan", "acunetix", "nessus", "havij", "w3af"};

/* Each rule returns its score (0: not tripped) and sets *matched to the id of what matched. */

static double rule_unsafe_file_upload(const char *input, const char **matched)
{
    size_t i;
    for (i = 0; i < COUNT_OF(UPLOAD_EXTENSIONS); i++)
    {
        if (ends_with_ci(input, UPLOAD_EXTENSIONS[i]))
        {
            *matched = UPLOAD_EXTENSIONS[i];
            return SCORE_ATTACK;
        }
    }
    return 0;
}

static double rule_path_traversal(const char *input, const char **matched)
{
    size_t i;
    if (strstr(input, "../") != NULL || strstr(input, "..\\") != NULL || find_ci(input, "%2e%2e") != NULL)
    {
        *matched = "dot-dot";
        return SCORE_ATTACK;
    }
    for (i = 0; i < COUNT_OF(SYSTEM_FILES); i++)
    {
        if (find_ci(input, SYSTEM_FILES[i]) != NULL)
        {
            *matched = SYSTEM_FILES[i];
            return SCORE_ATTACK;
        }
    }
    return 0;
}

static double rule_reflected_xss(const char *input, const char **matched)
{
    const char *tag = strchr(input, '<');
    if (find_ci(input, "<script") != NULL)
    {
        *matched = "script-tag";
        return SCORE_ATTACK;
    }
    if (find_ci(input, "javascript:") != NULL)
    {
        *matched = "javascript-url";
        return SCORE_ATTACK;
    }
    if (tag != NULL)
    {
        /* an on...= handler after a '<' */
        const char *p = tag;
        while ((p = find_ci(p, "on")) != NULL)
        {
            const char *q = p + 2;
            if (p > tag && !is_word_char(p[-1]) && isalpha((unsigned char)*q))
            {
                while (isalpha((unsigned char)*q))
                {
                    q++;
                }
                while (*q == ' ')
                {
                    q++;
                }
                if (*q == '=')
                {
                    *matched = "event-handler";
                    return SCORE_ATTACK;
                }
            }
            p++;
        }
        for (p = tag; (p = strchr(p, '<')) != NULL; p++)
        {
            if (isalpha((unsigned char)p[1]))
            {
                *matched = "html-tag";
                return SCORE_WORTH_WATCHING;
            }
        }
    }
    return 0;
}

static double rule_sql_injection(const char *input, const char **matched)
{
    const char *quote = strpbrk(input, "'\"");
    const char *union_word;
    if (quote != NULL)
    {
        size_t i;
        for (i = 0; i < COUNT_OF(SQL_KEYWORDS); i++)
        {
            if (find_word_ci(input, quote + 1, SQL_KEYWORDS[i]) != NULL)
            {
                *matched = SQL_KEYWORDS[i];
                return SCORE_ATTACK;
            }
        }
        if (strstr(quote + 1, "--") != NULL || strchr(quote + 1, '#') != NULL || strstr(quote + 1, "/*") != NULL)
        {
            *matched = "comment";
            return SCORE_ATTACK;
        }
    }
    union_word = find_word_ci(input, input, "union");
    if (union_word != NULL && find_word_ci(input, union_word + 5, "select") != NULL)
    {
        *matched = "union-select";
        return SCORE_WORTH_WATCHING;
    }
    return 0;
}

/* Length of the chaining operator at p, or 0. */
static size_t chain_operator_length(const char *p)
{
    if ((p[0] == '&' && p[1] == '&') || (p[0] == '|' && p[1] == '|') || (p[0] == '$' && p[1] == '('))
    {
        return 2;
    }
    if (p[0] == ';' || p[0] == '|' || p[0] == '`')
    {
        return 1;
    }
    return 0;
}

static double rule_cmd_injection(const char *input, const char **matched)
{
    static const char *const OPERATOR_IDS[] = {"semicolon", "pipe", "backtick", "and-and", "or-or", "substitution"};
    const char *p;
    for (p = input; *p != '\0'; p++)
    {
        size_t n = chain_operator_length(p);
        if (n > 0)
        {
            const char *q = p + n;
            while (*q == ' ' || *q == '\t')
            {
                q++;
            }
            if (isalpha((unsigned char)*q) || *q == '/' || *q == '.')
            {
                *matched = n == 1 ? OPERATOR_IDS[*p == ';' ? 0 : *p == '|' ? 1 : 2]
                                  : OPERATOR_IDS[*p == '&' ? 3 : *p == '|' ? 4 : 5];
                return SCORE_ATTACK;
            }
        }
    }
    return 0;
}

static double rule_nosql_mongo(const char *input, const char **matched)
{
    const char *p;
    for (p = strchr(input, '$'); p != NULL; p = strchr(p + 1, '$'))
    {
        size_t i;
        for (i = 0; i < COUNT_OF(MONGO_OPERATORS); i++)
        {
            size_t n = strlen(MONGO_OPERATORS[i]);
            if (strncmp(p + 1, MONGO_OPERATORS[i], n) == 0 && !is_word_char(p[1 + n]))
            {
                *matched = MONGO_OPERATORS[i];
                return SCORE_ATTACK;
            }
        }
    }
    return 0;
}

/* A known scanner name in a User-Agent value. */
static double rule_bot_blocker(const char *input, int is_user_agent, const char **matched)
{
    size_t i;
    if (!is_user_agent)
    {
        return 0;
    }
    for (i = 0; i < COUNT_OF(BOT_NAMES); i++)
    {
        if (find_ci(input, BOT_NAMES[i]) != NULL)
        {
            *matched = BOT_NAMES[i];
            return SCORE_ATTACK;
        }
    }
    return 0;
}

/* Scores one input against one rule bit; 0 means no record. */
static double score_rule(uint64_t rule, const char *input, int is_user_agent, const char **matched)
{
    *matched = "";
    switch (rule)
    {
    case RULE_UNSAFE_FILE_UPLOAD:
        return rule_unsafe_file_upload(input, matched);
    case RULE_PATH_TRAVERSAL:
        return rule_path_traversal(input, matched);
    case RULE_REFLECTED_XSS:
        return rule_reflected_xss(input, matched);
    case RULE_SQL_INJECTION:
        return rule_sql_injection(input, matched);
    case RULE_CMD_INJECTION:
        return rule_cmd_injection(input, matched);
    case RULE_NOSQL_MONGO:
        return rule_nosql_mongo(input, matched);
    case RULE_BOT_BLOCKER:
        return rule_bot_blocker(input, is_user_agent, matched);
    default:
        return 0;
    }
}

/* Whether a score is reported: an attack always, a worth-watching sign only when asked for. */
static int is_reported(double score, uint64_t options)
{
    return score >= SCORE_ATTACK || (score > 0 && (options & OPT_PREFER_WORTH_WATCHING) != 0);
}

static int evaluate(const char *function, const char *input, uint64_t input_type, uint64_t rules, uint64_t options,
                    int is_user_agent, size_t *result_size, CEvalResult **result)
{
    CEvalResult found[8];
    size_t count = 0;
    uint64_t rule;
    if (result_size == NULL || result == NULL)
    {
        return set_error(function, "result pointers are NULL");
    }
    *result_size = 0;
    *result = NULL;
    if (input == NULL)
    {
        return set_error(function, "input is NULL");
    }
    for (rule = RULE_UNSAFE_FILE_UPLOAD; rule <= RULE_BOT_BLOCKER; rule <<= 1)
    {
        const char *matched;
        double score;
        if ((rules & rule) == 0)
        {
            continue;
        }
        score = score_rule(rule, input, is_user_agent, &matched);
        if (is_reported(score, options))
        {
            memset(&found[count], 0, sizeof found[count]);
            found[count].rule_id = rule;
            found[count].input_type = input_type;
            found[count].score = score;
            strncpy(found[count].matched_ids, matched, sizeof found[count].matched_ids - 1);
            count++;
        }
    }
    log_line(LEVEL_DEBUG, "%s: input type %llu, rules 0x%llx, %u result(s)", function,
             (unsigned long long)input_type, (unsigned long long)rules, (unsigned)count);
    if (count > 0)
    {
        *result = (CEvalResult *)malloc(count * sizeof(CEvalResult));
        if (*result == NULL)
        {
            return set_error(function, "out of memory");
        }
        memcpy(*result, found, count * sizeof(CEvalResult));
        *result_size = count;
    }
    return 0;
}

TC_EXPORT int evaluate_input(const char *input, uint64_t input_type, uint64_t rules, uint64_t options,
                             size_t *result_size, CEvalResult **result)
{
    clear_error();
    return evaluate("evaluate_input", input, input_type, rules, options, 0, result_size, result);
}

TC_EXPORT int evaluate_header_input(const char *header_name, const char *header_value, uint64_t rules, uint64_t options,
                                    size_t *result_size, CEvalResult **result)
{
    clear_error();
    if (header_name == NULL)
    {
        if (result_size != NULL && result != NULL)
        {
            *result_size = 0;
            *result = NULL;
        }
        return set_error("evaluate_header_input", "header name is NULL");
    }
    return evaluate("evaluate_header_input", header_value, INPUT_HEADER_VALUE, rules, options,
                    equals_ci(header_name, "User-Agent"), result_size, result);
}

TC_EXPORT void free_eval_result(CEvalResult *result)
{
    free(result);
}

/* ---- query checks ------------------------------------------------------------------------ */

enum
{
    DB_MYSQL = 2,
    DB_SQLSERVER = 6
};

/* End (exclusive) of the SQL token that starts at i. */
static size_t sql_token_end(const char *q, size_t len, size_t i, uint32_t db_type)
{
    char c = q[i];
    if (c == '\'')
    {
        size_t j = i + 1;
        while (j < len)
        {
            if (db_type == DB_MYSQL && q[j] == '\\' && j + 1 < len)
            {
                j += 2;
                continue;
            }
            if (q[j] == '\'')
            {
                if (j + 1 < len && q[j + 1] == '\'')
                {
                    j += 2;
                    continue;
                }
                return j + 1;
            }
            j++;
        }
        return len;
    }
    if (c == '"' || (c == '`' && db_type == DB_MYSQL) || (c == '[' && db_type == DB_SQLSERVER))
    {
        char close = c == '[' ? ']' : c;
        const char *end = memchr(q + i + 1, close, len - i - 1);
        return end == NULL ? len : (size_t)(end - q) + 1;
    }
    if (c == '-' && i + 1 < len && q[i + 1] == '-')
    {
        const char *end = memchr(q + i, '\n', len - i);
        return end == NULL ? len : (size_t)(end - q);
    }
    if (c == '/' && i + 1 < len && q[i + 1] == '*')
    {
        size_t j;
        for (j = i + 2; j + 1 < len; j++)
        {
            if (q[j] == '*' && q[j + 1] == '/')
            {
                return j + 2;
            }
        }
        return len;
    }
    if (isspace((unsigned char)c))
    {
        while (i < len && isspace((unsigned char)q[i]))
        {
            i++;
        }
        return i;
    }
    if (isdigit((unsigned char)c))
    {
        while (i < len && (isalnum((unsigned char)q[i]) || q[i] == '.'))
        {
            i++;
        }
        return i;
    }
    if (is_word_char(c) || c == '@' || c == '$' || (unsigned char)c >= 0x80)
    {
        i++;
        while (i < len && (is_word_char(q[i]) || q[i] == '$' || (unsigned char)q[i] >= 0x80))
        {
            i++;
        }
        return i;
    }
    return i + 1;
}

/* End (exclusive) of the command token that starts at i. */
static size_t cmd_token_end(const char *q, size_t len, size_t i, uint32_t unused)
{
    (void)unused;
    if (isspace((unsigned char)q[i]))
    {
        while (i < len && isspace((unsigned char)q[i]))
        {
            i++;
        }
        return i;
    }
    if (strchr(";|&<>()`", q[i]) != NULL)
    {
        return i + 1;
    }
    while (i < len && !isspace((unsigned char)q[i]) && strchr(";|&<>()`", q[i]) == NULL)
    {
        if (q[i] == '\'' || q[i] == '"')
        {
            const char *end = memchr(q + i + 1, q[i], len - i - 1);
            i = end == NULL ? len : (size_t)(end - q) + 1;
        }
        else
        {
            i++;
        }
    }
    return i;
}

typedef size_t (*token_end_fn)(const char *, size_t, size_t, uint32_t);

static int check_query(const char *function, int input_index, int input_length, uint32_t db_type, const char *text,
                       token_end_fn token_end, CCheckQuerySinkResult **result)
{
    size_t len, start = 0, end = 0, input_end, last_end;
    if (result == NULL)
    {
        return set_error(function, "result pointer is NULL");
    }
    *result = NULL;
    if (text == NULL)
    {
        return set_error(function, "text is NULL");
    }
    len = strlen(text);
    if (input_index < 0 || input_length < 0 || (size_t)input_index + (size_t)input_length > len)
    {
        return set_error(function, "input at %d (length %d) is outside the text (length %u)", input_index,
                         input_length, (unsigned)len);
    }
    input_end = (size_t)input_index + (size_t)input_length;
    /* the token holding input_index */
    while (start < len)
    {
        end = token_end(text, len, start, db_type);
        if ((size_t)input_index < end)
        {
            break;
        }
        start = end;
    }
    if (input_length == 0 || input_end <= end)
    {
        log_line(LEVEL_DEBUG, "%s: input at %d stays in its token", function, input_index);
        return 0;
    }
    /* the token holding the input's last character */
    last_end = end;
    while (last_end < input_end)
    {
        last_end = token_end(text, len, last_end, db_type);
    }
    *result = (CCheckQuerySinkResult *)malloc(sizeof(CCheckQuerySinkResult));
    if (*result == NULL)
    {
        return set_error(function, "out of memory");
    }
    (*result)->start_index = start;
    (*result)->end_index = input_end;
    (*result)->boundary_overrun_index = end;
    (*result)->input_boundary_index = last_end;
    log_line(LEVEL_DEBUG, "%s: input at %d leaves its token at %u", function, input_index, (unsigned)end);
    return 0;
}

TC_EXPORT int check_sql_injection_query(int input_index, int input_length, uint32_t db_type, const char *sql_query,
                                        CCheckQuerySinkResult **result)
{
    clear_error();
    return check_query("check_sql_injection_query", input_index, input_length, db_type, sql_query, sql_token_end,
                       result);
}

TC_EXPORT int check_cmd_injection_query(int input_index, int input_length, const char *cmd_text,
                                        CCheckQuerySinkResult **result)
{
    clear_error();
    return check_query("check_cmd_injection_query", input_index, input_length, 0, cmd_text, cmd_token_end, result);
}

TC_EXPORT void free_check_query_sink_result(CCheckQuerySinkResult *result)
{
    free(result);
}

/* ---- command and path checks ------------------------------------------------------------- */

TC_EXPORT int64_t get_index_of_chained_command(const char *cmd_text)
{
    const char *p;
    char quote = 0;
    clear_error();
    if (cmd_text == NULL)
    {
        set_error("get_index_of_chained_command", "command text is NULL");
        return -1;
    }
    for (p = cmd_text; *p != '\0'; p++)
    {
        if (quote != 0)
        {
            if (*p == quote)
            {
                quote = 0;
            }
        }
        else if (*p == '\'' || *p == '"')
        {
            quote = *p;
        }
        else if (*p == ';' || *p == '|' || *p == '&' || *p == '\n' || *p == '`' || (p[0] == '$' && p[1] == '('))
        {
            return (int64_t)(p - cmd_text);
        }
    }
    return -1;
}

static int is_dangerous_path(const char *text)
{
    /* drop quotes, so that 'c':\windows\system32 reads as c:\windows\system32 */
    size_t n = strlen(text), i, j = 0;
    int found;
    char *plain = (char *)malloc(n + 1);
    if (plain == NULL)
    {
        return 0;
    }
    for (i = 0; i < n; i++)
    {
        if (text[i] != '\'' && text[i] != '"')
        {
            plain[j++] = text[i];
        }
    }
    plain[j] = '\0';
    found = contains_any_ci(plain, DANGEROUS_PATHS, COUNT_OF(DANGEROUS_PATHS));
    free(plain);
    return found;
}

TC_EXPORT uint8_t does_command_contain_dangerous_path(const char *cmd_text)
{
    clear_error();
    if (cmd_text == NULL)
    {
        set_error("does_command_contain_dangerous_path", "command text is NULL");
        return 0;
    }
    return (uint8_t)is_dangerous_path(cmd_text);
}

TC_EXPORT uint8_t does_file_path_bypass_security(const char *path_text, uint8_t is_custom_code)
{
    const char *p;
    clear_error();
    if (path_text == NULL)
    {
        set_error("does_file_path_bypass_security", "path text is NULL");
        return 0;
    }
    for (p = path_text; *p != '\0'; p++)
    {
        /* a segment ending in '.' or ' ' ("web.config.", "a.aspx "), but not "." or ".." */
        if ((*p == '.' || *p == ' ') && (p[1] == '\0' || p[1] == '/' || p[1] == '\\'))
        {
            const char *seg = p;
            while (seg > path_text && seg[-1] != '/' && seg[-1] != '\\')
            {
                seg--;
            }
            if (strspn(seg, ".") < (size_t)(p - seg + 1))
            {
                return 1;
            }
        }
        if (p[0] == ':' && p[1] == ':' && p[2] == '$')
        {
            return 1;
        }
        if (p[0] == '~' && isdigit((unsigned char)p[1]))
        {
            return 1;
        }
    }
    return (uint8_t)(is_custom_code && is_dangerous_path(path_text));
}

/* ---- batch evaluations (FlatBuffers in, FlatBuffers out) ---------------------------------- */

/*
 * The buffers follow the FlatBuffers format: little-endian; the buffer starts with the uoffset
 * of the root table; a table starts with an soffset to its vtable (vtable = table - soffset); a
 * vtable holds its length, the table's length, then a ushort offset per field (0 = absent); a
 * uoffset field points forward to a vector (u32 count, then the items) or string (u32 length,
 * UTF-8, NUL). Tables read here:
 *   Inputs        {0: [string] input_values, 1: [string] input_keys, 2: [u64] input_types,
 *                  3: u64 rules, 4: u64 eval_options}
 *   GroupedInputs {0: u64 rules, 1: u64 eval_options, 2: [GroupInputs] input_groups, 3: bool timing}
 *   GroupInputs   {0: u64 input_type, 1: [string] inputs (key, value, key, value, ...)}
 * Tables written:
 *   Results        {0: [Finding] findings}
 *   Finding        {0: [string] matched_ids, 1: u64 rule_id, 2: u64 input_type, 3: u32 input_index,
 *                   4: double score}
 *   GroupedOutputs {0: [GroupFinding] findings, 1: [Timing] elapsed_times}
 *   GroupFinding   {0: u64 input_type, 1: u64 rule_id, 2: u32 group_index, 3: u32 input_index
 *                   (the pair's place in its group), 4: [string] matched_ids, 5: double score}
 *   Timing         {0: u64 rule_id, 1: i64 nanoseconds}
 * Each input is evaluated by the rules above (BotBlocker needs a HeaderValue input whose key is
 * User-Agent). A grouped batch with timing set gets one Timing per input and requested rule, in the
 * order of the groups, their inputs and the rule bits; the time is measured around the rule.
 */


typedef struct
{
    const uint8_t *data;
    size_t length;
    int bad; /* set when a read falls outside the buffer */
} FbReader;

static uint64_t fb_read(FbReader *r, size_t offset, size_t size)
{
    uint64_t value = 0;
    size_t i;
    if (offset > r->length || size > r->length - offset)
    {
        r->bad = 1;
        return 0;
    }
    for (i = 0; i < size; i++)
    {
        value |= (uint64_t)r->data[offset + i] << (8 * i);
    }
    return value;
}

/* The position a uoffset at offset points to. */
static size_t fb_deref(FbReader *r, size_t offset)
{
    uint32_t value = (uint32_t)fb_read(r, offset, 4);
    if (value == 0 || offset + value >= r->length)
    {
        r->bad = 1;
        return 0;
    }
    return offset + value;
}

/* The position of field index of the table at table, or 0 when it is absent. */
static size_t fb_field(FbReader *r, size_t table, unsigned index)
{
    int32_t soffset = (int32_t)(uint32_t)fb_read(r, table, 4);
    int64_t vtable = (int64_t)table - soffset;
    uint16_t vtable_length, field;
    if (vtable < 0 || (uint64_t)vtable >= r->length)
    {
        r->bad = 1;
        return 0;
    }
    vtable_length = (uint16_t)fb_read(r, (size_t)vtable, 2);
    if (4u + 2u * index >= vtable_length)
    {
        return 0;
    }
    field = (uint16_t)fb_read(r, (size_t)vtable + 4 + 2 * index, 2);
    return field == 0 ? 0 : table + field;
}

static uint64_t fb_u64_field(FbReader *r, size_t table, unsigned index)
{
    size_t field = fb_field(r, table, index);
    return field == 0 ? 0 : fb_read(r, field, 8);
}

/* The vector a uoffset field points to: its item count and where its items start. */
static size_t fb_vector_field(FbReader *r, size_t table, unsigned index, uint32_t *count)
{
    size_t field = fb_field(r, table, index), vector;
    *count = 0;
    if (field == 0)
    {
        return 0;
    }
    vector = fb_deref(r, field);
    *count = (uint32_t)fb_read(r, vector, 4);
    if (r->bad || *count > (r->length - vector - 4) / 4)
    {
        r->bad = 1;
        *count = 0;
        return 0;
    }
    return vector + 4;
}

/* A NUL-terminated copy of the string the uoffset at offset points to (free it), or NULL. */
static char *fb_string_copy(FbReader *r, size_t offset)
{
    size_t string = fb_deref(r, offset), length;
    char *copy;
    length = (size_t)fb_read(r, string, 4);
    if (r->bad || length > r->length - string - 4)
    {
        r->bad = 1;
        return NULL;
    }
    copy = (char *)malloc(length + 1);
    if (copy != NULL)
    {
        memcpy(copy, r->data + string + 4, length);
        copy[length] = '\0';
    }
    return copy;
}

/* Growable output buffer, laid out front to back so that every uoffset points forward. */
typedef struct
{
    uint8_t *data;
    size_t length;
    size_t capacity;
    int failed;
} FbBuilder;

static size_t fb_allocate(FbBuilder *b, size_t size, size_t alignment)
{
    size_t start = (b->length + alignment - 1) / alignment * alignment;
    if (b->failed)
    {
        return 0;
    }
    if (start + size > b->capacity)
    {
        size_t capacity = b->capacity == 0 ? 256 : b->capacity;
        uint8_t *grown;
        while (start + size > capacity)
        {
            capacity *= 2;
        }
        grown = (uint8_t *)realloc(b->data, capacity);
        if (grown == NULL)
        {
            b->failed = 1;
            return 0;
        }
        memset(grown + b->capacity, 0, capacity - b->capacity);
        b->data = grown;
        b->capacity = capacity;
    }
    b->length = start + size;
    return start;
}

static void fb_write(FbBuilder *b, size_t offset, uint64_t value, size_t size)
{
    size_t i;
    if (b->failed)
    {
        return;
    }
    for (i = 0; i < size; i++)
    {
        b->data[offset + i] = (uint8_t)(value >> (8 * i));
    }
}

static void fb_write_uoffset(FbBuilder *b, size_t at, size_t target)
{
    fb_write(b, at, (uint64_t)(target - at), 4);
}

static void fb_write_double(FbBuilder *b, size_t at, double value)
{
    uint64_t bits;
    memcpy(&bits, &value, sizeof bits);
    fb_write(b, at, bits, 8);
}

/* Starts a table of size bytes (8-aligned) and points the uoffset at `at` to it. */
static size_t fb_start_table(FbBuilder *b, size_t at, size_t size)
{
    size_t table = fb_allocate(b, size, 8);
    fb_write_uoffset(b, at, table);
    return table;
}

/* Writes the vtable of the table (field_offsets[i] = offset of field i, 0 = absent). */
static void fb_end_table(FbBuilder *b, size_t table, size_t size, const uint16_t *field_offsets, unsigned fields)
{
    size_t vtable_length = 4 + 2 * (size_t)fields, vtable = fb_allocate(b, vtable_length, 2);
    unsigned i;
    fb_write(b, vtable, vtable_length, 2);
    fb_write(b, vtable + 2, size, 2);
    for (i = 0; i < fields; i++)
    {
        fb_write(b, vtable + 4 + 2 * i, field_offsets[i], 2);
    }
    fb_write(b, table, (uint64_t)(uint32_t)(int32_t)((int64_t)table - (int64_t)vtable), 4);
}

/* Starts a vector of count uoffset items and points the uoffset at `at` to it; returns item 0. */
static size_t fb_start_vector(FbBuilder *b, size_t at, size_t count)
{
    size_t vector = fb_allocate(b, 4 + 4 * count, 4);
    fb_write_uoffset(b, at, vector);
    fb_write(b, vector, count, 4);
    return vector + 4;
}

static void fb_write_string(FbBuilder *b, size_t at, const char *text)
{
    size_t length = strlen(text), string = fb_allocate(b, 4 + length + 1, 4);
    fb_write_uoffset(b, at, string);
    fb_write(b, string, length, 4);
    if (!b->failed)
    {
        memcpy(b->data + string + 4, text, length + 1);
    }
}

/* A finding of a batch, kept until the output is written. */
typedef struct
{
    uint64_t rule_id;
    uint64_t input_type;
    uint32_t group_index;
    uint32_t input_index;
    double score;
    const char *matched;
} BatchFinding;

typedef struct
{
    uint64_t rule_id;
    int64_t nanoseconds;
} BatchTiming;

typedef struct
{
    BatchFinding *findings;
    size_t finding_count;
    BatchTiming *timings;
    size_t timing_count;
    int failed;
} BatchOutput;

static void *grow_array(void *items, size_t count, size_t item_size, int *failed)
{
    /* grows in steps of 64 items */
    if (count % 64 == 0)
    {
        void *grown = realloc(items, (count + 64) * item_size);
        if (grown == NULL)
        {
            *failed = 1;
            return items;
        }
        return grown;
    }
    return items;
}

static int64_t now_nanoseconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
}

/* Evaluates one input against every requested rule, adding findings (and timings). */
static void evaluate_batch_input(BatchOutput *out, const char *key, const char *value, uint64_t input_type,
                                 uint32_t group_index, uint32_t input_index, uint64_t rules, uint64_t options,
                                 int with_timing)
{
    int is_user_agent = input_type == INPUT_HEADER_VALUE && key != NULL && equals_ci(key, "User-Agent");
    uint64_t rule;
    for (rule = RULE_UNSAFE_FILE_UPLOAD; rule <= RULE_BOT_BLOCKER && !out->failed; rule <<= 1)
    {
        const char *matched;
        int64_t started;
        double score;
        if ((rules & rule) == 0)
        {
            continue;
        }
        started = now_nanoseconds();
        score = score_rule(rule, value, is_user_agent, &matched);
        if (with_timing)
        {
            out->timings = (BatchTiming *)grow_array(out->timings, out->timing_count, sizeof(BatchTiming), &out->failed);
            if (!out->failed)
            {
                out->timings[out->timing_count].rule_id = rule;
                out->timings[out->timing_count].nanoseconds = now_nanoseconds() - started;
                out->timing_count++;
            }
        }
        if (is_reported(score, options))
        {
            BatchFinding *finding;
            out->findings = (BatchFinding *)grow_array(out->findings, out->finding_count, sizeof(BatchFinding),
                                                       &out->failed);
            if (out->failed)
            {
                return;
            }
            finding = &out->findings[out->finding_count++];
            finding->rule_id = rule;
            finding->input_type = input_type;
            finding->group_index = group_index;
            finding->input_index = input_index;
            finding->score = score;
            finding->matched = matched;
        }
    }
}

static void free_batch_output(BatchOutput *out)
{
    free(out->findings);
    free(out->timings);
}

/* Hands the built buffer to the caller, or fails. */
static int finish_batch(const char *function, FbBuilder *b, size_t *result_size, uint8_t **result)
{
    if (b->failed)
    {
        free(b->data);
        return set_error(function, "out of memory");
    }
    *result = b->data;
    *result_size = b->length;
    return 0;
}

TC_EXPORT int evaluate_input_batch(const uint8_t *buffer, uint32_t buffer_size, size_t *result_size, uint8_t **result)
{
    static const char *const function = "evaluate_input_batch";
    FbReader r = {buffer, buffer_size, 0};
    BatchOutput out = {NULL, 0, NULL, 0, 0};
    FbBuilder b = {NULL, 0, 0, 0};
    size_t root, values, keys, types, findings, i;
    uint32_t value_count, key_count, type_count;
    uint64_t rules, options;
    clear_error();
    if (result_size == NULL || result == NULL)
    {
        return set_error(function, "result pointers are NULL");
    }
    *result_size = 0;
    *result = NULL;
    if (buffer == NULL || buffer_size < 8)
    {
        return set_error(function, "input buffer is NULL or too short");
    }
    root = fb_deref(&r, 0);
    values = fb_vector_field(&r, root, 0, &value_count);
    keys = fb_vector_field(&r, root, 1, &key_count);
    types = fb_vector_field(&r, root, 2, &type_count);
    rules = fb_u64_field(&r, root, 3);
    options = fb_u64_field(&r, root, 4);
    if (!r.bad && type_count != value_count)
    {
        return set_error(function, "%u input values but %u input types", value_count, type_count);
    }
    if (!r.bad && (types == 0 ? 0 : type_count) > (buffer_size - types) / 8)
    {
        r.bad = 1;
    }
    for (i = 0; i < value_count && !r.bad && !out.failed; i++)
    {
        char *value = fb_string_copy(&r, values + 4 * i);
        char *key = i < key_count ? fb_string_copy(&r, keys + 4 * i) : NULL;
        if (value != NULL)
        {
            evaluate_batch_input(&out, key, value, fb_read(&r, types + 8 * i, 8), 0, (uint32_t)i, rules, options, 0);
        }
        free(value);
        free(key);
    }
    if (r.bad)
    {
        free_batch_output(&out);
        return set_error(function, "malformed Inputs buffer");
    }
    log_line(LEVEL_DEBUG, "%s: %u input(s), rules 0x%llx, %u finding(s)", function, value_count,
             (unsigned long long)rules, (unsigned)out.finding_count);

    /* Results { findings: [Finding] } */
    fb_allocate(&b, 4, 4);
    {
        size_t table = fb_start_table(&b, 0, 8);
        const uint16_t fields[] = {4};
        findings = fb_start_vector(&b, table + 4, out.finding_count);
        for (i = 0; i < out.finding_count; i++)
        {
            /* Finding: soffset 0, matched_ids 4, rule_id 8, input_type 16, score 24, input_index 32 */
            const uint16_t finding_fields[] = {4, 8, 16, 32, 24};
            size_t finding = fb_start_table(&b, findings + 4 * i, 36);
            fb_write(&b, finding + 8, out.findings[i].rule_id, 8);
            fb_write(&b, finding + 16, out.findings[i].input_type, 8);
            fb_write_double(&b, finding + 24, out.findings[i].score);
            fb_write(&b, finding + 32, out.findings[i].input_index, 4);
            fb_write_string(&b, fb_start_vector(&b, finding + 4, 1), out.findings[i].matched);
            fb_end_table(&b, finding, 36, finding_fields, 5);
        }
        fb_end_table(&b, table, 8, fields, 1);
    }
    free_batch_output(&out);
    return finish_batch(function, &b, result_size, result);
}

TC_EXPORT int evaluate_grouped_batch(const uint8_t *buffer, uint32_t buffer_size, size_t *result_size,
                                     uint8_t **result)
{
    static const char *const function = "evaluate_grouped_batch";
    FbReader r = {buffer, buffer_size, 0};
    BatchOutput out = {NULL, 0, NULL, 0, 0};
    FbBuilder b = {NULL, 0, 0, 0};
    size_t root, groups, field, i;
    uint32_t group_count, g;
    uint64_t rules, options;
    int with_timing;
    clear_error();
    if (result_size == NULL || result == NULL)
    {
        return set_error(function, "result pointers are NULL");
    }
    *result_size = 0;
    *result = NULL;
    if (buffer == NULL || buffer_size < 8)
    {
        return set_error(function, "input buffer is NULL or too short");
    }
    root = fb_deref(&r, 0);
    rules = fb_u64_field(&r, root, 0);
    options = fb_u64_field(&r, root, 1);
    groups = fb_vector_field(&r, root, 2, &group_count);
    field = fb_field(&r, root, 3);
    with_timing = field != 0 && fb_read(&r, field, 1) != 0;
    for (g = 0; g < group_count && !r.bad && !out.failed; g++)
    {
        size_t group = fb_deref(&r, groups + 4 * (size_t)g), inputs;
        uint64_t input_type = fb_u64_field(&r, group, 0);
        uint32_t input_count, n;
        inputs = fb_vector_field(&r, group, 1, &input_count);
        if (!r.bad && input_count % 2 != 0)
        {
            free_batch_output(&out);
            return set_error(function, "group %u holds %u strings, not key and value pairs", g, input_count);
        }
        for (n = 0; n < input_count / 2 && !r.bad && !out.failed; n++)
        {
            char *key = fb_string_copy(&r, inputs + 8 * (size_t)n);
            char *value = fb_string_copy(&r, inputs + 8 * (size_t)n + 4);
            if (value != NULL)
            {
                evaluate_batch_input(&out, key, value, input_type, g, n, rules, options, with_timing);
            }
            free(key);
            free(value);
        }
    }
    if (r.bad)
    {
        free_batch_output(&out);
        return set_error(function, "malformed GroupedInputs buffer");
    }
    log_line(LEVEL_DEBUG, "%s: %u group(s), rules 0x%llx, %u finding(s)", function, group_count,
             (unsigned long long)rules, (unsigned)out.finding_count);

    /* GroupedOutputs { findings: [GroupFinding], elapsed_times: [Timing] } */
    fb_allocate(&b, 4, 4);
    {
        size_t table = fb_start_table(&b, 0, 12), items;
        const uint16_t fields[] = {4, 8};
        items = fb_start_vector(&b, table + 4, out.finding_count);
        for (i = 0; i < out.finding_count; i++)
        {
            /* GroupFinding: soffset 0, group_index 4, input_type 8, rule_id 16, score 24,
               input_index 32, matched_ids 36 */
            const uint16_t finding_fields[] = {8, 16, 4, 32, 36, 24};
            size_t finding = fb_start_table(&b, items + 4 * i, 40);
            fb_write(&b, finding + 4, out.findings[i].group_index, 4);
            fb_write(&b, finding + 8, out.findings[i].input_type, 8);
            fb_write(&b, finding + 16, out.findings[i].rule_id, 8);
            fb_write_double(&b, finding + 24, out.findings[i].score);
            fb_write(&b, finding + 32, out.findings[i].input_index, 4);
            fb_write_string(&b, fb_start_vector(&b, finding + 36, 1), out.findings[i].matched);
            fb_end_table(&b, finding, 40, finding_fields, 6);
        }
        items = fb_start_vector(&b, table + 8, out.timing_count);
        for (i = 0; i < out.timing_count; i++)
        {
            /* Timing: soffset 0, rule_id 8, nanoseconds 16 */
            const uint16_t timing_fields[] = {8, 16};
            size_t timing = fb_start_table(&b, items + 4 * i, 24);
            fb_write(&b, timing + 8, out.timings[i].rule_id, 8);
            fb_write(&b, timing + 16, (uint64_t)out.timings[i].nanoseconds, 8);
            fb_end_table(&b, timing, 24, timing_fields, 2);
        }
        fb_end_table(&b, table, 12, fields, 2);
    }
    free_batch_output(&out);
    return finish_batch(function, &b, result_size, result);
}

TC_EXPORT void free_batch_result(uint8_t *result)
{
    free(result);
}

/*
 * Stand-in for the Windows DNS API (dnsapi.dll): DnsQuery_W and DnsRecordListFree, the two calls
 * that DnsPInvokeProvider makes. It sends the query with glibc's resolver library (res_nquery),
 * parses the answer with the ns_* parsers, and builds the DNS_RECORD list that the caller reads:
 * records linked through their first pointer, the type two pointers in, the data two pointers
 * plus 16 bytes in, names and strings in UTF-16. Failures come back as Windows status codes.
 *
 * The server is the caller's IP4_ARRAY when one is given, else the address that the environment
 * variable DNSAPI_SERVER names ("ip" or "ip:port"), else 127.0.0.1. The port is 53 unless
 * DNSAPI_SERVER names another. /etc/resolv.conf is never read. Query options are not used.
 */
#include <arpa/inet.h>
#include <arpa/nameser.h>
#include <netinet/in.h>
#include <resolv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_NAME 123
#define ERROR_TIMEOUT 1460
#define DNS_ERROR_RCODE_FORMAT_ERROR 9001
#define DNS_ERROR_RCODE_SERVER_FAILURE 9002
#define DNS_ERROR_RCODE_NAME_ERROR 9003
#define DNS_ERROR_RCODE_NOT_IMPLEMENTED 9004
#define DNS_ERROR_RCODE_REFUSED 9005
#define DNS_INFO_NO_RECORDS 9501
#define ERROR_OUTOFMEMORY 14

typedef struct DnsRecord {
    struct DnsRecord *next;
    uint16_t *name;
    uint16_t type;
    uint16_t dataLength;
    uint32_t flags;
    uint32_t ttl;
    uint32_t reserved;
    union {
        uint8_t address[16];
        struct { uint16_t *name; uint16_t preference; uint16_t pad; } mx;
        struct { uint32_t count; uint16_t *strings[1]; } txt;
    } data;
} DnsRecord;

/* UTF-8 (or stray bytes, taken as Latin-1) to a new NUL-ended UTF-16 string. */
static uint16_t *to_utf16(const unsigned char *text, size_t length)
{
    uint16_t *out = malloc((length + 1) * sizeof(uint16_t));
    size_t i = 0, n = 0;
    if (out == NULL)
        return NULL;
    while (i < length) {
        unsigned char c = text[i];
        uint32_t cp = c;
        size_t more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        size_t k;
        if (more > 0 && i + more < length) {
            cp = c & (0x3F >> more);
            for (k = 1; k <= more && (text[i + k] & 0xC0) == 0x80; k++)
                cp = (cp << 6) | (text[i + k] & 0x3F);
            if (k <= more)
                cp = c, more = 0;
        } else {
            more = 0;
        }
        i += more + 1;
        if (cp >= 0x10000) {
            cp -= 0x10000;
            out[n++] = (uint16_t)(0xD800 + (cp >> 10));
            out[n++] = (uint16_t)(0xDC00 + (cp & 0x3FF));
        } else {
            out[n++] = (uint16_t)cp;
        }
    }
    out[n] = 0;
    return out;
}

static uint16_t *name_at(ns_msg *msg, const unsigned char *at)
{
    char name[NS_MAXDNAME];
    if (ns_name_uncompress(ns_msg_base(*msg), ns_msg_end(*msg), at, name, sizeof name) < 0)
        return NULL;
    return to_utf16((const unsigned char *)name, strlen(name));
}

void DnsRecordListFree(DnsRecord *list, int freeType)
{
    (void)freeType;
    while (list != NULL) {
        DnsRecord *next = list->next;
        uint32_t i;
        free(list->name);
        if (list->type == ns_t_ptr || list->type == ns_t_mx)
            free(list->data.mx.name);
        if (list->type == ns_t_txt)
            for (i = 0; i < list->data.txt.count; i++)
                free(list->data.txt.strings[i]);
        free(list);
        list = next;
    }
}

/* One record of the answer in the caller's layout, or NULL for a type it does not read. */
static DnsRecord *make_record(ns_msg *msg, ns_rr *rr)
{
    const unsigned char *rdata = ns_rr_rdata(*rr), *end = rdata + ns_rr_rdlen(*rr), *p;
    uint32_t count = 0;
    size_t size = sizeof(DnsRecord);
    DnsRecord *record;
    int type = ns_rr_type(*rr);

    if (type == ns_t_txt) {
        for (p = rdata; p < end; p += 1 + *p)
            count++;
        size += count * sizeof(uint16_t *);
    } else if (!(type == ns_t_a && ns_rr_rdlen(*rr) == 4) && !(type == ns_t_aaaa && ns_rr_rdlen(*rr) == 16)
               && type != ns_t_mx && type != ns_t_ptr) {
        return NULL;
    }
    record = calloc(1, size);
    if (record == NULL)
        return NULL;
    record->type = (uint16_t)type;
    record->ttl = ns_rr_ttl(*rr);
    record->name = to_utf16((const unsigned char *)ns_rr_name(*rr), strlen(ns_rr_name(*rr)));
    switch (type) {
    case ns_t_a:
    case ns_t_aaaa:
        memcpy(record->data.address, rdata, ns_rr_rdlen(*rr));
        break;
    case ns_t_mx:
        record->data.mx.preference = ns_get16(rdata);
        record->data.mx.name = name_at(msg, rdata + 2);
        break;
    case ns_t_ptr:
        record->data.mx.name = name_at(msg, rdata);
        break;
    case ns_t_txt:
        record->data.txt.count = count;
        for (count = 0, p = rdata; p < end; p += 1 + *p)
            record->data.txt.strings[count++] = to_utf16(p + 1, (size_t)(p + 1 + *p <= end ? *p : end - p - 1));
        break;
    }
    record->dataLength = (uint16_t)(size - offsetof(DnsRecord, data));
    return record;
}

/* The server from the caller's IP4_ARRAY or DNSAPI_SERVER, and the port from DNSAPI_SERVER. */
static void choose_server(const uint32_t *servers, struct sockaddr_in *server)
{
    const char *setting = getenv("DNSAPI_SERVER");
    char host[64] = "127.0.0.1";
    const char *colon;

    memset(server, 0, sizeof *server);
    server->sin_family = AF_INET;
    server->sin_port = htons(53);
    if (setting != NULL && *setting != '\0') {
        colon = strchr(setting, ':');
        size_t length = colon != NULL ? (size_t)(colon - setting) : strlen(setting);
        if (length > 0 && length < sizeof host) {
            memcpy(host, setting, length);
            host[length] = '\0';
        }
        if (colon != NULL && atoi(colon + 1) > 0)
            server->sin_port = htons((uint16_t)atoi(colon + 1));
    }
    inet_pton(AF_INET, host, &server->sin_addr);
    if (servers != NULL && servers[0] >= 1)
        memcpy(&server->sin_addr, &servers[1], 4);
}

static int status_of(const unsigned char *answer)
{
    const HEADER *header = (const HEADER *)answer;
    if (!header->qr)
        return ERROR_TIMEOUT;
    switch (header->rcode) {
    case ns_r_noerror: return DNS_INFO_NO_RECORDS;
    case ns_r_formerr: return DNS_ERROR_RCODE_FORMAT_ERROR;
    case ns_r_nxdomain: return DNS_ERROR_RCODE_NAME_ERROR;
    case ns_r_notimpl: return DNS_ERROR_RCODE_NOT_IMPLEMENTED;
    case ns_r_refused: return DNS_ERROR_RCODE_REFUSED;
    default: return DNS_ERROR_RCODE_SERVER_FAILURE;
    }
}

int DnsQuery_W(const uint16_t *name, int type, int options, const uint32_t *servers, DnsRecord **results, void **reserved)
{
    struct __res_state state;
    char query[NS_MAXDNAME];
    ns_msg msg;
    ns_rr rr;
    DnsRecord *first = NULL, **last = &first;
    unsigned char *answer;
    size_t n = 0;
    int length, i;

    (void)options;
    (void)reserved;
    *results = NULL;
    for (; name != NULL && name[n] != 0; n++) {
        if (n + 1 >= sizeof query || name[n] <= 0x20 || name[n] >= 0x7F)
            return ERROR_INVALID_NAME;
        query[n] = (char)name[n];
    }
    query[n] = '\0';
    if (n == 0)
        return ERROR_INVALID_NAME;

    memset(&state, 0, sizeof state);
    state._vcsock = -1;
    state.options = RES_INIT | RES_RECURSE;
    state.retrans = 2;
    state.retry = 2;
    state.ndots = 1;
    state.nscount = 1;
    choose_server(servers, &state.nsaddr_list[0]);

    answer = calloc(1, NS_MAXMSG);
    if (answer == NULL)
        return ERROR_OUTOFMEMORY;
    length = res_nquery(&state, query, ns_c_in, type, answer, NS_MAXMSG);
    res_nclose(&state);
    if (length < 0 || ns_initparse(answer, length, &msg) < 0) {
        int status = status_of(answer);
        free(answer);
        return status;
    }
    for (i = 0; i < ns_msg_count(msg, ns_s_an); i++) {
        if (ns_parserr(&msg, ns_s_an, i, &rr) < 0 || (int)ns_rr_type(rr) != type)
            continue;
        *last = make_record(&msg, &rr);
        if (*last != NULL)
            last = &(*last)->next;
    }
    free(answer);
    *results = first;
    return first == NULL ? DNS_INFO_NO_RECORDS : ERROR_SUCCESS;
}

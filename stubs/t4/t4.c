/*
 * Stand-in for Sino (永豐) T4 API's native library t4x64.dll, built by gcc as libt4x64.so. Not Sino's
 * code: written from the calls of Core's LibrarySino, with only the functions it calls.
 *
 * A small in-process broker. init_t4 accepts any id; show_list2 lists one futures and one stock account
 * numbered from the id's digits; add_acc_ca / verify_ca_pass accept the account's certificate only when
 * the file <path>Sinopac.pfx exists, and orders need it. An order answers the fixed-width reply record
 * that SinoResponseStock / SinoResponseFuture parse and queues the 223-column event records that
 * SinoResponseEvent parses: accept, then fill when it fills, or cancel. A limit order fills at once when
 * it reaches the code's last traded price (the first order of a code trades at its own price), at that
 * price; a market order fills at the last price; otherwise a limit ROD order rests until cancelled, and an
 * IOC order or a market order without a last price is cancelled. Fills are kept as lots, offset oldest
 * first; stock_balance_sum / stock_balance_detail / fo_unsettled_qry answer from them.
 *
 * Strings: CoreCLR on Linux marshals ANSI strings as UTF-8, and frees an AnsiBStr return value with
 * free(text - 8) (a malloc block, the byte length in the 4 bytes before the text); bstr() allocates so.
 * In the fixed-width records each non-ASCII character takes two columns, its Big5 width, as the
 * parsers count it.
 *
 * Events: LibrarySino waits on the handle get_response_evt returns. On Linux that must be a CoreCLR
 * wait handle, which native code cannot create: the host hands over two functions with
 * t4_standin_event_host (create an auto-reset event whose handle it gives away; set a handle).
 * Without them get_response_evt answers 0 and LibrarySino reads no events.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

enum { MAX_ORDERS = 4096, MAX_LOTS = 4096, MAX_EVENTS = 1024, MAX_CODES = 512, MAX_CERTS = 16, EVENT_WIDTH = 223 };

typedef uint32_t (*create_event_fn)(void);
typedef void (*set_event_fn)(uint32_t);

typedef struct {
    int stock, market, open, qty;
    long price;                         /* in 1/10000 */
    char seq[7], no[6], branch[9], acct[8], code[11], bs[2], type[3], ptype[4], knd[4], oct[2], futopt[2];
} order_t;

typedef struct {
    int stock, ttype, qty;              /* qty signed: + bought, - sold; shares for stocks, contracts */
    long price;
    char acct[8], code[11], date[9], no[7];
} lot_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_login, g_registered;
static char g_user[32], g_stock_acct[8], g_future_acct[8];
static const char STOCK_BRANCH[] = "9A9R", FUTURE_BRANCH[] = "F002000";
static struct { char branch[9], acct[8], path[512]; int verified; } g_certs[MAX_CERTS];
static int g_ncert;
static order_t g_orders[MAX_ORDERS];
static int g_norder;
static lot_t g_lots[MAX_LOTS];
static int g_nlot;
static struct { char code[11]; long price; } g_last[MAX_CODES];
static int g_nlast;
static char g_events[MAX_EVENTS][EVENT_WIDTH * 2 + 1];
static int g_head, g_count;
static long g_msgno, g_fillno;
static create_event_fn g_create;
static set_event_fn g_set;
static uint32_t g_event;

/* ---- strings ---- */

static const char *str(const char *s) { return s ? s : ""; }

/* copies s without its leading and trailing spaces into d of size n */
static void trim(char *d, size_t n, const char *s)
{
    s = str(s);
    while (*s == ' ') s++;
    size_t l = strlen(s);
    while (l && s[l - 1] == ' ') l--;
    if (l >= n) l = n - 1;
    memcpy(d, s, l);
    d[l] = 0;
}

static char *bstr(const char *s)
{
    size_t n = strlen(s);
    char *p = malloc(sizeof(size_t) + n + 2);
    if (!p) return NULL;
    *(uint32_t *)(p + sizeof(size_t) - 4) = (uint32_t)n;
    memcpy(p + sizeof(size_t), s, n + 1);
    p[sizeof(size_t) + n + 1] = 0;
    return p + sizeof(size_t);
}

typedef struct { char *p; size_t n, cap; } buf_t;

static void add(buf_t *b, const char *fmt, ...)
{
    va_list a;
    va_start(a, fmt);
    int n = vsnprintf(NULL, 0, fmt, a);
    va_end(a);
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    va_start(a, fmt);
    vsnprintf(b->p + b->n, n + 1, fmt, a);
    va_end(a);
    b->n += n;
}

static char *bstr_buf(buf_t *b)
{
    char *r = bstr(b->p ? b->p : "");
    free(b->p);
    return r;
}

/* appends s left-aligned in w columns, a non-ASCII character taking two */
static void col(buf_t *b, const char *s, int w)
{
    int used = 0;
    for (s = str(s); *s;) {
        int len = 1, width = (unsigned char)*s < 0x80 ? 1 : 2;
        while (width == 2 && ((unsigned char)s[len] & 0xC0) == 0x80) len++;
        if (used + width > w) break;
        add(b, "%.*s", len, s);
        s += len;
        used += width;
    }
    add(b, "%*s", w - used, "");
}

static void num(buf_t *b, long v, int w)
{
    char t[32];
    snprintf(t, sizeof t, "%0*ld", w, v);
    col(b, t, w);
}

/* a price in 1/10000 as decimal text */
static const char *dec(char *t, long p)
{
    sprintf(t, "%s%ld.%04ld", p < 0 ? "-" : "", labs(p) / 10000, labs(p) % 10000);
    return t;
}

static long price4(const char *s)
{
    double d = strtod(str(s), NULL);
    return (long)(d * 10000 + (d < 0 ? -0.5 : 0.5));
}

static void today(char *date, char *clock)
{
    time_t t = time(NULL);
    struct tm l;
    localtime_r(&t, &l);
    strftime(date, 9, "%Y%m%d", &l);
    strftime(clock, 7, "%H%M%S", &l);
}

/* ---- events ---- */

static void queue_event(const order_t *o, const char *trade_type, long matched, const char *status)
{
    buf_t b = {0};
    char date[9], clock[7], cls[3];
    int scale = o->stock ? 1 : 10;      /* event prices: stocks in 1/10000, futures in 1/1000 */
    today(date, clock);
    if (o->stock)
        sprintf(cls, "%02d", (o->type[1] == '3' ? 3 : o->type[1] == '4' ? 5 : 1) + (o->bs[0] == 'B'));
    else
        strcpy(cls, o->bs);
    num(&b, ++g_msgno, 12);
    col(&b, o->branch, 8);
    col(&b, o->acct, 7);
    col(&b, o->no, 5);
    col(&b, o->seq, 6);
    col(&b, o->code, 10);
    col(&b, trade_type, 3);
    col(&b, cls, 2);
    num(&b, o->price / scale, 10);
    num(&b, matched / scale, 10);
    col(&b, o->knd, 3);
    num(&b, o->qty, 6);
    col(&b, clock, 6);
    col(&b, status, 20);
    col(&b, "0000", 4);
    col(&b, "", 60);
    col(&b, "T4", 3);
    col(&b, "", 15);
    col(&b, o->oct, 1);
    col(&b, clock, 6);
    col(&b, "", 6);
    col(&b, o->ptype, 1);
    col(&b, "", 4);
    if (matched) num(&b, ++g_fillno, 8); else col(&b, "", 8);
    col(&b, "", 6);
    col(&b, o->market ? "Y" : "N", 1);
    if (g_registered && g_count < MAX_EVENTS) {
        strcpy(g_events[(g_head + g_count) % MAX_EVENTS], b.p);
        g_count++;
    }
    free(b.p);
}

/* wakes LibrarySino's reader; called without the lock held */
static void signal_host(uint32_t e)
{
    if (e && g_set) g_set(e);
}

EXPORT void t4_standin_event_host(create_event_fn create, set_event_fn set)
{
    pthread_mutex_lock(&g_lock);
    g_create = create;
    g_set = set;
    pthread_mutex_unlock(&g_lock);
}

EXPORT uint32_t get_response_evt(void)
{
    pthread_mutex_lock(&g_lock);
    if (g_login && !g_event && g_create) g_event = g_create();
    uint32_t e = g_event;
    pthread_mutex_unlock(&g_lock);
    return e;
}

EXPORT int check_response_buffer(void)
{
    pthread_mutex_lock(&g_lock);
    int n = g_count;
    pthread_mutex_unlock(&g_lock);
    return n;
}

EXPORT char *timer_response_log(void)
{
    char *r;
    pthread_mutex_lock(&g_lock);
    if (g_count) {
        r = bstr(g_events[g_head]);
        g_head = (g_head + 1) % MAX_EVENTS;
        g_count--;
    } else {
        r = bstr("");
    }
    pthread_mutex_unlock(&g_lock);
    return r;
}

/* ---- login ---- */

EXPORT char *init_t4(const char *login_id, const char *login_pass, const char *dll_path)
{
    char id[32];
    trim(id, sizeof id, login_id);
    if (!*id) return bstr("初始化失敗：請輸入登入帳號");
    pthread_mutex_lock(&g_lock);
    unsigned long n = 0;
    for (const char *p = id; *p; p++)
        if (*p >= '0' && *p <= '9') n = n * 10 + (unsigned long)(*p - '0');
    strcpy(g_user, id);
    snprintf(g_stock_acct, sizeof g_stock_acct, "%07lu", n % 10000000);
    snprintf(g_future_acct, sizeof g_future_acct, "%07lu", n / 100 % 10000000);
    g_login = 1;
    g_registered = 0;
    g_event = 0;
    g_count = 0;
    pthread_mutex_unlock(&g_lock);
    return bstr("初始化成功");
}

EXPORT int log_out(void)
{
    pthread_mutex_lock(&g_lock);
    g_login = g_registered = 0;
    g_event = 0;
    g_count = 0;
    pthread_mutex_unlock(&g_lock);
    return 0;
}

EXPORT int do_register(int yes_no)
{
    pthread_mutex_lock(&g_lock);
    g_registered = g_login && yes_no;
    pthread_mutex_unlock(&g_lock);
    return 0;
}

EXPORT char *show_list2(void)
{
    buf_t b = {0};
    pthread_mutex_lock(&g_lock);
    if (g_login)
        add(&b, "F%s-%s-%s\r\nS%s-%s-%s\r\n", FUTURE_BRANCH, g_future_acct, g_user, STOCK_BRANCH, g_stock_acct, g_user);
    pthread_mutex_unlock(&g_lock);
    return bstr_buf(&b);
}

static int own_account(const char *branch, const char *acct)
{
    return (!strcmp(branch, STOCK_BRANCH) && !strcmp(acct, g_stock_acct)) ||
           (!strcmp(branch, FUTURE_BRANCH) && !strcmp(acct, g_future_acct));
}

static int cert_index(const char *branch, const char *acct)
{
    for (int i = 0; i < g_ncert; i++)
        if (!strcmp(g_certs[i].branch, branch) && !strcmp(g_certs[i].acct, acct)) return i;
    return -1;
}

static int file_exists(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f) fclose(f);
    return f != NULL;
}

EXPORT char *add_acc_ca(const char *branch, const char *account, const char *acc_id, const char *acc_ca_path, const char *acc_ca_pass)
{
    char br[9], ac[8], path[512];
    trim(br, sizeof br, branch);
    trim(ac, sizeof ac, account);
    snprintf(path, sizeof path, "%sSinopac.pfx", str(acc_ca_path));
    pthread_mutex_lock(&g_lock);
    const char *err = !g_login ? "Error: 尚未登入" : !own_account(br, ac) ? "Error: 帳號不屬於登入者"
                    : strcmp(str(acc_id), g_user) ? "Error: 身分證字號不符" : !file_exists(path) ? "Error: 查無憑證檔" : NULL;
    int i = err ? -1 : cert_index(br, ac);
    if (!err && i < 0 && g_ncert < MAX_CERTS) i = g_ncert++;
    if (i >= 0) {
        strcpy(g_certs[i].branch, br);
        strcpy(g_certs[i].acct, ac);
        strcpy(g_certs[i].path, path);
        g_certs[i].verified = 0;
    }
    pthread_mutex_unlock(&g_lock);
    return bstr(err ? err : "憑證載入成功");
}

EXPORT char *verify_ca_pass(const char *branch, const char *account)
{
    char br[9], ac[8];
    trim(br, sizeof br, branch);
    trim(ac, sizeof ac, account);
    pthread_mutex_lock(&g_lock);
    int i = cert_index(br, ac);
    int ok = i >= 0 && file_exists(g_certs[i].path);
    if (i >= 0) g_certs[i].verified = ok;
    pthread_mutex_unlock(&g_lock);
    return bstr(ok ? "憑證驗證成功" : "Error: 憑證未載入或已移除");
}

/* ---- orders ---- */

/* the code's last traded price, 0 before its first trade; with create, its slot for a new code */
static long *last_price(const char *code, int create)
{
    static long none;
    for (int i = 0; i < g_nlast; i++)
        if (!strcmp(g_last[i].code, code)) return &g_last[i].price;
    none = 0;
    if (!create) return &none;
    if (g_nlast == MAX_CODES) return NULL;
    strcpy(g_last[g_nlast].code, code);
    g_last[g_nlast].price = 0;
    return &g_last[g_nlast++].price;
}

/* books a fill as lots: offsets the opposite lots of the same account, code and kind, oldest first */
static void book(const order_t *o, long price)
{
    int sign = o->bs[0] == 'B' ? 1 : -1, qty = o->stock ? o->qty * 1000 : o->qty;
    int ttype = o->stock ? (o->type[1] == '3' ? 1 : o->type[1] == '4' ? 2 : 0) : 0;
    char date[9], clock[7];
    for (int i = 0; i < g_nlot && qty > 0; i++) {
        lot_t *l = &g_lots[i];
        if (l->stock != o->stock || l->ttype != ttype || strcmp(l->acct, o->acct) || strcmp(l->code, o->code) || l->qty * sign >= 0)
            continue;
        int take = abs(l->qty) < qty ? abs(l->qty) : qty;
        l->qty += sign * take;
        qty -= take;
    }
    if (qty > 0 && g_nlot < MAX_LOTS) {
        lot_t *l = &g_lots[g_nlot++];
        today(date, clock);
        l->stock = o->stock;
        l->ttype = ttype;
        l->qty = sign * qty;
        l->price = price;
        strcpy(l->acct, o->acct);
        strcpy(l->code, o->code);
        strcpy(l->date, date);
        strcpy(l->no, o->no);
    }
}

/* checks and takes an order under the lock; queues its events; answers an error message or NULL */
static const char *take_order(order_t *o, int simulated)
{
    if (!simulated && !g_login) return "尚未登入";
    if (!simulated && !own_account(o->branch, o->acct)) return "帳號不屬於登入者";
    if (!simulated && (cert_index(o->branch, o->acct) < 0 || !g_certs[cert_index(o->branch, o->acct)].verified))
        return "帳號未設定憑證";
    if (!*o->code) return "商品代號錯誤";
    if (o->qty <= 0) return "委託數量錯誤";
    if (!o->market && o->price <= 0) return "委託價格錯誤";
    if (g_norder == MAX_ORDERS) return "委託筆數已滿";
    long *last = last_price(o->code, 1);
    if (!last) return "商品數量已滿";

    snprintf(o->seq, sizeof o->seq, "%06u", (unsigned)(g_norder + 1) % 1000000);
    snprintf(o->no, sizeof o->no, "%c%04u", o->stock ? 'S' : 'F', (unsigned)(g_norder + 1) % 10000);
    o->open = 1;
    queue_event(o, "01", 0, "委託成功");
    long fill = o->market ? *last : !*last ? o->price : (o->bs[0] == 'B' ? o->price >= *last : o->price <= *last) ? *last : 0;
    if (fill) {
        *last = fill;
        book(o, fill);
        o->open = 0;
        queue_event(o, "03", fill, "成交");
    } else if (o->market || !strcmp(o->knd, "IOC")) {
        o->open = 0;
        queue_event(o, "04", 0, "未成交刪單");
    }
    g_orders[g_norder++] = *o;
    return NULL;
}

static char *stock_reply(const order_t *o, const char *trade_type, const char *org_seq, const char *err, const char *msg)
{
    buf_t b = {0};
    char date[9], clock[7], t[32];
    today(date, clock);
    snprintf(t, sizeof t, "%09.2f", o->price / 10000.0);
    col(&b, trade_type, 2);
    col(&b, o->acct, 15);
    col(&b, o->code, 6);
    col(&b, t, 9);
    num(&b, o->qty, 6);
    col(&b, o->seq, 6);
    col(&b, date, 8);
    col(&b, date, 8);
    col(&b, clock, 6);
    col(&b, o->no, 5);
    col(&b, "T4", 3);
    col(&b, org_seq, 6);
    col(&b, o->bs, 1);
    col(&b, o->type + 1, 1);
    col(&b, "0", 1);
    col(&b, "T", 1);
    col(&b, o->ptype, 1);
    col(&b, err ? "99" : "00", 2);
    col(&b, err ? err : msg, 60);
    col(&b, o->market ? "Y" : "N", 1);
    col(&b, o->knd, 1);
    return bstr_buf(&b);
}

static char *future_reply(const order_t *o, const char *trade_type, const char *err, const char *msg)
{
    buf_t b = {0};
    char date[9], clock[7], t[32];
    size_t l = strlen(o->code);
    today(date, clock);
    snprintf(t, sizeof t, "%.4f", o->price / 10000.0);
    col(&b, trade_type, 2);
    col(&b, o->acct, 15);
    col(&b, o->futopt, 1);
    col(&b, o->code, 10);
    col(&b, o->futopt[0] == 'O' && l > 1 ? (o->code[l - 2] < 'M' ? "C" : "P") : "", 1);
    col(&b, o->bs, 1);
    col(&b, t, 12);
    col(&b, o->ptype, 3);
    num(&b, o->qty, 4);
    col(&b, !strcmp(trade_type, "01") ? "" : o->no, 6);   /* a new order's number comes with its accept */
    col(&b, o->seq, 6);
    col(&b, o->knd, 3);
    col(&b, o->oct, 1);
    col(&b, "", 1);
    col(&b, "", 2);
    col(&b, "", 1);
    col(&b, "", 10);
    col(&b, "", 1);
    col(&b, "", 1);
    col(&b, "", 12);
    col(&b, "", 4);
    col(&b, date, 8);
    col(&b, date, 8);
    col(&b, clock, 6);
    col(&b, "", 1);
    col(&b, err ? "9999" : "0000", 4);
    col(&b, err ? err : msg, 60);
    return bstr_buf(&b);
}

static order_t request(int stock, const char *bs, const char *branch, const char *account, const char *code,
                       const char *price, const char *amount, const char *ptype, const char *knd)
{
    order_t o;
    memset(&o, 0, sizeof o);
    o.stock = stock;
    trim(o.bs, sizeof o.bs, bs);
    trim(o.branch, sizeof o.branch, branch);
    trim(o.acct, sizeof o.acct, account);
    trim(o.code, sizeof o.code, code);
    trim(o.ptype, sizeof o.ptype, ptype);
    trim(o.knd, sizeof o.knd, knd);
    o.price = price4(price);
    o.qty = atoi(str(amount));
    o.market = stock ? !strcmp(o.ptype, "0") : !strcmp(o.ptype, "MKT");
    return o;
}

static char *stock_order_core(order_t o, const char *ord_type, int simulated)
{
    trim(o.type, sizeof o.type, ord_type);
    if (strlen(o.type) != 2) strcpy(o.type, "00");
    pthread_mutex_lock(&g_lock);
    const char *err = take_order(&o, simulated);
    uint32_t e = g_event;
    char *r = stock_reply(&o, "01", "", err, "委託成功");
    pthread_mutex_unlock(&g_lock);
    if (!err) signal_host(e);
    return r;
}

static char *future_order_core(order_t o, const char *futopt, const char *oct, int simulated)
{
    strcpy(o.futopt, futopt);
    trim(o.oct, sizeof o.oct, oct);
    pthread_mutex_lock(&g_lock);
    const char *err = take_order(&o, simulated);
    uint32_t e = g_event;
    char *r = future_reply(&o, "01", err, "委託成功");
    pthread_mutex_unlock(&g_lock);
    if (!err) signal_host(e);
    return r;
}

EXPORT char *stock_order2(const char *buy_sell, const char *branch, const char *account, const char *code, const char *ord_type,
                          const char *price, const char *amount, const char *price_type, const char *ordknd)
{
    return stock_order_core(request(1, buy_sell, branch, account, code, price, amount, price_type, ordknd), ord_type, 0);
}

EXPORT char *future_order(const char *buy_sell, const char *branch, const char *account, const char *code, const char *price,
                          const char *amount, const char *price_type, const char *ord_type, const char *oct_type)
{
    return future_order_core(request(0, buy_sell, branch, account, code, price, amount, price_type, ord_type), "F", oct_type, 0);
}

EXPORT char *option_order(const char *buy_or_sell, const char *branch, const char *account, const char *option_id, const char *price,
                          const char *amount, const char *price_type, const char *ordtype, const char *octtype,
                          const char *is_comp, const char *bs3, const char *commodity2)
{
    return future_order_core(request(0, buy_or_sell, branch, account, option_id, price, amount, price_type, ordtype), "O", octtype, 0);
}

/* the 1st3 simulation: content "bs,code,price,qty,LMT,knd,-,..." for stocks, "-,-,-,-,-,-,bs,code,price,qty,type,knd" for futures */
EXPORT char *exam1st(const char *user_id, const char *branch, const char *account, const char *content)
{
    char f[12][16] = {{0}}, c[256], *save = NULL, *p;
    int n = 0;
    snprintf(c, sizeof c, "%s", str(content));
    for (p = strtok_r(c, ",", &save); p && n < 12; p = strtok_r(NULL, ",", &save)) trim(f[n++], sizeof f[0], p);
    const char *br = str(branch);
    if (strcmp(f[0], "-"))
        return stock_order_core(request(1, f[0], br[0] == 'S' ? br + 1 : br, account, f[1], f[2], f[3],
                                        strcmp(f[4], "MKT") ? " " : "0", f[5]), "00", 1);
    return future_order_core(request(0, f[6], br, account, f[7], f[8], f[9], f[10], f[11]), "F", " ", 1);
}

/* cancels an open order of the account by its sequence number: answers an error message or NULL */
static const char *cancel_core(int stock, const char *branch, const char *account, const char *ord_seq, order_t **found)
{
    char br[9], ac[8], seq[7];
    trim(br, sizeof br, branch);
    trim(ac, sizeof ac, account);
    trim(seq, sizeof seq, ord_seq);
    *found = NULL;
    for (int i = 0; i < g_norder; i++)
        if (g_orders[i].stock == stock && !strcmp(g_orders[i].seq, seq) && !strcmp(g_orders[i].acct, ac) && !strcmp(g_orders[i].branch, br))
            *found = &g_orders[i];
    if (!*found) return "查無此委託";
    if (!(*found)->open) return "委託已成交或已刪單";
    (*found)->open = 0;
    queue_event(*found, "04", 0, "刪單成功");
    return NULL;
}

EXPORT char *stock_cancel(const char *buy_sell, const char *branch, const char *account, const char *code, const char *ord_type,
                          const char *ord_seq, const char *ord_no, const char *pre_order)
{
    order_t *o, blank = request(1, buy_sell, branch, account, code, "0", "0", " ", " ");
    pthread_mutex_lock(&g_lock);
    const char *err = cancel_core(1, branch, account, ord_seq, &o);
    uint32_t e = g_event;
    trim(blank.seq, sizeof blank.seq, ord_seq);
    char *r = stock_reply(o ? o : &blank, "04", o ? o->seq : "", err, "刪單成功");
    pthread_mutex_unlock(&g_lock);
    if (!err) signal_host(e);
    return r;
}

EXPORT char *future_cancel(const char *branch, const char *account, const char *future_id, const char *ord_seq, const char *ord_no,
                           const char *octtype, const char *pre_order)
{
    order_t *o, blank = request(0, " ", branch, account, future_id, "0", "0", " ", " ");
    pthread_mutex_lock(&g_lock);
    const char *err = cancel_core(0, branch, account, ord_seq, &o);
    uint32_t e = g_event;
    trim(blank.seq, sizeof blank.seq, ord_seq);
    char *r = future_reply(o ? o : &blank, "04", err, "刪單成功");
    pthread_mutex_unlock(&g_lock);
    if (!err) signal_host(e);
    return r;
}

EXPORT char *option_cancel(const char *branch, const char *account, const char *option_id, const char *ord_seq, const char *ord_no,
                           const char *octtype, const char *pre_order)
{
    return future_cancel(branch, account, option_id, ord_seq, ord_no, octtype, pre_order);
}

/* ---- balances ---- */

static const char *TTYPE_NAMES[] = {"現股", "融資", "融券"};

/* stock positions of the account: one item a code and kind, then the summary, then status and message */
EXPORT char *stock_balance_sum(const char *branch, const char *account, const char *type, const char *action)
{
    buf_t items = {0}, b = {0};
    char ac[8], t1[32], t2[32], t3[32];
    int n = 0;
    long total_cost = 0, total_now = 0;
    trim(ac, sizeof ac, account);
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_nlot; i++) {
        lot_t *l = &g_lots[i];
        int first = l->stock && l->qty && !strcmp(l->acct, ac);
        for (int j = 0; first && j < i; j++)
            first = !(g_lots[j].stock && g_lots[j].qty && g_lots[j].ttype == l->ttype && !strcmp(g_lots[j].acct, ac) && !strcmp(g_lots[j].code, l->code));
        if (!first) continue;
        long real = 0, bought = 0, sold = 0, cost = 0;
        for (int j = i; j < g_nlot; j++) {
            lot_t *m = &g_lots[j];
            if (!m->stock || !m->qty || m->ttype != l->ttype || strcmp(m->acct, ac) || strcmp(m->code, l->code)) continue;
            real += m->qty;
            if (m->qty > 0) bought += m->qty; else sold -= m->qty;
            cost += labs(m->qty) * m->price / 10000;
        }
        long last = *last_price(l->code, 0), now = labs(real) * last / 10000, unreal = real > 0 ? now - cost : cost - now;
        total_cost += cost;
        total_now += now;
        add(&items, "%d,%d,%s,%s,%s,%ld,%ld,%ld,%ld,%ld,%s,%ld,%ld,%s,%s,0,0,0,0,0,0,0,NTD,台幣,", ++n, l->ttype, TTYPE_NAMES[l->ttype],
            l->code, l->code, real, labs(real), bought, sold, cost, dec(t1, cost * 10000 / labs(real)), now, unreal,
            dec(t2, cost ? unreal * 1000000 / cost : 0), dec(t3, last));
    }
    pthread_mutex_unlock(&g_lock);
    add(&b, "[%d],%s", n, items.p ? items.p : "");
    add(&b, ",,合計,,,,,,,%ld,,%ld,%ld,,,,0,0,0,0,0,0,NTD,台幣,0000,查詢成功", total_cost, total_now,
        total_now - total_cost);
    free(items.p);
    return bstr_buf(&b);
}

/* the lots of one code and kind: 31 fields each, then status and message */
EXPORT char *stock_balance_detail(const char *branch, const char *account, const char *stock, const char *ttype)
{
    buf_t items = {0}, b = {0};
    char ac[8], code[11], t[32];
    int n = 0, kind = atoi(str(ttype));
    trim(ac, sizeof ac, account);
    trim(code, sizeof code, stock);
    pthread_mutex_lock(&g_lock);
    long last = *last_price(code, 0);
    for (int i = 0; i < g_nlot; i++) {
        lot_t *l = &g_lots[i];
        if (!l->stock || !l->qty || l->ttype != kind || strcmp(l->acct, ac) || strcmp(l->code, code)) continue;
        long shares = labs(l->qty), cost = shares * l->price / 10000, now = shares * last / 10000;
        add(&items, "%s,%d,%s,%s,%s,%s,%ld,%ld,%s,%ld,0,0,0,0,0,0,0,0,0,0,0,0,%ld,%d,%d,0,%ld,%ld,NTD,台幣,N,", l->date, kind,
            TTYPE_NAMES[kind], code, code, l->no, shares, shares, dec(t, l->price), l->qty > 0 ? -cost : cost, cost,
            kind, ++n, now, l->qty > 0 ? now - cost : cost - now);
    }
    pthread_mutex_unlock(&g_lock);
    add(&b, "[%d],%s0000,查詢成功", n, items.p ? items.p : "");
    free(items.p);
    return bstr_buf(&b);
}

/* the open futures and options lots of the account: a 208-column header, then 192 columns a lot */
EXPORT char *fo_unsettled_qry(const char *flag, const char *leng, const char *next, const char *prev, const char *gubn,
                              const char *group_name, const char *branch, const char *account, const char *type_1,
                              const char *type_2, const char *time_out)
{
    buf_t records = {0}, b = {0};
    char br[9], ac[8], t[32];
    long n = 0, vol = 0, loss = 0;
    trim(br, sizeof br, branch);
    trim(ac, sizeof ac, account);
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < g_nlot; i++) {
        lot_t *l = &g_lots[i];
        if (l->stock || !l->qty || strcmp(l->acct, ac)) continue;
        long last = *last_price(l->code, 0), points = (l->qty > 0 ? last - l->price : l->price - last) * labs(l->qty) / 10000;
        char acct[32];
        snprintf(acct, sizeof acct, "%s%s", br, ac);
        col(&records, acct, 15);
        col(&records, l->date, 8);
        col(&records, l->code, 10);
        col(&records, l->no, 6);
        col(&records, l->qty > 0 ? "B" : "S", 1);
        col(&records, "00", 2);
        col(&records, "NTD", 3);
        col(&records, "", 3);
        num(&records, labs(l->qty), 16);
        col(&records, dec(t, l->price), 16);
        col(&records, dec(t, last), 16);
        col(&records, dec(t, last), 16);
        num(&records, points, 16);
        for (int k = 0; k < 4; k++) num(&records, 0, 16);
        n++;
        vol += labs(l->qty);
        loss += points;
    }
    pthread_mutex_unlock(&g_lock);
    col(&b, str(flag), 4);
    col(&b, str(leng), 4);
    col(&b, "0000", 4);
    col(&b, "0000", 4);
    num(&b, vol, 16);
    num(&b, 0, 16);
    num(&b, 0, 16);
    num(&b, loss, 16);
    for (int k = 0; k < 7; k++) num(&b, 0, 16);
    num(&b, n, 16);
    add(&b, "%s", records.p ? records.p : "");
    free(records.p);
    return bstr_buf(&b);
}


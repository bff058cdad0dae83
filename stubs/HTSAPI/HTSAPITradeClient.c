/*
 * Stand-in of JSun (日盛) HTSAPI 3.0's HTSAPITradeClient.dll, so that OrderServiceJSun runs where the
 * vendor's API cannot. Not the vendor's code: written from the calls in OrderServiceJSun.cs, with only
 * the functions it calls. It acts as a small broker kept in this process:
 * - HTSOrder accepts an order and acknowledges it; MATCH_MS later the order is filled at its own price
 *   (a market order, sent with price 0, fills at 0: the stand-in has no quotes). HTSOrderMinus reduces
 *   or cancels a working order and acknowledges that.
 * - HTSReportStockRT / HTSReportFutOptRT (an account) and HTSReportFutOptKWRT subscribe a window:
 *   acknowledgements of the account's orders, and the lines of orders that reach their last state
 *   (stock fills and cancels; futures fills through KWRT), go to the windows subscribed.
 * - HTSReportStock / HTSReportFutOpt answer a line for every order of the account that it holds.
 * Every message is in the field layout that OrderServiceJSun.WndProc splits (dwData 1: futures lines,
 * 2: futures acknowledgement, 3: stock lines, 4: stock acknowledgement), built from the requests.
 *
 * Delivery: the real API sends WM_COPYDATA to the window handle that the caller passes (its
 * WindowHandle); Windows then calls the hooks of that window. Here the host registers the hook of the
 * window it gives as handle with HTSStandInSetWindow(handle, hook), the shape of WPF's HwndSourceHook;
 * a thread of this library calls it with (handle, 0x4A, 0, COPYDATASTRUCT*, &handled), one message at
 * a time and in order, LATENCY_MS after each message is sent. A subscription or query for a handle
 * with no hook answers -1, as for a window the API cannot reach.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WM_COPYDATA 0x4A
#define MATCH_MS 1000
#define LATENCY_MS 20
#define MAX_WINDOWS 64
#define MAX_SUBSCRIPTIONS 256

typedef intptr_t (*WndProcHook)(intptr_t aHwnd, int32_t aMsg, intptr_t aWParam, intptr_t aLParam, int32_t *aHandled);

typedef struct { intptr_t dwData; int32_t cbData; const char *lpData; } COPYDATASTRUCT;

enum { SUB_STOCK, SUB_FUTOPT, SUB_FUTOPT_DEAL };
enum { ORDER_OPEN, ORDER_FILLED, ORDER_CANCELLED };

typedef struct { int32_t hwnd; WndProcHook hook; } Window;
typedef struct { int32_t hwnd; int kind; char account[32]; } Subscription;
typedef struct {
    char id[16], account[32], symbol[16], product[24], contractDate[16], price[24], time[9], dealTime[9];
    char market, buySell, orderType, marginType, tif, openClose, dayTrade;
    int units, dealt, cancelled, state;
} Order;

/* a message for a window (dwData > 0) or, with dwData 0, the match of an order */
typedef struct Event { long long due; int32_t hwnd; intptr_t dwData; char *text; int order; struct Event *next; } Event;

static pthread_mutex_t iLock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t iWake;
static pthread_once_t iOnce = PTHREAD_ONCE_INIT;
static Window iWindows[MAX_WINDOWS];
static int iWindowCount;
static Subscription iSubscriptions[MAX_SUBSCRIPTIONS];
static int iSubscriptionCount;
static Order *iOrders;
static int iOrderCount, iOrderCapacity, iMessageSeq;
static Event *iEvents;

/* ---- helpers ---- */
static long long NowMs(void)
{
    struct timespec tNow;
    clock_gettime(CLOCK_MONOTONIC, &tNow);
    return tNow.tv_sec * 1000LL + tNow.tv_nsec / 1000000;
}

static void ClockText(char aOut[9])
{
    time_t tNow = time(NULL);
    struct tm tLocal;
    localtime_r(&tNow, &tLocal);
    strftime(aOut, 9, "%H:%M:%S", &tLocal);
}

/* the value of aKey in a request "Key=Value,Key=Value" */
static void Field(const char *aMsg, const char *aKey, char *aOut, size_t aSize)
{
    size_t tKeyLength = strlen(aKey);
    aOut[0] = '\0';
    for (const char *tAt = aMsg; tAt && *tAt; tAt = strchr(tAt, ','), tAt = tAt ? tAt + 1 : NULL)
    {
        if (strncmp(tAt, aKey, tKeyLength) == 0 && tAt[tKeyLength] == '=')
        {
            const char *tValue = tAt + tKeyLength + 1;
            size_t tLength = strcspn(tValue, ",");
            if (tLength >= aSize)
                tLength = aSize - 1;
            memcpy(aOut, tValue, tLength);
            aOut[tLength] = '\0';
            return;
        }
    }
}

static char FieldChar(const char *aMsg, const char *aKey, char aDefault)
{
    char tValue[8];
    Field(aMsg, aKey, tValue, sizeof tValue);
    return tValue[0] ? tValue[0] : aDefault;
}

static WndProcHook FindHook(int32_t aHwnd)
{
    for (int i = 0; i < iWindowCount; i++)
        if (iWindows[i].hwnd == aHwnd)
            return iWindows[i].hook;
    return NULL;
}

/* queues an event in due order, after those due at the same time */
static void Schedule(long long aDue, int32_t aHwnd, intptr_t aDwData, const char *aText, int aOrder)
{
    Event *tEvent = calloc(1, sizeof *tEvent);
    tEvent->due = aDue;
    tEvent->hwnd = aHwnd;
    tEvent->dwData = aDwData;
    tEvent->text = aText ? strdup(aText) : NULL;
    tEvent->order = aOrder;
    Event **tAt = &iEvents;
    while (*tAt && (*tAt)->due <= aDue)
        tAt = &(*tAt)->next;
    tEvent->next = *tAt;
    *tAt = tEvent;
    pthread_cond_signal(&iWake);
}

static void Post(int32_t aHwnd, intptr_t aDwData, const char *aText)
{
    Schedule(NowMs() + LATENCY_MS, aHwnd, aDwData, aText, -1);
}

/* sends to every window subscribed with this kind (to the account, unless the kind takes none) */
static void PostSubscribers(int aKind, const char *aAccount, intptr_t aDwData, const char *aText)
{
    for (int i = 0; i < iSubscriptionCount; i++)
        if (iSubscriptions[i].kind == aKind && (aKind == SUB_FUTOPT_DEAL || strcmp(iSubscriptions[i].account, aAccount) == 0))
            Post(iSubscriptions[i].hwnd, aDwData, aText);
}
/* ---- records ---- */
/* the report line of an order as WndProc splits it: dwData 3 for stock, 1 for futures */
static void OrderLine(const Order *aOrder, char *aOut, size_t aSize)
{
    int tLeft = aOrder->units - aOrder->dealt - aOrder->cancelled;
    const char *tAveragePrice = aOrder->dealt > 0 ? aOrder->price : "0";
    if (aOrder->market == 'S')
    {
        const char *tWay = aOrder->marginType == 'M' ? (aOrder->buySell == 'B' ? "資買" : "資賣")
                         : aOrder->marginType == 'S' ? (aOrder->buySell == 'B' ? "券買" : "券賣")
                         : (aOrder->buySell == 'B' ? "現買" : "現賣");
        const char *tCondition = aOrder->tif == 'I' ? "IOC" : aOrder->tif == 'F' ? "FOK" : "ROD";
        if (aOrder->state == ORDER_FILLED) /* 已成交 時間 股名 交易別 委託條件 張數 成交均價 已成交量 減量取消 成交時間 委託編號 */
            snprintf(aOut, aSize, "2 %s %s %s %s %d %s %d %d %s %s", aOrder->time, aOrder->symbol, tWay, tCondition,
                     aOrder->units, tAveragePrice, aOrder->dealt, aOrder->cancelled, aOrder->dealTime, aOrder->id);
        else /* 未成交 / 已取消: 時間 股名 交易別 委託條件 張數 股價 已成交量 可交易量 減量取消 委託編號 */
            snprintf(aOut, aSize, "%c %s %s %s %s %d %s %d %d %d %s", aOrder->state == ORDER_CANCELLED ? '4' : '1',
                     aOrder->time, aOrder->symbol, tWay, tCondition, aOrder->units, aOrder->price, aOrder->dealt,
                     tLeft, aOrder->cancelled, aOrder->id);
    }
    else /* 未成交委託 / 已成交委託: 時間 買賣別 商品 委託價 原委託 成交均價 已成交 已取消 可交易量 */
        snprintf(aOut, aSize, "%c %s %s %s %s %d %s %d %d %d", aOrder->state == ORDER_FILLED ? '2' : '1', aOrder->time,
                 aOrder->buySell == 'B' ? "買進" : "賣出", aOrder->product, aOrder->price, aOrder->units, tAveragePrice,
                 aOrder->dealt, aOrder->cancelled, tLeft);
}

/* the acknowledgement of a new order (新單) or a cancel (刪單 / 減量) to the account's windows */
static void Acknowledge(const Order *aOrder, const char *aKind, int aStatus, const char *aId, int aUnits, const char *aResult)
{
    char tTime[9], tText[512];
    ClockText(tTime);
    iMessageSeq++;
    if (aOrder->market == 'S') /* 序號|時間|種類|帳號|送單狀態|委託編號|商品|買賣|數量|價格別|價格|委託別|送單結果 */
    {
        snprintf(tText, sizeof tText, "%d|%s|%s|%s|%d|%s|%s|%c|%d|%c|%s|%c|%s", iMessageSeq, tTime, aKind, aOrder->account,
                 aStatus, aId, aOrder->symbol, aOrder->buySell, aUnits, aOrder->orderType, aOrder->price, aOrder->marginType, aResult);
        PostSubscribers(SUB_STOCK, aOrder->account, 4, tText);
    }
    else /* 序號|時間|種類|帳號|送單狀態|委託編號|商品|月份|倉別|買賣|數量|價格別|價格|委託別|當沖|送單結果 */
    {
        snprintf(tText, sizeof tText, "%d|%s|%s|%s|%d|%s|%s|%s|%c|%c|%d|%c|%s|%c|%c|%s", iMessageSeq, tTime, aKind, aOrder->account,
                 aStatus, aId, aOrder->symbol, aOrder->contractDate, aOrder->openClose, aOrder->buySell, aUnits,
                 aOrder->orderType, aOrder->price, aOrder->tif, aOrder->dayTrade, aResult);
        PostSubscribers(SUB_FUTOPT, aOrder->account, 2, tText);
    }
}

/* an order that reached its last state is reported: stock to the account's windows, futures fills through KWRT */
static void ReportFinal(const Order *aOrder)
{
    char tLine[256];
    OrderLine(aOrder, tLine, sizeof tLine);
    if (aOrder->market == 'S')
        PostSubscribers(SUB_STOCK, aOrder->account, 3, tLine);
    else if (aOrder->state == ORDER_FILLED)
        PostSubscribers(SUB_FUTOPT_DEAL, aOrder->account, 1, tLine);
}

static void Match(int aIndex)
{
    Order *tOrder = &iOrders[aIndex];
    if (tOrder->state != ORDER_OPEN)
        return;
    tOrder->dealt = tOrder->units - tOrder->cancelled;
    tOrder->state = ORDER_FILLED;
    ClockText(tOrder->dealTime);
    ReportFinal(tOrder);
}
/* ---- delivery ---- */
static void *DeliveryLoop(void *aUnused)
{
    (void)aUnused;
    pthread_mutex_lock(&iLock);
    for (;;)
    {
        if (!iEvents)
        {
            pthread_cond_wait(&iWake, &iLock);
            continue;
        }
        long long tWait = iEvents->due - NowMs();
        if (tWait > 0)
        {
            struct timespec tUntil;
            clock_gettime(CLOCK_MONOTONIC, &tUntil);
            tUntil.tv_sec += tWait / 1000;
            tUntil.tv_nsec += (tWait % 1000) * 1000000;
            if (tUntil.tv_nsec >= 1000000000)
            {
                tUntil.tv_sec++;
                tUntil.tv_nsec -= 1000000000;
            }
            pthread_cond_timedwait(&iWake, &iLock, &tUntil);
            continue;
        }
        Event *tEvent = iEvents;
        iEvents = tEvent->next;
        if (tEvent->dwData == 0)
            Match(tEvent->order);
        else
        {
            WndProcHook tHook = FindHook(tEvent->hwnd);
            if (tHook)
            {
                COPYDATASTRUCT tData = { tEvent->dwData, (int32_t)strlen(tEvent->text) + 1, tEvent->text };
                int32_t tHandled = 0;
                pthread_mutex_unlock(&iLock);
                tHook(tEvent->hwnd, WM_COPYDATA, 0, (intptr_t)&tData, &tHandled);
                pthread_mutex_lock(&iLock);
            }
        }
        free(tEvent->text);
        free(tEvent);
    }
    return NULL;
}

static void Start(void)
{
    pthread_condattr_t tAttr;
    pthread_condattr_init(&tAttr);
    pthread_condattr_setclock(&tAttr, CLOCK_MONOTONIC);
    pthread_cond_init(&iWake, &tAttr);
    pthread_t tThread;
    pthread_create(&tThread, NULL, DeliveryLoop, NULL);
    pthread_detach(tThread);
}

static void Enter(void)
{
    pthread_once(&iOnce, Start);
    pthread_mutex_lock(&iLock);
}

/* the host's side of a window: the hook that WM_COPYDATA for aHwnd reaches; a null hook removes the window */
void HTSStandInSetWindow(int32_t aHwnd, WndProcHook aHook)
{
    Enter();
    int i = 0;
    while (i < iWindowCount && iWindows[i].hwnd != aHwnd)
        i++;
    if (aHook && i < MAX_WINDOWS)
    {
        if (i == iWindowCount)
            iWindowCount++;
        iWindows[i] = (Window){ aHwnd, aHook };
    }
    else if (!aHook && i < iWindowCount)
    {
        iWindows[i] = iWindows[--iWindowCount];
        for (int j = iSubscriptionCount - 1; j >= 0; j--)
            if (iSubscriptions[j].hwnd == aHwnd)
                iSubscriptions[j] = iSubscriptions[--iSubscriptionCount];
    }
    pthread_mutex_unlock(&iLock);
}
/* ---- exports ---- */
void HTSOrder(const char *msg)
{
    Enter();
    Order tOrder = { 0 };
    char tValue[24];
    tOrder.market = FieldChar(msg, "Market", 'S');
    Field(msg, "Account", tOrder.account, sizeof tOrder.account);
    Field(msg, tOrder.market == 'S' ? "Symbol" : "ContractName", tOrder.symbol, sizeof tOrder.symbol);
    Field(msg, "ContractDate", tOrder.contractDate, sizeof tOrder.contractDate);
    Field(msg, "Price", tOrder.price, sizeof tOrder.price);
    Field(msg, tOrder.market == 'S' ? "Units" : "Lots", tValue, sizeof tValue);
    tOrder.units = atoi(tValue);
    tOrder.buySell = FieldChar(msg, "BuySell", ' ');
    tOrder.orderType = FieldChar(msg, "OrderType", 'L');
    tOrder.marginType = FieldChar(msg, "CashMarginShort", 'C');
    tOrder.tif = FieldChar(msg, tOrder.market == 'S' ? "RodFokIoc" : "FokIocRod", 'R');
    tOrder.openClose = FieldChar(msg, "OpenCloseAuto", 'A');
    tOrder.dayTrade = FieldChar(msg, "DayTrade", 'N');
    if (!tOrder.price[0])
        strcpy(tOrder.price, "0");
    const char *tRefusal = NULL;
    if (tOrder.market != 'S' && tOrder.market != 'F')
        tRefusal = "委託失敗：不支援的市場別";
    else if (!tOrder.account[0] || !tOrder.symbol[0])
        tRefusal = "委託失敗：帳號或商品空白";
    else if (tOrder.buySell != 'B' && tOrder.buySell != 'S')
        tRefusal = "委託失敗：買賣別錯誤";
    else if (tOrder.units <= 0)
        tRefusal = "委託失敗：數量錯誤";
    else if (tOrder.market == 'F' && (strlen(tOrder.contractDate) != 6 || atoi(tOrder.contractDate + 4) < 1 || atoi(tOrder.contractDate + 4) > 12))
        tRefusal = "委託失敗：月份錯誤";
    if (tRefusal)
    {
        Acknowledge(&tOrder, "新單", -1, "", tOrder.units, tRefusal);
        pthread_mutex_unlock(&iLock);
        return;
    }
    if (tOrder.market == 'F') /* 商品 as the report lines give it: MXF, month letter A-L, last digit of the year */
        snprintf(tOrder.product, sizeof tOrder.product, "%s%c%c", tOrder.symbol, 'A' + atoi(tOrder.contractDate + 4) - 1, tOrder.contractDate[3]);
    if (iOrderCount == iOrderCapacity)
    {
        iOrderCapacity = iOrderCapacity ? iOrderCapacity * 2 : 64;
        iOrders = realloc(iOrders, iOrderCapacity * sizeof *iOrders);
    }
    snprintf(tOrder.id, sizeof tOrder.id, "J%04d", iOrderCount + 1);
    ClockText(tOrder.time);
    tOrder.state = ORDER_OPEN;
    iOrders[iOrderCount] = tOrder;
    Acknowledge(&tOrder, "新單", 0, tOrder.id, tOrder.units, "委託成功");
    Schedule(NowMs() + MATCH_MS, 0, 0, NULL, iOrderCount);
    iOrderCount++;
    pthread_mutex_unlock(&iLock);
}

void HTSOrderMinus(const char *msg)
{
    Enter();
    char tAccount[32], tId[16], tValue[24];
    char tMarket = FieldChar(msg, "Market", 'S');
    Field(msg, "Account", tAccount, sizeof tAccount);
    Field(msg, "OrderID", tId, sizeof tId);
    Field(msg, tMarket == 'S' ? "Units" : "Lots", tValue, sizeof tValue);
    int tUnits = atoi(tValue);
    Order *tOrder = NULL;
    for (int i = 0; i < iOrderCount && !tOrder; i++)
        if (strcmp(iOrders[i].id, tId) == 0 && strcmp(iOrders[i].account, tAccount) == 0 && (iOrders[i].market == 'S') == (tMarket == 'S'))
            tOrder = &iOrders[i];
    if (!tOrder)
    {
        Order tUnknown = { .market = tMarket == 'S' ? 'S' : 'F', .buySell = ' ', .orderType = ' ', .marginType = ' ', .tif = ' ', .openClose = ' ', .dayTrade = ' ' };
        strcpy(tUnknown.account, tAccount);
        Field(msg, tMarket == 'S' ? "Symbol" : "ContractName", tUnknown.symbol, sizeof tUnknown.symbol);
        Field(msg, "ContractDate", tUnknown.contractDate, sizeof tUnknown.contractDate);
        Acknowledge(&tUnknown, "刪單", -1, tId, tUnits, "刪單失敗：查無此委託");
    }
    else if (tOrder->state != ORDER_OPEN)
        Acknowledge(tOrder, "刪單", -1, tId, tUnits, tOrder->state == ORDER_FILLED ? "刪單失敗：委託已成交" : "刪單失敗：委託已取消");
    else
    {
        int tLeft = tOrder->units - tOrder->dealt - tOrder->cancelled;
        if (tUnits <= 0 || tUnits > tLeft)
            tUnits = tLeft;
        tOrder->cancelled += tUnits;
        int tWhole = tUnits == tLeft;
        if (tWhole)
            tOrder->state = ORDER_CANCELLED;
        Acknowledge(tOrder, tWhole ? "刪單" : "減量", 0, tId, tUnits, tWhole ? "刪單成功" : "減量成功");
        if (tWhole)
            ReportFinal(tOrder);
    }
    pthread_mutex_unlock(&iLock);
}

static int Subscribe(int aKind, const char *aMsg, int32_t aHwnd)
{
    char tAccount[32] = "";
    if (aMsg)
        Field(aMsg, "Account", tAccount, sizeof tAccount);
    Enter();
    int tResult = -1;
    if (FindHook(aHwnd) && (aKind == SUB_FUTOPT_DEAL || tAccount[0]))
    {
        int i = 0;
        while (i < iSubscriptionCount && !(iSubscriptions[i].hwnd == aHwnd && iSubscriptions[i].kind == aKind && strcmp(iSubscriptions[i].account, tAccount) == 0))
            i++;
        if (i == iSubscriptionCount && iSubscriptionCount < MAX_SUBSCRIPTIONS)
        {
            iSubscriptions[iSubscriptionCount] = (Subscription){ aHwnd, aKind, "" };
            strcpy(iSubscriptions[iSubscriptionCount++].account, tAccount);
        }
        tResult = i < MAX_SUBSCRIPTIONS ? 0 : -1;
    }
    pthread_mutex_unlock(&iLock);
    return tResult;
}

/* answers the line of every order of the account, stock or futures, to the window */
static int Query(int aStock, const char *aMsg, int32_t aHwnd)
{
    char tAccount[32], tLine[256];
    Field(aMsg, "Account", tAccount, sizeof tAccount);
    Enter();
    int tResult = -1;
    if (FindHook(aHwnd) && tAccount[0])
    {
        for (int i = 0; i < iOrderCount; i++)
        {
            if ((iOrders[i].market == 'S') == aStock && strcmp(iOrders[i].account, tAccount) == 0)
            {
                OrderLine(&iOrders[i], tLine, sizeof tLine);
                Post(aHwnd, aStock ? 3 : 1, tLine);
            }
        }
        tResult = 0;
    }
    pthread_mutex_unlock(&iLock);
    return tResult;
}

int HTSReportStockRT(const char *msg, int32_t aWindowHandle) { return Subscribe(SUB_STOCK, msg, aWindowHandle); }
int HTSReportFutOptRT(const char *msg, int32_t aWindowHandle) { return Subscribe(SUB_FUTOPT, msg, aWindowHandle); }
int HTSReportFutOptKWRT(int32_t aWindowHandle) { return Subscribe(SUB_FUTOPT_DEAL, NULL, aWindowHandle); }
int HTSReportStock(const char *msg, int32_t aWindowHandle) { return Query(1, msg, aWindowHandle); }
int HTSReportFutOpt(const char *msg, int32_t aWindowHandle) { return Query(0, msg, aWindowHandle); }

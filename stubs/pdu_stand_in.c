/*
 * pdu_stand_in.c - STAND-IN for a vendor's ISO 22900-2 D-PDU API library and its VCI.
 *
 * This is NOT a real device driver. No hardware is touched, nothing is sent on any bus.
 * It exports the 20 PDU* functions the Connector binds (PduApiDelegates.Create), keeps
 * a module, logical links, ComParams and event queues in its own globals, and answers
 * diagnostic requests from a small simulated ECU whose answers are computed from each
 * request and the ECU's own state. Its ids match stubs/pdu_stand_in.mdf.xml.
 *
 * Device state can be overridden at PDUConstruct time:
 *   PDU_STAND_IN_VBATT_MV   battery voltage in millivolts (default 12600)
 *   PDU_STAND_IN_IGNITION   ignition sense: 1/on/true, 0/off/false or any number (default 1)
 *   PDU_STAND_IN_TRACE      a file that gets one line per lifecycle call and its result
 * With ignition off the stand-in ECU is asleep and never answers (RX timeout).
 *
 * Build: bash stubs/build.sh  ->  stubs/build/libpdu_stand_in.so (gcc, cdecl, LP64).
 * Every item the library hands out is one malloc block; PDUDestroyItem frees it.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define API __attribute__((visibility("default")))
typedef uint32_t u32;
typedef uint8_t u8;

/* ---- ISO 22900-2 values used here ---------------------------------------------- */
enum {
    OK = 0, E_FCT_FAILED = 0x01, E_NOT_CONSTRUCTED = 0x20, E_SHARING_VIOLATION = 0x21,
    E_RESOURCE_BUSY = 0x30, E_CLL_NOT_CONNECTED = 0x40, E_INVALID_PARAMETERS = 0x50,
    E_INVALID_HANDLE = 0x60, E_VALUE_NOT_SUPPORTED = 0x61, E_ID_NOT_SUPPORTED = 0x62,
    E_COMPARAM_NOT_SUPPORTED = 0x63, E_TX_QUEUE_FULL = 0x70, E_EVENT_QUEUE_EMPTY = 0x71,
    E_MUX_RSC_NOT_SUPPORTED = 0x81, E_CLL_CONNECTED = 0x84, E_MODULE_NOT_CONNECTED = 0xA3,
    EVT_RX_TIMEOUT = 0x0103
};
enum { IT_IO_UNUM32 = 0x1000, IT_PARAM = 0x1200, IT_RESULT = 0x1300, IT_STATUS = 0x1301,
       IT_ERROR = 0x1302, IT_RSC_ID = 0x1400, IT_MODULE_ID = 0x1600, IT_UNIQUE_RESP_ID_TABLE = 0x1700 };
enum { COPST_IDLE = 0x8010, COPST_EXECUTING = 0x8011, COPST_FINISHED = 0x8012, COPST_CANCELLED = 0x8013,
       CLLST_OFFLINE = 0x8050, CLLST_ONLINE = 0x8051, CLLST_COMM_STARTED = 0x8052,
       MODST_READY = 0x8060, MODST_AVAIL = 0x8063 };
enum { COPT_STARTCOMM = 0x8001, COPT_STOPCOMM = 0x8002, COPT_SENDRECV = 0x8004 };
enum { PT_UNUM32 = 0x105, PC_TIMING = 1, PC_COM = 3, PC_BUSTYPE = 5, PC_UNIQUE_ID = 6 };
enum { IOCTL_READ_VBATT = 5, IOCTL_READ_IGNITION_SENSE_STATE = 0x10 };
#define HANDLE_UNDEF 0xFFFFFFFFu
#define ID_UNDEF 0xFFFFFFFEu

/* ---- Native structures (natural alignment, same as the C# sequential structs) ---- */
typedef struct { u32 NumFlagBytes; u8 *FlagData; } flag_data;
typedef struct { u32 DlcPinNumber, DlcPinTypeId; } pin_data;
typedef struct { u32 BusTypeId, ProtocolId, NumPinData; pin_data *DlcPinData; } rsc_data;
typedef struct { u32 ModuleTypeId, ModuleHandle; char *VendorModuleName, *VendorAdditionalInfo; u32 ModuleStatus; } module_data;
typedef struct { u32 ItemType, NumEntries; module_data *ModuleData; } module_item;
typedef struct { u32 ModuleHandle, NumIds; u32 *ResourceIdArray; } rsc_id_data;
typedef struct { u32 ItemType, NumModules; rsc_id_data *ResourceIdDataArray; } rsc_id_item;
typedef struct { u32 ItemType, ComParamId, ComParamDataType, ComParamClass; void *ComParamData; } param_item;
typedef struct { u32 UniqueRespIdentifier, NumParamItems; param_item *Params; } ecu_resp;
typedef struct { u32 ItemType, NumEntries; ecu_resp *UniqueData; } resp_table;
typedef struct { u32 ItemType, ComPrimitiveHandle; void *ComPrimitiveTag; u32 Timestamp; void *Data; } event_item;
typedef struct {
    flag_data RxFlag; u32 UniqueRespIdentifier, AcceptanceId; flag_data TimestampFlags;
    u32 TxMsgDoneTimestamp, StartMsgTimestamp; void *ExtraInfo; u32 NumDataBytes; u8 *DataBytes;
} result_data;
typedef struct { u32 ErrorCodeId, ExtraErrorInfoId; } error_data;
typedef struct { u32 ItemType; void *Data; } data_item;
typedef struct { u32 ResponseType, AcceptanceId, NumMaskPatternBytes; u8 *MaskData, *PatternData;
                 u32 NumUniqueRespIds; u32 *UniqueRespIds; } expected_resp;
typedef struct { u32 Time; int32_t NumSendCycles, NumReceiveCycles; u32 TempParamUpdate; flag_data TxFlag;
                 u32 NumPossibleExpectedResponses; expected_resp *ExpectedResponseArray; } cop_ctrl;
_Static_assert(sizeof(void *) == 8 && sizeof(result_data) == 72 && sizeof(cop_ctrl) == 48 && sizeof(event_item) == 32,
               "the C# callers marshal these structs with LP64 natural alignment");

/* ---- The stand-in's fixed description (ids as in pdu_stand_in.mdf.xml) ------------ */
#define MODULE_HANDLE 1u
#define MODULE_TYPE_ID 61540u
static const char MODULE_NAME[] = "VAS6154 stand-in SN 6154STANDIN01";
static const char MODULE_INFO[] = "Stand-in D-PDU API library, no hardware, firmware 1.0.0";

enum { BUS_HSCAN = 1, BUS_LSCAN = 2, BUS_KLINE = 3, BUS_ETH = 4 };
enum { PIN_HI = 201, PIN_LOW = 202, PIN_K = 203, PIN_L = 204, PIN_RXP = 205, PIN_RXN = 206,
       PIN_TXP = 207, PIN_TXN = 208, PIN_ACT = 209 };
enum { KIND_CAN, KIND_TP20, KIND_KLINE, KIND_DOIP };
typedef struct { u32 id, bus, protocol, kind, legacy, baud, npins; u32 pins[5][2]; } rsc_def;
static const rsc_def RSC[] = {
    { 1001, BUS_HSCAN, 101, KIND_CAN,   0, 500000, 2, {{6, PIN_HI}, {14, PIN_LOW}} },   /* UDS HS CAN   */
    { 1002, BUS_LSCAN, 101, KIND_CAN,   0, 125000, 2, {{1, PIN_HI}, {9, PIN_LOW}} },    /* UDS LS CAN   */
    { 1003, BUS_HSCAN, 102, KIND_CAN,   0, 500000, 2, {{6, PIN_HI}, {14, PIN_LOW}} },   /* OBD on CAN   */
    { 1004, BUS_KLINE, 103, KIND_KLINE, 1, 10400,  2, {{7, PIN_K}, {15, PIN_L}} },      /* OBD K-line   */
    { 1005, BUS_KLINE, 104, KIND_KLINE, 1, 10400,  1, {{7, PIN_K}} },                   /* KWP K-line   */
    { 1006, BUS_HSCAN, 105, KIND_TP20,  1, 500000, 2, {{6, PIN_HI}, {14, PIN_LOW}} },   /* KWP TP2.0    */
    { 1007, BUS_ETH,   106, KIND_DOIP,  0, 0,      5,                                   /* UDS on IP    */
      {{3, PIN_RXP}, {11, PIN_RXN}, {12, PIN_TXP}, {13, PIN_TXN}, {8, PIN_ACT}} },
};
#define NRSC (sizeof RSC / sizeof *RSC)

/* ComParams; the enum gives each one's index in a link's value array */
enum { CP_MODIFY_TIMING, CP_P2MAX, CP_P2STAR, CP_BAUD, CP_FD_BAUD, CP_FD_TXLEN, CP_TARGET, CP_ECU_SRC,
       CP_TESTER_SRC, CP_VWTP_DEST, CP_VWTP_TESTER, CP_REQ_FMT, CP_REQ_ID, CP_RESP_FMT, CP_RESP_ID,
       CP_GW_ADDR, CP_TESTER_ADDR, CP_ECU_ADDR, CP_ECU_ADDR2, CP_FUNC_ADDR, NCP };
static const struct { u32 id, cls; } CPS[NCP] = {
    {11, PC_TIMING}, {12, PC_TIMING}, {14, PC_TIMING}, {30, PC_BUSTYPE}, {31, PC_BUSTYPE}, {32, PC_COM},
    {40, PC_COM}, {41, PC_COM}, {42, PC_COM}, {50, PC_COM}, {51, PC_COM},
    {60, PC_UNIQUE_ID}, {61, PC_UNIQUE_ID}, {63, PC_UNIQUE_ID}, {64, PC_UNIQUE_ID},
    {204, PC_COM}, {205, PC_COM}, {206, PC_UNIQUE_ID}, {207, PC_COM}, {208, PC_COM},
};
static int cp_index(u32 id) { for (int i = 0; i < NCP; i++) if (CPS[i].id == id) return i; return -1; }

/* ---- Items: one malloc block each, behind a header that tracks hand-out ------------ */
/* queue link while queued, list link once handed out; a queued event is visible from its due time */
typedef struct hdr { struct hdr *next, *prev; uint64_t due; uint64_t pad; } hdr;
static hdr g_out = { &g_out, &g_out, 0, 0 };                  /* items handed to the caller, not yet destroyed */
#define R8(n) (((size_t)(n) + 7) & ~(size_t)7)

static void *item_new(size_t size) {
    hdr *h = calloc(1, sizeof(hdr) + size);   /* 32-byte header keeps the item 16-byte aligned */
    return h ? h + 1 : NULL;
}
static void *hand_out(void *item) {
    hdr *h = (hdr *)item - 1;
    h->next = g_out.next; h->prev = &g_out; g_out.next->prev = h; g_out.next = h;
    return item;
}
static void item_drop(void *item) { free((hdr *)item - 1); }   /* for items never handed out */

/* ---- State ----------------------------------------------------------------------- */
#define MAX_LINKS 8
#define MAX_COPS 16
#define MAX_QUEUE 256
typedef struct { u32 handle, status; void *tag; } cop_rec;
typedef struct {
    int used; u32 handle, status; const rsc_def *rsc; void *tag;
    u32 cp[NCP]; u32 resp_ident; u32 due;   /* due: when the events queued now become visible */
    hdr *q_head, *q_tail; u32 q_len;
    cop_rec cops[MAX_COPS]; u32 cop_next;
} link_t;

/* stand-in ECU */
#define NDTC 3
typedef struct { u32 dtc; u8 status; } dtc_rec;
static const struct { uint16_t did; u8 len, writable; const char *init; } DIDS[] = {
    { 0xF190, 17, 0, "ZZZSTANDN61540001" },    /* VIN */
    { 0xF187, 11, 0, "STD907115AB" },          /* spare part number */
    { 0xF189,  4, 0, "0001" },                 /* software version */
    { 0xF191, 11, 0, "STD907115H1" },          /* hardware number */
    { 0xF18C, 14, 0, "6154ECU0000001" },       /* ECU serial number */
    { 0xF197, 10, 0, "STANDINECU" },           /* system name */
    { 0xF198,  6, 1, "\0\0\0\0\0\0" },         /* repair shop code / tester serial */
    { 0xF199,  3, 1, "\x24\x01\x15" },         /* programming date, BCD YYMMDD */
    { 0x0600,  4, 1, "\x00\x10\x06\x01" },     /* coding */
};
#define NDIDS (sizeof DIDS / sizeof *DIDS)
static const dtc_rec DTC_INIT[NDTC] = { {0x030100, 0x2F}, {0x056200, 0x28}, {0xC12100, 0x24} };
#define DTC_AVAIL 0x2F              /* status bits this ECU supports */
#define ROUTINE_ID 0x0203           /* check programming preconditions */
#define ROUTINE_RUN_US 1500000u     /* the check runs this long; the ECU answers 7F 31 78 meanwhile */

typedef struct {
    u8 session, routine_state, routine_result;
    u32 busy_us;                    /* how long the ECU takes for the request it just answered */
    u8 did[NDIDS][20];
    dtc_rec dtc[NDTC];
} ecu_t;

static struct {
    int constructed, module_connected;
    u32 vbatt_mv, ignition;
    struct timespec t0;
    u32 next_link, next_cop;
    link_t links[MAX_LINKS];
    ecu_t ecu;
} g;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static u32 now_us(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    int64_t us = (int64_t)(t.tv_sec - g.t0.tv_sec) * 1000000 + (t.tv_nsec - g.t0.tv_nsec) / 1000;
    return (u32)us;
}

/* ---- Stand-in ECU ------------------------------------------------------------------ */
static size_t nrc(u8 *r, u8 sid, u8 code) { r[0] = 0x7F; r[1] = sid; r[2] = code; return 3; }
static void put16(u8 *p, u32 v) { p[0] = (u8)(v >> 8); p[1] = (u8)v; }

static void ecu_reset_state(ecu_t *e) {
    memset(e, 0, sizeof *e);
    e->session = 0x01;
    for (size_t i = 0; i < NDIDS; i++) memcpy(e->did[i], DIDS[i].init, DIDS[i].len);
    memcpy(e->dtc, DTC_INIT, sizeof e->dtc);
}

/* Writes the DID's value to out, returns its length or -1 when the ECU has no such DID. */
static int ecu_read_did(const ecu_t *e, uint16_t did, u8 *out) {
    if (did == 0xF186) { out[0] = e->session; return 1; }                  /* active session */
    if (did == 0xF442) { put16(out, g.vbatt_mv > 0xFFFF ? 0xFFFF : g.vbatt_mv); return 2; } /* module voltage, mV */
    for (size_t i = 0; i < NDIDS; i++)
        if (DIDS[i].did == did) { memcpy(out, e->did[i], DIDS[i].len); return DIDS[i].len; }
    return -1;
}

/* KWP2000 status byte derived from the UDS status: present (0x60) / stored (0x20), lamp bit 7. */
static u8 kwp_status(u8 s) { return (u8)(((s & 0x01) ? 0x60 : 0x20) | ((s & 0x80) ? 0x80 : 0)); }

static int dtc_in_group(u32 dtc, u32 group, int kwp) {
    if (kwp) return group == 0xFF00 || (dtc >> 8) == group;
    return group == 0xFFFFFF || dtc == group;
}

/* Computes the ECU's answer to one request. Returns the response length, 0 = no response. */
static size_t ecu_answer(ecu_t *e, int legacy, const u8 *q, size_t n, u8 *r) {
    u8 sid = q[0];
    size_t o = 0;
    switch (sid) {
    case 0x10: {                                               /* diagnostic session control */
        if (n != 2) return nrc(r, sid, 0x13);
        u8 s = legacy ? q[1] : (u8)(q[1] & 0x7F);              /* KWP2000 session ids are 0x81.. */
        int ok = legacy ? (s == 0x81 || s == 0x85 || s == 0x86 || s == 0x89) : (s >= 0x01 && s <= 0x03);
        if (!ok) return nrc(r, sid, 0x12);
        e->session = s;
        if (!legacy && (q[1] & 0x80)) return 0;                /* suppress positive response */
        r[o++] = 0x50; r[o++] = s;
        if (!legacy) { put16(r + o, 50); put16(r + o + 2, 500); o += 4; }  /* P2 50 ms, P2* 5000 ms */
        return o;
    }
    case 0x11: {                                               /* ECU reset */
        if (n != 2) return nrc(r, sid, 0x13);
        u8 t = q[1] & 0x7F;
        if (t < 1 || t > 5) return nrc(r, sid, 0x12);
        if (t <= 3) { e->session = legacy ? 0x81 : 0x01; e->routine_state = 0; }   /* 04/05: power-down mode only */
        if (q[1] & 0x80) return 0;
        r[o++] = 0x51; r[o++] = t;
        if (t == 4) r[o++] = 0x0F;                             /* power-down time 15 s */
        return o;
    }
    case 0x14: {                                               /* clear diagnostic information */
        int kwp = (n == 3);
        if (n != 3 && n != 4 && n != 5) return nrc(r, sid, 0x13);
        u32 group = kwp ? (u32)(q[1] << 8 | q[2]) : (u32)(q[1] << 16 | q[2] << 8 | q[3]);
        if (n == 5 && q[4] != 0) return nrc(r, sid, 0x31);    /* only the primary memory */
        int hit = 0;
        for (int i = 0; i < NDTC; i++)
            if (dtc_in_group(e->dtc[i].dtc, group, kwp)) { hit = 1; e->dtc[i].status = 0; }
        if (!hit && group != (kwp ? 0xFF00u : 0xFFFFFFu)) return nrc(r, sid, 0x31);
        r[o++] = 0x54;
        if (kwp) { r[o++] = q[1]; r[o++] = q[2]; }
        return o;
    }
    case 0x18: {                                               /* KWP2000 read DTCs by status */
        if (!legacy) return nrc(r, sid, 0x11);
        if (n != 2 && n != 4) return nrc(r, sid, 0x13);
        if (q[1] > 0x03) return nrc(r, sid, 0x12);
        u32 group = n == 4 ? (u32)(q[2] << 8 | q[3]) : 0xFF00;
        r[o++] = 0x58; r[o++] = 0;
        for (int i = 0; i < NDTC; i++) {
            if (!(e->dtc[i].status & DTC_AVAIL) || !dtc_in_group(e->dtc[i].dtc, group, 1)) continue;
            put16(r + o, e->dtc[i].dtc >> 8); r[o + 2] = kwp_status(e->dtc[i].status); o += 3; r[1]++;
        }
        return o;
    }
    case 0x19: {                                               /* read DTC information */
        if (legacy) return nrc(r, sid, 0x11);
        if (n < 2) return nrc(r, sid, 0x13);
        u8 sub = q[1] & 0x7F;
        if (sub != 0x01 && sub != 0x02 && sub != 0x0A) return nrc(r, sid, 0x12);
        if (n != (sub == 0x0A ? 2u : 3u)) return nrc(r, sid, 0x13);
        u8 mask = sub == 0x0A ? 0xFF : q[2];
        r[o++] = 0x59; r[o++] = sub; r[o++] = DTC_AVAIL;
        u32 count = 0;
        if (sub == 0x01) r[o++] = 0x01;                        /* ISO 14229-1 DTC format */
        for (int i = 0; i < NDTC; i++) {
            u8 st = e->dtc[i].status & DTC_AVAIL;
            if (sub != 0x0A && !(st & mask)) continue;
            count++;
            if (sub == 0x01) continue;
            r[o] = (u8)(e->dtc[i].dtc >> 16); put16(r + o + 1, e->dtc[i].dtc); r[o + 3] = st; o += 4;
        }
        if (sub == 0x01) { put16(r + o, count); o += 2; }
        return o;
    }
    case 0x1A: {                                               /* KWP2000 read ECU identification */
        if (!legacy) return nrc(r, sid, 0x11);
        if (n != 2) return nrc(r, sid, 0x13);
        r[o++] = 0x5A; r[o++] = q[1];
        int len;
        if (q[1] == 0x90) len = ecu_read_did(e, 0xF190, r + o);               /* VIN */
        else if (q[1] == 0x91) len = ecu_read_did(e, 0xF191, r + o);          /* hardware number */
        else if (q[1] == 0x9B) {                               /* part number, software version, coding, name */
            len = ecu_read_did(e, 0xF187, r + o);
            len += ecu_read_did(e, 0xF189, r + o + len);
            len += ecu_read_did(e, 0x0600, r + o + len);
            len += ecu_read_did(e, 0xF197, r + o + len);
        } else return nrc(r, sid, 0x31);
        return o + (size_t)len;
    }
    case 0x21: {                                               /* KWP2000 read data by local id */
        if (!legacy) return nrc(r, sid, 0x11);
        if (n != 2) return nrc(r, sid, 0x13);
        r[o++] = 0x61; r[o++] = q[1];
        if (q[1] == 0x01) {                                    /* supply voltage (mV) and ignition */
            put16(r + o, g.vbatt_mv > 0xFFFF ? 0xFFFF : g.vbatt_mv); r[o + 2] = (u8)(g.ignition ? 1 : 0); o += 3;
        } else if (q[1] == 0x02) {                             /* session and stored DTC count */
            u8 c = 0;
            for (int i = 0; i < NDTC; i++) c += (e->dtc[i].status & DTC_AVAIL) != 0;
            r[o++] = e->session; r[o++] = c;
        } else return nrc(r, sid, 0x31);
        return o;
    }
    case 0x22: {                                               /* read data by identifier */
        if (n < 3 || (n - 1) % 2 || (n - 1) / 2 > 8) return nrc(r, sid, 0x13);
        r[o++] = 0x62;
        int found = 0;
        for (size_t i = 1; i < n; i += 2) {                    /* unsupported DIDs are skipped */
            int len = ecu_read_did(e, (uint16_t)(q[i] << 8 | q[i + 1]), r + o + 2);
            if (len < 0) continue;
            r[o] = q[i]; r[o + 1] = q[i + 1]; o += 2 + (size_t)len; found++;
        }
        return found ? o : nrc(r, sid, 0x31);
    }
    case 0x2E: {                                               /* write data by identifier */
        if (n < 4) return nrc(r, sid, 0x13);
        uint16_t did = (uint16_t)(q[1] << 8 | q[2]);
        for (size_t i = 0; i < NDIDS; i++) {
            if (DIDS[i].did != did) continue;
            if (!DIDS[i].writable) return nrc(r, sid, 0x31);
            if (n - 3 != DIDS[i].len) return nrc(r, sid, 0x13);
            memcpy(e->did[i], q + 3, DIDS[i].len);
            r[0] = 0x6E; r[1] = q[1]; r[2] = q[2];
            return 3;
        }
        return nrc(r, sid, 0x31);
    }
    case 0x31: {                                               /* routine control */
        if (n < 4) return nrc(r, sid, 0x13);
        u8 t = q[1] & 0x7F;
        if (t < 1 || t > 3) return nrc(r, sid, 0x12);
        if ((u32)(q[2] << 8 | q[3]) != ROUTINE_ID) return nrc(r, sid, 0x31);
        if (t == 1) {                                          /* start: evaluate preconditions now */
            e->routine_state = 1;
            e->busy_us = ROUTINE_RUN_US;
            e->routine_result = (u8)((g.vbatt_mv < 12000 ? 0x01 : 0) | (g.ignition != 1 ? 0x02 : 0) |
                                     (e->session == 0x01 || e->session == 0x81 ? 0x04 : 0));
        } else if (!e->routine_state) return nrc(r, sid, 0x24);
        else if (t == 2) e->routine_state = 2;
        r[o++] = 0x71; r[o++] = t; r[o++] = q[2]; r[o++] = q[3];
        if (t == 3) { r[o++] = e->routine_result ? 0x01 : 0x00; r[o++] = e->routine_result; }
        return o;
    }
    case 0x3E:                                                 /* tester present */
        if (n == 1) { r[0] = 0x7E; return 1; }
        if (n != 2) return nrc(r, sid, 0x13);
        if ((q[1] & 0x7F) != 0) return nrc(r, sid, 0x12);
        if (q[1] & 0x80) return 0;
        r[0] = 0x7E; r[1] = 0x00;
        return 2;
    default:
        return nrc(r, sid, 0x11);
    }
}

/* ---- Events ---------------------------------------------------------------------- */
static event_item *event_new(u32 type, const cop_rec *c, size_t payload) {
    event_item *ev = item_new(R8(sizeof(event_item)) + payload);
    if (!ev) return NULL;
    ev->ItemType = type;
    ev->ComPrimitiveHandle = c ? c->handle : HANDLE_UNDEF;
    ev->ComPrimitiveTag = c ? c->tag : NULL;
    ev->Timestamp = now_us();
    ev->Data = (u8 *)ev + R8(sizeof(event_item));
    return ev;
}
static void queue_push(link_t *l, event_item *ev) {
    if (!ev) return;
    hdr *h = (hdr *)ev - 1;
    h->next = NULL;
    h->due = l->due;
    if (l->q_tail) l->q_tail->next = h; else l->q_head = h;
    l->q_tail = h; l->q_len++;
}
static void queue_status(link_t *l, const cop_rec *c, u32 status) {
    event_item *ev = event_new(IT_STATUS, c, sizeof(u32));
    if (ev) *(u32 *)ev->Data = status;
    queue_push(l, ev);
}
static void queue_error(link_t *l, const cop_rec *c, u32 code) {
    event_item *ev = event_new(IT_ERROR, c, sizeof(error_data));
    if (ev) { error_data *d = ev->Data; d->ErrorCodeId = code; d->ExtraErrorInfoId = 0; }
    queue_push(l, ev);
}
static void queue_result(link_t *l, const cop_rec *c, u32 acceptance, u32 tx, const u8 *bytes, size_t n) {
    event_item *ev = event_new(IT_RESULT, c, R8(sizeof(result_data)) + 8 + n);
    if (!ev) return;
    result_data *d = ev->Data;
    u8 *flags = (u8 *)d + R8(sizeof(result_data));           /* 4 RxFlag + 4 timestamp flag bytes, zero */
    d->RxFlag.NumFlagBytes = 4; d->RxFlag.FlagData = flags;
    d->TimestampFlags.NumFlagBytes = 4; d->TimestampFlags.FlagData = flags + 4;
    d->UniqueRespIdentifier = l->resp_ident;
    d->AcceptanceId = acceptance;
    d->TxMsgDoneTimestamp = tx;
    d->StartMsgTimestamp = ev->Timestamp;
    d->ExtraInfo = NULL;
    d->NumDataBytes = (u32)n;
    d->DataBytes = flags + 8;
    memcpy(d->DataBytes, bytes, n);
    queue_push(l, ev);
}
/* Drops the events of a primitive that are not visible yet. */
static void queue_drop_pending(link_t *l, u32 cop) {
    u32 now = now_us();
    hdr *kept = NULL;
    for (hdr **at = &l->q_head; *at;) {
        hdr *h = *at;
        if (h->due > now && ((event_item *)(h + 1))->ComPrimitiveHandle == cop) {
            *at = h->next; l->q_len--; item_drop(h + 1);
        } else { kept = h; at = &h->next; }
    }
    l->q_tail = kept;
}
static void queue_clear(link_t *l) {
    while (l->q_head) { hdr *h = l->q_head; l->q_head = h->next; item_drop(h + 1); }
    l->q_tail = NULL; l->q_len = 0;
}

/* Expected response: first NumMaskPatternBytes bytes, masked, equal the pattern. */
static int matches(const expected_resp *x, u32 ident, const u8 *r, size_t n) {
    if (x->NumMaskPatternBytes > n || (x->NumMaskPatternBytes && (!x->MaskData || !x->PatternData))) return 0;
    for (u32 i = 0; i < x->NumMaskPatternBytes; i++)
        if ((r[i] & x->MaskData[i]) != (x->PatternData[i] & x->MaskData[i])) return 0;
    if (x->NumUniqueRespIds == 0 || !x->UniqueRespIds) return 1;
    for (u32 i = 0; i < x->NumUniqueRespIds; i++) if (x->UniqueRespIds[i] == ident) return 1;
    return 0;
}

/* ---- Lookups and checks ---------------------------------------------------------- */
static u32 check_module(u32 module) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    if (module != MODULE_HANDLE) return E_INVALID_HANDLE;
    return g.module_connected ? OK : E_MODULE_NOT_CONNECTED;
}
static u32 find_link(u32 module, u32 handle, link_t **out) {
    u32 err = check_module(module);
    if (err) return err;
    for (int i = 0; i < MAX_LINKS; i++)
        if (g.links[i].used && g.links[i].handle == handle) { *out = &g.links[i]; return OK; }
    return E_INVALID_HANDLE;
}
static cop_rec *find_cop(link_t *l, u32 handle) {
    for (int i = 0; i < MAX_COPS; i++) if (l->cops[i].handle == handle && handle) return &l->cops[i];
    return NULL;
}
static int rsc_matches(const rsc_def *r, const rsc_data *q) {
    if (r->bus != q->BusTypeId || r->protocol != q->ProtocolId || r->npins != q->NumPinData) return 0;
    if (q->NumPinData && !q->DlcPinData) return 0;
    for (u32 i = 0; i < q->NumPinData; i++) {
        int hit = 0;
        for (u32 k = 0; k < r->npins; k++)
            hit |= r->pins[k][0] == q->DlcPinData[i].DlcPinNumber && r->pins[k][1] == q->DlcPinData[i].DlcPinTypeId;
        if (!hit) return 0;
    }
    return 1;
}
static void cancel_active(link_t *l) {
    for (int i = 0; i < MAX_COPS; i++)
        if (l->cops[i].handle && (l->cops[i].status == COPST_EXECUTING || l->cops[i].status == COPST_IDLE)) {
            l->cops[i].status = COPST_CANCELLED;
            queue_status(l, &l->cops[i], COPST_CANCELLED);
        }
}
static void link_destroy(link_t *l) { queue_clear(l); memset(l, 0, sizeof *l); }

static u32 env_u32(const char *name, u32 fallback) {
    const char *v = getenv(name);
    if (!v || !*v) return fallback;
    if (!strcasecmp(v, "on") || !strcasecmp(v, "true")) return 1;
    if (!strcasecmp(v, "off") || !strcasecmp(v, "false")) return 0;
    char *end;
    unsigned long x = strtoul(v, &end, 0);
    return (*end || x > 0xFFFFFFFFul) ? fallback : (u32)x;
}

#define LOCKED(expr) do { pthread_mutex_lock(&g_lock); u32 rc_ = (expr); pthread_mutex_unlock(&g_lock); return rc_; } while (0)
static void trace(const char *call, u32 rc) {
    const char *path = getenv("PDU_STAND_IN_TRACE");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    if (f) { fprintf(f, "%s 0x%X\n", call, rc); fclose(f); }
}
#define TRACED(call, expr) do { pthread_mutex_lock(&g_lock); u32 rc_ = (expr); trace(call, rc_); \
    pthread_mutex_unlock(&g_lock); return rc_; } while (0)

/* ---- API: construction and module ------------------------------------------------ */
static u32 construct(void) {
    if (g.constructed) return E_SHARING_VIOLATION;
    memset(&g, 0, sizeof g);
    clock_gettime(CLOCK_MONOTONIC, &g.t0);
    g.vbatt_mv = env_u32("PDU_STAND_IN_VBATT_MV", 12600);
    g.ignition = env_u32("PDU_STAND_IN_IGNITION", 1);
    g.next_link = 0x100; g.next_cop = 0x1000;
    ecu_reset_state(&g.ecu);
    g.constructed = 1;
    return OK;
}
API u32 PDUConstruct(char *option, void *tag) { (void)option; (void)tag; TRACED("PDUConstruct", construct()); }

static u32 destruct(void) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    for (int i = 0; i < MAX_LINKS; i++) if (g.links[i].used) link_destroy(&g.links[i]);
    g.module_connected = 0;
    g.constructed = 0;
    return OK;
}
API u32 PDUDestruct(void) { TRACED("PDUDestruct", destruct()); }

static u32 get_module_ids(module_item **out) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    if (!out) return E_INVALID_PARAMETERS;
    size_t a = R8(sizeof(module_item)), b = R8(sizeof(module_data)), c = R8(sizeof MODULE_NAME);
    module_item *it = item_new(a + b + c + sizeof MODULE_INFO);
    if (!it) return E_FCT_FAILED;
    module_data *m = (module_data *)((u8 *)it + a);
    it->ItemType = IT_MODULE_ID; it->NumEntries = 1; it->ModuleData = m;
    m->ModuleTypeId = MODULE_TYPE_ID; m->ModuleHandle = MODULE_HANDLE;
    m->VendorModuleName = memcpy((u8 *)m + b, MODULE_NAME, sizeof MODULE_NAME);
    m->VendorAdditionalInfo = memcpy((u8 *)m + b + c, MODULE_INFO, sizeof MODULE_INFO);
    m->ModuleStatus = g.module_connected ? MODST_READY : MODST_AVAIL;
    *out = hand_out(it);
    return OK;
}
API u32 PDUGetModuleIds(module_item **out) { LOCKED(get_module_ids(out)); }

static u32 module_connect(u32 module) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    if (module != MODULE_HANDLE) return E_INVALID_HANDLE;
    if (g.module_connected) return E_FCT_FAILED;
    g.module_connected = 1;
    return OK;
}
API u32 PDUModuleConnect(u32 module) { TRACED("PDUModuleConnect", module_connect(module)); }

static u32 module_disconnect(u32 module) {
    u32 err = check_module(module);
    if (err) return err;
    for (int i = 0; i < MAX_LINKS; i++) if (g.links[i].used) link_destroy(&g.links[i]);
    g.module_connected = 0;
    return OK;
}
API u32 PDUModuleDisconnect(u32 module) { TRACED("PDUModuleDisconnect", module_disconnect(module)); }

static u32 get_status(u32 module, u32 link, u32 cop, u32 *status, u32 *ts, u32 *extra) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    if (!status || !ts || !extra) return E_INVALID_PARAMETERS;
    if (module != MODULE_HANDLE) return E_INVALID_HANDLE;
    *ts = now_us(); *extra = 0;
    if (link == HANDLE_UNDEF) {
        if (cop != HANDLE_UNDEF) return E_INVALID_PARAMETERS;
        *status = g.module_connected ? MODST_READY : MODST_AVAIL;
        *extra = g.vbatt_mv;
        return OK;
    }
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    if (cop == HANDLE_UNDEF) { *status = l->status; return OK; }
    cop_rec *c = find_cop(l, cop);
    if (!c) return E_INVALID_HANDLE;
    *status = c->status;
    return OK;
}
API u32 PDUGetStatus(u32 module, u32 link, u32 cop, u32 *status, u32 *ts, u32 *extra) {
    LOCKED(get_status(module, link, cop, status, ts, extra));
}

static u32 io_ctl(u32 module, u32 link, u32 id, const data_item *in, data_item **out) {
    u32 err = check_module(module);
    link_t *l;
    if (err) return err;
    if (link != HANDLE_UNDEF && (err = find_link(module, link, &l))) return err;
    if (!out) return E_INVALID_PARAMETERS;
    u32 value;
    if (id == IOCTL_READ_VBATT) value = g.vbatt_mv;
    else if (id == IOCTL_READ_IGNITION_SENSE_STATE) {
        if (in && (in->ItemType != IT_IO_UNUM32 || !in->Data)) return E_INVALID_PARAMETERS;
        if (in && *(const u32 *)in->Data != 0) return E_MUX_RSC_NOT_SUPPORTED;   /* 0 = module ignition pin */
        value = g.ignition;
    } else return E_ID_NOT_SUPPORTED;
    data_item *it = item_new(R8(sizeof(data_item)) + sizeof(u32));
    if (!it) return E_FCT_FAILED;
    it->ItemType = IT_IO_UNUM32;
    it->Data = (u8 *)it + R8(sizeof(data_item));
    *(u32 *)it->Data = value;
    *out = hand_out(it);
    return OK;
}
API u32 PDUIoCtl(u32 module, u32 link, u32 id, data_item *in, data_item **out) {
    LOCKED(io_ctl(module, link, id, in, out));
}

static u32 get_resource_ids(u32 module, const rsc_data *q, rsc_id_item **out) {
    if (!g.constructed) return E_NOT_CONSTRUCTED;
    if (module != MODULE_HANDLE && module != HANDLE_UNDEF) return E_INVALID_HANDLE;
    if (!q || !out) return E_INVALID_PARAMETERS;
    u32 ids[NRSC], n = 0;
    for (size_t i = 0; i < NRSC; i++) if (rsc_matches(&RSC[i], q)) ids[n++] = RSC[i].id;
    size_t a = R8(sizeof(rsc_id_item)), b = R8(sizeof(rsc_id_data));
    rsc_id_item *it = item_new(a + b + n * sizeof(u32));
    if (!it) return E_FCT_FAILED;
    rsc_id_data *d = (rsc_id_data *)((u8 *)it + a);
    it->ItemType = IT_RSC_ID; it->NumModules = 1; it->ResourceIdDataArray = d;
    d->ModuleHandle = MODULE_HANDLE; d->NumIds = n;
    d->ResourceIdArray = n ? memcpy((u8 *)d + b, ids, n * sizeof(u32)) : NULL;
    *out = hand_out(it);
    return OK;
}
API u32 PDUGetResourceIds(u32 module, rsc_data *q, rsc_id_item **out) { LOCKED(get_resource_ids(module, q, out)); }

static u32 destroy_item(void *item) {
    if (item)
        for (hdr *h = g_out.next; h != &g_out; h = h->next)
            if (h + 1 == item) {
                h->prev->next = h->next; h->next->prev = h->prev;
                free(h);
                return OK;
            }
    return g.constructed ? E_INVALID_PARAMETERS : E_NOT_CONSTRUCTED;
}
API u32 PDUDestroyItem(void *item) { LOCKED(destroy_item(item)); }

/* ---- API: logical links ------------------------------------------------------------ */
static void link_defaults(link_t *l) {
    const rsc_def *r = l->rsc;
    u32 *v = l->cp;
    v[CP_P2MAX] = 50000; v[CP_P2STAR] = 5000000; v[CP_BAUD] = r->baud;          /* timings in microseconds */
    v[CP_REQ_FMT] = v[CP_RESP_FMT] = 5;                                          /* 11-bit, segmented */
    v[CP_REQ_ID] = 0x7E0; v[CP_RESP_ID] = 0x7E8;
    v[CP_TARGET] = v[CP_ECU_SRC] = 0x01; v[CP_TESTER_SRC] = 0xF1;
    v[CP_VWTP_DEST] = 0x01; v[CP_VWTP_TESTER] = 0x00;
    v[CP_GW_ADDR] = 0x1010; v[CP_TESTER_ADDR] = 0x0E80; v[CP_ECU_ADDR] = 0x4010; v[CP_FUNC_ADDR] = 0xE400;
    l->resp_ident = r->kind == KIND_CAN ? v[CP_RESP_ID] : r->kind == KIND_DOIP ? v[CP_ECU_ADDR]
                  : r->kind == KIND_TP20 ? v[CP_VWTP_DEST] : v[CP_ECU_SRC];
}

static u32 create_link(u32 module, const rsc_data *q, u32 rsc_id, void *tag, u32 *handle) {
    u32 err = check_module(module);
    if (err) return err;
    if (!handle) return E_INVALID_PARAMETERS;
    const rsc_def *r = NULL;
    for (size_t i = 0; i < NRSC && !r; i++)
        if (rsc_id == ID_UNDEF ? (q && rsc_matches(&RSC[i], q)) : RSC[i].id == rsc_id) r = &RSC[i];
    if (!r || (q && !rsc_matches(r, q))) return E_INVALID_PARAMETERS;
    link_t *l = NULL;
    for (int i = 0; i < MAX_LINKS && !l; i++) if (!g.links[i].used) l = &g.links[i];
    if (!l) return E_RESOURCE_BUSY;
    memset(l, 0, sizeof *l);
    l->used = 1; l->handle = g.next_link++; l->status = CLLST_OFFLINE; l->rsc = r; l->tag = tag;
    link_defaults(l);
    *handle = l->handle;
    return OK;
}
API u32 PDUCreateComLogicalLink(u32 module, rsc_data *q, u32 rsc_id, void *tag, u32 *handle, flag_data *flags) {
    (void)flags; LOCKED(create_link(module, q, rsc_id, tag, handle));
}

static u32 destroy_link(u32 module, u32 handle) {
    link_t *l;
    u32 err = find_link(module, handle, &l);
    if (err) return err;
    link_destroy(l);
    return OK;
}
API u32 PDUDestroyComLogicalLink(u32 module, u32 handle) { TRACED("PDUDestroyComLogicalLink", destroy_link(module, handle)); }

static u32 connect_link(u32 module, u32 handle) {
    link_t *l;
    u32 err = find_link(module, handle, &l);
    if (err) return err;
    if (l->status != CLLST_OFFLINE) return E_CLL_CONNECTED;
    l->status = CLLST_ONLINE;
    return OK;
}
API u32 PDUConnect(u32 module, u32 handle) { TRACED("PDUConnect", connect_link(module, handle)); }

static u32 disconnect_link(u32 module, u32 handle) {
    link_t *l;
    u32 err = find_link(module, handle, &l);
    if (err) return err;
    if (l->status == CLLST_OFFLINE) return E_CLL_NOT_CONNECTED;
    cancel_active(l);
    l->status = CLLST_OFFLINE;
    return OK;
}
API u32 PDUDisconnect(u32 module, u32 handle) { TRACED("PDUDisconnect", disconnect_link(module, handle)); }

/* ---- API: ComParams and the unique response id table ------------------------------ */
static u32 get_com_param(u32 module, u32 link, u32 id, param_item **out) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    if (!out) return E_INVALID_PARAMETERS;
    int i = cp_index(id);
    if (i < 0) return E_COMPARAM_NOT_SUPPORTED;
    param_item *p = item_new(R8(sizeof(param_item)) + sizeof(u32));
    if (!p) return E_FCT_FAILED;
    p->ItemType = IT_PARAM; p->ComParamId = id; p->ComParamDataType = PT_UNUM32; p->ComParamClass = CPS[i].cls;
    p->ComParamData = (u8 *)p + R8(sizeof(param_item));
    *(u32 *)p->ComParamData = l->cp[i];
    *out = hand_out(p);
    return OK;
}
API u32 PDUGetComParam(u32 module, u32 link, u32 id, param_item **out) { LOCKED(get_com_param(module, link, id, out)); }

/* Validates one PDU_PARAM_ITEM; returns its index or a negative error. */
static int param_check(const param_item *p, u32 *err) {
    int i;
    if (!p || p->ItemType != IT_PARAM || !p->ComParamData) { *err = E_INVALID_PARAMETERS; return -1; }
    if ((i = cp_index(p->ComParamId)) < 0) { *err = E_COMPARAM_NOT_SUPPORTED; return -1; }
    if (p->ComParamDataType != PT_UNUM32) { *err = E_INVALID_PARAMETERS; return -1; }
    u32 v = *(const u32 *)p->ComParamData;
    if ((i == CP_FD_BAUD || i == CP_FD_TXLEN) && v != 0) { *err = E_VALUE_NOT_SUPPORTED; return -1; } /* no such bus */
    if ((i == CP_REQ_ID || i == CP_RESP_ID) && v > 0x1FFFFFFF) { *err = E_VALUE_NOT_SUPPORTED; return -1; }
    return i;
}

static u32 set_com_param(u32 module, u32 link, const param_item *p) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    int i = param_check(p, &err);
    if (i < 0) return err;
    l->cp[i] = *(const u32 *)p->ComParamData;
    return OK;
}
API u32 PDUSetComParam(u32 module, u32 link, param_item *p) { LOCKED(set_com_param(module, link, p)); }

static u32 get_resp_table(u32 module, u32 link, resp_table **out) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    if (!out) return E_INVALID_PARAMETERS;
    int idx[NCP], n = 0;
    for (int i = 0; i < NCP; i++) if (CPS[i].cls == PC_UNIQUE_ID) idx[n++] = i;
    size_t a = R8(sizeof(resp_table)), b = R8(sizeof(ecu_resp)), c = R8(n * sizeof(param_item));
    resp_table *t = item_new(a + b + c + n * sizeof(u32));
    if (!t) return E_FCT_FAILED;
    ecu_resp *e = (ecu_resp *)((u8 *)t + a);
    param_item *ps = (param_item *)((u8 *)e + b);
    u32 *vals = (u32 *)((u8 *)ps + c);
    t->ItemType = IT_UNIQUE_RESP_ID_TABLE; t->NumEntries = 1; t->UniqueData = e;
    e->UniqueRespIdentifier = l->resp_ident; e->NumParamItems = (u32)n; e->Params = ps;
    for (int k = 0; k < n; k++) {
        ps[k] = (param_item){ IT_PARAM, CPS[idx[k]].id, PT_UNUM32, PC_UNIQUE_ID, &vals[k] };
        vals[k] = l->cp[idx[k]];
    }
    *out = hand_out(t);
    return OK;
}
API u32 PDUGetUniqueRespIdTable(u32 module, u32 link, resp_table **out) { LOCKED(get_resp_table(module, link, out)); }

static u32 set_resp_table(u32 module, u32 link, const resp_table *t) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    if (!t || !t->UniqueData) return E_INVALID_PARAMETERS;
    if (t->NumEntries != 1) return E_VALUE_NOT_SUPPORTED;      /* the stand-in ECU is one entry per link */
    const ecu_resp *e = t->UniqueData;
    if (e->NumParamItems > NCP || (e->NumParamItems && !e->Params)) return E_INVALID_PARAMETERS;
    int idx[NCP];
    for (u32 k = 0; k < e->NumParamItems; k++) {               /* validate all before applying any */
        if ((idx[k] = param_check(&e->Params[k], &err)) < 0) return err;
        if (CPS[idx[k]].cls != PC_UNIQUE_ID) return E_INVALID_PARAMETERS;
    }
    for (u32 k = 0; k < e->NumParamItems; k++) l->cp[idx[k]] = *(const u32 *)e->Params[k].ComParamData;
    l->resp_ident = e->UniqueRespIdentifier;
    return OK;
}
API u32 PDUSetUniqueRespIdTable(u32 module, u32 link, resp_table *t) { LOCKED(set_resp_table(module, link, t)); }

/* ---- API: ComPrimitives and events ------------------------------------------------- */
static u32 start_primitive(u32 module, u32 link, u32 type, u32 size, const u8 *data, const cop_ctrl *ctrl,
                           void *tag, u32 *handle) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    if (!handle || (size && !data)) return E_INVALID_PARAMETERS;
    if (type != COPT_STARTCOMM && type != COPT_STOPCOMM && type != COPT_SENDRECV) return E_INVALID_PARAMETERS;
    if (type == COPT_SENDRECV && (!size || !ctrl)) return E_INVALID_PARAMETERS;
    if (ctrl && ctrl->NumPossibleExpectedResponses && !ctrl->ExpectedResponseArray) return E_INVALID_PARAMETERS;
    if (l->status == CLLST_OFFLINE) return E_CLL_NOT_CONNECTED;
    if (l->q_len + 4 > MAX_QUEUE) return E_TX_QUEUE_FULL;

    cop_rec *c = &l->cops[l->cop_next++ % MAX_COPS];            /* the oldest record is forgotten */
    c->handle = g.next_cop++; c->tag = tag; c->status = COPST_EXECUTING;
    *handle = c->handle;
    if (type == COPT_STARTCOMM) l->status = CLLST_COMM_STARTED;
    if (type == COPT_STOPCOMM) l->status = CLLST_ONLINE;

    int receive = ctrl && ctrl->NumReceiveCycles != 0;
    int endless = ctrl && (ctrl->NumReceiveCycles < 0 || ctrl->NumSendCycles < 0);  /* runs until cancelled */
    if (size) {
        u8 rsp[512];
        u32 tx = now_us();
        size_t m = g.ignition ? ecu_answer(&g.ecu, (int)l->rsc->legacy, data, size, rsp) : 0;  /* asleep when off */
        int delivered = 0;
        if (m && g.ecu.busy_us) {                              /* response pending now, the answer later */
            u8 pending[3] = { 0x7F, data[0], 0x78 };
            for (u32 i = 0; receive && i < ctrl->NumPossibleExpectedResponses; i++)
                if (matches(&ctrl->ExpectedResponseArray[i], l->resp_ident, pending, 3)) {
                    queue_result(l, c, ctrl->ExpectedResponseArray[i].AcceptanceId, tx, pending, 3);
                    break;
                }
            l->due = tx + g.ecu.busy_us;
            g.ecu.busy_us = 0;
        }
        for (u32 i = 0; receive && m && i < ctrl->NumPossibleExpectedResponses && !delivered; i++)
            if (matches(&ctrl->ExpectedResponseArray[i], l->resp_ident, rsp, m)) {
                queue_result(l, c, ctrl->ExpectedResponseArray[i].AcceptanceId, tx, rsp, m);
                delivered = 1;
            }
        if (receive && !delivered && !endless) queue_error(l, c, EVT_RX_TIMEOUT);
    }
    if (!endless) {
        if (!l->due) c->status = COPST_FINISHED;               /* a later one finishes when its status is read */
        queue_status(l, c, COPST_FINISHED);
    }
    l->due = 0;
    return OK;
}
API u32 PDUStartComPrimitive(u32 module, u32 link, u32 type, u32 size, u8 *data, cop_ctrl *ctrl, void *tag,
                             u32 *handle) {
    LOCKED(start_primitive(module, link, type, size, data, ctrl, tag, handle));
}

static u32 cancel_primitive(u32 module, u32 link, u32 cop) {
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    cop_rec *c = find_cop(l, cop);
    if (!c || (c->status != COPST_EXECUTING && c->status != COPST_IDLE)) return E_INVALID_HANDLE;
    c->status = COPST_CANCELLED;
    queue_drop_pending(l, cop);
    queue_status(l, c, COPST_CANCELLED);
    return OK;
}
API u32 PDUCancelComPrimitive(u32 module, u32 link, u32 cop) { LOCKED(cancel_primitive(module, link, cop)); }

static u32 get_event_item(u32 module, u32 link, event_item **out) {
    if (!out) return E_INVALID_PARAMETERS;
    *out = NULL;
    if (link == HANDLE_UNDEF) { u32 err = check_module(module); return err ? err : E_EVENT_QUEUE_EMPTY; }
    link_t *l;
    u32 err = find_link(module, link, &l);
    if (err) return err;
    hdr *h = l->q_head;
    if (!h || h->due > now_us()) return E_EVENT_QUEUE_EMPTY;
    l->q_head = h->next;
    if (!l->q_head) l->q_tail = NULL;
    l->q_len--;
    event_item *ev = (event_item *)(h + 1);
    cop_rec *c = ev->ItemType == IT_STATUS ? find_cop(l, ev->ComPrimitiveHandle) : NULL;
    if (c && c->status == COPST_EXECUTING) c->status = *(u32 *)ev->Data;
    *out = hand_out(h + 1);
    return OK;
}
API u32 PDUGetEventItem(u32 module, u32 link, event_item **out) { LOCKED(get_event_item(module, link, out)); }

/* Stand-in for the NDIS user-mode library (NDISApi.dll) with the wireless cards and the radio around
 * them, and for GetIfTable of the IP helper (iphlpapi.dll); built as libNDISApi.so and libiphlpapi.so.
 * No card or driver is on this machine: the adapters, access points and counters come from the world
 * file (STUBS_WORLD, else stubs/world.txt), read again on every call. Card state lives in memory and
 * starts afresh when another world file is named. One mutex guards every call. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SUCCESS = 0, FAILURE = 1, INVALID_ARGUMENT = 2, OPEN_DEVICE_FAILED = 7, QUERY_OID_FAILED = 8 };
enum { IBSS = 0, INFRASTRUCTURE = 1, AUTO_UNKNOWN = 2 };
enum { WEP_ENABLED = 0, WEP_DISABLED = 1 };
#define MAX_ITEMS 32
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct {
	char guid[64], description[256], ssid[33], dhcp_server[64], dhcp_address[64];
	unsigned in_ucast, out_ucast, out_nucast, out_errors;
} adapter_t;
typedef struct { char ssid[33], bssid[13], key[64]; int rssi, frequency, infrastructure; } ap_t;
typedef struct { char guid[64], ssid[33], key[64]; int mode, wep_status, radio, authentication, power_mode; } card_t;

/* The records that the plug-in marshals: AccessPointList, NDISDevice and MIB_IFROW. */
typedef struct { char ssid[33], mac_address[13]; int rssi, channel, is_infrastructure, secured; } ap_record;
typedef struct { char name[256], description[256]; } device_record;
typedef struct {
	unsigned short name[256];
	unsigned index, type, mtu, speed, phys_addr_len;
	unsigned char phys_addr[8];
	unsigned admin_status, oper_status, last_change, in_octets, in_ucast, in_nucast, in_discards, in_errors,
		in_unknown_protos, out_octets, out_ucast, out_nucast, out_discards, out_errors, out_qlen, descr_len;
	unsigned char descr[256];
} if_row;
_Static_assert(sizeof(if_row) == 860, "MIB_IFROW is 860 bytes");

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static char world_path[4096];
static adapter_t adapters[MAX_ITEMS];
static ap_t aps[MAX_ITEMS];
static card_t cards[MAX_ITEMS];
static device_record devices[MAX_ITEMS];
static int adapter_count, ap_count, card_count, bound = -1;

static void copy(char *target, size_t size, const char *source)
{
	snprintf(target, size, "%s", source);
}

/* The card of an adapter, made from its world line the first time it is seen. */
static int card_of(const adapter_t *adapter)
{
	int i;
	for (i = 0; i < card_count; i++)
		if (strcmp(cards[i].guid, adapter->guid) == 0)
			return i;
	if (card_count == MAX_ITEMS)
		return -1;
	card_t *card = &cards[card_count];
	memset(card, 0, sizeof *card);
	copy(card->guid, sizeof card->guid, adapter->guid);
	copy(card->ssid, sizeof card->ssid, adapter->ssid);
	card->mode = AUTO_UNKNOWN;
	card->wep_status = WEP_DISABLED;
	card->radio = 1;
	return card_count++;
}

static void read_world(void)
{
	const char *path = getenv("STUBS_WORLD");
	char line[1024], *fields[10];
	FILE *file;

	if (path == NULL || *path == '\0')
		path = "stubs/world.txt";
	if (strcmp(path, world_path) != 0) {
		copy(world_path, sizeof world_path, path);
		card_count = 0;
		bound = -1;
	}
	adapter_count = ap_count = 0;
	if ((file = fopen(path, "r")) == NULL)
		return;
	while (fgets(line, sizeof line, file)) {
		char *field = line;
		int n = 0;
		if (line[0] == '#')
			continue;
		line[strcspn(line, "\r\n")] = '\0';
		while (n < 10) {
			fields[n++] = field;
			if ((field = strchr(field, '|')) == NULL)
				break;
			*field++ = '\0';
		}
		if (n == 10 && strcmp(fields[0], "adapter") == 0 && adapter_count < MAX_ITEMS) {
			adapter_t *adapter = &adapters[adapter_count++];
			copy(adapter->guid, sizeof adapter->guid, fields[1]);
			copy(adapter->description, sizeof adapter->description, fields[2]);
			copy(adapter->ssid, sizeof adapter->ssid, fields[3]);
			copy(adapter->dhcp_server, sizeof adapter->dhcp_server, fields[4]);
			copy(adapter->dhcp_address, sizeof adapter->dhcp_address, fields[5]);
			adapter->in_ucast = strtoul(fields[6], NULL, 10);
			adapter->out_ucast = strtoul(fields[7], NULL, 10);
			adapter->out_nucast = strtoul(fields[8], NULL, 10);
			adapter->out_errors = strtoul(fields[9], NULL, 10);
			card_of(adapter);
		} else if (n >= 7 && strcmp(fields[0], "ap") == 0 && ap_count < MAX_ITEMS) {
			ap_t *ap = &aps[ap_count++];
			copy(ap->ssid, sizeof ap->ssid, fields[1]);
			copy(ap->bssid, sizeof ap->bssid, fields[2]);
			ap->rssi = atoi(fields[3]);
			ap->frequency = atoi(fields[4]);
			ap->infrastructure = atoi(fields[5]);
			copy(ap->key, sizeof ap->key, fields[6]);
		}
	}
	fclose(file);
}

/* The AP a card is associated with: same SSID, a fitting mode, and either an open AP and no key on
 * the card, or the AP's key on the card with WEP enabled. */
static ap_t *associated_ap(const card_t *card)
{
	int i;
	for (i = 0; i < ap_count; i++) {
		ap_t *ap = &aps[i];
		if (!card->radio || strcmp(ap->ssid, card->ssid) != 0)
			continue;
		if (card->mode != AUTO_UNKNOWN && card->mode != ap->infrastructure)
			continue;
		if (ap->key[0] == '\0' ? card->key[0] == '\0'
				: card->wep_status == WEP_ENABLED && strcmp(ap->key, card->key) == 0)
			return ap;
	}
	return NULL;
}

static card_t *begin(void)
{
	pthread_mutex_lock(&mutex);
	read_world();
	return bound >= 0 ? &cards[bound] : NULL;
}

static int end(int status)
{
	pthread_mutex_unlock(&mutex);
	return status;
}

/* Hands a string back through a ref string parameter: the marshaller frees what it gets back. */
static void give_string(char **target, const char *value)
{
	free(*target);
	*target = strdup(value);
}

int WLANInit(void)
{
	begin();
	bound = -1;
	return end(SUCCESS);
}

int WLANEnumerateDevices(void **list, int *count)
{
	int i;
	begin();
	for (i = 0; i < adapter_count; i++) {
		snprintf(devices[i].name, sizeof devices[i].name, "\\DEVICE\\%s", adapters[i].guid);
		copy(devices[i].description, sizeof devices[i].description, adapters[i].description);
	}
	*list = devices;
	*count = adapter_count;
	return end(SUCCESS);
}

int WLANOpenNdisDevice(const char *name)
{
	int i;
	begin();
	for (i = 0; i < adapter_count; i++)
		if (strncmp(name, "\\DEVICE\\", 8) == 0 && strcmp(name + 8, adapters[i].guid) == 0) {
			bound = card_of(&adapters[i]);
			return end(bound >= 0 ? SUCCESS : OPEN_DEVICE_FAILED);
		}
	return end(OPEN_DEVICE_FAILED);
}

int WLANCloseDevHandle(void)
{
	card_t *card = begin();
	bound = -1;
	return end(card ? SUCCESS : FAILURE);
}

int WLANGetSSId(char **ssid)
{
	card_t *card = begin();
	if (card == NULL || card->ssid[0] == '\0')
		return end(QUERY_OID_FAILED);
	give_string(ssid, card->ssid);
	return end(SUCCESS);
}

int WLANSetSSId(char **ssid, int *length)
{
	card_t *card = begin();
	if (card == NULL || *ssid == NULL)
		return end(FAILURE);
	snprintf(card->ssid, sizeof card->ssid, "%.*s", *length, *ssid);
	card->radio = 1;
	return end(SUCCESS);
}

int WLANDisassociate(void)
{
	card_t *card = begin();
	if (card == NULL)
		return end(FAILURE);
	card->radio = 0;
	card->ssid[0] = '\0';
	return end(SUCCESS);
}

int WLANGetAPList(void **list, int *count)
{
	card_t *card = begin();
	ap_record *records;
	int i;

	*list = NULL;
	*count = 0;
	if (card == NULL || !card->radio)
		return end(QUERY_OID_FAILED);
	if ((records = calloc(ap_count + 1, sizeof *records)) == NULL)
		return end(FAILURE);
	for (i = 0; i < ap_count; i++) {
		copy(records[i].ssid, sizeof records[i].ssid, aps[i].ssid);
		copy(records[i].mac_address, sizeof records[i].mac_address, aps[i].bssid);
		records[i].rssi = aps[i].rssi;
		records[i].channel = aps[i].frequency;
		records[i].is_infrastructure = aps[i].infrastructure;
		records[i].secured = aps[i].key[0] != '\0';
	}
	*list = records;
	*count = ap_count;
	return end(SUCCESS);
}

int WLANGetAssociatedAP(char **mac_address)
{
	card_t *card = begin();
	ap_t *ap = card ? associated_ap(card) : NULL;
	if (ap == NULL)
		return end(QUERY_OID_FAILED);
	give_string(mac_address, ap->bssid);
	return end(SUCCESS);
}

int WLANGetSignalStrength(int *rssi)
{
	card_t *card = begin();
	ap_t *ap = card ? associated_ap(card) : NULL;
	if (ap == NULL)
		return end(QUERY_OID_FAILED);
	*rssi = ap->rssi;
	return end(SUCCESS);
}

int WLANRemoveWEPKey(int *key_index)
{
	card_t *card = begin();
	if (card == NULL)
		return end(FAILURE);
	card->key[0] = '\0';
	return end(SUCCESS);
}

/* A hex key (6162636465) is stored decoded (abcde), as the card would use it. */
int WLANSetWEPKey(const char *key, int key_index, int *authentication, int *wep_status, int is_hex)
{
	card_t *card = begin();
	size_t i;
	if (card == NULL)
		return end(FAILURE);
	if (*wep_status == WEP_ENABLED && (key == NULL || *key == '\0'))
		return end(INVALID_ARGUMENT);
	if (is_hex) {
		unsigned byte;
		for (i = 0; key[2 * i] && i < sizeof card->key - 1 && sscanf(key + 2 * i, "%2x", &byte) == 1; i++)
			card->key[i] = (char)byte;
		card->key[i] = '\0';
	} else
		copy(card->key, sizeof card->key, key ? key : "");
	card->authentication = *authentication;
	card->wep_status = *wep_status;
	return end(SUCCESS);
}

int WLANSetNetworkMode(int *mode)
{
	card_t *card = begin();
	if (card == NULL)
		return end(FAILURE);
	card->mode = *mode;
	return end(SUCCESS);
}

int WLANSetPowerMode(int *power_mode)
{
	card_t *card = begin();
	if (card == NULL)
		return end(FAILURE);
	card->power_mode = *power_mode;
	return end(SUCCESS);
}

/* For the WMI stand-in (MSNdis_80211_BaseServiceSetIdentifier): 1 and the AP's 6-byte MAC when the
 * card with this GUID is associated, else 0. */
int StubGetAssociatedAP(const char *guid, unsigned char *mac_address)
{
	int i, j;
	begin();
	for (i = 0; i < card_count; i++)
		if (strcmp(cards[i].guid, guid) == 0) {
			ap_t *ap = associated_ap(&cards[i]);
			unsigned byte;
			for (j = 0; ap && j < 6 && sscanf(ap->bssid + 2 * j, "%2x", &byte) == 1; j++)
				mac_address[j] = (unsigned char)byte;
			return end(ap != NULL);
		}
	return end(0);
}

/* GetIfTable: a row count, then one MIB_IFROW per adapter with its description and counters. */
unsigned GetIfTable(void *table, unsigned *size, int order)
{
	unsigned needed;
	int i;
	begin();
	needed = sizeof(unsigned) + adapter_count * sizeof(if_row);
	if (table == NULL || *size < needed) {
		*size = needed;
		return end(ERROR_INSUFFICIENT_BUFFER);
	}
	memset(table, 0, needed);
	*(unsigned *)table = adapter_count;
	for (i = 0; i < adapter_count; i++) {
		if_row *row = (if_row *)((char *)table + sizeof(unsigned)) + i;
		row->index = i + 1;
		row->descr_len = strlen(adapters[i].description) + 1;
		copy((char *)row->descr, sizeof row->descr, adapters[i].description);
		row->in_ucast = adapters[i].in_ucast;
		row->out_ucast = adapters[i].out_ucast;
		row->out_nucast = adapters[i].out_nucast;
		row->out_errors = adapters[i].out_errors;
	}
	return end(SUCCESS);
}

/* Stand-in for the simulator and its native SimConnect library: it is not the real SimConnect,
 * only enough of it for SimConnectAdapter to run on a machine with no simulator.
 * The simulator is a plain text file named by SIMCONNECT_STUB_FILE, read again for each data reply:
 *   <simulation variable>=<value>                    e.g. PLANE LATITUDE=44.8283, COM ACTIVE FREQUENCY:1=118.3
 *   AIRPORT=<ident> <region> <latitude> <longitude>
 *   FREQUENCY=<airport> <type code> <frequency in Hz> <name>
 * Build: cc -shared -fPIC -o <dir>/libSimConnect.dll.so stubs/simconnect/SimConnect.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define E_FAIL ((int)0x80004005)
#define MAX_DEFINITIONS 8
#define MAX_VARIABLES 32
#define MAX_REQUESTS 8
#define MAX_LINES 512

typedef struct Packet { struct Packet *next; uint32_t size; unsigned char data[]; } Packet;
typedef struct { uint32_t id, count; char names[MAX_VARIABLES][64]; } Definition;
typedef struct { uint32_t request, definition, object; double due; } Request;

static struct {
	int open, quit;
	uint32_t sent;
	Definition definitions[MAX_DEFINITIONS];
	int definitionCount;
	Request requests[MAX_REQUESTS];
	int requestCount;
	uint32_t facilityDefinition;
	int facilityFrequencies;
	Packet *head, *tail, *handed;
} connection;

static char lines[MAX_LINES][256];

static const char *File(void) { const char *path = getenv("SIMCONNECT_STUB_FILE"); return path && *path && access(path, R_OK) == 0 ? path : NULL; }

/* Reads the file into lines; returns the number of lines read. */
static int Load(void)
{
	const char *path = File();
	FILE *file = path ? fopen(path, "r") : NULL;
	int count = 0;
	if (!file) return 0;
	while (count < MAX_LINES && fgets(lines[count], sizeof lines[count], file))
	{
		lines[count][strcspn(lines[count], "\r\n")] = 0;
		if (lines[count][0] && lines[count][0] != '#') count++;
	}
	fclose(file);
	return count;
}

/* The text after "key=" on a loaded line, or NULL. */
static const char *Value(const char *line, const char *key)
{
	size_t length = strlen(key);
	return strncmp(line, key, length) == 0 && line[length] == '=' ? line + length + 1 : NULL;
}

static double Now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

static void Put32(unsigned char *at, uint32_t value) { for (int i = 0; i < 4; i++) at[i] = (unsigned char)(value >> (8 * i)); }
static void PutDouble(unsigned char *at, double value) { uint64_t bits; memcpy(&bits, &value, 8); for (int i = 0; i < 8; i++) at[i] = (unsigned char)(bits >> (8 * i)); }

/* Queues a zeroed reply of that size with its header: size, version, id. */
static unsigned char *Queue(uint32_t size, uint32_t id)
{
	Packet *packet = calloc(1, sizeof(Packet) + size);
	packet->size = size;
	Put32(packet->data, size); Put32(packet->data + 4, 6); Put32(packet->data + 8, id);
	if (connection.tail) connection.tail->next = packet; else connection.head = packet;
	connection.tail = packet;
	return packet->data;
}

static void Drain(void)
{
	while (connection.head) { Packet *next = connection.head->next; free(connection.head); connection.head = next; }
	connection.tail = NULL;
}

static void Clear(void)
{
	Drain();
	free(connection.handed);
	memset(&connection, 0, sizeof connection);
}

static Definition *Find(uint32_t id)
{
	for (int i = 0; i < connection.definitionCount; i++) if (connection.definitions[i].id == id) return &connection.definitions[i];
	return NULL;
}

static int Valid(void *handle) { return connection.open && handle == &connection; }

int SimConnect_Open(void **handle, const char *name, void *window, uint32_t userEvent, void *eventHandle, uint32_t configIndex)
{
	(void)name; (void)window; (void)userEvent; (void)eventHandle; (void)configIndex;
	*handle = NULL;
	if (!File()) return E_FAIL;
	Clear();
	connection.open = 1;
	strcpy((char *)Queue(12 + 256, 2) + 12, "Simulateur de substitution SimConnect");
	*handle = &connection;
	return 0;
}

int SimConnect_Close(void *handle)
{
	if (!Valid(handle)) return E_FAIL;
	Clear();
	return 0;
}

int SimConnect_AddToDataDefinition(void *handle, uint32_t definition, const char *name, const char *units, uint32_t type, float epsilon, uint32_t datum)
{
	(void)units; (void)epsilon; (void)datum;
	if (!Valid(handle) || type != 4 /* FLOAT64 */) return E_FAIL;
	Definition *found = Find(definition);
	if (!found && connection.definitionCount < MAX_DEFINITIONS) { found = &connection.definitions[connection.definitionCount++]; found->id = definition; }
	if (!found || found->count >= MAX_VARIABLES) return E_FAIL;
	snprintf(found->names[found->count++], 64, "%s", name);
	connection.sent++;
	return 0;
}

int SimConnect_RequestDataOnSimObject(void *handle, uint32_t request, uint32_t definition, uint32_t objectId, uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit)
{
	(void)period; (void)flags; (void)origin; (void)interval; (void)limit;
	if (!Valid(handle) || connection.requestCount >= MAX_REQUESTS) return E_FAIL;
	connection.requests[connection.requestCount++] = (Request){ request, definition, objectId, 0 };
	connection.sent++;
	return 0;
}

int SimConnect_AddToFacilityDefinition(void *handle, uint32_t definition, const char *field)
{
	if (!Valid(handle)) return E_FAIL;
	connection.facilityDefinition = definition;
	if (strcmp(field, "OPEN FREQUENCY") == 0) connection.facilityFrequencies = 1;
	connection.sent++;
	return 0;
}

int SimConnect_RequestFacilitiesList(void *handle, uint32_t type, uint32_t request)
{
	if (!Valid(handle) || type != 0 /* airports */) return E_FAIL;
	int count = Load(), airports = 0;
	for (int i = 0; i < count; i++) if (Value(lines[i], "AIRPORT")) airports++;
	unsigned char *packet = Queue(28 + 33 * airports, 18);
	Put32(packet + 12, request); Put32(packet + 16, airports); Put32(packet + 20, 0); Put32(packet + 24, 1);
	unsigned char *entry = packet + 28;
	for (int i = 0; i < count; i++)
	{
		const char *value = Value(lines[i], "AIRPORT");
		char ident[7] = "", region[4] = "";
		double latitude = 0, longitude = 0;
		if (!value) continue;
		sscanf(value, "%6s %3s %lf %lf", ident, region, &latitude, &longitude);
		memcpy(entry, ident, 6); memcpy(entry + 6, region, 3);
		PutDouble(entry + 9, latitude); PutDouble(entry + 17, longitude); PutDouble(entry + 25, 0);
		entry += 33;
	}
	connection.sent++;
	return 0;
}

int SimConnect_RequestFacilityData(void *handle, uint32_t definition, uint32_t request, const char *ident, const char *region)
{
	(void)region;
	if (!Valid(handle) || definition != connection.facilityDefinition) return E_FAIL;
	int count = Load(), index = 0;
	for (int i = 0; connection.facilityFrequencies && i < count; i++)
	{
		const char *value = Value(lines[i], "FREQUENCY");
		char airport[8] = "", name[64] = "";
		int type = 0, hertz = 0;
		if (!value || sscanf(value, "%7s %d %d %63[^\n]", airport, &type, &hertz, name) < 3 || strcmp(airport, ident) != 0) continue;
		unsigned char *packet = Queue(112, 29);
		Put32(packet + 12, request); Put32(packet + 16, request); Put32(packet + 24, 3 /* frequency */);
		Put32(packet + 28, 1); Put32(packet + 32, index++);
		Put32(packet + 40, (uint32_t)type); Put32(packet + 44, (uint32_t)hertz); memcpy(packet + 48, name, sizeof name);
	}
	Put32(Queue(16, 30) + 12, request);
	connection.sent++;
	return 0;
}

int SimConnect_GetLastSentPacketID(void *handle, uint32_t *packet)
{
	if (!Valid(handle)) return E_FAIL;
	*packet = connection.sent;
	return 0;
}

/* Data replies each second for every request, read from the file as it is now. */
static void Sample(void)
{
	double now = Now();
	int count = -1;
	for (int r = 0; r < connection.requestCount; r++)
	{
		Request *request = &connection.requests[r];
		Definition *definition = Find(request->definition);
		if (now < request->due) continue;
		request->due = now + 1;
		if (!definition) continue;
		if (count < 0) count = Load();
		unsigned char *packet = Queue(40 + 8 * definition->count, 8);
		Put32(packet + 12, request->request); Put32(packet + 16, request->object); Put32(packet + 20, request->definition);
		Put32(packet + 28, 1); Put32(packet + 32, 1); Put32(packet + 36, definition->count);
		for (uint32_t v = 0; v < definition->count; v++)
		{
			double value = 0;
			for (int i = 0; i < count; i++) { const char *text = Value(lines[i], definition->names[v]); if (text) value = atof(text); }
			PutDouble(packet + 40 + 8 * v, value);
		}
	}
}

int SimConnect_GetNextDispatch(void *handle, void **data, uint32_t *size)
{
	if (!Valid(handle)) return E_FAIL;
	free(connection.handed);
	connection.handed = NULL;
	if (!File())
	{
		/* The simulator quits when its file is gone: QUIT once, then nothing. */
		if (connection.quit) return E_FAIL;
		connection.quit = 1;
		Drain();
		Queue(12, 3);
	}
	else Sample();
	Packet *packet = connection.head;
	if (!packet) return E_FAIL;
	connection.head = packet->next;
	if (!connection.head) connection.tail = NULL;
	connection.handed = packet;
	*data = packet->data;
	*size = packet->size;
	return 0;
}

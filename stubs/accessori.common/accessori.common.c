/*
 * Stand-in for the maker's accessori.common runtime, which no registry serves: it carries the
 * calls between an Accessori client and server, and exports every function that the C# CWrapper
 * declares, and no other.
 *
 * Client and server stand on two sides of a boundary, as in two processes. The handle that
 * accessori_accessor__connect returns is a remote handle of the server's accessor: it forwards
 * each method to its original. An object handle that crosses the boundary through a remote
 * handle's method, as an argument or as a result, becomes a remote handle of it on the other
 * side; a remote handle that crosses back becomes its original again. Strings and data are
 * values and cross as they are. A handle that a method returns is a new reference that the
 * caller releases; handles passed in are lent for the call.
 */
#include <stdlib.h>
#include <string.h>

typedef struct handle handle;
typedef void (*release_fn)(handle *);

struct handle {
    int refs;
    void *data;
    int language;
    release_fn on_release;
    handle *original;      /* for a remote handle: the other side's handle it stands for */
    void *methods;         /* copy of the method table, in the field order of the C# IXDelegates struct */
};

/* An array of ints with one reference, which __remove_ref releases. */
typedef struct data {
    int length;
    int values[];
} data;

typedef struct {
    handle *(*open_session)(handle *, handle *client, const char *clientName);
} accessor_methods;

typedef struct {
    void (*connect_service_control)(handle *, int deviceId, const char *deviceIp);
    void (*disconnect_service_control)(handle *);
    void (*open_port)(handle *, int type);
    void (*close_port)(handle *, int type);
    void (*engine_connection_available)(handle *);
    void (*set_epc)(handle *, handle *epc);
    void (*reset_epc)(handle *);
    void (*disconnect_sequence_starting)(handle *);
    handle *(*get_port)(handle *, int type);
    void (*subscribe)(handle *, int eventId, handle *client);
    void (*unsubscribe)(handle *);
    void (*close)(handle *);
} session_methods;

typedef struct {
    handle *(*create_command)(handle *, int commandId);
    void (*send_message)(handle *, handle *message, handle *result);
} port_methods;

typedef struct {
    int (*get_command_id)(handle *);
    int (*get_numeric_parameter)(handle *, int parameterId);
    unsigned char (*get_bool_parameter)(handle *, int parameterId);
    char *(*get_string_parameter)(handle *, int parameterId);
    data *(*get_octet_string_parameter)(handle *, int parameterId, int *parameterSize);
    unsigned char (*is_null_parameter)(handle *, int parameterId);
    void (*set_numeric_parameter)(handle *, int parameterId, int parameterSize, int value);
    void (*set_bool_parameter)(handle *, int parameterId, int parameterSize, unsigned char value);
    void (*set_string_parameter)(handle *, int parameterId, const char *value);
    void (*set_octet_string_parameter)(handle *, int parameterId, int parameterSize, data *value);
} message_methods;

typedef struct {
    void (*event_notify)(handle *, handle *eventMessage);
} event_client_methods;

typedef struct {
    void (*connect_sequence_complete)(handle *);
    void (*disconnect_sequence_complete)(handle *);
    void (*connection_error)(handle *);
} epc_methods;

typedef struct {
    void (*confirmed)(handle *);
} monitor_methods;

typedef struct {
    void (*connected)(handle *);
    void (*prepare_for_disconnect)(handle *, handle *disconnectMonitor);
    void (*prepare_for_synchronization)(handle *, handle *synchronizeMonitor);
} session_client_methods;

typedef struct {
    void (*reply_received)(handle *, handle *reply);
    void (*message_failed)(handle *);
} message_result_methods;

/* The accessor handle constructed last (by AccessorConnector.RegisterServer), while it lives. */
static handle *server;

static handle *construct(const void *methods, size_t size, void *data, int language, release_fn on_release)
{
    handle *h = calloc(1, sizeof *h + size);
    h->refs = 1;
    h->data = data;
    h->language = language;
    h->on_release = on_release;
    h->methods = memcpy(h + 1, methods, size);
    return h;
}

static int add_ref(handle *h)
{
    return h ? __atomic_add_fetch(&h->refs, 1, __ATOMIC_SEQ_CST) : 0;
}

static void remove_ref(handle *h)
{
    if (!h || __atomic_sub_fetch(&h->refs, 1, __ATOMIC_SEQ_CST) > 0)
        return;
    if (h == server)
        server = NULL;
    if (h->on_release)
        h->on_release(h);
    remove_ref(h->original);
    free(h);
}

static int try_add_ref(handle *h)
{
    int refs = h ? __atomic_load_n(&h->refs, __ATOMIC_SEQ_CST) : 0;
    while (refs > 0 && !__atomic_compare_exchange_n(&h->refs, &refs, refs + 1, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST))
        ;
    return refs > 0;
}

/* The handle that stands for h on the other side of the boundary, as a new reference. */
static handle *cross(handle *h)
{
    handle *remote;
    if (!h)
        return NULL;
    if (h->original) {
        add_ref(h->original);
        return h->original;
    }
    remote = calloc(1, sizeof *remote);
    remote->refs = 1;
    remote->original = h;
    add_ref(h);
    return remote;
}

/* Where the methods of h run: its original's side for a remote handle. */
static handle *target(handle *h)
{
    return h->original ? h->original : h;
}

/* An argument lent to a method of h for the call, on the side where that method runs. */
static handle *lend(handle *h, handle *argument)
{
    if (h->original)
        return cross(argument);
    add_ref(argument);
    return argument;
}

/* A result of a method of h, brought to the caller's side. */
static handle *bring(handle *h, handle *result)
{
    handle *brought;
    if (!h->original)
        return result;
    brought = cross(result);
    remove_ref(result);
    return brought;
}

#define CALL(kind, h, method, ...) ((const kind##_methods *)target(h)->methods)->method(target(h), ##__VA_ARGS__)

#define REFERENCES(kind)                                                                  \
    int accessori_##kind##__add_ref(handle *h) { return add_ref(h); }                     \
    void accessori_##kind##__remove_ref(handle *h) { remove_ref(h); }                     \
    int accessori_##kind##__try_add_ref(handle *h) { return try_add_ref(h); }             \
    void *accessori_##kind##__data(handle *h) { return h->data; }                         \
    int accessori_##kind##__is_local(handle *h, int language)                             \
    {                                                                                     \
        return !h->original && h->language == language;                                  \
    }

#define KIND(kind)                                                                        \
    REFERENCES(kind)                                                                      \
    handle *accessori_##kind##__construct(kind##_methods methods, void *data, int language, release_fn on_release) \
    {                                                                                     \
        return construct(&methods, sizeof methods, data, language, on_release);           \
    }

char *accessori_string__construct(const char *value)
{
    return strdup(value);
}

void accessori_string__destruct(char *value)
{
    free(value);
}

data *accessori_data__construct(int length)
{
    data *d = calloc(1, sizeof *d + length * sizeof(int));
    d->length = length;
    return d;
}

void accessori_data__remove_ref(data *d)
{
    free(d);
}

int accessori_data__get_length(data *d) { return d->length; }
void accessori_data_set(data *d, int element, int value) { d->values[element] = value; }
int accessori_data_get(data *d, int element) { return d->values[element]; }

REFERENCES(accessor)

handle *accessori_accessor__construct(accessor_methods methods, void *data, int language, release_fn on_release)
{
    return server = construct(&methods, sizeof methods, data, language, on_release);
}

handle *accessori_accessor__connect(void)
{
    return cross(server);
}

handle *accessori_accessor_open_session(handle *h, handle *client, const char *clientName)
{
    handle *lent, *session;
    if (!h)
        return NULL;
    lent = lend(h, client);
    session = bring(h, CALL(accessor, h, open_session, lent, clientName));
    remove_ref(lent);
    return session;
}

KIND(session)

void accessori_session_connect_service_control(handle *h, int deviceId, const char *deviceIp) { CALL(session, h, connect_service_control, deviceId, deviceIp); }
void accessori_session_disconnect_service_control(handle *h) { CALL(session, h, disconnect_service_control); }
void accessori_session_open_port(handle *h, int type) { CALL(session, h, open_port, type); }
void accessori_session_close_port(handle *h, int type) { CALL(session, h, close_port, type); }
void accessori_session_engine_connection_available(handle *h) { CALL(session, h, engine_connection_available); }
void accessori_session_reset_epc(handle *h) { CALL(session, h, reset_epc); }
void accessori_session_disconnect_sequence_starting(handle *h) { CALL(session, h, disconnect_sequence_starting); }
void accessori_session_unsubscribe(handle *h) { CALL(session, h, unsubscribe); }
void accessori_session_close(handle *h) { CALL(session, h, close); }

void accessori_session_set_epc(handle *h, handle *epc)
{
    handle *lent = lend(h, epc);
    CALL(session, h, set_epc, lent);
    remove_ref(lent);
}

handle *accessori_session_get_port(handle *h, int type)
{
    return bring(h, CALL(session, h, get_port, type));
}

void accessori_session_subscribe(handle *h, int eventId, handle *client)
{
    handle *lent = lend(h, client);
    CALL(session, h, subscribe, eventId, lent);
    remove_ref(lent);
}

KIND(port)

handle *accessori_port_create_command(handle *h, int commandId)
{
    return bring(h, CALL(port, h, create_command, commandId));
}

void accessori_port_send_message(handle *h, handle *message, handle *result)
{
    handle *lentMessage = lend(h, message), *lentResult = lend(h, result);
    CALL(port, h, send_message, lentMessage, lentResult);
    remove_ref(lentMessage);
    remove_ref(lentResult);
}

KIND(message)

int accessori_message_get_command_id(handle *h) { return CALL(message, h, get_command_id); }
int accessori_message_get_numeric_parameter(handle *h, int parameterId) { return CALL(message, h, get_numeric_parameter, parameterId); }
unsigned char accessori_message_get_bool_parameter(handle *h, int parameterId) { return CALL(message, h, get_bool_parameter, parameterId); }
char *accessori_message_get_string_parameter(handle *h, int parameterId) { return CALL(message, h, get_string_parameter, parameterId); }
data *accessori_message_get_octet_string_parameter(handle *h, int parameterId, int *parameterSize) { return CALL(message, h, get_octet_string_parameter, parameterId, parameterSize); }
unsigned char accessori_message_is_null_parameter(handle *h, int parameterId) { return CALL(message, h, is_null_parameter, parameterId); }
void accessori_message_set_numeric_parameter(handle *h, int parameterId, int parameterSize, int value) { CALL(message, h, set_numeric_parameter, parameterId, parameterSize, value); }
void accessori_message_set_bool_parameter(handle *h, int parameterId, int parameterSize, unsigned char value) { CALL(message, h, set_bool_parameter, parameterId, parameterSize, value); }
void accessori_message_set_string_parameter(handle *h, int parameterId, const char *value) { CALL(message, h, set_string_parameter, parameterId, value); }
void accessori_message_set_octet_string_parameter(handle *h, int parameterId, int parameterSize, data *value) { CALL(message, h, set_octet_string_parameter, parameterId, parameterSize, value); }

KIND(event_client)

void accessori_event_client_event_notify(handle *h, handle *eventMessage)
{
    handle *lent = lend(h, eventMessage);
    CALL(event_client, h, event_notify, lent);
    remove_ref(lent);
}

KIND(epc)

void accessori_epc_connect_sequence_complete(handle *h) { CALL(epc, h, connect_sequence_complete); }
void accessori_epc_disconnect_sequence_complete(handle *h) { CALL(epc, h, disconnect_sequence_complete); }
void accessori_epc_connection_error(handle *h) { CALL(epc, h, connection_error); }

KIND(monitor)

void accessori_monitor_confirmed(handle *h) { CALL(monitor, h, confirmed); }

KIND(session_client)

void accessori_session_client_connected(handle *h) { CALL(session_client, h, connected); }

void accessori_session_client_prepare_for_disconnect(handle *h, handle *disconnectMonitor)
{
    handle *lent = lend(h, disconnectMonitor);
    CALL(session_client, h, prepare_for_disconnect, lent);
    remove_ref(lent);
}

void accessori_session_client_prepare_for_synchronization(handle *h, handle *synchronizeMonitor)
{
    handle *lent = lend(h, synchronizeMonitor);
    CALL(session_client, h, prepare_for_synchronization, lent);
    remove_ref(lent);
}

KIND(message_result)

void accessori_message_result_reply_received(handle *h, handle *reply)
{
    handle *lent = lend(h, reply);
    CALL(message_result, h, reply_received, lent);
    remove_ref(lent);
}

void accessori_message_result_message_failed(handle *h) { CALL(message_result, h, message_failed); }

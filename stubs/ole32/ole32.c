/*
 * Stand-in for Windows' COM class table in ole32.dll: a local server registers its class
 * objects here and a client in the same process gets them back. Built to libole32.so beside
 * OfficeIntegrationServer.exe, where [DllImport("ole32.dll")] finds it under Mono.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef struct { uint8_t bytes[16]; } GUID;

typedef struct IUnknown IUnknown;
typedef struct {
    int32_t (*QueryInterface)(IUnknown *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *vtbl; };

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_OUTOFMEMORY ((int32_t)0x8007000E)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)
#define CO_E_OBJNOTREG ((int32_t)0x800401FB)
#define MAX_CLASSES 64

static struct { uint32_t cookie; GUID clsid; IUnknown *object; } classes[MAX_CLASSES];
static uint32_t last_cookie;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

int32_t CoRegisterClassObject(const GUID *clsid, IUnknown *object, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    int32_t result = E_OUTOFMEMORY;
    if (!clsid || !object || !cookie)
        return E_INVALIDARG;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_CLASSES; i++) {
        if (classes[i].cookie == 0) {
            object->vtbl->AddRef(object);
            classes[i].cookie = *cookie = ++last_cookie;
            classes[i].clsid = *clsid;
            classes[i].object = object;
            result = S_OK;
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    return result;
}

int32_t CoRevokeClassObject(uint32_t cookie)
{
    IUnknown *object = NULL;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_CLASSES && cookie; i++) {
        if (classes[i].cookie == cookie) {
            object = classes[i].object;
            memset(&classes[i], 0, sizeof classes[i]);
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (!object)
        return CO_E_OBJNOTREG;
    object->vtbl->Release(object);
    return S_OK;
}

int32_t CoGetClassObject(const GUID *clsid, uint32_t context, void *server_info, const GUID *iid, void **result)
{
    IUnknown *object = NULL;
    if (!clsid || !iid || !result)
        return E_INVALIDARG;
    *result = NULL;
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_CLASSES; i++) {
        if (classes[i].cookie && memcmp(&classes[i].clsid, clsid, sizeof *clsid) == 0) {
            object = classes[i].object;
            object->vtbl->AddRef(object);
            break;
        }
    }
    pthread_mutex_unlock(&table_lock);
    if (!object)
        return REGDB_E_CLASSNOTREG;
    int32_t hr = object->vtbl->QueryInterface(object, iid, result);
    object->vtbl->Release(object);
    return hr;
}

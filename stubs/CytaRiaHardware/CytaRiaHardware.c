/* Stand-in for CytaRiaHardware.dll, the native gimbal and lamp device: a simulated device that
 * keeps its state in memory. Built as libCytaRiaHardware.so, the name Mono looks for. */
#include <pthread.h>
#include <stdbool.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define DIRECTIONS 3           /* pan, tilt, roll */
#define LAMPS 4
#define SIMULATED_SYSTEM_TYPE 1u
#define MOVE_TIME_US 10000     /* how long a move takes when the caller does not wait */

typedef void (*SensorCallback)(int direction, bool state);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static bool hardwareReady, motorsReady;
static double positions[DIRECTIONS], speeds[DIRECTIONS];
static bool lamps[LAMPS];
static SensorCallback sensorCallback;

/* Checks every direction before anything is stored, so a refused call changes nothing. */
static bool valid_directions(const int *directions, const double *values, int count)
{
    if (!motorsReady || directions == NULL || values == NULL || count < 0)
        return false;
    for (int i = 0; i < count; i++)
        if (directions[i] < 0 || directions[i] >= DIRECTIONS)
            return false;
    return true;
}

/* Stores each value under its direction in table, or nothing when a direction is refused. */
static bool store_values(double *table, const int *directions, const double *values, int count)
{
    pthread_mutex_lock(&lock);
    bool ok = valid_directions(directions, values, count);
    if (ok)
        for (int i = 0; i < count; i++)
            table[directions[i]] = values[i];
    pthread_mutex_unlock(&lock);
    return ok;
}

static void report_moves_finished(const int *directions, int count)
{
    pthread_mutex_lock(&lock);
    SensorCallback callback = sensorCallback;
    pthread_mutex_unlock(&lock);
    if (callback != NULL)
        for (int i = 0; i < count; i++)
            callback(directions[i], true);
}

struct move { int count; int directions[]; };

static void *finish_move(void *arg)
{
    struct move *m = arg;
    usleep(MOVE_TIME_US);
    report_moves_finished(m->directions, m->count);
    free(m);
    return NULL;
}

bool InitHardware(const char *path)
{
    struct stat st;
    bool ok = path != NULL && stat(path, &st) == 0;
    pthread_mutex_lock(&lock);
    hardwareReady = ok;
    if (!ok)
        motorsReady = false;
    pthread_mutex_unlock(&lock);
    return ok;
}

bool InitMotors(void)
{
    pthread_mutex_lock(&lock);
    motorsReady = hardwareReady;
    pthread_mutex_unlock(&lock);
    return motorsReady;
}

/* bWait arrives as a four-byte int: the import gives it no one-byte marshalling. */
bool SetPosition(const int *directions, const double *values, int count, int wait)
{
    bool ok = store_values(positions, directions, values, count);
    if (!ok || count == 0)
        return ok;

    if (wait) {
        report_moves_finished(directions, count);
        return true;
    }
    struct move *m = malloc(sizeof(struct move) + sizeof(int) * count);
    if (m == NULL)
        return false;
    m->count = count;
    for (int i = 0; i < count; i++)
        m->directions[i] = directions[i];
    pthread_t thread;
    if (pthread_create(&thread, NULL, finish_move, m) != 0) {
        free(m);
        return false;
    }
    pthread_detach(thread);
    return true;
}

bool SetSpeed(const int *directions, const double *values, int count)
{
    return store_values(speeds, directions, values, count);
}

unsigned int GetSystemType(void)
{
    return SIMULATED_SYSTEM_TYPE;
}

/* Keeps the callback for the moves to come; answers 0, no error. */
unsigned int SubscribeToSensorUpdate(SensorCallback callback)
{
    pthread_mutex_lock(&lock);
    sensorCallback = callback;
    pthread_mutex_unlock(&lock);
    return 0;
}

bool SetLampState(int indicator, bool state)
{
    if (indicator < 0 || indicator >= LAMPS)
        return false;
    pthread_mutex_lock(&lock);
    lamps[indicator] = state;
    pthread_mutex_unlock(&lock);
    return true;
}

bool GetLampState(int indicator)
{
    if (indicator < 0 || indicator >= LAMPS)
        return false;
    pthread_mutex_lock(&lock);
    bool state = lamps[indicator];
    pthread_mutex_unlock(&lock);
    return state;
}

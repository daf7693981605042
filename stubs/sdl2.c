/* Stand-in for SDL2 with game controllers that have an accelerometer: no controller can be plugged into these
   machines, and SDL2's virtual joysticks have no sensors. It holds only the functions that src/Program.cs
   imports. AURIFI_ACCEL_SAMPLES names one file per controller, separated by ':'. Each
   SDL_GameControllerGetSensorData call reads the next "x y z" line of that controller's file and answers 0, or -1
   once the file has no more lines. stubs/start builds it as SDL2.dll. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SDL_SENSOR_ACCEL 1

static FILE *samples[8];
static const char *error = "";
static int controllerCount;

int SDL_InitSubSystem(unsigned int flags)
{
    const char *paths = getenv("AURIFI_ACCEL_SAMPLES");
    char list[4096];
    snprintf(list, sizeof list, "%s", paths ? paths : "");
    for (char *path = strtok(list, ":"); path && controllerCount < 8; path = strtok(NULL, ":")) {
        if (!(samples[controllerCount++] = fopen(path, "r"))) break;
    }
    if (controllerCount == 0 || !samples[controllerCount - 1]) {
        error = "AURIFI_ACCEL_SAMPLES names no readable file";
        return -1;
    }
    return 0;
}

void SDL_QuitSubSystem(unsigned int flags)
{
    for (; controllerCount > 0; controllerCount--) {
        if (samples[controllerCount - 1]) fclose(samples[controllerCount - 1]);
    }
}

int SDL_NumJoysticks(void) { return controllerCount; }

int SDL_IsGameController(int index) { return index < controllerCount; }

void *SDL_GameControllerOpen(int index) { return index < controllerCount ? &samples[index] : NULL; }

const char *SDL_GameControllerName(void *gamecontroller) { return "Aurifi stand-in controller"; }

void SDL_GameControllerClose(void *gamecontroller) {}

int SDL_GameControllerHasSensor(void *gamecontroller, int type) { return type == SDL_SENSOR_ACCEL; }

int SDL_GameControllerSetSensorEnabled(void *gamecontroller, int type, int enabled) { return type == SDL_SENSOR_ACCEL ? 0 : -1; }

int SDL_GameControllerGetSensorData(void *gamecontroller, int type, float *data, int count)
{
    char line[256];
    float value[3];
    FILE *file = *(FILE **)gamecontroller;
    if (type != SDL_SENSOR_ACCEL || !file || !fgets(line, sizeof line, file)) return -1;
    if (sscanf(line, "%f %f %f", &value[0], &value[1], &value[2]) != 3) return -1;
    for (int i = 0; i < count && i < 3; i++) data[i] = value[i];
    return 0;
}

void SDL_GameControllerUpdate(void) {}

const char *SDL_GetError(void) { return error; }

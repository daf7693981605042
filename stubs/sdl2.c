/* Stand-in for SDL2 with one game controller that has an accelerometer: no controller can be plugged into these
   machines, and SDL2's virtual joysticks have no sensors. It holds only the 13 functions that src/Program.cs
   imports. Each SDL_GameControllerGetSensorData call reads the next "x y z" line of the file named by
   AURIFI_ACCEL_SAMPLES and answers 0, or -1 once the file has no more lines. stubs/start builds it as SDL2.dll. */
#include <stdio.h>
#include <stdlib.h>

#define SDL_SENSOR_ACCEL 1

static FILE *samples;
static const char *error = "";
static int controller;

int SDL_InitSubSystem(unsigned int flags)
{
    const char *path = getenv("AURIFI_ACCEL_SAMPLES");
    samples = path ? fopen(path, "r") : NULL;
    if (!samples) {
        error = "AURIFI_ACCEL_SAMPLES names no readable file";
        return -1;
    }
    return 0;
}

void SDL_QuitSubSystem(unsigned int flags)
{
    if (samples) fclose(samples);
    samples = NULL;
}

int SDL_NumJoysticks(void) { return 1; }

int SDL_IsGameController(int index) { return index == 0; }

void *SDL_GameControllerOpen(int index) { return index == 0 ? &controller : NULL; }

const char *SDL_GameControllerName(void *gamecontroller) { return "Aurifi stand-in controller"; }

void SDL_GameControllerClose(void *gamecontroller) {}

int SDL_GameControllerHasSensor(void *gamecontroller, int type) { return type == SDL_SENSOR_ACCEL; }

int SDL_GameControllerSetSensorEnabled(void *gamecontroller, int type, int enabled) { return type == SDL_SENSOR_ACCEL ? 0 : -1; }

int SDL_GameControllerGetSensorData(void *gamecontroller, int type, float *data, int count)
{
    char line[256];
    float value[3];
    if (type != SDL_SENSOR_ACCEL || !samples || !fgets(line, sizeof line, samples)) return -1;
    if (sscanf(line, "%f %f %f", &value[0], &value[1], &value[2]) != 3) return -1;
    for (int i = 0; i < count && i < 3; i++) data[i] = value[i];
    return 0;
}

void SDL_GameControllerUpdate(void) {}

const char *SDL_GetError(void) { return error; }

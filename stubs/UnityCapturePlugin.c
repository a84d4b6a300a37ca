/* Stand-in for the native UnityCapturePlugin, a Windows virtual-camera driver that this machine
   cannot have. It accepts frames and keeps count of them and of the last resize and mirror modes,
   answers with UnityCapture's result codes, and prints what it got when its instance is deleted. */
#include <stdio.h>
#include <stdlib.h>

enum { SUCCESS = 0, ERROR_PARAMETER = 101, ERROR_INVALIDCAPTUREINSTANCEPTR = 200 };

typedef struct { int device, frames, resizeMode, mirrorMode; } Instance;

Instance *CaptureCreateInstance(int capNum)
{
    Instance *instance = calloc(1, sizeof *instance);
    instance->device = capNum;
    return instance;
}

void CaptureDeleteInstance(Instance *instance)
{
    if (!instance) return;
    printf("UnityCapturePlugin stand-in: capture device %d got %d frames, last resize mode %d, mirror mode %d\n",
           instance->device, instance->frames, instance->resizeMode, instance->mirrorMode);
    fflush(stdout);
    free(instance);
}

int CaptureSendTexture(Instance *instance, void *nativeTexture, int timeout, int useDoubleBuffering,
                       int resizeMode, int mirrorMode, int isLinearColorSpace)
{
    if (!instance) return ERROR_INVALIDCAPTUREINSTANCEPTR;
    if (!nativeTexture) return ERROR_PARAMETER;
    instance->frames++;
    instance->resizeMode = resizeMode;
    instance->mirrorMode = mirrorMode;
    return SUCCESS;
}

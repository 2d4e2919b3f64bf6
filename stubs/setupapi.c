/* Stand-in for Windows' SetupAPI (setupapi.dll), built as libsetupapi.so for Mono. It answers the four
   calls that src/Program.cs makes over a list of devices read from the text file named by
   SETUPAPI_DEVICES: one device a line, its class GUID in braces, a space, then its hardware IDs
   separated by ';'. A call that fails leaves its error in errno, which Mono reads as the Win32 last
   error; one that succeeds leaves errno as it was. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define INVALID_HANDLE_VALUE ((void *)-1)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

typedef struct { uint32_t cbSize; GUID classGuid; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;

typedef struct { GUID classGuid; char *hardwareIds; } Device;

typedef struct { size_t count; Device *devices; } DeviceList;

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
  const char *path = getenv("SETUPAPI_DEVICES");
  FILE *file = path ? fopen(path, "r") : NULL;
  if (!file)
  {
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE_VALUE;
  }
  DeviceList *list = calloc(1, sizeof(DeviceList));
  char line[1024];
  while (fgets(line, sizeof line, file))
  {
    line[strcspn(line, "\r\n")] = 0;
    Device device = { 0 };
    unsigned int d[8];
    int ids = 0;
    if (sscanf(line, "{%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x} %n", &device.classGuid.data1, &device.classGuid.data2,
               &device.classGuid.data3, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &ids) < 11) continue;
    for (int i = 0; i < 8; i++) device.classGuid.data4[i] = (uint8_t)d[i];
    device.hardwareIds = strdup(ids ? line + ids : "");
    list->devices = realloc(list->devices, (list->count + 1) * sizeof(Device));
    list->devices[list->count++] = device;
  }
  fclose(file);
  return list;
}

int SetupDiEnumDeviceInfo(DeviceList *list, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
  if (memberIndex >= list->count)
  {
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
  }
  data->cbSize = sizeof(SP_DEVINFO_DATA);
  data->classGuid = list->devices[memberIndex].classGuid;
  data->devInst = memberIndex;
  data->reserved = NULL;
  return 1;
}

/* The hardware IDs come back as REG_MULTI_SZ: each ID in UTF-16 with a null after it, and one more
   null at the end. */
int SetupDiGetDeviceRegistryPropertyW(DeviceList *list, const SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *regDataType, uint8_t *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
  const char *ids = list->devices[data->devInst].hardwareIds;
  if (property != SPDRP_HARDWAREID || !*ids)
  {
    errno = ERROR_INVALID_DATA;
    return 0;
  }
  size_t length = strlen(ids) + 2;
  if (requiredSize) *requiredSize = (uint32_t)(length * 2);
  if (regDataType) *regDataType = REG_MULTI_SZ;
  if (bufferSize < length * 2)
  {
    errno = ERROR_INSUFFICIENT_BUFFER;
    return 0;
  }
  for (size_t i = 0; i < length; i++)
  {
    uint16_t c = (i < length - 2 && ids[i] != ';') ? (uint8_t)ids[i] : 0;
    memcpy(buffer + i * 2, &c, 2);
  }
  return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceList *list)
{
  if (!list || list == INVALID_HANDLE_VALUE)
  {
    errno = ERROR_INVALID_HANDLE;
    return 0;
  }
  for (size_t i = 0; i < list->count; i++) free(list->devices[i].hardwareIds);
  free(list->devices);
  free(list);
  return 1;
}

/* Stand-in for the kernel32.dll functions that SackRecover calls and that Mono's runtime does not
   answer. stubs/windows/run builds it and sends those calls here.

   Drives: STANDIN_DRIVES="D:=/abs/ntfs.img;E:=/abs/fat.img" backs each drive letter with a volume
   image; the N-th image is also \\.\PhysicalDriveN, holding its volume at offset 0. Error codes are
   left in errno, where Mono reads the last Win32 error. */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar;
enum { MaxDrives = 26, MaxHandles = 64 };
enum { ErrorFileNotFound = 2, ErrorInvalidHandle = 6, ErrorNotReady = 21, ErrorInvalidParameter = 87,
	ErrorInsufficientBuffer = 122, ErrorUnrecognizedVolume = 1005 };

static char letters[MaxDrives];
static char images[MaxDrives][PATH_MAX];
static int driveCount;
/* An open handle is a drive index (a volume or a physical drive) or a folder path. */
static struct { int used, drive, physical; char folder[PATH_MAX]; } handles[MaxHandles];

static void loadDrives(void) {
	/* Read at each call, so a table set by the running program takes effect. */
	driveCount = 0;
	const char *table = getenv("STANDIN_DRIVES");
	while (table && *table && driveCount < MaxDrives) {
		const char *end = strchr(table, ';');
		size_t length = end ? (size_t)(end - table) : strlen(table);
		if (length > 3 && table[1] == ':' && table[2] == '=' && length - 3 < PATH_MAX) {
			letters[driveCount] = (char)(table[0] & ~0x20);
			memcpy(images[driveCount], table + 3, length - 3);
			images[driveCount][length - 3] = 0;
			driveCount++;
		}
		table = end ? end + 1 : NULL;
	}
}

static void narrow(const wchar *text, char *out, size_t size) {
	size_t index = 0;
	for (; text[index] && index + 1 < size; index++) out[index] = (char)text[index];
	out[index] = 0;
}

/* Copies text into a caller's buffer as UTF-16; the return is the length, or the size needed. */
static unsigned widen(const char *text, wchar *out, unsigned size) {
	unsigned length = (unsigned)strlen(text);
	if (length + 1 > size) { errno = ErrorInsufficientBuffer; return length + 1; }
	for (unsigned index = 0; index <= length; index++) out[index] = (unsigned char)text[index];
	return length;
}

/* The drive of "X:" or "X:\", or -1. */
static int driveOf(const char *path) {
	loadDrives();
	for (int index = 0; index < driveCount; index++)
		if ((path[0] & ~0x20) == letters[index] && path[1] == ':' && (!path[2] || (path[2] == '\\' && !path[3]))) return index;
	return -1;
}

unsigned int GetACP(void) { return 65001; }

uint32_t GetLogicalDrives(void) {
	loadDrives();
	uint32_t mask = 0;
	for (int index = 0; index < driveCount; index++) mask |= 1u << (letters[index] - 'A');
	return mask;
}

/* Every drive in the table is fixed; anything else has no root (DRIVE_NO_ROOT_DIR). */
unsigned GetDriveTypeW(const wchar *root) {
	char path[8];
	narrow(root, path, sizeof path);
	return driveOf(path) >= 0 ? 3 : 1;
}

/* The file system's name as Windows gives it, read from the image's boot sector. */
int GetVolumeInformationW(const wchar *root, wchar *label, unsigned labelSize, uint32_t *serial,
	uint32_t *maximumComponent, uint32_t *flags, wchar *system, unsigned systemSize) {
	char path[8];
	unsigned char boot[512];
	narrow(root, path, sizeof path);
	int drive = driveOf(path);
	if (drive < 0) { errno = ErrorInvalidParameter; return 0; }
	FILE *image = fopen(images[drive], "rb");
	size_t read = image ? fread(boot, 1, sizeof boot, image) : 0;
	if (image) fclose(image);
	if (read != sizeof boot) { errno = ErrorNotReady; return 0; }
	const char *name = !memcmp(boot + 3, "NTFS    ", 8) ? "NTFS"
		: !memcmp(boot + 3, "EXFAT   ", 8) ? "exFAT"
		: !memcmp(boot + 82, "FAT32   ", 8) ? "FAT32"
		: !memcmp(boot + 54, "FAT", 3) ? "FAT" : NULL;
	if (!name) { errno = ErrorUnrecognizedVolume; return 0; }
	if (label && labelSize) label[0] = 0;
	if (serial) *serial = (uint32_t)drive;
	if (maximumComponent) *maximumComponent = 255;
	if (flags) *flags = 0;
	return widen(name, system, systemSize) < systemSize;
}

intptr_t CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t attributes, void *templateFile) {
	char path[PATH_MAX];
	struct stat status;
	int slot = 0;
	narrow(name, path, sizeof path);
	while (slot < MaxHandles && handles[slot].used) slot++;
	if (slot == MaxHandles) { errno = ErrorInvalidParameter; return -1; }
	handles[slot].drive = -1;
	handles[slot].physical = 0;
	if (!strncmp(path, "\\\\.\\PhysicalDrive", 17)) {
		loadDrives();
		char *end;
		long drive = strtol(path + 17, &end, 10);
		if (end == path + 17 || *end || drive < 0 || drive >= driveCount) { errno = ErrorFileNotFound; return -1; }
		handles[slot].drive = (int)drive;
		handles[slot].physical = 1;
	} else if (!strncmp(path, "\\\\.\\", 4)) {
		if ((handles[slot].drive = driveOf(path + 4)) < 0) { errno = ErrorFileNotFound; return -1; }
	} else if (stat(path, &status) || !S_ISDIR(status.st_mode) || !realpath(path, handles[slot].folder)) {
		errno = ErrorFileNotFound;
		return -1;
	}
	handles[slot].used = 1;
	return slot + 1;
}

static int slotOf(intptr_t handle) {
	if (handle < 1 || handle > MaxHandles || !handles[handle - 1].used) { errno = ErrorInvalidHandle; return -1; }
	return (int)handle - 1;
}

int CloseHandle(intptr_t handle) {
	int slot = slotOf(handle);
	if (slot < 0) return 0;
	handles[slot].used = 0;
	return 1;
}

/* IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS gives one extent at offset 0 of the drive's own physical
   drive; IOCTL_DISK_GET_DRIVE_GEOMETRY gives 512-byte sectors. */
int DeviceIoControl(intptr_t handle, uint32_t code, void *input, uint32_t inputSize, void *output,
	uint32_t outputSize, uint32_t *returned, void *overlapped) {
	int slot = slotOf(handle);
	if (slot < 0) return 0;
	int drive = handles[slot].drive, physical = handles[slot].physical;
	unsigned char *bytes = output;
	struct stat status;
	if (code == 0x00560000 && drive >= 0 && !physical && outputSize >= 32 && !stat(images[drive], &status)) {
		memset(bytes, 0, 32);
		uint32_t count = 1, disk = (uint32_t)drive;
		int64_t offset = 0, length = status.st_size;
		memcpy(bytes, &count, 4);
		memcpy(bytes + 8, &disk, 4);
		memcpy(bytes + 16, &offset, 8);
		memcpy(bytes + 24, &length, 8);
		if (returned) *returned = 32;
		return 1;
	}
	if (code == 0x00070000 && physical && outputSize >= 24) {
		memset(bytes, 0, 24);
		uint32_t sectorBytes = 512;
		memcpy(bytes + 20, &sectorBytes, 4);
		if (returned) *returned = 24;
		return 1;
	}
	errno = ErrorInvalidParameter;
	return 0;
}

uint32_t GetFinalPathNameByHandleW(intptr_t handle, wchar *path, uint32_t size, uint32_t flags) {
	char full[PATH_MAX + 4];
	int slot = slotOf(handle);
	if (slot < 0) return 0;
	if (handles[slot].drive >= 0) { errno = ErrorInvalidParameter; return 0; }
	snprintf(full, sizeof full, "\\\\?\\%s", handles[slot].folder);
	return widen(full, path, size);
}

/* A drive letter is its own mount point; any other path stands for its file system. */
int GetVolumePathNameW(const wchar *path, wchar *volume, uint32_t size) {
	char text[PATH_MAX];
	narrow(path, text, sizeof text);
	if (text[0] && text[1] == ':') text[2] = '\\', text[3] = 0;
	return widen(text, volume, size) < size;
}

/* One volume name per image for "X:\", one per file system device for any other path. */
int GetVolumeNameForVolumeMountPointW(const wchar *mountPoint, wchar *name, uint32_t size) {
	char path[PATH_MAX], volume[64];
	struct stat status;
	narrow(mountPoint, path, sizeof path);
	int drive = driveOf(path);
	if (drive >= 0) snprintf(volume, sizeof volume, "\\\\?\\Volume{image-%d}\\", drive);
	else if (!stat(path, &status)) snprintf(volume, sizeof volume, "\\\\?\\Volume{device-%llu}\\", (unsigned long long)status.st_dev);
	else { errno = ErrorFileNotFound; return 0; }
	return widen(volume, name, size) < size;
}

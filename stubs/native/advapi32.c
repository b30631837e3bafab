/* Stand-in for the Windows Credential Manager functions of advapi32.dll (CredReadW, CredWriteW),
 * which do not exist here. Each generic credential (its blob and user name) is kept in a file per
 * target under $HOME/.credentials; the file name is the target's UTF-16 code units in hex. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

#define CRED_TYPE_GENERIC 1

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* Builds the file path of a target; returns 0 when it does not fit. */
static int store_path(const WCHAR *target, char *path, size_t size, int create)
{
    const char *home = getenv("HOME");
    size_t n = wlen(target), used;
    if (!home || n == 0) return 0;
    used = (size_t)snprintf(path, size, "%s/.credentials", home);
    if (create) mkdir(path, 0700);
    if (used + 2 + 4 * n >= size) return 0;
    path[used++] = '/';
    for (size_t i = 0; i < n; i++) used += (size_t)sprintf(path + used, "%04x", target[i]);
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    char path[4096], temp[4112];
    uint32_t userLength;
    FILE *f;
    (void)flags;
    if (!credential || credential->Type != CRED_TYPE_GENERIC || !store_path(credential->TargetName, path, sizeof path, 1))
        return 0;
    userLength = (uint32_t)wlen(credential->UserName);
    snprintf(temp, sizeof temp, "%s.tmp", path);
    f = fopen(temp, "wb");
    if (!f) return 0;
    fwrite(&credential->CredentialBlobSize, sizeof(uint32_t), 1, f);
    fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, f);
    fwrite(&userLength, sizeof(uint32_t), 1, f);
    fwrite(credential->UserName, sizeof(WCHAR), userLength, f);
    if (fclose(f) != 0) return 0;
    return rename(temp, path) == 0;
}

/* The credential and all it points to are one block, as CredFree expects. */
int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    char path[4096];
    uint32_t blobSize, userLength;
    size_t targetLength = wlen(target);
    CREDENTIALW *result;
    uint8_t *data, *next;
    long size;
    FILE *f;
    (void)flags;
    if (type != CRED_TYPE_GENERIC || !credential || !store_path(target, path, sizeof path, 0)) return 0;
    f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    data = size >= 8 && size <= (1L << 22) ? malloc((size_t)size) : NULL;
    if (!data || fread(data, 1, (size_t)size, f) != (size_t)size) {
        fclose(f);
        free(data);
        return 0;
    }
    fclose(f);
    memcpy(&blobSize, data, 4);
    if ((long)blobSize > size - 8) { free(data); return 0; }
    memcpy(&userLength, data + 4 + blobSize, 4);
    if (8 + (long)blobSize + 2L * userLength != size) { free(data); return 0; }
    result = calloc(1, sizeof(CREDENTIALW) + blobSize + 4 + (targetLength + 1 + userLength + 1) * sizeof(WCHAR));
    if (!result) { free(data); return 0; }
    next = (uint8_t *)(result + 1);
    result->Type = CRED_TYPE_GENERIC;
    result->Persist = 2;
    result->CredentialBlobSize = blobSize;
    result->CredentialBlob = next;
    memcpy(next, data + 4, blobSize);
    next += blobSize + (4 - blobSize % 4) % 4;
    result->TargetName = (WCHAR *)next;
    memcpy(next, target, targetLength * sizeof(WCHAR));
    next += (targetLength + 1) * sizeof(WCHAR);
    result->UserName = (WCHAR *)next;
    memcpy(next, data + 8 + blobSize, userLength * sizeof(WCHAR));
    free(data);
    *credential = result;
    return 1;
}

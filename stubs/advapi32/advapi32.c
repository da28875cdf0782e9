/*
 * Stand-in for the Windows Credential Manager calls of advapi32 (CredReadW, CredDeleteW,
 * CredFree), over files: the credential with target "service/account" is the file
 * $CREDENTIAL_STORE/service/account, and its bytes are the credential blob. A missing
 * credential, or no CREDENTIAL_STORE, sets errno to 1168 (ERROR_NOT_FOUND), which .NET's
 * Marshal.GetLastWin32Error() reads on Linux. Built by the library's build into
 * libadvapi32.dll.so, the name under which .NET on Linux finds "advapi32.dll".
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168
#define CRED_TYPE_GENERIC 1

typedef struct
{
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

/* Laid out as the CREDENTIAL struct of LegacyCredentials.cs. */
typedef struct
{
    int32_t Flags;
    int32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    int32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    int32_t Persist;
    int32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIAL;

static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
    {
        length++;
    }
    return length;
}

/* The file of a target: $CREDENTIAL_STORE/target, the UTF-16 target written as UTF-8. */
static char *target_path(const uint16_t *target)
{
    const char *store = getenv("CREDENTIAL_STORE");
    if (store == NULL || store[0] == '\0')
    {
        errno = ERROR_NOT_FOUND;
        return NULL;
    }

    size_t length = utf16_length(target);
    char *path = malloc(strlen(store) + 1 + length * 3 + 1);
    if (path == NULL)
    {
        return NULL;
    }

    char *out = path + sprintf(path, "%s/", store);
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = target[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && target[i + 1] >= 0xDC00 && target[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (target[++i] - 0xDC00);
        }

        if (c < 0x80)
        {
            *out++ = (char)c;
        }
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = '\0';
    return path;
}

/* Allocates the credential, its target name and its blob in one block, which CredFree frees. */
int CredReadW(const uint16_t *target, int type, int flags, CREDENTIAL **credential)
{
    char *path = target_path(target);
    if (path == NULL)
    {
        return 0;
    }

    FILE *file = fopen(path, "rb");
    int error = errno;
    free(path);
    if (file == NULL)
    {
        errno = error == ENOENT ? ERROR_NOT_FOUND : error;
        return 0;
    }

    struct stat info;
    size_t target_bytes = (utf16_length(target) + 1) * sizeof(uint16_t);
    CREDENTIAL *result = fstat(fileno(file), &info) != 0 ? NULL : calloc(1, sizeof(CREDENTIAL) + target_bytes + (size_t)info.st_size);
    size_t size = result == NULL ? 0 : fread((uint8_t *)(result + 1) + target_bytes, 1, (size_t)info.st_size, file);
    if (result == NULL || ferror(file))
    {
        error = errno;
        free(result);
        fclose(file);
        errno = error;
        return 0;
    }
    fclose(file);

    result->Type = CRED_TYPE_GENERIC;
    result->TargetName = (uint16_t *)(result + 1);
    memcpy(result->TargetName, target, target_bytes);
    result->CredentialBlobSize = (int32_t)size;
    result->CredentialBlob = size > 0 ? (uint8_t *)(result + 1) + target_bytes : NULL;
    *credential = result;
    return 1;
}

int CredDeleteW(const uint16_t *target, int type, int flags)
{
    char *path = target_path(target);
    if (path == NULL)
    {
        return 0;
    }

    int removed = unlink(path) == 0;
    int error = errno;
    free(path);
    errno = !removed && error == ENOENT ? ERROR_NOT_FOUND : error;
    return removed;
}

void CredFree(void *buffer)
{
    free(buffer);
}

/*
 * 대체 구현(stand-in): 벤더의 TalretecSentinelRMS.dll (Talretec이 감싼 Sentinel RMS 클라이언트)을
 * 대신합니다. 라이선스를 가지고 있지 않으며 어떤 라이선스도 허가하지 않습니다.
 * TalretecSentinelCertification의 DllImport와 같은 이름과 시그니처(cdecl, int32_t, UTF-16 문자열)로
 * 내보내며, .NET이 Linux에서 찾는 이름인 libTalretecSentinelRMS.dll.so로 빌드됩니다.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define SNTL_SUCCESS 0
#define SNTL_NO_SUCH_FEATURE 210018
#define SNTL_FILE_OPEN_ERROR 210050
#define SNTL_REVOKE_ERR_NO_FEATURE 210105
#define SNTL_PERSISTENCE_FILE_INFO_EXISTS 510009
#define SNTL_PERSISTENCE_FILE_WRITE_FAIL 510011

#define PERSISTENCE_FILE "TalretecSentinelRMS.persist"

/* UTF-16 문자열을 새로 할당한 UTF-8 문자열로 바꿉니다. */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
        length++;

    char *result = malloc(length * 3 + 1);
    char *out = result;

    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];

        if (c >= 0xD800 && c <= 0xDBFF && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[i + 1] - 0xDC00);
            i++;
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

    *out = 0;
    return result;
}

/* UTF-16 경로의 파일을 열 수 있는지 확인합니다. */
static int can_open(const uint16_t *path)
{
    char *utf8 = utf16_to_utf8(path);
    FILE *file = fopen(utf8, "rb");

    free(utf8);

    if (file == NULL)
        return 0;

    fclose(file);
    return 1;
}

/* 보안 영역(현재 디렉터리의 영속 파일)을 초기화합니다. */
int32_t TalretecInitLicense(void)
{
    int fd = open(PERSISTENCE_FILE, O_WRONLY | O_CREAT | O_EXCL, 0644);

    if (fd < 0)
        return errno == EEXIST ? SNTL_PERSISTENCE_FILE_INFO_EXISTS : SNTL_PERSISTENCE_FILE_WRITE_FAIL;

    close(fd);
    return SNTL_SUCCESS;
}

/* 이 기계의 machine-id(없으면 호스트 이름)와 lockSelect로 잠금 코드를 만듭니다. */
void TalretecGetLockCode(int32_t lockSelect, uint16_t *lockCode)
{
    char machine[256] = { 0 };
    FILE *file = fopen("/etc/machine-id", "r");

    if (file == NULL || fgets(machine, sizeof(machine), file) == NULL)
        gethostname(machine, sizeof(machine) - 1);

    if (file != NULL)
        fclose(file);

    /* FNV-1a 64비트 해시 */
    uint64_t hash = 14695981039346656037ULL;

    for (int i = 0; i < 4; i++)
        hash = (hash ^ ((uint32_t)lockSelect >> (i * 8) & 0xFF)) * 1099511628211ULL;

    for (const char *c = machine; *c != 0 && *c != '\n'; c++)
        hash = (hash ^ (unsigned char)*c) * 1099511628211ULL;

    char code[32];
    int length = snprintf(code, sizeof(code), "*1%016llX", (unsigned long long)hash);

    for (int i = 0; i <= length; i++)
        lockCode[i] = (uint16_t)code[i];
}

/* 기능의 라이선스를 확인합니다. 이 대체 구현은 어떤 기능도 허가하지 않습니다. */
int32_t TalretecCheckLicense(const uint16_t *licenseFilePath, const uint16_t *featureName,
    const uint16_t *featureVersion, const uint16_t *ipAddr, int32_t *remainTime)
{
    (void)featureName;
    (void)featureVersion;
    (void)ipAddr;

    *remainTime = 0;

    return can_open(licenseFilePath) ? SNTL_NO_SUCH_FEATURE : SNTL_FILE_OPEN_ERROR;
}

/* 라이선스를 회수합니다. 이 대체 구현에는 회수할 라이선스가 없으므로 아무것도 쓰지 않습니다. */
int32_t TalretecRevokeLicense(const uint16_t *permissionTicket, const uint16_t *revocationTicket)
{
    (void)revocationTicket;

    return can_open(permissionTicket) ? SNTL_REVOKE_ERR_NO_FEATURE : SNTL_FILE_OPEN_ERROR;
}

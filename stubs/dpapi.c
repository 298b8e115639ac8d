/* Stand-in for Windows' crypt32.dll (CryptUnprotectData) and kernel32.dll (LocalFree),
   built as crypt32.dll.so and kernel32.dll.so where Windows is not. This machine has no
   DPAPI keys: a protected blob is DPAPI's 20-byte header (version 1 and the provider GUID)
   followed by the data in the clear. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    int cbData;
    unsigned char *pbData;
} DATA_BLOB;

static const unsigned char vecHeader[20] =
{
    0x01, 0x00, 0x00, 0x00, 0xD0, 0x8C, 0x9D, 0xDF, 0x01, 0x15,
    0xD1, 0x11, 0x8C, 0x7A, 0x00, 0xC0, 0x4F, 0xC2, 0x97, 0xEB
};

int CryptUnprotectData(DATA_BLOB *pDataIn, void *szDataDescr, void *pOptionalEntropy,
    void *pvReserved, void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    int nSize;

    if (pDataIn->cbData < (int)sizeof(vecHeader) || memcmp(pDataIn->pbData, vecHeader, sizeof(vecHeader)) != 0)
    {
        errno = EINVAL;
        return 0;
    }

    nSize = pDataIn->cbData - (int)sizeof(vecHeader);
    pDataOut->pbData = malloc(nSize > 0 ? nSize : 1);
    if (pDataOut->pbData == NULL)
    {
        errno = ENOMEM;
        return 0;
    }
    memcpy(pDataOut->pbData, pDataIn->pbData + sizeof(vecHeader), nSize);
    pDataOut->cbData = nSize;
    return 1;
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}

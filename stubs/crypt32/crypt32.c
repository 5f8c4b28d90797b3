/*
 * Stand-in for Windows' crypt32.dll (DPAPI, current-user scope): CryptProtectData and
 * CryptUnprotectData with the signatures TokenProtector.cs declares, built as libcrypt32.so
 * for Mono. Data is sealed with AES-256-GCM under a key derived from a per-user secret
 * ($HOME/.finch-crypt32.key, 32 random bytes made on first use, mode 0600) and the uid; the
 * optional entropy is bound as additional authenticated data, so another user, another secret
 * or another entropy fails the integrity check. Blob: "FDP1" | 12-byte nonce | ciphertext | tag.
 * The output buffer is malloc'd: release it with LocalFree (libkernel32.so).
 */
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

typedef struct { unsigned int cbData; unsigned char *pbData; } DATA_BLOB;

#define MAGIC "FDP1"
#define MAGIC_LEN 4
#define NONCE_LEN 12
#define TAG_LEN 16

static int read_full(int fd, unsigned char *buf, size_t len)
{
    size_t got = 0;
    while (got < len) {
        ssize_t n = read(fd, buf + got, len - got);
        if (n <= 0) return -1;
        got += (size_t)n;
    }
    return 0;
}

/* The user's secret, made on first use. */
static int user_secret(unsigned char secret[32])
{
    const char *home = getenv("HOME");
    if (home == NULL || *home == '\0') {
        struct passwd *pw = getpwuid(getuid());
        if (pw == NULL) return -1;
        home = pw->pw_dir;
    }
    char path[4096];
    if (snprintf(path, sizeof path, "%s/.finch-crypt32.key", home) >= (int)sizeof path) return -1;

    int fd = open(path, O_RDONLY);
    if (fd < 0 && errno == ENOENT) {
        unsigned char fresh[32];
        if (RAND_bytes(fresh, sizeof fresh) != 1) return -1;
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) {
            int ok = write(fd, fresh, sizeof fresh) == (ssize_t)sizeof fresh;
            close(fd);
            if (!ok) { unlink(path); return -1; }
        } else if (errno != EEXIST) {
            return -1;
        }
        fd = open(path, O_RDONLY);
    }
    if (fd < 0) return -1;
    struct stat st;
    int rc = (fstat(fd, &st) == 0 && st.st_uid == getuid()) ? read_full(fd, secret, 32) : -1;
    close(fd);
    return rc;
}

/* key = HMAC-SHA256(secret, "finch-crypt32/uid=<uid>") */
static int user_key(unsigned char key[32])
{
    unsigned char secret[32];
    char label[64];
    unsigned int len = 32;
    if (user_secret(secret) != 0) return -1;
    int n = snprintf(label, sizeof label, "finch-crypt32/uid=%u", (unsigned)getuid());
    int rc = HMAC(EVP_sha256(), secret, sizeof secret, (unsigned char *)label, (size_t)n, key, &len) ? 0 : -1;
    OPENSSL_cleanse(secret, sizeof secret);
    return rc;
}

/* Seals (encrypt != 0) or opens the input; returns 0 and a malloc'd output, or -1. */
static int transform(const DATA_BLOB *in, const DATA_BLOB *entropy, DATA_BLOB *out, int encrypt)
{
    unsigned char key[32];
    unsigned char nonce[NONCE_LEN];
    const unsigned char *src;
    int srclen, total = 0, n = 0, rc = -1;
    unsigned char *buf = NULL;
    EVP_CIPHER_CTX *ctx = NULL;

    if (in == NULL || out == NULL || (in->cbData > 0 && in->pbData == NULL)) { errno = EINVAL; return -1; }
    src = in->pbData;
    srclen = (int)in->cbData;
    if (!encrypt) {
        if (srclen < MAGIC_LEN + NONCE_LEN + TAG_LEN || memcmp(src, MAGIC, MAGIC_LEN) != 0) { errno = EBADMSG; return -1; }
        memcpy(nonce, src + MAGIC_LEN, NONCE_LEN);
        src += MAGIC_LEN + NONCE_LEN;
        srclen -= MAGIC_LEN + NONCE_LEN + TAG_LEN;
    } else if (RAND_bytes(nonce, NONCE_LEN) != 1) {
        errno = EIO; return -1;
    }
    if (user_key(key) != 0) { errno = EACCES; return -1; }

    buf = malloc((size_t)srclen + MAGIC_LEN + NONCE_LEN + TAG_LEN + 1);
    ctx = EVP_CIPHER_CTX_new();
    if (buf == NULL || ctx == NULL) { errno = ENOMEM; goto done; }
    unsigned char *dst = encrypt ? buf + MAGIC_LEN + NONCE_LEN : buf;
    if (encrypt) { memcpy(buf, MAGIC, MAGIC_LEN); memcpy(buf + MAGIC_LEN, nonce, NONCE_LEN); }

    if (EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, NULL, NULL, encrypt) != 1
        || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_IVLEN, NONCE_LEN, NULL) != 1
        || EVP_CipherInit_ex(ctx, NULL, NULL, key, nonce, encrypt) != 1) { errno = EIO; goto done; }
    if (entropy != NULL && entropy->cbData > 0
        && EVP_CipherUpdate(ctx, NULL, &n, entropy->pbData, (int)entropy->cbData) != 1) { errno = EIO; goto done; }
    if (srclen > 0 && EVP_CipherUpdate(ctx, dst, &n, src, srclen) != 1) { errno = EIO; goto done; }
    total = srclen > 0 ? n : 0;
    if (!encrypt && EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_LEN, (void *)(src + srclen)) != 1) { errno = EIO; goto done; }
    if (EVP_CipherFinal_ex(ctx, dst + total, &n) != 1) { errno = EBADMSG; goto done; }
    total += n;
    if (encrypt) {
        if (EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_LEN, dst + total) != 1) { errno = EIO; goto done; }
        total += MAGIC_LEN + NONCE_LEN + TAG_LEN;
    }
    out->pbData = buf;
    out->cbData = (unsigned int)total;
    buf = NULL;
    rc = 0;
done:
    OPENSSL_cleanse(key, sizeof key);
    EVP_CIPHER_CTX_free(ctx);
    free(buf);
    return rc;
}

int CryptProtectData(DATA_BLOB *pDataIn, const void *szDataDescr, DATA_BLOB *pOptionalEntropy,
                     void *pvReserved, void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)szDataDescr; (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    return transform(pDataIn, pOptionalEntropy, pDataOut, 1) == 0;
}

int CryptUnprotectData(DATA_BLOB *pDataIn, void **ppszDataDescr, DATA_BLOB *pOptionalEntropy,
                       void *pvReserved, void *pPromptStruct, int dwFlags, DATA_BLOB *pDataOut)
{
    (void)pvReserved; (void)pPromptStruct; (void)dwFlags;
    if (ppszDataDescr != NULL) *ppszDataDescr = NULL;
    return transform(pDataIn, pOptionalEntropy, pDataOut, 0) == 0;
}

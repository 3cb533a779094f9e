/*
 * Stand-in for Windows DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData) so that
 * RIFT.Security's CredentialVault and profile journal run on Linux; tests/run.sh builds it into
 * crypt32.dll.so. A blob is the magic "DPS1", a 12-byte nonce, the AES-256-GCM ciphertext (OpenSSL
 * libcrypto) and its 16-byte tag; the magic, the nonce and the optional entropy are authenticated,
 * so a changed blob, other entropy or another user's key fails. The key is 32 random bytes in
 * ~/.dpapi-standin/user.key of the calling user, created 0600 in a 0700 folder and refused when it
 * is not a plain file owned by that user and closed to others. Only CRYPTPROTECT_UI_FORBIDDEN is
 * accepted (no prompt is ever shown); the description is not kept. Output is malloc'd for LocalFree
 * in kernel32.dll.so.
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
#include <openssl/rand.h>

typedef struct { unsigned int cbData; unsigned char *pbData; } DATA_BLOB;
enum { KEY = 32, NONCE = 12, TAG = 16, HEAD = 4 + NONCE, UI_FORBIDDEN = 0x1 };
static const unsigned char magic[4] = { 'D', 'P', 'S', '1' };

static int read_key(const char *path, unsigned char *key)
{
    struct stat st; int fd = open(path, O_RDONLY | O_NOFOLLOW | O_CLOEXEC), ok = 0;
    if (fd < 0) return -1;
    if (fstat(fd, &st) == 0 && S_ISREG(st.st_mode) && st.st_uid == getuid() && (st.st_mode & 077) == 0 && st.st_size == KEY)
        ok = read(fd, key, KEY) == KEY;
    close(fd);
    if (!ok) errno = EACCES;
    return ok ? 0 : -2;
}

/* Reads the user's key, creating it first when absent; link() publishes a complete file once. */
static int user_key(unsigned char *key)
{
    struct passwd *pw = getpwuid(getuid()); char dir[4096], path[4200], temp[4300];
    if (!pw || snprintf(dir, sizeof dir, "%s/.dpapi-standin", pw->pw_dir) >= (int)sizeof dir) return errno = ENOENT, -1;
    snprintf(path, sizeof path, "%s/user.key", dir);
    int r = read_key(path, key);
    if (r != -1 || errno != ENOENT) return r;
    if (mkdir(dir, 0700) != 0 && errno != EEXIST) return -1;
    snprintf(temp, sizeof temp, "%s/.key.XXXXXX", dir);
    int fd = mkstemp(temp), ok = 0;
    if (fd < 0) return -1;
    ok = RAND_bytes(key, KEY) == 1 && write(fd, key, KEY) == KEY && fsync(fd) == 0;
    close(fd);
    if (ok && link(temp, path) != 0 && errno != EEXIST) ok = 0;
    unlink(temp);
    return ok ? read_key(path, key) : (errno = EIO, -1);
}

static int gcm(int encrypt, const unsigned char *key, const unsigned char *nonce, const unsigned char *aad, int aad_len,
               const DATA_BLOB *entropy, const unsigned char *in, int len, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new(); int n, ok = ctx != NULL;
    ok = ok && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && EVP_CipherUpdate(ctx, NULL, &n, aad, aad_len) == 1
        && (!entropy || !entropy->cbData || EVP_CipherUpdate(ctx, NULL, &n, entropy->pbData, (int)entropy->cbData) == 1)
        && (len == 0 || EVP_CipherUpdate(ctx, out, &n, in, len) == 1)
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG, tag) == 1)
        && EVP_CipherFinal_ex(ctx, out + len, &n) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved, void *prompt, unsigned int flags, DATA_BLOB *out)
{
    unsigned char key[KEY]; (void)description; (void)reserved; (void)prompt;
    if (!in || !out || (flags & ~UI_FORBIDDEN) || in->cbData > 0x7fffffff - HEAD - TAG) return errno = EINVAL, 0;
    if (user_key(key) != 0) return 0;
    unsigned char *blob = malloc(HEAD + in->cbData + TAG);
    int ok = blob && (memcpy(blob, magic, 4), RAND_bytes(blob + 4, NONCE) == 1)
        && gcm(1, key, blob + 4, blob, HEAD, entropy, in->pbData, (int)in->cbData, blob + HEAD, blob + HEAD + in->cbData);
    OPENSSL_cleanse(key, KEY);
    if (!ok) { free(blob); return errno = EIO, 0; }
    out->cbData = HEAD + in->cbData + TAG; out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void **description, DATA_BLOB *entropy, void *reserved, void *prompt, unsigned int flags, DATA_BLOB *out)
{
    unsigned char key[KEY]; (void)reserved; (void)prompt;
    if (!in || !out || (flags & ~UI_FORBIDDEN)) return errno = EINVAL, 0;
    if (in->cbData < HEAD + TAG || memcmp(in->pbData, magic, 4) != 0) return errno = EBADMSG, 0;
    if (user_key(key) != 0) return 0;
    int len = (int)(in->cbData - HEAD - TAG);
    unsigned char *plain = malloc(len + 1);
    int ok = plain && gcm(0, key, in->pbData + 4, in->pbData, HEAD, entropy, in->pbData + HEAD, len, plain, in->pbData + HEAD + len);
    OPENSSL_cleanse(key, KEY);
    if (!ok) { if (plain) { OPENSSL_cleanse(plain, len); free(plain); } return errno = EBADMSG, 0; }
    if (description) *description = NULL;
    out->cbData = len; out->pbData = plain;
    return 1;
}

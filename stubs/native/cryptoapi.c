/*
 * Stand-in for the Windows CryptoAPI calls (advapi32.dll and crypt32.dll) that
 * RsaSignHashPInvokeProvider makes through CryptApi and CryptoKeyHelper, done with OpenSSL's
 * libcrypto. The build makes this one file into both libraries, each with every function:
 * advapi32.dll.so and crypt32.dll.so.
 *
 * Verify path: CryptAcquireContextW, CryptStringToBinaryW (Base64), CryptDecodeObjectEx
 * (X509_PUBLIC_KEY_INFO), CryptImportPublicKeyInfo, CryptCreateHash (SHA-1, SHA-256),
 * CryptHashData, CryptVerifySignatureW, CryptDestroyHash, CryptDestroyKey, CryptReleaseContext.
 * Sign path: CryptDecodeObjectEx (PKCS_RSA_PRIVATE_KEY), CryptImportKey, CryptSignHashW.
 *
 * Strings: the declarations use CharSet.Auto, which this platform's marshaller sends as UTF-8.
 * Signatures go out and come in little-endian, as CryptoAPI writes them. A decoded key is this
 * stand-in's own blob (a 32-bit length, then the DER), since the caller only hands it on. Handles
 * are pointers: a provider holds the private key imported into it, a hash its provider and digest.
 * A failing call returns FALSE with the Windows error code in errno, which SetLastError reads.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define NTE_BAD_DATA 0x80090005
#define NTE_BAD_SIGNATURE 0x80090006
#define NTE_BAD_ALGID 0x80090008
#define NTE_NO_KEY 0x8009000D
#define CRYPT_E_ASN1_BADTAG 0x8009310B
#define CALG_SHA1 0x8004
#define CALG_SHA_256 0x800C
#define X509_PUBLIC_KEY_INFO 8
#define PKCS_RSA_PRIVATE_KEY 43

typedef struct Provider { EVP_PKEY *key; } Provider;
typedef struct Hash { Provider *provider; EVP_MD_CTX *md; } Hash;

static int fail(unsigned int code)
{
    errno = (int)code;
    return 0;
}

/* Reports the size a caller needs; FALSE with ERROR_MORE_DATA when its buffer is too small. */
static int give(const unsigned char *data, uint32_t length, unsigned char *out, uint32_t *outLength)
{
    uint32_t room = *outLength;
    *outLength = length;
    if (out == NULL)
        return 1;
    if (room < length)
        return fail(ERROR_MORE_DATA);
    memcpy(out, data, length);
    return 1;
}

int CryptAcquireContextW(uintptr_t *provider, const char *container, const char *providerName, uint32_t type, uint32_t flags)
{
    (void)container, (void)providerName, (void)type, (void)flags;
    *provider = (uintptr_t)calloc(1, sizeof(Provider));
    return *provider != 0 ? 1 : fail(NTE_NO_KEY);
}

int CryptReleaseContext(uintptr_t provider, uint32_t flags)
{
    (void)flags;
    if (provider == 0)
        return fail(ERROR_INVALID_PARAMETER);
    EVP_PKEY_free(((Provider *)provider)->key);
    free((Provider *)provider);
    return 1;
}

/* Base64, with or without PEM armour and line breaks. */
int CryptStringToBinaryW(const char *text, uint32_t length, uint32_t flags, unsigned char *binary, uint32_t *binaryLength, uint32_t *skip, uint32_t *usedFlags)
{
    size_t n = length != 0 ? length : strlen(text), i, kept = 0, pad = 0;
    char *clean = malloc(n + 4);
    unsigned char *decoded = malloc(n + 4);
    int size, ok;

    (void)flags;
    if (clean == NULL || decoded == NULL) {
        free(clean), free(decoded);
        return fail(NTE_BAD_DATA);
    }
    for (i = 0; i < n; i++) {
        if (text[i] == '-') {
            while (i < n && text[i] != '\n')
                i++;
        } else if (strchr("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=", text[i]) != NULL && text[i] != '\0') {
            clean[kept++] = text[i];
            pad = text[i] == '=' ? pad + 1 : 0;
        }
    }
    size = kept % 4 == 0 && kept > 0 ? EVP_DecodeBlock(decoded, (unsigned char *)clean, (int)kept) : -1;
    ok = size < 0 ? fail(NTE_BAD_DATA) : give(decoded, (uint32_t)(size - (int)pad), binary, binaryLength);
    if (skip != NULL)
        *skip = 0;
    if (usedFlags != NULL)
        *usedFlags = 1;
    free(clean), free(decoded);
    return ok;
}

/* Checks the DER and hands it on as this stand-in's blob: a 32-bit length, then the DER. */
int CryptDecodeObjectEx(uint32_t encoding, uintptr_t structType, const unsigned char *encoded, uint32_t encodedLength, uint32_t flags, void *decodePara, unsigned char *info, uint32_t *infoLength)
{
    const unsigned char *p = encoded;
    EVP_PKEY *key = NULL;
    unsigned char *blob;
    int ok;

    (void)encoding, (void)flags, (void)decodePara;
    if (structType == X509_PUBLIC_KEY_INFO)
        key = d2i_PUBKEY(NULL, &p, encodedLength);
    else if (structType == PKCS_RSA_PRIVATE_KEY)
        key = d2i_PrivateKey(EVP_PKEY_RSA, NULL, &p, encodedLength);
    else
        return fail(ERROR_INVALID_PARAMETER);
    if (key == NULL)
        return fail(CRYPT_E_ASN1_BADTAG);
    EVP_PKEY_free(key);
    blob = malloc(encodedLength + 4);
    if (blob == NULL)
        return fail(NTE_BAD_DATA);
    memcpy(blob, &encodedLength, 4);
    memcpy(blob + 4, encoded, encodedLength);
    ok = give(blob, encodedLength + 4, info, infoLength);
    free(blob);
    return ok;
}

int CryptImportPublicKeyInfo(uintptr_t provider, uint32_t encoding, const unsigned char *info, uintptr_t *key)
{
    uint32_t length;
    const unsigned char *p = info + 4;

    (void)provider, (void)encoding;
    memcpy(&length, info, 4);
    *key = (uintptr_t)d2i_PUBKEY(NULL, &p, length);
    return *key != 0 ? 1 : fail(NTE_BAD_DATA);
}

/* Imports a private key blob from CryptDecodeObjectEx; it becomes the provider's signing key. */
int CryptImportKey(uintptr_t provider, const unsigned char *data, uint32_t dataLength, uintptr_t publicKey, uint32_t flags, uintptr_t *key)
{
    uint32_t length;
    const unsigned char *p = data + 4;
    EVP_PKEY *imported;

    (void)publicKey, (void)flags;
    memcpy(&length, data, 4);
    if (provider == 0 || dataLength < 4 || length > dataLength - 4)
        return fail(NTE_BAD_DATA);
    imported = d2i_PrivateKey(EVP_PKEY_RSA, NULL, &p, length);
    if (imported == NULL)
        return fail(NTE_BAD_DATA);
    EVP_PKEY_free(((Provider *)provider)->key);
    EVP_PKEY_up_ref(imported);
    ((Provider *)provider)->key = imported;
    *key = (uintptr_t)imported;
    return 1;
}

int CryptDestroyKey(uintptr_t key)
{
    if (key == 0)
        return fail(ERROR_INVALID_PARAMETER);
    EVP_PKEY_free((EVP_PKEY *)key);
    return 1;
}

int CryptCreateHash(uintptr_t provider, uint32_t algid, uintptr_t key, uint32_t flags, uintptr_t *hash)
{
    const EVP_MD *md = algid == CALG_SHA1 ? EVP_sha1() : algid == CALG_SHA_256 ? EVP_sha256() : NULL;
    Hash *created;

    (void)key, (void)flags;
    if (md == NULL)
        return fail(NTE_BAD_ALGID);
    created = calloc(1, sizeof(Hash));
    if (created == NULL || (created->md = EVP_MD_CTX_new()) == NULL || !EVP_DigestInit_ex(created->md, md, NULL)) {
        free(created);
        return fail(NTE_BAD_ALGID);
    }
    created->provider = (Provider *)provider;
    *hash = (uintptr_t)created;
    return 1;
}

int CryptHashData(uintptr_t hash, const unsigned char *data, uint32_t length, uint32_t flags)
{
    (void)flags;
    return hash != 0 && EVP_DigestUpdate(((Hash *)hash)->md, data, length) ? 1 : fail(ERROR_INVALID_PARAMETER);
}

int CryptDestroyHash(uintptr_t hash)
{
    if (hash == 0)
        return fail(ERROR_INVALID_PARAMETER);
    EVP_MD_CTX_free(((Hash *)hash)->md);
    free((Hash *)hash);
    return 1;
}

/* The digest so far, leaving the hash open for another call. */
static int digest_of(Hash *hash, unsigned char *digest, unsigned int *length)
{
    EVP_MD_CTX *copy = EVP_MD_CTX_new();
    int ok = copy != NULL && EVP_MD_CTX_copy_ex(copy, hash->md) && EVP_DigestFinal_ex(copy, digest, length);
    EVP_MD_CTX_free(copy);
    return ok;
}

static EVP_PKEY_CTX *rsa_context(EVP_PKEY *key, Hash *hash, int forSigning)
{
    EVP_PKEY_CTX *context = EVP_PKEY_CTX_new(key, NULL);
    if (context == NULL || (forSigning ? EVP_PKEY_sign_init(context) : EVP_PKEY_verify_init(context)) <= 0
        || EVP_PKEY_CTX_set_rsa_padding(context, RSA_PKCS1_PADDING) <= 0
        || EVP_PKEY_CTX_set_signature_md(context, EVP_MD_CTX_get0_md(hash->md)) <= 0) {
        EVP_PKEY_CTX_free(context);
        return NULL;
    }
    return context;
}

static void reverse(unsigned char *bytes, size_t length)
{
    size_t i;
    for (i = 0; i < length / 2; i++) {
        unsigned char swap = bytes[i];
        bytes[i] = bytes[length - 1 - i];
        bytes[length - 1 - i] = swap;
    }
}

/* Signs with the provider's imported key, whatever key spec is asked for. */
int CryptSignHashW(uintptr_t hash, uint32_t keySpec, const char *description, uint32_t flags, unsigned char *signature, uint32_t *signatureLength)
{
    Hash *h = (Hash *)hash;
    unsigned char digest[EVP_MAX_MD_SIZE];
    unsigned int digestLength;
    size_t length;
    uint32_t room;
    EVP_PKEY_CTX *context;
    int ok;

    (void)keySpec, (void)description, (void)flags;
    if (h == NULL || h->provider == NULL || h->provider->key == NULL)
        return fail(NTE_NO_KEY);
    length = (size_t)EVP_PKEY_get_size(h->provider->key);
    room = *signatureLength;
    *signatureLength = (uint32_t)length;
    if (signature == NULL)
        return 1;
    if (room < length)
        return fail(ERROR_MORE_DATA);
    context = rsa_context(h->provider->key, h, 1);
    ok = context != NULL && digest_of(h, digest, &digestLength) && EVP_PKEY_sign(context, signature, &length, digest, digestLength) > 0;
    EVP_PKEY_CTX_free(context);
    if (!ok)
        return fail(NTE_BAD_DATA);
    reverse(signature, length);
    *signatureLength = (uint32_t)length;
    return 1;
}

int CryptVerifySignatureW(uintptr_t hash, const unsigned char *signature, uint32_t signatureLength, uintptr_t key, const char *description, uint32_t flags)
{
    Hash *h = (Hash *)hash;
    unsigned char digest[EVP_MAX_MD_SIZE], *bigEndian;
    unsigned int digestLength;
    EVP_PKEY_CTX *context;
    int ok;

    (void)description, (void)flags;
    if (h == NULL || key == 0)
        return fail(ERROR_INVALID_PARAMETER);
    bigEndian = malloc(signatureLength + 1);
    if (bigEndian == NULL)
        return fail(NTE_BAD_DATA);
    memcpy(bigEndian, signature, signatureLength);
    reverse(bigEndian, signatureLength);
    context = rsa_context((EVP_PKEY *)key, h, 0);
    ok = context != NULL && digest_of(h, digest, &digestLength)
         && EVP_PKEY_verify(context, bigEndian, signatureLength, digest, digestLength) == 1;
    EVP_PKEY_CTX_free(context);
    free(bigEndian);
    return ok ? 1 : fail(NTE_BAD_SIGNATURE);
}

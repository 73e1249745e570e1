/*
 * Stand-in for TalneTixAudio.dll, the product's native Windows plugin (audio capture, master
 * volume, RSA authority signature check, file SHA-256), built for Linux under the same file name
 * so that AudioBridge's [DllImport("TalneTixAudio.dll")] finds it beside TalneTix.exe.
 * The "device" is a quiet test tone: PCM 16-bit LE, 48 kHz, stereo, paced by real time.
 * Signature and hash are real (OpenSSL libcrypto).
 */
#define OPENSSL_API_COMPAT 0x10100000L
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <openssl/bn.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/rsa.h>
#include <openssl/sha.h>
#include "utf16.h"

#define RATE 48000
#define MAX_BACKLOG (RATE / 5) /* frames kept due at most (200 ms), like a device ring buffer */

/* Modulus of LicenseGateService.AuthorityPublicKeyXml (base64 decoded), exponent AQAB = 65537. */
static const char AUTHORITY_MODULUS_HEX[] =
    "be822325fbc996c980f59fa2e84393003923cee949ee5218c99fc9c4d0080ac12bd7522fe20106b75c959c441bb5dcac"
    "1cd84d0b1711b3d477db3f4788c993bae8ffaf9205af36049b3117ba0eda0a182345037767110c4e258ceecb01b18eaf"
    "33d17b8d5921f65936653a9b15e7fbfcce7fb061730a29988d7efe439ab4d7ef855dc33d3ff974f94172b809fe7a0d0b"
    "5631f49cd8a4accaee669e7c004f639c9c1d3461e86620b9776d19a42bd289b1a5422c632657f65c37d315c5c7a2bd90"
    "7430d5a969e51cb21705134af089576cdbe4fe3b51e8e46aa5172581c02f79ce6f20577ef9116e4bca8d3f8fe79cb57d"
    "1cb09563cda2704e60afa9498f0ecf8d";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int volume = 50, muted = 0;
static int capturing = 0;
static double capture_start;
static int64_t frames_sent;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

int MD_GetMasterVolume(int *percent, int *mute)
{
    pthread_mutex_lock(&lock);
    *percent = volume;
    *mute = muted;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* A percent outside 0..100 or a muteState other than 0/1 leaves that part unchanged. */
int MD_SetMasterVolume(int percent, int muteState)
{
    pthread_mutex_lock(&lock);
    if (percent >= 0 && percent <= 100) volume = percent;
    if (muteState == 0 || muteState == 1) muted = muteState;
    pthread_mutex_unlock(&lock);
    return 1;
}

int MD_StartAudioCapture(void)
{
    pthread_mutex_lock(&lock);
    if (!capturing) {
        capturing = 1;
        capture_start = now_seconds();
        frames_sent = 0;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

void MD_StopAudioCapture(void)
{
    pthread_mutex_lock(&lock);
    capturing = 0;
    pthread_mutex_unlock(&lock);
}

/* Writes the frames due since the last read (whole 4-byte frames, at most max bytes). */
int MD_ReadAudioPacket(unsigned char *out, int max)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    if (capturing && out && max >= 4) {
        int64_t due = (int64_t)((now_seconds() - capture_start) * RATE) - frames_sent;
        if (due > MAX_BACKLOG) { frames_sent += due - MAX_BACKLOG; due = MAX_BACKLOG; }
        if (due > max / 4) due = max / 4;
        for (int64_t i = 0; i < due; i++) {
            /* 440 Hz tone at about -30 dBFS on both channels */
            int16_t s = (int16_t)(1000 * sin(2 * M_PI * 440 * (double)(frames_sent + i) / RATE));
            for (int c = 0; c < 2; c++) {
                out[n++] = (unsigned char)(s & 0xFF);
                out[n++] = (unsigned char)((s >> 8) & 0xFF);
            }
        }
        frames_sent += due;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

/* 1 only for a PKCS#1 v1.5 SHA-256 signature of payload under the authority key. */
int MD_VerifyAuthoritySignature(const unsigned char *payload, int len, const unsigned char *sig, int sigLen)
{
    if (!payload || !sig || len < 0 || sigLen <= 0) return 0;
    BIGNUM *n = NULL, *e = BN_new();
    RSA *rsa = RSA_new();
    unsigned char digest[SHA256_DIGEST_LENGTH];
    int ok = 0;
    if (rsa && e && BN_hex2bn(&n, AUTHORITY_MODULUS_HEX) && BN_set_word(e, 65537)
        && RSA_set0_key(rsa, n, e, NULL)) {
        n = e = NULL; /* owned by rsa now */
        SHA256(payload, (size_t)len, digest);
        ok = RSA_verify(NID_sha256, digest, sizeof digest, sig, (unsigned)sigLen, rsa) == 1;
    }
    BN_free(n);
    BN_free(e);
    RSA_free(rsa);
    return ok;
}

int MD_ComputeFileSha256(const uint16_t *path, unsigned char *outHex65)
{
    char p[4096];
    unsigned char buf[65536], md[EVP_MAX_MD_SIZE];
    unsigned mdLen = 0;
    size_t r;
    if (!path || !outHex65) return 0;
    utf16_to_utf8(path, p, sizeof p);
    FILE *f = fopen(p, "rb");
    if (!f) return 0;
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = ctx && EVP_DigestInit_ex(ctx, EVP_sha256(), NULL);
    while (ok && (r = fread(buf, 1, sizeof buf, f)) > 0) ok = EVP_DigestUpdate(ctx, buf, r);
    ok = ok && !ferror(f) && EVP_DigestFinal_ex(ctx, md, &mdLen);
    EVP_MD_CTX_free(ctx);
    fclose(f);
    if (!ok) return 0;
    for (unsigned i = 0; i < mdLen; i++) sprintf((char *)outHex65 + 2 * i, "%02x", md[i]);
    return 1;
}

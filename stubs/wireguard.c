/* Stand-in for WireGuard's tunnel service and driver: one library, found under both names
 * tunnel.dll and wireguard.dll. An adapter is up while the process named in its file
 * <name>.adapter (in the folder of winstub.h) lives; the file holds "pid N", then a line per peer:
 * its public key and its rx and tx byte counters. There is no traffic here: editing the counters
 * stands for it. */
#include "winstub.h"
#include <openssl/evp.h>
#include <strings.h>

typedef unsigned int DWORD;
typedef struct { char name[256]; } adapter;

int WireGuardTunnelService(const WCHAR *configFile)
{
    char path[4096], line[512], key[128], value[128], peers[8192] = "";
    int inPeer = 0, hasPrivateKey = 0;
    utf8(configFile, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, " [%127[^]]", key) == 1) inPeer = !strcasecmp(key, "Peer");
        else if (sscanf(line, " %127[^= ] = %127s", key, value) == 2) {
            if (!inPeer && !strcasecmp(key, "PrivateKey")) hasPrivateKey = 1;
            if (inPeer && !strcasecmp(key, "PublicKey") && strlen(peers) + strlen(value) + 6 < sizeof peers)
                strcat(strcat(peers, value), " 0 0\n");
        }
    }
    fclose(f);
    if (!hasPrivateKey) return 0;
    char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path, *dot = strrchr(name, '.');
    if (dot) *dot = 0;
    f = fopen(stub_path(name, ".adapter"), "w");
    if (!f) return 0;
    fprintf(f, "pid %d\n%s", getpid(), peers);
    fclose(f);
    for (;;) pause();
}

/* The adapter's file, read past its pid, while the adapter is up. */
static FILE *open_adapter(const char *name)
{
    int pid = 0;
    FILE *f = fopen(stub_path(name, ".adapter"), "r");
    if (f && fscanf(f, "pid %d", &pid) == 1 && alive(pid)) return f;
    if (f) fclose(f);
    errno = 2;
    return NULL;
}

void *WireGuardOpenAdapter(const WCHAR *name)
{
    adapter *a = calloc(1, sizeof *a);
    utf8(name, a->name, sizeof a->name);
    FILE *f = open_adapter(a->name);
    if (f) return fclose(f), a;
    free(a);
    return NULL;
}

int WireGuardGetConfiguration(adapter *a, unsigned char *config, DWORD *bytes)
{
    char key[64];
    unsigned char raw[48];
    unsigned long long rx, tx;
    DWORD count = 0;
    FILE *f = open_adapter(a->name);
    if (!f) return 0;
    long peers = ftell(f);
    while (fscanf(f, "%63s %llu %llu", key, &rx, &tx) == 3) count++;
    DWORD needed = 80 + 136 * count;
    if (*bytes < needed) return fclose(f), *bytes = needed, errno = 234, 0;
    memset(config, 0, needed);
    memcpy(config + 72, &count, 4);
    fseek(f, peers, SEEK_SET);
    for (unsigned char *peer = config + 80; peer < config + needed && fscanf(f, "%63s %llu %llu", key, &rx, &tx) == 3; peer += 136) {
        if (EVP_DecodeBlock(raw, (unsigned char *)key, strlen(key)) >= 32) memcpy(peer + 8, raw, 32);
        memcpy(peer + 104, &tx, 8);
        memcpy(peer + 112, &rx, 8);
    }
    fclose(f);
    return 1;
}

void WireGuardCloseAdapter(adapter *a)
{
    free(a);
}

int WireGuardGenerateKeypair(unsigned char publicKey[32], unsigned char privateKey[32])
{
    size_t publicSize = 32, privateSize = 32;
    EVP_PKEY *key = EVP_PKEY_Q_keygen(NULL, NULL, "X25519");
    int ok = key && EVP_PKEY_get_raw_public_key(key, publicKey, &publicSize) && EVP_PKEY_get_raw_private_key(key, privateKey, &privateSize);
    EVP_PKEY_free(key);
    return ok;
}

/*
 * Stand-in for Windows logon and impersonation (advapi32.dll, plus kernel32.dll's CloseHandle),
 * for the portal's DllImports under Mono on Linux.
 *
 * LogonUserA/LogonUser succeed only for a user name and password found in the directory file
 * named by the environment variable DIRECTORY_FILE (entries of "dn: ..." and "attribute: value"
 * lines, separated by blank lines; '#' starts a comment). When the domain is this host's name,
 * "." or empty, the local users are checked (dn "WinNT:<user>,user"); otherwise the domain users
 * (dn "CN=...", by sAMAccountName). The user name compares case-insensitively, the password
 * (userPassword) exactly. The token handed out is this process's uid, so Mono's
 * WindowsIdentity(token).Impersonate() keeps the same identity. DuplicateToken copies the token;
 * RevertToSelf, ImpersonateLoggedOnUser and CloseHandle do nothing and succeed.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <stdlib.h>
#include <unistd.h>

static int is_local(const char *domain)
{
    char host[256] = "";
    if (!domain || !*domain || !strcmp(domain, "."))
        return 1;
    gethostname(host, sizeof host - 1);
    return !strcasecmp(domain, host);
}

/* "DOMAIN\user" and "user@domain" name the user by one part. */
static void user_part(const char *user, char *out, size_t size)
{
    const char *p = strrchr(user, '\\');
    snprintf(out, size, "%s", p ? p + 1 : user);
    if ((p = strchr(out, '@')))
        out[p - out] = '\0';
}

static int check(const char *user, const char *domain, const char *password)
{
    const char *path = getenv("DIRECTORY_FILE");
    char name[256], dn[300], line[1024];
    int local, found = 0, dn_ok = 0, sam = 0, pw = 0;
    FILE *f;

    if (!user || !password || !path || !(f = fopen(path, "r")))
        return 0;
    local = is_local(domain);
    user_part(user, name, sizeof name);
    snprintf(dn, sizeof dn, "WinNT:%s,user", name);
    while (!found) {
        char *end = fgets(line, sizeof line, f), *value;
        if (end)
            line[strcspn(line, "\r\n")] = '\0';
        if (!end || !*line || !strncasecmp(line, "dn:", 3)) {
            found = dn_ok && (local || sam) && pw;  /* end of an entry */
            dn_ok = sam = pw = 0;
            if (!end)
                break;
        }
        if (line[0] == '#' || !(value = strchr(line, ':')))
            continue;
        *value++ = '\0';
        value += strspn(value, " ");
        if (!strcasecmp(line, "dn"))
            dn_ok = local ? !strcasecmp(value, dn) : !strncasecmp(value, "CN=", 3);
        else if (!strcasecmp(line, "sAMAccountName") && !strcasecmp(value, name))
            sam = 1;
        else if (!strcasecmp(line, "userPassword") && !strcmp(value, password))
            pw = 1;
    }
    fclose(f);
    return found;
}

int LogonUserA(const char *user, const char *domain, const char *password,
               int type, int provider, intptr_t *token)
{
    if (!token || !check(user, domain, password))
        return 0;
    *token = (intptr_t)getuid();
    return 1;
}

int LogonUser(const char *user, const char *domain, const char *password,
              int type, int provider, intptr_t *token)
{
    return LogonUserA(user, domain, password, type, provider, token);
}

int DuplicateToken(intptr_t token, int level, intptr_t *copy)
{
    if (!copy)
        return 0;
    *copy = token;
    return 1;
}

int RevertToSelf(void) { return 1; }

int ImpersonateLoggedOnUser(intptr_t token) { return 1; }

int CloseHandle(intptr_t handle) { return 1; }

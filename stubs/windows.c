/* A stand-in for Windows, the host that TalriRio.cs runs on, for running it under Mono off
   Windows: what it calls from credui.dll, advapi32.dll, ole32.dll and kernel32.dll, under the
   names and C signatures of its DllImports (TalriRio.dll.config maps those DLLs here). The
   stand-in machine is the folder that MONO_REGISTRY_PATH names, where Mono keeps the registry:
   - secrets/NAME holds the LSA secret NAME, its bytes as LsaStorePrivateData gets them;
   - accounts holds the machine's accounts, one a line: the name as Windows gives it (DOMAIN\user,
     or user@domain for a sign-in name), the password (may be blank) and the SID, tab-separated;
   - the credential dialog asks on the terminal, reading a line for each field. */
#define _GNU_SOURCE
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar; /* Windows' WCHAR: a UTF-16 unit */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_CANCELLED 1223
#define ERROR_LOGON_FAILURE 1326
#define ERROR_ACCOUNT_RESTRICTION 1327
#define STATUS_ACCESS_DENIED 0xC0000022u
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u

static size_t wlen (const wchar *s)
{
  size_t n = 0;
  while (s[n])
    n++;
  return n;
}

/* Converts bytes of text between encodings; the result is malloc'd and null-terminated. */
static void *convert (const char *to, const char *from, const void *in, size_t bytes)
{
  size_t room = bytes * 2;
  char *out = calloc (1, room + 4), *o = out, *i = (char *) in;
  iconv_t cd = iconv_open (to, from);
  iconv (cd, &i, &bytes, &o, &room);
  iconv_close (cd);
  return out;
}

static char *utf8 (const wchar *s) { return convert ("UTF-8", "UTF-16LE", s, wlen (s) * 2); }
static wchar *utf16 (const char *s) { return convert ("UTF-16LE", "UTF-8", s, strlen (s)); }

/* advapi32.dll: the LSA private data store. The policy handle is the machine folder's path. */

typedef struct { uint16_t Length, MaximumLength; wchar *Buffer; } LSA_UNICODE_STRING;

uint32_t LsaOpenPolicy (void *systemName, void *attributes, int access, char **policy)
{
  const char *machine = getenv ("MONO_REGISTRY_PATH");
  *policy = machine ? strdup (machine) : NULL;
  return machine ? 0 : STATUS_ACCESS_DENIED;
}

/* Stores or replaces the secret keyName; NULL data removes it. */
uint32_t LsaStorePrivateData (char *policy, LSA_UNICODE_STRING *keyName, LSA_UNICODE_STRING *data)
{
  char *name = convert ("UTF-8", "UTF-16LE", keyName->Buffer, keyName->Length), *folder, *path;
  uint32_t status = 0;
  FILE *f;
  asprintf (&folder, "%s/secrets", policy);
  asprintf (&path, "%s/%s", folder, name);
  if (!data)
  {
    if (unlink (path) != 0)
      status = errno == ENOENT ? STATUS_OBJECT_NAME_NOT_FOUND : STATUS_ACCESS_DENIED;
  }
  else
  {
    mkdir (folder, 0700);
    f = fopen (path, "wb");
    if (!f || fwrite (data->Buffer, 1, data->Length, f) != data->Length || fclose (f) != 0)
      status = STATUS_ACCESS_DENIED;
  }
  free (name);
  free (folder);
  free (path);
  return status;
}

uint32_t LsaClose (char *policy)
{
  free (policy);
  return 0;
}

int LsaNtStatusToWinError (uint32_t status)
{
  return status == 0 ? 0 : status == STATUS_OBJECT_NAME_NOT_FOUND ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
}

/* credui.dll: the packed form of a user name and password is their lengths in characters, each
   counting its terminating null, then the two strings. */

int CredPackAuthenticationBuffer (int flags, const wchar *user, const wchar *password, uint8_t *packed, int *size)
{
  uint32_t n[2] = { wlen (user) + 1, wlen (password) + 1 };
  int need = sizeof n + (n[0] + n[1]) * 2;
  if (!packed || *size < need)
  {
    *size = need;
    errno = ERROR_INSUFFICIENT_BUFFER;
    return 0;
  }
  memcpy (packed, n, sizeof n);
  memcpy (packed + sizeof n, user, n[0] * 2);
  memcpy (packed + sizeof n + n[0] * 2, password, n[1] * 2);
  *size = need;
  return 1;
}

/* The domain comes back empty: a DOMAIN\user typed stays whole in the user name. */
int CredUnPackAuthenticationBuffer (int flags, const uint8_t *buffer, uint32_t size, wchar *user, uint32_t *userLength,
                                    wchar *domain, uint32_t *domainLength, wchar *password, uint32_t *passwordLength)
{
  uint32_t n[2];
  int fits;
  if (size < sizeof n || (memcpy (n, buffer, sizeof n), size != sizeof n + (n[0] + n[1]) * 2))
  {
    errno = ERROR_INVALID_PARAMETER;
    return 0;
  }
  fits = *userLength >= n[0] && *domainLength >= 1 && *passwordLength >= n[1];
  *userLength = n[0];
  *domainLength = 1;
  *passwordLength = n[1];
  if (!fits)
  {
    errno = ERROR_INSUFFICIENT_BUFFER;
    return 0;
  }
  memcpy (user, buffer + sizeof n, n[0] * 2);
  domain[0] = 0;
  memcpy (password, buffer + sizeof n + n[0] * 2, n[1] * 2);
  return 1;
}

typedef struct { int32_t cbSize; void *hwndParent; const wchar *message, *caption; void *banner; } CREDUI_INFO;

/* A line of standard input without its line end, or NULL when the input has ended. */
static char *readLine (void)
{
  char *line = NULL;
  size_t room = 0;
  if (getline (&line, &room, stdin) < 0)
  {
    free (line);
    return NULL;
  }
  line[strcspn (line, "\r\n")] = 0;
  return line;
}

/* The dialog, on the terminal. Its answer is packed, for CoTaskMemFree to free. */
int CredUIPromptForWindowsCredentials (CREDUI_INFO *info, int authError, uint32_t *package, const uint8_t *in, uint32_t inSize,
                                       uint8_t **out, uint32_t *outSize, int *save, int flags)
{
  char *caption = utf8 (info->caption), *message = utf8 (info->message), *user, *password = NULL, *s;
  wchar name[514], domain[1], pass[513], *u, *p;
  uint32_t nameLength = 514, domainLength = 1, passLength = 513;
  int size = 0;

  printf ("%s\n%s\n", caption, message);
  if (authError != 0)
    printf ("Refused (error %d).\n", authError);
  if (in && CredUnPackAuthenticationBuffer (0, in, inSize, name, &nameLength, domain, &domainLength, pass, &passLength))
  {
    printf ("Account: %s\n", s = utf8 (name));
    free (s);
  }
  printf ("User name: ");
  fflush (stdout);
  if ((user = readLine ()) != NULL)
  {
    printf ("Password: ");
    fflush (stdout);
    password = readLine ();
  }
  printf ("\n");
  fflush (stdout);
  free (caption);
  free (message);
  if (!password)
  {
    free (user);
    return ERROR_CANCELLED;
  }

  u = utf16 (user);
  p = utf16 (password);
  CredPackAuthenticationBuffer (0, u, p, NULL, &size);
  *out = malloc (size);
  CredPackAuthenticationBuffer (0, u, p, *out, &size);
  *outSize = size;
  free (user);
  free (password);
  free (u);
  free (p);
  return 0;
}

/* ole32.dll */
void CoTaskMemFree (void *p) { free (p); }

/* advapi32.dll: signs in to an account of the accounts file, found by DOMAIN\user, or by the whole
   user@domain when domain is NULL, ignoring case. The token holds the account's SID. */
int LogonUser (const wchar *user, const wchar *domain, const wchar *password, int logonType, int logonProvider, char **token)
{
  char *name = utf8 (user), *typed = utf8 (password), *full, *path, *line = NULL, *rest, *account, *secret, *sid;
  size_t room = 0;
  int error = ERROR_LOGON_FAILURE;
  FILE *f = NULL;
  const char *machine = getenv ("MONO_REGISTRY_PATH");

  *token = NULL;
  if (domain)
  {
    char *d = utf8 (domain);
    asprintf (&full, "%s\\%s", d, name);
    free (d);
  }
  else
    full = strdup (name);
  if (machine && asprintf (&path, "%s/accounts", machine) >= 0)
  {
    f = fopen (path, "r");
    free (path);
  }
  while (f && getline (&line, &room, f) >= 0)
  {
    line[strcspn (line, "\r\n")] = 0;
    rest = line;
    account = strsep (&rest, "\t");
    secret = strsep (&rest, "\t");
    sid = strsep (&rest, "\t");
    if (!sid || rest || strcasecmp (account, full) != 0)
      continue;
    if (strcmp (secret, typed) == 0)
    {
      /* Windows refuses a blank password outside the console. */
      error = *secret ? 0 : ERROR_ACCOUNT_RESTRICTION;
      if (error == 0)
        *token = strdup (sid);
    }
    break;
  }
  if (f)
    fclose (f);
  free (line);
  free (name);
  free (typed);
  free (full);
  errno = error;
  return error == 0;
}

/* kernel32.dll: the only handles are LogonUser's tokens. */
int CloseHandle (void *handle)
{
  free (handle);
  return 1;
}

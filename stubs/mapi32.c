/* stand-in for MAPI32.DLL: a Simple MAPI mail client with no user, whose store is the folder mailbox/ of the current directory */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef unsigned int ULONG;
typedef uintptr_t LHANDLE;
typedef struct { ULONG ulReserved, ulRecipClass; char *lpszName, *lpszAddress; ULONG ulEIDSize; void *lpEntryID; } MapiRecipDesc;
typedef struct { ULONG ulReserved, flFlags, nPosition; char *lpszPathName, *lpszFileName; void *lpFileType; } MapiFileDesc;
typedef struct { ULONG ulReserved; char *lpszSubject, *lpszNoteText, *lpszMessageType, *lpszDateReceived, *lpszConversationID;
    ULONG flFlags; MapiRecipDesc *lpOriginator; ULONG nRecipCount; MapiRecipDesc *lpRecips; ULONG nFileCount; MapiFileDesc *lpFiles; } MapiMessage;

#define MAPI_E_FAILURE 2
#define MAPI_E_ATTACHMENT_NOT_FOUND 11
#define MAPI_E_NO_MESSAGES 16
#define MAPI_E_INVALID_SESSION 19

static LHANDLE given; /* the sessions given so far are 1 to given */

ULONG MAPILogon(uintptr_t ui, char *profile, char *password, ULONG flags, ULONG reserved, LHANDLE *session)
{
    *session = ++given;
    return 0;
}

ULONG MAPILogoff(LHANDLE session, uintptr_t ui, ULONG flags, ULONG reserved)
{
    return session && session <= given ? 0 : MAPI_E_INVALID_SESSION;
}

/* writes the mail as a new file in mailbox/; the mail dialog ends as if the user pressed send */
ULONG MAPISendMail(LHANDLE session, uintptr_t ui, MapiMessage *message, ULONG flags, ULONG reserved)
{
    static const char *classes[] = { "From", "To", "Cc", "Bcc" };
    char path[] = "mailbox/mailXXXXXX";
    for (ULONG i = 0; i < message->nFileCount; i++)
        if (access(message->lpFiles[i].lpszPathName, R_OK))
            return MAPI_E_ATTACHMENT_NOT_FOUND;
    mkdir("mailbox", 0777);
    int fd = mkstemp(path);
    FILE *mail = fd < 0 ? NULL : fdopen(fd, "w");
    if (!mail)
        return MAPI_E_FAILURE;
    fprintf(mail, "Flags: %u\nWindow: %lu\n", flags, (unsigned long)ui);
    for (ULONG i = 0; i < message->nRecipCount; i++)
        fprintf(mail, "%s: %s <%s>\n", classes[message->lpRecips[i].ulRecipClass], message->lpRecips[i].lpszName, message->lpRecips[i].lpszAddress);
    for (ULONG i = 0; i < message->nFileCount; i++)
        fprintf(mail, "Attachment: %s\n", message->lpFiles[i].lpszPathName);
    return fclose(mail) ? MAPI_E_FAILURE : 0;
}

/* the message ids are the names of the files in mailbox/, in their order */
ULONG MAPIFindNext(LHANDLE session, uintptr_t ui, char *type, char *seed, ULONG flags, ULONG reserved, char *id)
{
    char next[512] = "";
    if (!session || session > given)
        return MAPI_E_INVALID_SESSION;
    DIR *dir = opendir("mailbox");
    for (struct dirent *entry; dir && (entry = readdir(dir));)
        if (entry->d_name[0] != '.' && strcmp(entry->d_name, seed ? seed : "") > 0 && (!*next || strcmp(entry->d_name, next) < 0))
            strcpy(next, entry->d_name);
    if (dir)
        closedir(dir);
    if (!*next)
        return MAPI_E_NO_MESSAGES;
    strcpy(id, next);
    return 0;
}

/* no user: the dialog ends as if the user confirmed the recipients given, copied into one block for MAPIFreeBuffer */
ULONG MAPIAddress(LHANDLE session, uintptr_t ui, char *caption, ULONG fields, char *labels, ULONG count, MapiRecipDesc *recips,
                  ULONG flags, ULONG reserved, ULONG *new_count, MapiRecipDesc **new_recips)
{
    size_t size = count * sizeof *recips;
    for (ULONG i = 0; i < count; i++)
        size += strlen(recips[i].lpszName) + strlen(recips[i].lpszAddress) + 2;
    MapiRecipDesc *copy = malloc(size);
    char *text = (char *)(copy + count);
    for (ULONG i = 0; i < count; i++) {
        copy[i] = recips[i];
        text = stpcpy(copy[i].lpszName = text, recips[i].lpszName) + 1;
        text = stpcpy(copy[i].lpszAddress = text, recips[i].lpszAddress) + 1;
    }
    *new_count = count;
    *new_recips = copy;
    return 0;
}

ULONG MAPIFreeBuffer(void *buffer)
{
    free(buffer);
    return 0;
}

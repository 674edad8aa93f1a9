/*
 * Stand-in for RFSCommon.dll, the maker's client of the back office and of its agent,
 * which can't be had here. Built into libRFSCommon.so, which Mono loads for
 * DllImport("RFSCommon.dll"). The back office is the folder that the environment
 * variable RFS_BACKOFFICE names, in place of the contact server URL. The agent is a
 * host program that is not rebuilt: StartAgent only answers that it runs.
 *
 * gcc -shared -fPIC -o libRFSCommon.so RFSCommon.c
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define RC_BAD_CONTACT_SERVER_URL 10
#define RC_CANNOT_OPEN_URL 11
#define RC_CANNOT_READ_RFS 20
#define MESSAGE_SIZE 1024
#define RFS_NUMBER_SIZE 256

static char szBackOffice[4096];

void RefreshRFSCommon(void)
{
	const char *sValue = getenv("RFS_BACKOFFICE");
	snprintf(szBackOffice, sizeof(szBackOffice), "%s", sValue ? sValue : "");
}

unsigned int StartAgent(char *szMessage)
{
	szMessage[0] = '\0';
	return 0;
}

static unsigned int NoBackOffice(char *szMessage)
{
	snprintf(szMessage, MESSAGE_SIZE, "Error: No back office is set (RFS_BACKOFFICE).");
	return RC_BAD_CONTACT_SERVER_URL;
}

static char *ReadFile(const char *sPath, long *lSize)
{
	FILE *f = fopen(sPath, "rb");
	char *sData = NULL;
	if (f != NULL && fseek(f, 0, SEEK_END) == 0 && (*lSize = ftell(f)) >= 0
		&& (sData = malloc(*lSize + 1)) != NULL)
	{
		rewind(f);
		if (fread(sData, 1, *lSize, f) != (size_t) *lSize)
		{
			free(sData);
			sData = NULL;
		}
		else
		{
			sData[*lSize] = '\0';
		}
	}
	if (f != NULL)
	{
		fclose(f);
	}
	return sData;
}

/* Writes the RFS into the back office as <n>.xml, n the first free number; returns n, or 0. */
static int WriteToBackOffice(const char *sData, long lSize)
{
	char sPath[4400];
	int n;
	for (n = 1; ; n++)
	{
		snprintf(sPath, sizeof(sPath), "%s/%d.xml", szBackOffice, n);
		int fd = open(sPath, O_WRONLY | O_CREAT | O_EXCL, 0644);
		if (fd >= 0)
		{
			int bWritten = write(fd, sData, lSize) == lSize;
			close(fd);
			if (bWritten)
			{
				return n;
			}
			unlink(sPath);
			return 0;
		}
		if (errno != EEXIST)
		{
			return 0;
		}
	}
}

/* Sets the text of the <Status> element to Sent, so that the next poll skips the RFS. */
static void MarkSent(const char *sPath, const char *sData)
{
	const char *sStart = strstr(sData, "<Status>");
	const char *sEnd = sStart ? strstr(sStart, "</Status>") : NULL;
	FILE *f;
	if (sEnd != NULL && (f = fopen(sPath, "wb")) != NULL)
	{
		sStart += strlen("<Status>");
		fwrite(sData, 1, sStart - sData, f);
		fputs("Sent", f);
		fputs(sEnd, f);
		fclose(f);
	}
}

unsigned int SendRFS(const char *szRFSPath, int iRetry, int iRetryPeriod, int bDelete,
	char *szRFSNumber, char *szMessage)
{
	char sPath[4096];
	char *p;
	long lSize = 0;
	int iTry, iNumber = 0;

	if (szBackOffice[0] == '\0')
	{
		return NoBackOffice(szMessage);
	}

	snprintf(sPath, sizeof(sPath), "%s", szRFSPath);
	for (p = sPath; *p; p++)
	{
		if (*p == '\\')
		{
			*p = '/';
		}
	}

	char *sData = ReadFile(sPath, &lSize);
	if (sData == NULL)
	{
		snprintf(szMessage, MESSAGE_SIZE, "Error: The RFS '%s' cannot be read.", sPath);
		if (bDelete)
		{
			unlink(sPath);
		}
		return RC_CANNOT_READ_RFS;
	}

	for (iTry = 0; iNumber == 0 && (iTry == 0 || iTry < iRetry); iTry++)
	{
		if (iTry > 0)
		{
			sleep(iRetryPeriod);
		}
		iNumber = WriteToBackOffice(sData, lSize);
	}
	if (iNumber == 0)
	{
		free(sData);
		snprintf(szMessage, MESSAGE_SIZE, "Error: The back office '%s' cannot be written.", szBackOffice);
		return RC_CANNOT_OPEN_URL;
	}

	snprintf(szRFSNumber, RFS_NUMBER_SIZE, "%d", iNumber);
	snprintf(szMessage, MESSAGE_SIZE, "The RFS '%s' was sent as RFS number %d.", sPath, iNumber);
	if (bDelete)
	{
		unlink(sPath);
	}
	else
	{
		MarkSent(sPath, sData);
	}
	free(sData);
	return 0;
}

unsigned int ForcePoll(const char *szPollRate, const char *szPollDuration, char *szMessage)
{
	struct dirent *pEntry;
	int iRFSs = 0;
	DIR *pDir;

	if (szBackOffice[0] == '\0')
	{
		return NoBackOffice(szMessage);
	}
	if ((pDir = opendir(szBackOffice)) == NULL)
	{
		snprintf(szMessage, MESSAGE_SIZE, "Error: The back office '%s' cannot be opened.", szBackOffice);
		return RC_CANNOT_OPEN_URL;
	}
	while ((pEntry = readdir(pDir)) != NULL)
	{
		if (pEntry->d_name[0] != '.')
		{
			iRFSs++;
		}
	}
	closedir(pDir);
	snprintf(szMessage, MESSAGE_SIZE, "The back office '%s' holds %d RFSs.", szBackOffice, iRFSs);
	return 0;
}

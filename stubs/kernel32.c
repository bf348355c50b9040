// Stand-in for KERNEL32.DLL's GetPrivateProfileStringW and GetPrivateProfileIntW under Mono:
// reads a [section] key=value file as Windows does, names compared without case. Strings are
// UTF-16 with 2-byte characters; the file is read as UTF-8.
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef unsigned short WCHAR16;

static void ToUtf8(const WCHAR16 *wText, char *sOut, size_t iSize)
{
	size_t i = 0;
	for (; wText != NULL && *wText != 0 && i + 4 < iSize; wText++)
	{
		unsigned int c = *wText;
		if (c < 0x80)
			sOut[i++] = (char)c;
		else if (c < 0x800)
		{
			sOut[i++] = (char)(0xC0 | (c >> 6));
			sOut[i++] = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			sOut[i++] = (char)(0xE0 | (c >> 12));
			sOut[i++] = (char)(0x80 | ((c >> 6) & 0x3F));
			sOut[i++] = (char)(0x80 | (c & 0x3F));
		}
	}
	sOut[i] = 0;
}

static char *Trim(char *sText)
{
	char *sEnd;
	while (isspace((unsigned char)*sText))
		sText++;
	sEnd = sText + strlen(sText);
	while (sEnd > sText && isspace((unsigned char)sEnd[-1]))
		*--sEnd = 0;
	return sText;
}

// Copies the value of lpKeyName in [lpAppName] into sValue; returns 0 when the file, the
// section or the key is missing
static int FindValue(const WCHAR16 *lpAppName, const WCHAR16 *lpKeyName, const WCHAR16 *lpFileName, char *sValue, size_t iSize)
{
	char sFile[4096], sSection[1024], sKey[1024], sLine[8192];
	int bInSection = 0, bFound = 0;
	FILE *pFile;

	ToUtf8(lpFileName, sFile, sizeof(sFile));
	ToUtf8(lpAppName, sSection, sizeof(sSection));
	ToUtf8(lpKeyName, sKey, sizeof(sKey));
	pFile = fopen(sFile, "r");
	if (pFile == NULL)
		return 0;
	while (!bFound && fgets(sLine, sizeof(sLine), pFile) != NULL)
	{
		char *sText = Trim(sLine), *sEqual;
		if (*sText == '[')
		{
			char *sClose = strchr(sText, ']');
			if (sClose != NULL)
				*sClose = 0;
			bInSection = strcasecmp(Trim(sText + 1), sSection) == 0;
		}
		else if (bInSection && *sText != ';' && (sEqual = strchr(sText, '=')) != NULL)
		{
			*sEqual = 0;
			if (strcasecmp(Trim(sText), sKey) == 0)
			{
				snprintf(sValue, iSize, "%s", Trim(sEqual + 1));
				bFound = 1;
			}
		}
	}
	fclose(pFile);
	return bFound;
}

int GetPrivateProfileStringW(const WCHAR16 *lpAppName, const WCHAR16 *lpKeyName, const WCHAR16 *lpDefault,
	WCHAR16 *lpReturnedString, int nSize, const WCHAR16 *lpFileName)
{
	char sValue[8192];
	int iCount = 0;
	if (nSize <= 0)
		return 0;
	if (FindValue(lpAppName, lpKeyName, lpFileName, sValue, sizeof(sValue)))
	{
		// UTF-8 to UTF-16
		const unsigned char *p = (const unsigned char *)sValue;
		while (*p != 0 && iCount < nSize - 1)
		{
			unsigned int c = *p++;
			if (c >= 0xE0 && p[0] != 0 && p[1] != 0)
			{
				c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
				p += 2;
			}
			else if (c >= 0xC0 && p[0] != 0)
				c = ((c & 0x1F) << 6) | (*p++ & 0x3F);
			lpReturnedString[iCount++] = (WCHAR16)c;
		}
	}
	else
	{
		while (lpDefault != NULL && lpDefault[iCount] != 0 && iCount < nSize - 1)
		{
			lpReturnedString[iCount] = lpDefault[iCount];
			iCount++;
		}
	}
	lpReturnedString[iCount] = 0;
	return iCount;
}

int GetPrivateProfileIntW(const WCHAR16 *lpAppName, const WCHAR16 *lpKeyName, int nDefault, const WCHAR16 *lpFileName)
{
	char sValue[8192];
	if (FindValue(lpAppName, lpKeyName, lpFileName, sValue, sizeof(sValue)))
		return (int)strtol(sValue, NULL, 10);
	return nDefault;
}

/* Stand-in for the browser's cookie store behind wininet.dll: a plain replacement, not the
 * system's library. Mono loads it as libwininet.so for DllImport("wininet.dll").
 * InternetGetCookie answers with the cookies for the URL's host, read from the Netscape
 * cookies.txt file named by the environment variable WININET_COOKIES ("name=value; ..."). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void url_host(const char *url, char *host, size_t size)
{
	const char *start = strstr(url, "://");
	size_t length;
	start = start ? start + 3 : url;
	length = strcspn(start, ":/?#");
	if (length >= size)
		length = size - 1;
	memcpy(host, start, length);
	host[length] = '\0';
}

static int domain_matches(const char *domain, const char *host)
{
	size_t dlen, hlen = strlen(host);
	if (*domain == '.')
		domain++;
	dlen = strlen(domain);
	if (dlen > hlen || strcasecmp(host + hlen - dlen, domain) != 0)
		return 0;
	return dlen == hlen || host[hlen - dlen - 1] == '.';
}

int InternetGetCookie(const char *url, const char *name, char *data, int *size)
{
	char host[256], line[4096], cookies[8192] = "";
	const char *path = getenv("WININET_COOKIES");
	FILE *file = path ? fopen(path, "r") : NULL;
	size_t needed;
	(void)name;
	url_host(url, host, sizeof host);
	while (file && fgets(line, sizeof line, file)) {
		char *fields[7], *cursor = line;
		int count = 0;
		if (strncmp(cursor, "#HttpOnly_", 10) == 0)
			cursor += 10;
		else if (*cursor == '#')
			continue;
		cursor[strcspn(cursor, "\r\n")] = '\0';
		while (count < 7 && (fields[count] = strsep(&cursor, "\t")) != NULL)
			count++;
		if (count < 7 || !domain_matches(fields[0], host))
			continue;
		if (strlen(cookies) + strlen(fields[5]) + strlen(fields[6]) + 3 >= sizeof cookies)
			break;
		if (*cookies)
			strcat(cookies, "; ");
		strcat(cookies, fields[5]);
		strcat(cookies, "=");
		strcat(cookies, fields[6]);
	}
	if (file)
		fclose(file);
	if (!*cookies) {
		*size = -1;
		return 0;
	}
	needed = strlen(cookies) + 1;
	if (data == NULL || (size_t)*size < needed) {
		*size = (int)needed;
		return 0;
	}
	memcpy(data, cookies, needed);
	*size = (int)needed - 1;
	return 1;
}

/*
 * Stand-in for a Hayes-style modem: the device at the other end of the serial port. It opens
 * a pty, prints the path of its slave (the port to open) as its first line, and serves it.
 * In command mode it echoes what it gets and answers each line ended by \r: OK to an AT
 * command, ERROR to a line that is not one, and CONNECT <rate> to a dial (BUSY for the busy
 * number, no reply for the silent one). Online it echoes data back, as the far end would;
 * "+++" followed by a second of silence returns to command mode with OK. It prints each
 * command line and each "+++" it acts on.
 * Usage: modem [-r rate] [-b busy-number] [-s silent-number] [-q]; -q never answers.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static int master;

static void reply(const char *text) {
  char buf[64];
  int n = snprintf(buf, sizeof buf, "\r\n%s\r\n", text);
  if (write(master, buf, n) < 0)
    perror("write");
}

/* Answers one command line; returns 1 when a dial connects. */
static int command(char *line, const char *rate, const char *busy, const char *silent) {
  char *at, *p;

  printf("%s\n", line);
  fflush(stdout);
  for (at = line; *at && !(toupper(at[0]) == 'A' && toupper(at[1]) == 'T'); at++)
    ;
  if (!*at) {
    if (*line)
      reply("ERROR");
    return 0;
  }
  for (p = at + 2; *p; p++) {
    if (*p == '&' && p[1]) {
      p++;
    } else if (toupper(*p) == 'D') {
      char connect[32];
      p++;
      if (toupper(*p) == 'T' || toupper(*p) == 'P')
        p++;
      if (busy && strcmp(p, busy) == 0) {
        reply("BUSY");
        return 0;
      }
      if (silent && strcmp(p, silent) == 0)
        return 0;
      snprintf(connect, sizeof connect, "CONNECT %s", rate);
      reply(connect);
      return 1;
    }
  }
  reply("OK");
  return 0;
}

int main(int argc, char **argv) {
  const char *rate = "33600", *busy = NULL, *silent = NULL;
  char line[256];
  int opt, quiet = 0, online = 0, plus = 0, len = 0, slave;
  struct termios tio;

  while ((opt = getopt(argc, argv, "r:b:s:q")) != -1) {
    if (opt == 'r')
      rate = optarg;
    else if (opt == 'b')
      busy = optarg;
    else if (opt == 's')
      silent = optarg;
    else if (opt == 'q')
      quiet = 1;
    else {
      fprintf(stderr, "usage: modem [-r rate] [-b busy-number] [-s silent-number] [-q]\n");
      return 2;
    }
  }
  master = posix_openpt(O_RDWR | O_NOCTTY);
  if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
    perror("pty");
    return 1;
  }
  /* Holding the slave open keeps the pty up between the ports that open it. */
  slave = open(ptsname(master), O_RDWR | O_NOCTTY);
  if (slave < 0 || tcgetattr(slave, &tio) != 0) {
    perror("pty slave");
    return 1;
  }
  cfmakeraw(&tio);
  tcsetattr(slave, TCSANOW, &tio);
  printf("%s\n", ptsname(master));
  fflush(stdout);

  for (;;) {
    char buf[256];
    ssize_t n = read(master, buf, sizeof buf), i;
    if (n <= 0) {
      perror("read");
      return 1;
    }
    if (quiet)
      continue;
    if (write(master, buf, n) < 0)
      perror("write");
    for (i = 0; i < n; i++) {
      if (online) {
        plus = buf[i] == '+' ? plus + 1 : 0;
      } else if (buf[i] == '\r') {
        line[len] = '\0';
        online = command(line, rate, busy, silent);
        len = 0;
      } else if (buf[i] != '\n' && len < (int) sizeof line - 1) {
        line[len++] = buf[i];
      }
    }
    if (online && plus >= 3) {
      struct pollfd p = { master, POLLIN, 0 };
      if (poll(&p, 1, 1000) == 0) {
        printf("+++\n");
        fflush(stdout);
        online = plus = 0;
        reply("OK");
      }
    }
  }
}

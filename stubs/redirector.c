/*
 * Stand-in for the station redirector server. It listens on 127.0.0.1 at the port given (0
 * takes a free one) and prints that port as its first line. A client sends, each line ended
 * by \r, a user name and a password, then a command at the "Command: " prompt. "Connect
 * <station>" for a known station answers "Connected", then echoes the client's data as the
 * station would; "!List" answers the station names joined by commas, ended by \x03. A wrong
 * login or an unknown station or command gets a line with "failed".
 * Usage: redirector port user password station...
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static void say(int fd, const char *text) {
  if (write(fd, text, strlen(text)) < 0)
    perror("write");
}

/* Reads one line ended by \r, leaving out \n; returns 0 when the client is gone. */
static int read_line(int fd, char *line, size_t size) {
  size_t len = 0;
  char c;
  while (read(fd, &c, 1) == 1) {
    if (c == '\r') {
      line[len] = '\0';
      return 1;
    }
    if (c != '\n' && len < size - 1)
      line[len++] = c;
  }
  return 0;
}

static void serve(int fd, int argc, char **argv) {
  char user[128], password[128], cmd[256], buf[4096];
  int i;
  ssize_t n;

  if (!read_line(fd, user, sizeof user) || !read_line(fd, password, sizeof password))
    return;
  if (strcmp(user, argv[2]) != 0 || strcmp(password, argv[3]) != 0) {
    say(fd, "Login failed\r\n");
    return;
  }
  say(fd, "Command: ");
  if (!read_line(fd, cmd, sizeof cmd))
    return;
  if (strcmp(cmd, "!List") == 0) {
    for (i = 4; i < argc; i++) {
      if (i > 4)
        say(fd, ",");
      say(fd, argv[i]);
    }
    say(fd, "\x03");
    return;
  }
  if (strncmp(cmd, "Connect ", 8) == 0) {
    for (i = 4; i < argc; i++) {
      if (strcmp(cmd + 8, argv[i]) == 0) {
        say(fd, "Connected\r\n");
        while ((n = read(fd, buf, sizeof buf)) > 0)
          if (write(fd, buf, n) < 0)
            break;
        return;
      }
    }
  }
  say(fd, "Connect failed\r\n");
}

int main(int argc, char **argv) {
  struct sockaddr_in addr;
  socklen_t len = sizeof addr;
  int server, one = 1;

  if (argc < 5) {
    fprintf(stderr, "usage: redirector port user password station...\n");
    return 2;
  }
  signal(SIGCHLD, SIG_IGN);
  memset(&addr, 0, sizeof addr);
  addr.sin_family = AF_INET;
  addr.sin_port = htons(atoi(argv[1]));
  addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
  server = socket(AF_INET, SOCK_STREAM, 0);
  setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
  if (bind(server, (struct sockaddr *) &addr, sizeof addr) != 0 || listen(server, 8) != 0 ||
      getsockname(server, (struct sockaddr *) &addr, &len) != 0) {
    perror("listen");
    return 1;
  }
  printf("%d\n", ntohs(addr.sin_port));
  fflush(stdout);
  for (;;) {
    int fd = accept(server, NULL, NULL);
    if (fd < 0)
      continue;
    if (fork() == 0) {
      close(server);
      serve(fd, argc, argv);
      close(fd);
      return 0;
    }
    close(fd);
  }
}

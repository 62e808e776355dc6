/* Stand-in for Windows' wininet.dll, built as libwininet.so beside Connector.dll so that Mono's
   DllImport("wininet.dll") finds it. Only InternetGetConnectedState, which the licence check calls:
   the machine counts as connected (INTERNET_CONNECTION_LAN) when a network interface other than
   loopback is up. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *a;
    int up = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (a = list; a != 0; a = a->ifa_next)
        if ((a->ifa_flags & IFF_UP) && !(a->ifa_flags & IFF_LOOPBACK))
            up = 1;
    freeifaddrs(list);
    *flags = up ? 0x02 : 0;
    return up;
}

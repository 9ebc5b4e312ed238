"""Shared JSON state of the OS-command stand-ins, kept at $JALVITEC_STUB_STATE."""
import fcntl, ipaddress, json, os, sys
from contextlib import contextmanager
sys.stdout.reconfigure(encoding="utf-8"); sys.stderr.reconfigure(encoding="utf-8")
TEMPLATES = ["Internet", "InternetCustom", "Datacenter", "DatacenterCustom", "Compat"]
TCP_DEFAULT = dict(rss="enabled", rsc="enabled", ecncapability="disabled", timestamps="disabled", fastopen="enabled", autotuninglevel="normal",
                   initialrto="3000", hystart="enabled", prr="enabled", fastopenfallback="enabled", pacingprofile="off")
STATS = ["ReceivedPacketErrors", "ReceivedDiscardedPackets", "OutboundPacketErrors", "OutboundDiscardedPackets"]


def _adapter(name, status, mac, speed, dns, mtu, stats, date, props):
    return dict(Name=name, Status=status, MacAddress=mac, LinkSpeed=speed, Ipv4=dns, Ipv6=[], Dhcp=dns, InterfaceMetric=25,
                Mtu=dict(ipv4=mtu, ipv6=mtu), Statistics=dict(zip(STATS, stats)), DriverDate=date,
                Properties=[dict(DisplayName=n, DisplayValue=v, DefaultDisplayValue=d) for n, v, d in props])


def initial():
    off = dict(rsc="disabled", rss="disabled", ecncapability="enabled", timestamps="enabled", fastopen="disabled", autotuninglevel="disabled",
               initialrto="1000", hystart="disabled", prr="disabled", fastopenfallback="disabled", pacingprofile="always")
    return dict(
        adapters=[_adapter("イーサネット 2", "Up", "00-15-5D-4A-2B-01", "1 Gbps", ["127.0.0.53"], 1400, [12, 340, 3, 57], "2016-03-01", [
            ("Large Send Offload V2 (IPv4)", "Disabled", "Enabled"), ("Large Send Offload V2 (IPv6)", "Disabled", "Enabled"),
            ("TCP Checksum Offload (IPv4)", "Disabled", "Rx & Tx Enabled"), ("Interrupt Moderation", "Enabled", "Enabled")]),
                  _adapter("Wi-Fi", "Disabled", "3C-A9-F4-12-34-56", "0 bps", [], 1500, [0] * 4, "2023-05-10", [])],
        absent=[dict(InstanceId="USB\\VID_0B95&PID_1790\\000001", FriendlyName="イーサネット", Name="イーサネット")],
        problems=[], doh=[], dot=[], resets=[], flushes=0, signals=[],
        tcp={"congestion": dict.fromkeys(TEMPLATES, "CUBIC"), "global": off, "loopbacklargemtu": dict(ipv4="enabled", ipv6="enabled")},
        ack={"{8A1C52E4-3F0B-4D6A-9E2C-1B7F5D3A9C40}": dict(TcpAckFrequency=1, TCPNoDelay=1, TcpDelAckTicks=0)},
        mac=[dict(name="Wi-Fi", enabled=True, dns=[], mac="a4:83:e7:12:34:56", device="en0"),
             dict(name="Ethernet", enabled=True, dns=["127.0.0.53"], mac="a4:83:e7:ab:cd:ef", device="en1")])


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def ip(text):
    try: return ipaddress.ip_address(text)
    except ValueError: fail(f"'{text}' is not a valid IP address.")


def out(value): print(json.dumps(value, ensure_ascii=False, indent=2))


@contextmanager
def state():
    path = os.environ.get("JALVITEC_STUB_STATE") or fail("JALVITEC_STUB_STATE is not set.")
    with open(os.open(path, os.O_RDWR | os.O_CREAT, 0o644), "r+", encoding="utf-8") as f:
        fcntl.flock(f, fcntl.LOCK_EX)
        text = f.read()
        s = json.loads(text) if text.strip() else initial()
        yield s  # a failing command exits here, so the state is not written
        f.seek(0); f.truncate(); json.dump(s, f, ensure_ascii=False, indent=1)

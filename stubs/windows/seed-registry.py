#!/usr/bin/env python3
"""Stand-in for the Windows registry's contents: writes a regedit-style seed file into Mono's
file registry (HKLM, HKCR and HKU under MONO_REGISTRY_PATH, HKCU under HOME/.mono/registry).
Values: "name"="text", @="default", dword:hex, qword:hex, hex:bytes, expand:"text", multi:"a","b".
Usage: seed-registry.py SEED MONO_REGISTRY_PATH HOME"""
import base64, os, re, sys
from xml.sax.saxutils import escape, quoteattr

seed, machine_root, home = sys.argv[1:4]
hives = {
    'HKEY_LOCAL_MACHINE': os.path.join(machine_root, 'LocalMachine'),
    'HKEY_CLASSES_ROOT': os.path.join(machine_root, 'ClassesRoot'),
    'HKEY_USERS': os.path.join(machine_root, 'Users'),
    'HKEY_CURRENT_USER': os.path.join(home, '.mono', 'registry', 'CurrentUser'),
}
keys = {}
key = None
for line in open(seed, encoding='utf-8'):
    line = line.rstrip('\n')
    if not line.strip() or line.startswith(';'):
        continue
    if line.startswith('['):
        hive, _, path = line.strip('[]').partition('\\')
        key = os.path.join(hives[hive], *path.lower().split('\\')) if path else hives[hive]
        keys.setdefault(key, [])
        continue
    m = re.match(r'^(@|"((?:[^"\\]|\\.)*)")=(.*)$', line)
    name = '' if m.group(1) == '@' else m.group(2).replace('\\\\', '\\')
    data = m.group(3)
    unquote = lambda s: s[1:-1].replace('\\"', '"').replace('\\\\', '\\')
    if data.startswith('"'):
        value = ('string', escape(unquote(data)))
    elif data.startswith('expand:'):
        value = ('expand', escape(unquote(data[7:])))
    elif data.startswith('dword:'):
        value = ('int', str(int(data[6:], 16) - (1 << 32 if int(data[6:], 16) >= 1 << 31 else 0)))
    elif data.startswith('qword:'):
        value = ('qword', str(int(data[6:], 16)))
    elif data.startswith('hex:'):
        value = ('bytearray', base64.b64encode(bytes(int(b, 16) for b in data[4:].split(',') if b)).decode())
    elif data.startswith('multi:'):
        value = ('string-array', ''.join('<string>%s</string>' % escape(unquote(s)) for s in re.findall(r'"(?:[^"\\]|\\.)*"', data[6:])))
    keys[key].append((name, value))

for key, values in keys.items():
    os.makedirs(key, exist_ok=True)
    with open(os.path.join(key, 'values.xml'), 'w', encoding='utf-8') as f:
        f.write('<values>\n')
        for name, (kind, text) in values:
            f.write('  <value name=%s type="%s">%s</value>\n' % (quoteattr(name), kind, text))
        f.write('</values>\n')

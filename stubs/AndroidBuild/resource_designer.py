#!/usr/bin/env python3
"""Stands in for Xamarin.Android's resource step. Usage:
  resource_designer.py MANIFEST RESOURCES_DIR FRAMEWORK_APK GEN_DIR OUT.cs NAMESPACE...
Copies RESOURCES_DIR with lower-case file names (as aapt wants them), runs Debian's aapt on it, and
writes the Resource classes of each NAMESPACE from aapt's R.txt with the file names' own casing,
e.g.  int layout finderwebview 0x7f030001  ->  Resource.Layout.FinderWebView."""
import collections, os, shutil, subprocess, sys

manifest, resources, framework, gen, out, namespaces = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4], sys.argv[5], sys.argv[6:]
res = os.path.join(gen, 'res')
shutil.rmtree(res, ignore_errors=True)
names = {}
for folder, _, files in os.walk(resources):
    target = os.path.join(res, os.path.relpath(folder, resources))
    os.makedirs(target, exist_ok=True)
    for f in files:
        if not f.endswith('.cs'):
            shutil.copy(os.path.join(folder, f), os.path.join(target, f.lower()))
            names[os.path.splitext(f)[0].lower()] = os.path.splitext(f)[0]
subprocess.run(['aapt', 'package', '-f', '-m', '-M', manifest, '-S', res, '-I', framework, '-J', gen,
                '--output-text-symbols', gen], check=True)

kinds = collections.OrderedDict()
for line in open(os.path.join(gen, 'R.txt')):
    parts = line.split()
    if len(parts) == 4 and parts[0] == 'int':
        name = names.get(parts[2], parts[2]) if parts[1] not in ('id', 'string', 'style', 'attr') else parts[2]
        kinds.setdefault(parts[1], []).append((name, parts[3]))

lines = ['// Generated from aapt\'s R.txt by stubs/AndroidBuild/resource_designer.py.']
for ns in namespaces:
    lines += ['namespace ' + ns + ' {', '\tpublic partial class Resource {']
    for kind, symbols in kinds.items():
        lines.append('\t\tpublic partial class ' + kind[0].upper() + kind[1:] + ' {')
        lines += ['\t\t\tpublic const int %s = %s;' % symbol for symbol in symbols]
        lines.append('\t\t}')
    lines += ['\t}', '}']
open(out, 'w').write('\n'.join(lines) + '\n')

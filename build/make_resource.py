#!/usr/bin/env python3
"""Makes the Resource class from src/Resources and the manifest with aapt, as Xamarin's build does.

Usage: make_resource.py PROJECT_DIR OUT_DIR NAMESPACE. aapt wants lower-case file names, so the
resources are copied to OUT_DIR lower-cased first; the class keeps the names as the files spell them.
"""
import os, re, shutil, subprocess, sys

proj, out, ns = sys.argv[1], sys.argv[2], sys.argv[3]
res = os.path.join(out, "res")
shutil.rmtree(res, ignore_errors=True)
names = {}
for folder in os.listdir(os.path.join(proj, "Resources")):
    src = os.path.join(proj, "Resources", folder)
    os.makedirs(os.path.join(res, folder), exist_ok=True)
    for f in os.listdir(src):
        stem, ext = os.path.splitext(f)
        names[(folder.split("-")[0], stem.lower())] = stem
        shutil.copy(os.path.join(src, f), os.path.join(res, folder, stem.lower() + (".xml" if ext == ".axml" else ext)))
subprocess.run(["aapt", "package", "-f", "-m", "-J", out, "-M", os.path.join(proj, "Properties", "AndroidManifest.xml"),
                "-S", res, "-I", "/usr/share/android-framework-res/framework-res.apk"], check=True)
java = next(os.path.join(d, f) for d, _, fs in os.walk(out) for f in fs if f == "R.java")
lines = ["// Made by build/make_resource.py from R.java; not committed.", "namespace %s" % ns, "{",
         "    public partial class Resource", "    {"]
for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", open(java).read(), re.S):
    lines.append("        public partial class %s" % (kind[0].upper() + kind[1:]))
    lines.append("        {")
    for name, value in re.findall(r"public static final int (\w+)=(0x[0-9a-fA-F]+);", body):
        lines.append("            public const int %s = %s;" % (names.get((kind, name), name), value))
    lines.append("        }")
lines += ["    }", "}"]
open(os.path.join(out, "Resource.Designer.cs"), "w").write("\n".join(lines) + "\n")

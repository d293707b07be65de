"""Packs a GLSL effect (Content/*.glsl) into the MonoGame DesktopGL .xnb that Content.Load<Effect> reads.

MonoGame's effect compiler can't run here, so the effects are written in GLSL and wrapped by this script
(the MGFX layout that MonoGame 3.8.3's Effect.ReadEffect reads). In an effect file, lines starting with //@ describe it:
  //@ param NAME float|float2|float3|float4|matrix     a value in the one constant buffer, #defined for GLSL
  //@ param NAME texture UNIT                           a Texture2D, read as `uniform sampler2D NAME`
  //@ vertex NAME [CODE...]  /  //@ pixel NAME [CODE...]  starts a shader that also takes in the named code parts
  //@ code NAME                                         starts a code part; the text before the first section is shared
  //@ technique NAME VERTEX|- PIXEL                     one pass; '-' keeps the caller's vertex shader
Vertex attributes are named after their vertex element: Position0, Normal0, Color0, Color1, TexCoord0.
Usage: pack_effect.py OUT_DIR EFFECT.glsl...
"""
import os, re, struct, sys, zlib

USAGES = {"Position": 0, "Color": 1, "TexCoord": 2, "Normal": 3}
SHAPES = {"float": (0, 1), "float2": (1, 2), "float3": (1, 3), "float4": (1, 4), "matrix": (2, 4)}


def string(s):
    b, n, out = s.encode(), len(s.encode()), b""
    while n >= 0x80:
        out += bytes([n & 0x7F | 0x80])
        n >>= 7
    return out + bytes([n]) + b


def pack(text):
    params, sections, techniques, common, current = [], [], [], [], None
    for line in text.splitlines(keepends=True):
        words = line[3:].split() if line.startswith("//@") else None
        if not words:
            (current[2] if current else common).append(line)
        elif words[0] == "param":
            params.append(words[1:])
        elif words[0] in ("vertex", "pixel", "code"):
            current = (words[0], words[1], [], words[2:])
            sections.append(current)
        elif words[0] == "technique":
            techniques.append(words[1:])

    # Every value takes whole vec4 rows of one uniform array, Params.
    prelude, rows, offsets = [], 0, []
    for i, (name, kind, *unit) in enumerate(params):
        if kind == "texture":
            prelude.append(f"uniform sampler2D {name};\n")
        elif kind == "matrix":
            prelude.append(f"#define {name} mat4(Params[{rows}], Params[{rows + 1}], Params[{rows + 2}], Params[{rows + 3}])\n")
            offsets.append((i, rows * 16))
            rows += 4
        else:
            prelude.append(f"#define {name} Params[{rows}].{'xyzw'[:SHAPES[kind][1]]}\n")
            offsets.append((i, rows * 16))
            rows += 1
    prelude.insert(0, f"uniform vec4 Params[{rows}];\n")

    out = struct.pack("<i", 1) + string("Params") + struct.pack("<hi", rows * 16, len(offsets))
    out += b"".join(struct.pack("<iH", i, o) for i, o in offsets)
    code = {name: "".join(body) for kind, name, body, _ in sections if kind == "code"}
    shaders = [s for s in sections if s[0] != "code"]
    out += struct.pack("<i", len(shaders))
    for kind, _, body, parts in shaders:
        own = "".join(common + [code[p] for p in parts] + body)
        vertex = kind == "vertex"
        source = ("uniform vec4 posFixup;\n" if vertex else "") + "".join(prelude) + own
        used = lambda name: re.search(rf"\b{name}\b", own)
        samplers = [(i, p) for i, p in enumerate(params) if p[1] == "texture" and used(p[0])]
        attributes = re.findall(r"^attribute\s+\w+\s+(\w+?)(\d+);", source, re.M) if vertex else []
        out += struct.pack("<?i", vertex, len(source)) + source.encode()
        out += bytes([len(samplers)])
        for i, (name, _, unit) in samplers:
            out += bytes([0, int(unit), int(unit), 0]) + string(name) + bytes([i])
        out += bytes([1, 0, len(attributes)])
        for name, index in attributes:
            out += string(name + index) + bytes([USAGES[name], int(index)]) + struct.pack("<h", -1)

    out += struct.pack("<i", len(params))
    for name, kind, *_ in params:
        cls, typ, r, c = (3, 7, 0, 0) if kind == "texture" else (SHAPES[kind][0], 3, *((4, 4) if kind == "matrix" else (1, SHAPES[kind][1])))
        out += bytes([cls, typ]) + string(name) + string("") + struct.pack("<i", 0) + bytes([r, c]) + struct.pack("<ii", 0, 0)
        out += struct.pack(f"<{r * c}f", *[0.0] * (r * c)) if typ == 3 else b""

    index = {s[1]: i for i, s in enumerate(shaders)}
    out += struct.pack("<i", len(techniques))
    for name, vs, ps in techniques:
        out += string(name) + struct.pack("<ii", 0, 1) + string("P0") + struct.pack("<iii", 0, index.get(vs, -1), index[ps])
        out += bytes([0, 0, 0])
    out += b"MGFX"
    mgfx = b"MGFX" + bytes([10, 0]) + struct.pack("<i", zlib.crc32(out) - (1 << 31)) + out

    body = bytes([1]) + string("Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework")
    body += struct.pack("<i", 0) + bytes([0, 1]) + struct.pack("<i", len(mgfx)) + mgfx
    return b"XNBd" + bytes([5, 0]) + struct.pack("<i", 10 + len(body)) + body


if __name__ == "__main__":
    os.makedirs(sys.argv[1], exist_ok=True)
    for path in sys.argv[2:]:
        name = os.path.splitext(os.path.basename(path))[0]
        with open(path) as f, open(os.path.join(sys.argv[1], name + ".xnb"), "wb") as o:
            o.write(pack(f.read()))

# Makes the plug-in's placeholder data: a small stand-in humanoid for miyabi.bin, the chair and ghost meshes, and blank PNGs. Run: python3 assets/make_assets.py
import math, os, struct, zlib

OUT = os.path.dirname(os.path.abspath(__file__))
add = lambda a, b: tuple(x + y for x, y in zip(a, b))
sub = lambda a, b: tuple(x - y for x, y in zip(a, b))
mul = lambda a, k: tuple(x * k for x in a)
dot = lambda a, b: sum(x * y for x, y in zip(a, b))
cross = lambda a, b: (a[1]*b[2]-a[2]*b[1], a[2]*b[0]-a[0]*b[2], a[0]*b[1]-a[1]*b[0])
norm = lambda a: mul(a, 1 / math.sqrt(dot(a, a)))


class W:  # little-endian binary writer
    def __init__(s, tag): s.b = bytearray(tag.encode())
    def i(s, *v): s.b += struct.pack('<%di' % len(v), *v)
    def f(s, *v): s.b += struct.pack('<%df' % len(v), *v)
    def v(s, *vs): [s.f(*x) for x in vs]
    def s(s, t): t = t.encode(); s.i(len(t)); s.b += t
    def save(s, name): open(os.path.join(OUT, name), 'wb').write(s.b)


def box(p0, p1, hw, hd=None):
    """Box around segment p0->p1 (half sizes hw, hd): 8 corners, corner normals, 12 outward triangles."""
    u = norm(sub(p1, p0)); a = (0, 0, 1) if abs(u[2]) < 0.9 else (1, 0, 0)
    v = norm(cross(u, a)); w = cross(u, v); c = mul(add(p0, p1), 0.5); hd = hd or hw
    vs, ns, uvs, tris = [], [], [], []
    for k in range(8):
        o = add(add(mul(sub(p1, p0), ((k & 1) - 0.5)), mul(v, hw * ((k >> 1 & 1) * 2 - 1))), mul(w, hd * ((k >> 2) * 2 - 1)))
        vs.append(add(c, o)); ns.append(norm(o)); uvs.append(((k >> 1 & 1) * 1.0, (k & 1) * 1.0))
    for q in ((0, 2, 6, 4), (1, 3, 7, 5), (0, 1, 5, 4), (2, 3, 7, 6), (0, 1, 3, 2), (4, 5, 7, 6)):
        fc = mul(add(vs[q[0]], vs[q[2]]), 0.5)
        for t in ((q[0], q[1], q[2]), (q[0], q[2], q[3])):
            nrm = cross(sub(vs[t[1]], vs[t[0]]), sub(vs[t[2]], vs[t[0]]))
            tris += t if dot(nrm, sub(fc, c)) > 0 else (t[0], t[2], t[1])  # Unity: cross(b-a,c-a) outward
    return vs, ns, uvs, tris


# ---- skeleton (about 16 units tall, feet at y 0, facing +Z, left at -X) ----
K = 1.3  # written K times as large, so her hips stand at the plug-in's scabbard mouth height (11.55)
B, P = [], {}  # [(name, parent, pos)], name -> index
def bone(name, parent, pos): P[name] = len(B); B.append((name, P[parent] if parent else -1, pos))

bone('センター', None, (0, 8.5, 0)); bone('下半身', 'センター', (0, 8.6, 0)); bone('上半身', 'センター', (0, 8.8, 0))
bone('上半身1', '上半身', (0, 10.0, 0)); bone('上半身2', '上半身1', (0, 11.2, 0))
bone('首', '上半身2', (0, 13.2, 0)); bone('頭', '首', (0, 13.8, 0))
DIG = '０１２３'
FINGERS = [('人指', 0.35), ('中指', 0.12), ('薬指', -0.12), ('小指', -0.35)]
A = math.radians(35)
for sd, sg in (('左', -1), ('右', 1)):
    d, n = (sg * math.cos(A), -math.sin(A), 0), (-sg * math.sin(A), -math.cos(A), 0)  # arm direction, palm-down normal
    bone(sd + '肩', '上半身2', (sg * 0.5, 13.0, 0)); bone(sd + '腕', sd + '肩', (sg * 1.6, 12.8, 0))
    bone(sd + 'ひじ', sd + '腕', add(B[-1][2], mul(d, 2.4))); bone(sd + '手首', sd + 'ひじ', add(B[-1][2], mul(d, 2.2)))
    w = B[-1][2]
    for f, z in FINGERS:
        p, par = add(w, (0, 0, z)), sd + '手首'
        for j, l in ((1, 0.9), (2, 0.35), (3, 0.3)):
            p = add(p, mul(d, l)); bone(sd + f + DIG[j], par, p); par = sd + f + DIG[j]
    p, par = w, sd + '手首'
    for j in range(3):
        p = add(add(p, mul(d, 0.25)), (0, 0, 0.3) if j else add((0, 0, 0.4), mul(n, 0.2)))
        bone(sd + '親指' + DIG[j], par, p); par = sd + '親指' + DIG[j]
    bone(sd + '足', '下半身', (sg * 1.0, 8.0, 0)); bone(sd + 'ひざ', sd + '足', (sg * 1.0, 4.3, 0.1))
    bone(sd + '足首', sd + 'ひざ', (sg * 1.0, 0.8, 0)); bone(sd + 'つま先', sd + '足首', (sg * 1.0, 0, 1.6))
HAIR = []
for c, x in (('A', -0.5), ('B', 0.5)):
    bone('髪%s1' % c, '頭', (x, 15.0, -1.3)); bone('髪%s2' % c, '髪%s1' % c, (x * 1.1, 13.6, -1.8))
    bone('髪%s3' % c, '髪%s2' % c, (x * 1.2, 12.2, -2.1)); HAIR.append(['髪%s%d' % (c, k) for k in (1, 2, 3)])
SKIRT = []
for k in (0, 3, 6, 9):
    a = math.radians(-90 * k / 3)  # 0 front (+Z), 3 left (-X), 6 back, 9 right
    s, co = math.sin(a), math.cos(a)
    bone('Q_0_%d' % k, '下半身', (2.0 * s, 8.6, 2.0 * co)); bone('Q_0_%d_1' % k, 'Q_0_%d' % k, (2.3 * s, 7.0, 2.3 * co))
    SKIRT.append(['Q_0_%d' % k, 'Q_0_%d_1' % k])
pos = lambda nm: B[P[nm]][2]

# ---- body mesh: one box per segment, each weighted to its bone ----
SEG = {0: [('下半身', (0, 8.6, 0), (0, 7.4, 0), 1.5, 1.1), ('上半身', (0, 8.6, 0), (0, 10.0, 0), 1.3, 0.9),
           ('上半身1', (0, 10.0, 0), (0, 11.2, 0), 1.4, 1.0), ('上半身2', (0, 11.2, 0), (0, 13.0, 0), 1.5, 1.0),
           ('首', (0, 13.0, 0), (0, 13.8, 0), 0.4, 0.4)], 1: [('頭', (0, 13.6, 0), (0, 16.0, 0), 1.1, 1.1)], 2: []}
for sd in '左右':
    for a, b, r in (('肩', '腕', 0.4), ('腕', 'ひじ', 0.45), ('ひじ', '手首', 0.4), ('手首', '中指１', 0.3),
                    ('足', 'ひざ', 0.7), ('ひざ', '足首', 0.55), ('足首', 'つま先', 0.4)):
        SEG[0].append((sd + a, pos(sd + a), pos(sd + b), r, r))
for ch in SKIRT:
    SEG[0] += [(ch[0], pos(ch[0]), pos(ch[1]), 0.6, 0.08), (ch[1], pos(ch[1]), add(pos(ch[1]), (0, -1.5, 0)), 0.6, 0.08)]
for ch in HAIR:
    for k, nm in enumerate(ch):
        SEG[2].append((nm, pos(nm), pos(ch[k + 1]) if k < 2 else add(pos(nm), (0, -1.4, -0.2)), 0.25, 0.25))
V, N, UV, WB, SUB = [], [], [], [], []
for s in range(3):
    tri = []
    for nm, p0, p1, hw, hd in SEG[s]:
        vs, ns, uvs, t = box(p0, p1, hw, hd)
        tri += [len(V) + x for x in t]; V += vs; N += ns; UV += uvs; WB += [P[nm]] * 8
    SUB.append(tri)

# ---- spring particles: hair strands (group 0) and skirt (group 1) ----
PT = []  # bone, tip, parent, anchor, group, limit, stiff, drag, grav, radius
for chains, g, lim, st, rad in ((HAIR, 0, 0.6, 0.1, -0.3), (SKIRT, 1, 0.5, 0.12, 0.4)):
    for ch in chains:
        root = len(PT)
        for k, nm in enumerate(ch):
            tip = pos(ch[k + 1]) if k + 1 < len(ch) else add(pos(nm), mul(norm(sub(pos(nm), pos(ch[k - 1]))), 1.5))
            PT.append((P[nm], tip, -1 if k == 0 else len(PT) - 1, root, g, lim, st, 0.1, 1.0, rad))
sk = [i for i, p in enumerate(PT) if p[4] == 1]
LINKS = [(sk[a], sk[(a + 2) % 8], math.dist(PT[sk[a]][1], PT[sk[(a + 2) % 8]][1])) for a in range(8)]  # ring neighbours, per row
COL = [('上半身', (0, 0, 0), (0, 3, 0), 1.6), ('下半身', (0, 0, 0), (0, -1.2, 0), 1.8), ('頭', (0, 1, 0), (0, 1, 0), 1.3)]
for sd in '左右':
    COL += [(sd + '腕', (0, 0, 0), sub(pos(sd + 'ひじ'), pos(sd + '腕')), 0.5),
            (sd + 'ひじ', (0, 0, 0), sub(pos(sd + '手首'), pos(sd + 'ひじ')), 0.5)]


def weapon(w, p0, p1, hw, hd, muzzle):
    vs, ns, uvs, t = box(p0, p1, hw, hd)
    w.i(len(vs)); w.v(*vs); w.v(*ns); w.v(*uvs); w.i(len(t), *t); w.v(muzzle)


w = W('MIYABI01'); w.i(len(B))
for nm, par, p in B: w.s(nm); w.i(par); w.v(mul(p, K)); w.i(-1); w.f(0)
w.i(len(V)); w.v(*[mul(x, K) for x in V]); w.v(*N); w.v(*UV)
for b in WB: w.i(b, 0, 0, 0); w.f(1, 0, 0, 0)
w.i(3)
for tex, tri in zip(('miyabi_body.png', 'miyabi_face.png', 'miyabi_hair.png'), SUB): w.s(tex); w.i(len(tri), *tri)
curl = [sd + f + DIG[j] for sd in '右左' for f, _ in FINGERS for j in (1, 2, 3)] + [sd + '親指' + DIG[j] for sd in '右左' for j in range(3)]
w.i(len(curl))
for nm in curl:
    h = math.radians(-4 if nm[0] == '右' else 4) / 2
    w.i(P[nm]); w.f(0, 0, math.sin(h), math.cos(h))
for sd in '左右':
    wr = pos(sd + '手首'); w.v(mul(add(add(wr, mul(sub(pos(sd + '中指１'), wr), 0.55)), (0, -0.25, 0.1)), K))
weapon(w, (0, 0, 0), (0, 12, 0), 0.06, 0.2, (0, 12, 0))
weapon(w, (0, 0, 0), (0, 11, 0), 0.12, 0.3, (0, 0, 0))
w.i(len(PT))
for p in PT: w.i(p[0]); w.v(mul(p[1], K)); w.i(*p[2:5]); w.f(*p[5:9], p[9] * K)
w.i(len(LINKS))
for a, b, r in LINKS: w.i(a, b); w.f(r * K)
w.i(len(COL))
for nm, a, b, r in COL: w.i(P[nm]); w.v(mul(a, K), mul(b, K)); w.f(r * K)
w.save('miyabi.bin')

# ---- chair: seat and back boxes, about 8 tall ----
w, vs, ns, tri = W('MCHAIR01'), [], [], []
for p0, p1, hw, hd in (((0, 0, 0), (0, 4.5, 0), 3, 3), ((0, 4.5, -2.7), (0, 8, -2.7), 3, 0.3)):
    v, n, _, t = box(p0, p1, hw, hd); tri += [len(vs) + x for x in t]; vs += v; ns += n
w.i(len(vs)); w.v(*[mul(x, K) for x in vs]); w.v(*ns); w.i(len(tri), *tri); w.v(mul((2.5, 9, 1), K))
h = math.radians(10) / 2; w.f(0, 0, math.sin(h), math.cos(h)); w.f(3.0 * K)
w.save('miyabi_chair.bin')

# ---- ghost: icosahedron shell (radius 1, horn weight rising to the top) and an eye quad ----
g = (1 + 5 ** 0.5) / 2
ico = [norm(p) for p in [(-1, g, 0), (1, g, 0), (-1, -g, 0), (1, -g, 0), (0, -1, g), (0, 1, g),
                         (0, -1, -g), (0, 1, -g), (g, 0, -1), (g, 0, 1), (-g, 0, -1), (-g, 0, 1)]]
tri = []
for i in range(12):
    for j in range(i + 1, 12):
        for k in range(j + 1, 12):
            if all(math.dist(ico[a], ico[b]) < 1.1 for a, b in ((i, j), (j, k), (i, k))):
                nrm = cross(sub(ico[j], ico[i]), sub(ico[k], ico[i]))
                tri += (i, j, k) if dot(nrm, ico[i]) > 0 else (i, k, j)
w = W('MGHOST01'); w.i(12); w.v(*ico); w.v(*ico); w.f(*[max(0.0, p[1]) for p in ico]); w.i(len(tri), *tri)
w.i(4); w.v((-0.3, -0.3, 1.05), (0.3, -0.3, 1.05), (0.3, 0.3, 1.05), (-0.3, 0.3, 1.05))
w.v((0, 0), (1, 0), (1, 1), (0, 1)); w.i(6, 0, 2, 1, 0, 3, 2)
w.save('miyabi_ghost.bin')


# ---- blank 4x4 RGBA PNGs: white opaque, fx sprites fully transparent ----
def png(name, rgba):
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    raw = (b'\0' + bytes(rgba) * 4) * 4
    data = b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', 4, 4, 8, 6, 0, 0, 0)) + \
        chunk(b'IDAT', zlib.compress(raw)) + chunk(b'IEND', b'')
    open(os.path.join(OUT, name), 'wb').write(data)


for nm in ('body', 'face', 'hair', 'katana', 'chair', 'portrait', 'fx_ramp'):
    png('miyabi_%s.png' % nm, (255, 255, 255, 255))
for nm in ('flame', 'star', 'streak', 'mote', 'crack', 'ring', 'swipe', 'eye', 'ghosteye'):
    png('miyabi_fx_%s.png' % nm, (0, 0, 0, 0))

#!/usr/bin/env python3
# Stand-in for the game: writes a small Minecraft Java 1.18+ world (level.dat, Anvil region files)
# for the map explorer to open, since the game can't run here. Usage: make-world.py FOLDER
import gzip, math, os, struct, sys, zlib
P = struct.pack

def p(t, v):  # NBT payload of tag t; a compound is {name: (tag, value)}, a list (tag, [values])
    if t == 9: return bytes([v[0]]) + P('>i', len(v[1])) + b''.join(p(v[0], e) for e in v[1])
    if t == 10: return b''.join(bytes([a]) + p(8, k) + p(a, b) for k, (a, b) in v.items()) + b'\0'
    if t == 12: return P('>i%dq' % len(v), len(v), *v)
    return P('>H', len(v.encode())) + v.encode() if t == 8 else P('>' + ' b i'[t], v)

def root(c): return b'\n\0\0' + p(10, c)

def states(names):  # palette and 4+ bit indexes packed into longs, lowest bits first
    pal = list(dict.fromkeys(names)); bits = max(4, (len(pal) - 1).bit_length()); per = 64 // bits; ix = [pal.index(n) for n in names]
    c = {'palette': (9, (10, [{'Name': (8, 'minecraft:' + n)} for n in pal]))}
    if len(pal) > 1: c['data'] = (12, [(n := sum(x << j * bits for j, x in enumerate(ix[i:i + per]))) - (n >> 63 << 64) for i in range(0, 4096, per)])
    return (10, c)

def region(folder, column, biomes, sections, xs):
    os.makedirs(folder, exist_ok=True); files = {}
    for cx in xs:
        for cz in xs:
            cols = [[column(cx * 16 + x, cz * 16 + z) for x in range(16)] for z in range(16)]
            d = zlib.compress(root({'xPos': (3, cx), 'zPos': (3, cz), 'sections': (9, (10, [{'Y': (1, sy), 'biomes': (10, {'palette': (9, (8, ['minecraft:' + biomes[cx >= 0]]))}),
                'block_states': states([cols[z][x].get(sy * 16 + y, 'air') for y in range(16) for z in range(16) for x in range(16)] if sy < 5 else ['air'])} for sy in sections]))}))
            head, body = files.setdefault(f'{folder}/r.{cx >> 5}.{cz >> 5}.mca', (bytearray(8192), bytearray()))
            i = (cx & 31) * 4 + (cz & 31) * 128; head[i:i + 4] = P('>I', (2 + len(body) // 4096) << 8 | (len(d) + 4100) // 4096)
            body += P('>iB', len(d) + 1, 2) + d + bytes(-(len(d) + 5) % 4096)
    for name, (head, body) in files.items(): open(name, 'wb').write(head + body)

# Overworld, chunks -6..5: hills over water up to y 62, desert (sand) west of x 0, plains (grass) east, ores in every chunk.
ORES = {(2, 2): (40, 'coal_ore'), (4, 4): (10, 'iron_ore'), (6, 6): (-50, 'deepslate_diamond_ore')}
def overworld(x, z):
    h = 64 + int(8 * math.sin(x / 11) + 6 * math.cos(z / 9))
    c = {y: 'bedrock' if y < -63 else 'deepslate' if y < 0 else 'stone' if y < h - 3 else 'dirt' if y < h else 'water' if y > h else 'sand' if x < 0 else 'grass_block' for y in range(-64, max(h + 1, 63))}
    if (x & 15, z & 15) in ORES: y, n = ORES[x & 15, z & 15]; c[y] = n
    return c

out = sys.argv[1]
region(out + '/region', overworld, ('desert', 'plains'), range(-4, 20), range(-6, 6))
with gzip.open(out + '/level.dat', 'wb') as f: f.write(root({'Data': (10, {'LevelName': (8, os.path.basename(os.path.abspath(out)))})}))
for folder, base, top, biome in ('DIM-1', 'netherrack', 'lava', 'nether_wastes'), ('DIM1', 'end_stone', 'end_stone', 'the_end'):
    region(f'{out}/{folder}/region', lambda x, z: {y: 'bedrock' if y == 0 else top if y == 40 else base for y in range(41)}, [biome] * 2, range(16), range(2))

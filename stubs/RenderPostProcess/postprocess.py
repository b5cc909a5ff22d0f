"""Stand-in for the render worker's image postprocessor (CyclesCompositorPool's child process).

Python 3 standard library only. In --server mode it reads one JSON request per line on stdin and
answers one JSON line on stdout: it reads the request's Input, an uncompressed scanline OpenEXR
with half or float channels, tone-maps linear light to 8-bit sRGB, draws a watermark when
TrialWatermark is true and writes the Output PNG. For a final image it also writes the layer
manifest (<stem>.postprocess.json) and the timings (<stem>.timings.json) beside the PNG. It does
not denoise.
"""
import json
import os
import struct
import sys
import time
import zlib

# 5x7 glyphs of the watermark text, one string of five columns per row.
GLYPHS = {
    'T': ['#####', '..#..', '..#..', '..#..', '..#..', '..#..', '..#..'],
    'R': ['####.', '#...#', '#...#', '####.', '#.#..', '#..#.', '#...#'],
    'I': ['#####', '..#..', '..#..', '..#..', '..#..', '..#..', '#####'],
    'A': ['.###.', '#...#', '#...#', '#####', '#...#', '#...#', '#...#'],
    'L': ['#....', '#....', '#....', '#....', '#....', '#....', '#####'],
    ' ': ['.....'] * 7,
}
WATERMARK = 'TRIAL '


def read_exr(path):
    """Returns (width, height, channels) with channels mapping a name to a row-major float list."""
    with open(path, 'rb') as f:
        data = f.read()
    if data[:4] != b'\x76\x2f\x31\x01':
        raise ValueError('not an OpenEXR file: ' + path)
    if struct.unpack_from('<I', data, 4)[0] & 0xFFFFFE00:
        raise ValueError('only single-part scanline OpenEXR is supported')
    pos, header = 8, {}
    while data[pos] != 0:
        name_end = data.index(b'\0', pos)
        type_end = data.index(b'\0', name_end + 1)
        name = data[pos:name_end].decode()
        size = struct.unpack_from('<i', data, type_end + 1)[0]
        header[name] = data[type_end + 5:type_end + 5 + size]
        pos = type_end + 5 + size
    pos += 1
    if header.get('compression', b'\0')[0] != 0:
        raise ValueError('only uncompressed OpenEXR is supported')
    channels, raw, at = [], header['channels'], 0
    while raw[at] != 0:
        end = raw.index(b'\0', at)
        channels.append((raw[at:end].decode(), struct.unpack_from('<i', raw, end + 1)[0]))
        at = end + 17
    x0, y0, x1, y1 = struct.unpack('<4i', header['dataWindow'])
    width, height = x1 - x0 + 1, y1 - y0 + 1
    out = {name: [0.0] * (width * height) for name, _ in channels}
    sizes = {0: (4, 'I'), 1: (2, 'e'), 2: (4, 'f')}
    for offset in struct.unpack_from('<%dQ' % height, data, pos):
        y = struct.unpack_from('<i', data, offset)[0] - y0
        at = offset + 8
        for name, kind in channels:
            size, code = sizes[kind]
            out[name][y * width:(y + 1) * width] = struct.unpack_from('<%d%s' % (width, code), data, at)
            at += size * width
    return width, height, out


def to_srgb(value):
    value = max(0.0, value)
    value = value / (1.0 + value)
    value = 12.92 * value if value <= 0.0031308 else 1.055 * value ** (1 / 2.4) - 0.055
    return min(255, int(value * 255 + 0.5))


def watermark(pixels, width, height):
    """Blends the repeated word TRIAL in white over the whole image."""
    scale = max(1, width // 60)
    cell_w, cell_h = 6 * scale, 9 * scale
    for y in range(height):
        row = (y % cell_h) // scale
        if row >= 7:
            continue
        shift = (y // cell_h) * cell_w * 2
        for x in range(width):
            column, letter = ((x + shift) % cell_w) // scale, WATERMARK[(x + shift) // cell_w % len(WATERMARK)]
            if column < 5 and GLYPHS[letter][row][column] == '#':
                i = (y * width + x) * 3
                for c in range(3):
                    pixels[i + c] = (pixels[i + c] + 3 * 255) // 4


def write_png(path, width, height, pixels):
    rows = b''.join(b'\0' + bytes(pixels[y * width * 3:(y + 1) * width * 3]) for y in range(height))

    def chunk(kind, body):
        return struct.pack('>I', len(body)) + kind + body + struct.pack('>I', zlib.crc32(kind + body))
    temporary = path + '.tmp'
    with open(temporary, 'wb') as f:
        f.write(b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
                + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))
    os.replace(temporary, path)


def write_json(path, value):
    with open(path, 'w', encoding='utf-8') as f:
        json.dump(value, f, indent=2)


def process(request):
    started = time.monotonic()
    source, output = request['Input'], request['Output']
    width, height, channels = read_exr(source)
    if not all(name in channels for name in 'RGB'):
        raise ValueError('the image has no R, G and B channels')
    pixels = bytearray(width * height * 3)
    for c, name in enumerate('RGB'):
        pixels[c::3] = bytes(to_srgb(v) for v in channels[name])
    if request.get('TrialWatermark'):
        watermark(pixels, width, height)
    write_png(output, width, height, pixels)
    seconds = round(time.monotonic() - started, 3)
    if not request.get('Preview'):
        stem = os.path.splitext(output)[0]
        write_json(stem + '.postprocess.json', {
            'Input': os.path.basename(source),
            'Layers': [{'Name': 'Final', 'File': os.path.basename(output), 'Width': width, 'Height': height}],
            'TrialWatermark': bool(request.get('TrialWatermark')),
        })
        write_json(stem + '.timings.json', {
            'Seconds': seconds,
            'Denoiser': {'Device': 'None', 'Version': 'None',
                         'FallbackReason': 'The stand-in postprocessor does not denoise.'},
        })
    return {'Success': True, 'Timings': {'Seconds': seconds}}


def main():
    if sys.argv[1:] != ['--server']:
        sys.exit('usage: postprocess.py --server')
    for line in sys.stdin:
        try:
            reply = process(json.loads(line))
        except Exception as error:
            reply = {'Success': False, 'Error': '%s: %s' % (type(error).__name__, error)}
        sys.stdout.write(json.dumps(reply) + '\n')
        sys.stdout.flush()


if __name__ == '__main__':
    main()

-- Short green grass.
size(32)
ramp(noise { scale = 6, octaves = 3 }, { "#3F7A2A", "#6DAA3C" })

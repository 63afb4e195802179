-- The kit's horse in its skin: each face of its body painted.
size(256)
body("horse")
ramp(noise { scale = 6, octaves = 2 }, { "#4E301A", "#7A4E2C" })

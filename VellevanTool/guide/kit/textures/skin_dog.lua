-- The kit's dog in its skin: each face of its body painted.
size(256)
body("dog")
ramp(noise { scale = 6, octaves = 2 }, { "#7A5530", "#A87A4A" })

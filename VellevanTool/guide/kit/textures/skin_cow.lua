-- The kit's cow in its skin: each face of its body painted.
size(256)
body("cow")
ramp(noise { scale = 6, octaves = 2 }, { "#F0EDE6", "#6B4A32" })

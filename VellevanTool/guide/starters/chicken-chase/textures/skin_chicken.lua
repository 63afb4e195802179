-- The kit's chicken in its skin: each face of its body painted.
size(128)
body("chicken")
ramp(noise { scale = 6, octaves = 2 }, { "#D8D0BC", "#F2EEE0" })

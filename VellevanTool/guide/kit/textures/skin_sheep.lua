-- The kit's sheep in its skin: each face of its body painted.
size(256)
body("sheep")
ramp(noise { scale = 6, octaves = 2 }, { "#C9C4B8", "#EDEBE4" })

-- Grey stone, speckled darker and lighter.
size(32)
ramp(noise { scale = 4, octaves = 3 }, { "#5A5A5E", "#8E8E94" })

-- Brown earth.
size(32)
ramp(noise { scale = 5, octaves = 3 }, { "#5B3C22", "#8A6038" })

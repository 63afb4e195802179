-- Wooden planks laid side by side, dark lines between them.
size(32)
local p = planks { count = 4 }
ramp(noise { scale = 8 }, { "#8A5A2B", "#B47E44" })
paint("#4A2E14", p.mask:invert())

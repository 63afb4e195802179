-- The kit's chicken: a small bird that pecks about. Its skin is textures/skin_chicken.png.
bodies {
  chicken = {
    box = { 0.4, 0.7 },
    { name = "body", size = { 6, 6, 8 }, at = { 0, 5, 0 } },
    { name = "head", size = { 4, 5, 4 }, at = { 0, 10, 4 }, moves = "head" },
    { name = "wing", size = { 1, 4, 6 }, at = { 3.5, 6, 0 }, moves = "wing", both = true },
    { name = "leg", size = { 1, 4, 1 }, at = { 1.5, 2, 0 }, moves = "leg", both = true },
  },
}
animals { chicken = { body = "chicken", speed = 1.5, run = 3 } }

-- The kit's sheep: woolly and slow. Its skin is textures/skin_sheep.png.
bodies {
  sheep = {
    box = { 0.9, 1.3 },
    { name = "body", size = { 10, 10, 16 }, at = { 0, 14, 0 } },
    { name = "head", size = { 6, 6, 6 }, at = { 0, 20, 10 }, moves = "head" },
    { name = "front_leg", size = { 3, 9, 3 }, at = { 3, 4.5, 5 }, moves = "leg", both = true },
    { name = "back_leg", size = { 3, 9, 3 }, at = { 3, 4.5, -5 }, moves = "leg", both = true },
  },
}
animals { sheep = { body = "sheep", speed = 1.2, run = 2.5 } }

-- The kit's horse: a rider sits on its saddle and steers. Its skin is textures/skin_horse.png.
bodies {
  horse = {
    box = { 1.2, 2 },
    { name = "body", size = { 10, 10, 24 }, at = { 0, 22, 0 } },
    { name = "head", size = { 6, 10, 8 }, at = { 0, 30, 14 }, moves = "head" },
    { name = "tail", size = { 2, 8, 2 }, at = { 0, 22, -13 }, moves = "tail" },
    { name = "front_leg", size = { 3, 17, 3 }, at = { 3, 8.5, 9 }, moves = "leg", both = true },
    { name = "back_leg", size = { 3, 17, 3 }, at = { 3, 8.5, -9 }, moves = "leg", both = true },
    seats = { { name = "saddle", part = "body", at = { 0, 6, 0 }, driver = true } },
  },
}
animals { horse = { body = "horse", speed = 2, run = 6 } }

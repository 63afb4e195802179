-- The kit's dog: quick, with a tail that wags. Its skin is textures/skin_dog.png.
bodies {
  dog = {
    box = { 0.6, 0.9 },
    { name = "body", size = { 6, 6, 12 }, at = { 0, 9, 0 } },
    { name = "head", size = { 6, 6, 6 }, at = { 0, 13, 8 }, moves = "head" },
    { name = "tail", size = { 2, 2, 6 }, at = { 0, 12, -8 }, moves = "tail" },
    { name = "front_leg", size = { 2, 6, 2 }, at = { 2, 3, 4 }, moves = "leg", both = true },
    { name = "back_leg", size = { 2, 6, 2 }, at = { 2, 3, -4 }, moves = "leg", both = true },
  },
}
animals { dog = { body = "dog", speed = 2.5, run = 5 } }

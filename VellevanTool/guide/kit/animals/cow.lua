-- The kit's cow: big, slow and calm. Its skin is textures/skin_cow.png.
bodies {
  cow = {
    box = { 1.2, 1.6 },
    { name = "body", size = { 12, 12, 20 }, at = { 0, 18, 0 } },
    { name = "head", size = { 8, 8, 6 }, at = { 0, 24, 13 }, moves = "head" },
    { name = "front_leg", size = { 4, 12, 4 }, at = { 4, 6, 7 }, moves = "leg", both = true },
    { name = "back_leg", size = { 4, 12, 4 }, at = { 4, 6, -7 }, moves = "leg", both = true },
  },
}
animals { cow = { body = "cow", speed = 1, run = 2 } }

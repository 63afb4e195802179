-- The kit's wand grip: how a wand is held (rest) and its flick (attacks), written by role, so it fits any body.
moves {
  wand_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -30, -30 } } } },
  wand_flick = { length = 0.3, { role = "arm", side = "right", at = { 0, 0.1, 0.3 }, turn = { x = { -30, -110, -30 } } } },
}
grips { wand = { rest = "wand_rest", attacks = { "wand_flick" } } }

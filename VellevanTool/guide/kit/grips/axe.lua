-- The kit's axe grip: how an axe is held (rest) and its chop (attacks), written by role, so it fits any body.
moves {
  axe_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -30, -30 } } } },
  axe_chop = { length = 0.5, { role = "arm", side = "right", at = { 0, 0.2, 0.5 }, turn = { x = { -30, -170, 0 } } } },
}
grips { axe = { rest = "axe_rest", attacks = { "axe_chop" } } }

-- The kit's sword grip: how a sword is held (rest) and its slash (attacks), written by role, so it fits any body.
moves {
  sword_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -30, -30 } } } },
  sword_slash = { length = 0.4, { role = "arm", side = "right", at = { 0, 0.1, 0.4 }, turn = { x = { -90, -150, 0 } } } },
}
grips { sword = { rest = "sword_rest", attacks = { "sword_slash" } } }

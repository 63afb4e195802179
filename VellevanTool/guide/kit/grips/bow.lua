-- The kit's bow grip: how a bow is held (rest), drawn (windup, played as far as it is drawn) and let go (release), written by role, so it fits any body.
moves {
  bow_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  bow_draw = { length = 0.5,
    { role = "arm", side = "right", at = { 0, 0.5 }, turn = { x = { -20, -90 } } },
    { role = "arm", side = "left", at = { 0, 0.5 }, turn = { x = { 0, -90 } } } },
  bow_loose = { length = 0.3,
    { role = "arm", side = "right", at = { 0, 0.3 }, turn = { x = { -90, -20 } } },
    { role = "arm", side = "left", at = { 0, 0.3 }, turn = { x = { -90, 0 } } } },
}
grips { bow = { rest = "bow_rest", windup = "bow_draw", release = "bow_loose" } }

-- The kit's club grip: how a club is held (rest) and its swing (attacks), written by role, so it fits any body.
moves {
  club_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  club_swing = { length = 0.5, { role = "arm", side = "right", at = { 0, 0.2, 0.5 }, turn = { x = { -20, -140, 0 } } } },
}
grips { club = { rest = "club_rest", attacks = { "club_swing" } } }

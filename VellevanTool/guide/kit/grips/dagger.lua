-- The kit's dagger grip: how a dagger is held (rest) and its quick stab (attacks), written by role, so it fits any body.
moves {
  dagger_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  dagger_stab = { length = 0.25, { role = "arm", side = "right", at = { 0, 0.08, 0.25 }, turn = { x = { -20, -90, -20 } } } },
}
grips { dagger = { rest = "dagger_rest", attacks = { "dagger_stab" } } }

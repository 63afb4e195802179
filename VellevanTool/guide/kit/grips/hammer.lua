-- The kit's hammer grip: how a hammer is held (rest) and its smash (attacks), written by role, so it fits any body.
moves {
  hammer_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -20, -20 } } } },
  hammer_smash = { length = 0.6, { role = "arm", side = "right", at = { 0, 0.3, 0.6 }, turn = { x = { -20, -170, -10 } } } },
}
grips { hammer = { rest = "hammer_rest", attacks = { "hammer_smash" } } }

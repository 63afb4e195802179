-- The kit's spear grip: how a spear is held (rest) and its thrust (attacks), written by role, so it fits any body.
moves {
  spear_rest = { length = 1, loop = true, { role = "arm", side = "right", at = { 0, 1 }, turn = { x = { -45, -45 } } } },
  spear_thrust = { length = 0.45, { role = "arm", side = "right", at = { 0, 0.15, 0.45 }, turn = { x = { -45, -95, -45 } } } },
}
grips { spear = { rest = "spear_rest", attacks = { "spear_thrust" } } }
